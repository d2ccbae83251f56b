/*
 * Immutable request and response records: pairing sends a code, machine name and version and gets
 * a machine id and token; sync sends a day's game seconds and per-app seconds.
 */
namespace KidsTime.Shared;

public sealed record PairRequest(string Code, string MachineName, string AgentVersion);

public sealed record PairResponse(Guid MachineId, string MachineToken, string MachineName);

public sealed record AppUsageReport(string ExeName, string DisplayName, string ExePath, int Seconds);

public sealed record SyncRequest(
    string Day,
    int GameSeconds,
    List<AppUsageReport> Apps,
    string AgentVersion,
    string WindowsUser);

public sealed record AppPolicy(
    string ExeName,
    string DisplayName,
    string Category,
    int? DailyLimitMinutes,
    bool Blocked);

public sealed record AppSeconds(string ExeName, int Seconds);

public sealed record DayTotals(string Day, int GameSeconds, List<AppSeconds> Apps);
