/*
 * Immutable records carrying a sync reply's policy, devices, apps, day totals and server time,
 * plus agent update and release metadata.
 */
namespace KidsTime.Shared;
public sealed record AgentUpdate(string Version, string Url, string Sha256, long Size, bool Requested);
/// <summary>
/// Update, NightFrom and NightTo are optional and default to null when not given.
/// </summary>
public sealed record SyncResponse(
    int PolicyVersion, string DeviceName, string Mode, int? DailyGameLimitMinutes,
    List<AppPolicy> Apps, DayTotals Today, DateTimeOffset ServerTime, AgentUpdate? Update = null,
    string? NightFrom = null, string? NightTo = null);
public sealed record AgentRelease(string Version, string Url, string Sha256, long Size, DateTimeOffset PublishedAt);
