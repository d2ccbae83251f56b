using KidsTime.Shared;

namespace KidsTime.Agent.Core;

/// <summary>
/// A pending self-update. <c>Attempts</c> counts tries so far. Equality by value: the same update re-arriving is recognized as the same request.
/// </summary>
public sealed record UpdateRequest(string Version, string Url, string Sha256, long Size, DateTime RequestedAt, bool Forced, int Attempts)
{
    public static UpdateRequest From(AgentUpdate update, DateTime now, int attempts = 0) =>
        new(update.Version, update.Url, update.Sha256, update.Size, now, update.Requested, attempts);
}
