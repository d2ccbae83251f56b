/*
 * Decides whether to request a newer agent version. Each check in ShouldRequest can veto the
 * request, and only the last one applies the games rule.
 */
using KidsTime.Shared;

namespace KidsTime.Agent.Core;

public static class UpdatePlanner
{
    public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromHours(24);

    public const int MaxAttempts = 3;

    public static bool ShouldRequest(
        AgentUpdate update,
        string currentVersion,
        bool gamesRunning,
        UpdateRequest? pending,
        UpdateResult? lastResult,
        DateTime now)
    {
        if (!IsNewer(update.Version, currentVersion)) return false;
        // A pending request for this version suppresses a new one, unless an adult now asks and
        // the pending one was not forced.
        if (pending is not null && pending.Version == update.Version &&
            (pending.Forced || !update.Requested))
            return false;
        // A failure at 10:00 blocks retries until 10:00 the next day.
        if (lastResult is { Ok: false } r &&
            r.Version == update.Version &&
            now - r.At < RetryAfterFailure)
            return false;

        return update.Requested || !gamesRunning;
    }

    public static bool IsNewer(string candidate, string current)
        => Version.TryParse(candidate, out var a) &&
           Version.TryParse(current, out var b) &&
           a > b;
}
