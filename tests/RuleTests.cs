/*
 * Unit tests for the agent's stand-alone rules: when an offered update is requested, when the
 * enforce file is fresh and which processes it closes, when a policy has a night window, and how
 * exe names are normalized. Each check calls a static method with values built around the shared
 * Noon clock.
 */
using KidsTime.Agent.Core;
using KidsTime.Shared;

namespace KidsTime.Tests;

public class RuleTests
{
    [Fact]
    public void Update_is_requested_only_when_no_check_vetoes_it()
    {
        var now = EngineTests.Noon;
        // Offer of version 1.1.0; the trailing flag is Requested and starts false.
        var offer = new AgentUpdate("1.1.0", "http://server/setup.exe", "ab", 1, false);
        var pending = UpdateRequest.From(offer, now);
        // A failed 1.1.0 attempt one hour before now.
        var failed = new UpdateResult("1.1.0", false, "", now.AddHours(-1));

        Assert.True(UpdatePlanner.ShouldRequest(offer, "1.0.0", false, null, null, now));
        // Nothing is requested when the running version already equals the offered one.
        Assert.False(UpdatePlanner.ShouldRequest(offer, "1.1.0", false, null, null, now));
        // The third argument vetoes an unrequested offer, but not one marked Requested.
        Assert.False(UpdatePlanner.ShouldRequest(offer, "1.0.0", true, null, null, now));
        Assert.True(UpdatePlanner.ShouldRequest(offer with { Requested = true }, "1.0.0", true, null, null, now));
        // A pending request vetoes an unrequested offer; a forced pending request vetoes even a
        // requested one.
        Assert.False(UpdatePlanner.ShouldRequest(offer, "1.0.0", false, pending, null, now));
        Assert.True(UpdatePlanner.ShouldRequest(offer with { Requested = true }, "1.0.0", false, pending, null, now));
        Assert.False(UpdatePlanner.ShouldRequest(offer with { Requested = true }, "1.0.0", false, pending with { Forced = true }, null, now));
        // A failure an hour ago blocks a retry, while one 25 hours old no longer does.
        Assert.False(UpdatePlanner.ShouldRequest(offer, "1.0.0", false, null, failed, now));
        Assert.True(UpdatePlanner.ShouldRequest(offer, "1.0.0", false, null, failed with { At = now.AddHours(-25) }, now));
    }

    [Fact]
    public void Hardening_guard_trusts_only_a_fresh_enforce_file()
    {
        var now = DateTimeOffset.Now;
        var state = new EnforceState(now, ["TikTok.exe"], false);

        // A file written 4 minutes ago is fresh and one 6 minutes old is not.
        Assert.True(HardeningGuard.IsFresh(state, now.AddMinutes(4)));
        Assert.False(HardeningGuard.IsFresh(state, now.AddMinutes(6)));
        // A timestamp 2 minutes ahead of the clock is not trusted either.
        Assert.False(HardeningGuard.IsFresh(state, now.AddMinutes(-2)));
        // Both sides are normalized, so a path without .exe still matches "TikTok.exe".
        Assert.True(HardeningGuard.ShouldClose(state, @"C:\Apps\tiktok"));
        Assert.False(HardeningGuard.ShouldClose(state, "paint"));
    }

    [Fact]
    public void Policy_has_a_night_only_when_both_ends_parse_and_differ()
    {
        Assert.True(Policy.From(EngineTests.Response(nightFrom: "22:00", nightTo: "07:00")).HasNight);
        // Equal ends give no night, and neither does a missing end.
        Assert.False(Policy.From(EngineTests.Response(nightFrom: "22:00", nightTo: "22:00")).HasNight);
        Assert.False(Policy.From(EngineTests.Response(nightFrom: "22:00")).HasNight);
    }

    [Fact]
    public void Exe_names_are_normalized_to_the_lower_case_file_name()
    {
        // Surrounding spaces, the folder, the .exe extension and upper case are all removed.
        Assert.Equal("minecraft", ExeNames.Normalize(@" C:\Games\Minecraft.EXE "));
        Assert.Equal("", ExeNames.Normalize("  "));
        // Long names are cut to MaxLength.
        Assert.Equal(ExeNames.MaxLength, ExeNames.Normalize(new string('a', 200) + ".exe").Length);
    }
}
