/*
 * Tests for EnforcementEngine that drive it with Tick calls on a fixed clock and then read back
 * its closures, notices, sleep flag, per-app and game counters, merged server totals and Summary
 * lines. Each test builds a Policy from a SyncResponse and either lets the engine create its own
 * state from null or hands it a stale AgentState. Counters are sometimes set directly between
 * ticks so that a limit boundary falls on the next tick.
 */
using KidsTime.Agent.Core;
using KidsTime.Shared;

namespace KidsTime.Tests;

public class EngineTests
{
    /// <summary>
    /// Fixed clock shared with RuleTests; its date matches the "2026-12-18" day in Response, so
    /// server totals and the engine's day agree.
    /// </summary>
    internal static readonly DateTime Noon = new(2026, 12, 18, 12, 0, 0);

    /// <summary>
    /// Builds a sync reply with the given mode, games limit in minutes, night window and app list,
    /// and zero totals for Noon's day. The Summary test reads a limit of 60 as "1 ч", which shows
    /// the unit is minutes.
    /// </summary>
    internal static SyncResponse Response(string mode = AccessModes.Blacklist, int? gameLimit = null, string? nightFrom = null, string? nightTo = null, params AppPolicy[] apps) =>
        new(1, "Детский ПК", mode, gameLimit, [.. apps], new DayTotals("2026-12-18", 0, []), DateTimeOffset.Now, null, nightFrom, nightTo);

    /// <summary>
    /// A games limit of 1 minute makes the pool 60 seconds, so a 10-second tick already falls
    /// inside the warning window.
    /// </summary>
    static EnforcementEngine Engine(params AppPolicy[] apps) => new(null!, Policy.From(Response(gameLimit: 1, apps: apps)), Noon);

    /// <summary>
    /// The exe name is used for both name arguments; active marks whether the app's time is
    /// counted.
    /// </summary>
    static RunningApp App(string exe, int pid = 1, bool active = true) => new(pid, exe, exe, null, active);

    [Fact]
    public void Blocked_and_not_yet_allowed_apps_are_closed_with_one_notice_a_day()
    {
        // Whitelist mode: tiktok is listed but flagged blocked, paint is listed and allowed, and
        // anything unlisted needs permission.
        var policy = Policy.From(Response(AccessModes.Whitelist, apps: [new("tiktok", "TikTok", "other", null, true), new("paint", "Paint", "other", null, false)]));
        var engine = new EnforcementEngine(null!, policy, Noon);
        RunningApp[] running = [App("tiktok", 1), App("tiktok", 2), App("newgame", 3), App("paint", 4)];

        var first = engine.Tick(running, Noon, 5);
        var second = engine.Tick(running, Noon.AddSeconds(5), 5);

        // Both tiktok processes close as Blocked, but the next assert shows only one notice per
        // reason.
        Assert.Equal([(1, CloseReason.Blocked), (2, CloseReason.Blocked), (3, CloseReason.NotAllowed)], first.Closures.Select(c => (c.Pid, c.Reason)));
        Assert.Equal(["Приложение запрещено", "Нужно разрешение"], first.Notices.Select(n => n.Title));
        Assert.Equal(3, second.Closures.Count);
        // Closures repeat on every tick while the apps keep running, but that day's notices were
        // already shown.
        Assert.Empty(second.Notices);
        // Blocked apps gain no time, while the allowed paint counted 5 + 5 seconds.
        Assert.Equal(0, engine.State.Apps["tiktok"].Seconds);
        Assert.Equal(10, engine.State.Apps["paint"].Seconds);
    }

    [Fact]
    public void App_limit_counts_active_time_warns_at_five_and_one_minute_once_and_closes_at_zero()
    {
        // A 10-minute limit gives 600 seconds.
        var engine = Engine(new AppPolicy("paint", "Paint", "other", 10, false));
        engine.Tick([App("paint")], Noon, 10);
        var counter = engine.State.Apps["paint"];
        counter.Seconds = 290;

        // An inactive window adds no time and raises no warning.
        Assert.Empty(engine.Tick([App("paint", active: false)], Noon, 10).Notices);
        Assert.Equal(290, counter.Seconds);
        // 290 + 10 = 300 seconds used leaves exactly 5 minutes, which triggers the first warning.
        Assert.Equal("«Paint» закроется через 5 минут. Сохрани, что нужно.", Assert.Single(engine.Tick([App("paint")], Noon, 10).Notices).Text);
        // At 310 seconds the 5-minute warning is not shown again.
        Assert.Empty(engine.Tick([App("paint")], Noon, 10).Notices);
        counter.Seconds = 535;
        // 535 + 10 = 545 leaves 55 seconds, which is inside the last minute.
        Assert.Equal("«Paint» закроется через минуту. Сохрани, что нужно.", Assert.Single(engine.Tick([App("paint")], Noon, 10).Notices).Text);
        counter.Seconds = 595;
        // 595 + 10 = 605 passes the 600-second limit, so the app is closed.
        var closed = engine.Tick([App("paint")], Noon, 10);
        Assert.Equal(CloseReason.AppLimit, Assert.Single(closed.Closures).Reason);
        Assert.Equal("Время вышло", Assert.Single(closed.Notices).Title);
    }

    [Fact]
    public void Games_pool_warns_and_closes_a_game_with_the_game_pool_message()
    {
        var engine = Engine(new AppPolicy("minecraft", "Minecraft", "game", null, false));

        // Only minecraft is a game, so the tick adds 10 seconds to the pool and nothing for paint,
        // leaving 50 of the 60 seconds.
        var warned = engine.Tick([App("minecraft"), App("paint")], Noon, 10);
        Assert.Equal(10, engine.State.GameSeconds);
        engine.State.GameSeconds = 55;
        // 55 + 10 = 65 passes the 60-second pool; paint is not a game and stays open.
        var closed = engine.Tick([App("minecraft"), App("paint")], Noon, 10);

        Assert.Equal("Скоро конец игрового времени", Assert.Single(warned.Notices).Title);
        var closure = Assert.Single(closed.Closures);
        Assert.Equal(("minecraft", CloseReason.GamePool), (closure.ExeName, closure.Reason));
        Assert.Equal("Игровое время вышло", Assert.Single(closed.Notices).Title);
    }

    [Fact]
    public void A_long_pause_counts_at_most_max_tick_seconds()
    {
        var engine = Engine();
        // An hour-long gap, for example after sleep, is clamped to MaxTickSeconds.
        engine.Tick([App("paint")], Noon, 3600);
        Assert.Equal(EnforcementEngine.MaxTickSeconds, engine.State.Apps["paint"].Seconds);
    }

    [Fact]
    public void A_new_day_starts_afresh()
    {
        // The constructor moves a stale day's state to the clock's day and clears the game
        // counter.
        var engine = new EnforcementEngine(new AgentState { Day = "2026-12-17", GameSeconds = 100 }, Policy.Empty, Noon);
        Assert.Equal(("2026-12-18", 0.0), (engine.State.Day, engine.State.GameSeconds));

        engine.Tick([App("paint")], Noon, 10);
        // A tick on the next date starts fresh counters, so paint holds only this tick's 5
        // seconds.
        engine.Tick([App("paint")], Noon.AddDays(1), 5);
        Assert.Equal(("2026-12-19", 5.0), (engine.State.Day, engine.State.Apps["paint"].Seconds));
    }

    [Fact]
    public void Server_totals_only_raise_and_only_for_the_same_day()
    {
        var engine = Engine(new AppPolicy("minecraft", "Minecraft", "game", null, false));
        engine.Tick([App("paint")], Noon, 10);

        // Totals dated for another day are ignored.
        engine.MergeServerTotals(new DayTotals("2026-12-17", 900, [new("paint", 900)]));
        Assert.Equal((0.0, 10.0), (engine.State.GameSeconds, engine.State.Apps["paint"].Seconds));
        // For the same day each counter takes the larger value: games rise from 0 to 600, while
        // paint keeps its local 10 over the server's 5.
        engine.MergeServerTotals(new DayTotals("2026-12-18", 600, [new("paint", 5), new("minecraft", 600)]));
        Assert.Equal((600.0, 10.0), (engine.State.GameSeconds, engine.State.Apps["paint"].Seconds));
        // An app known only from the server gets its display name from the policy.
        Assert.Equal("Minecraft", engine.State.Apps["minecraft"].DisplayName);
    }

    [Fact]
    public void Night_warns_ahead_gives_a_minute_sleeps_and_not_again_within_two_minutes()
    {
        var engine = new EnforcementEngine(null!, Policy.From(Response(nightFrom: "22:00", nightTo: "07:00")), Noon);
        var evening = Noon.Date.AddHours(22);
        TickResult At(DateTime time) => engine.Tick([], time, 5);

        // Four minutes before the night starts, a warning names the start time and the time left.
        Assert.Equal("В 22:00 компьютер уйдёт в сон — через 4 минуты. Сохрани, что нужно.", Assert.Single(At(evening.AddMinutes(-4)).Notices).Text);
        // That warning is given once.
        Assert.Empty(At(evening.AddMinutes(-3)).Notices);
        var night = At(evening);
        Assert.Equal("Ночной режим до 07:00: компьютер уснёт через минуту.", Assert.Single(night.Notices).Text);
        // At the start of the night there is one minute of grace, with a notice but no sleep yet.
        Assert.False(night.Sleep);
        Assert.False(At(evening.AddSeconds(30)).Sleep);
        // Sleep is requested once the minute has passed.
        Assert.True(At(evening.AddMinutes(1)).Sleep);
        // One minute after the sleep request no new one is made.
        Assert.False(At(evening.AddMinutes(2)).Sleep);
        // At 3.5 minutes the night notice comes again.
        Assert.Single(At(evening.AddMinutes(3.5)).Notices);
    }

    [Fact]
    public void Summary_shows_games_and_the_busiest_apps_with_their_limits()
    {
        var engine = new EnforcementEngine(null!, Policy.From(Response(gameLimit: 60, apps: new AppPolicy("paint", "Paint", "other", 180, false))), Noon);
        // Games 300 s are 5 minutes of 60; paint 7500 s are 2 h 05 min of its 180-minute limit.
        engine.MergeServerTotals(new DayTotals("2026-12-18", 300, [new("paint", 7500), new("calc", 20), new("notepad", 600)]));

        // Lines are the games first, then apps from the most time down; notepad has no limit and
        // calc's 20 seconds are not shown.
        Assert.Equal(["Игры: 5 мин из 1 ч", "Paint: 2 ч 05 мин из 3 ч", "notepad: 10 мин"], engine.Summary());
    }
}
