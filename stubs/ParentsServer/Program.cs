/*
 * Stand-in for the parents' server, which is not part of this code: a small working replacement
 * with the routes the agent calls (pairing, sync, the latest release and its download).
 * What the parent decides lives in DATA/settings.json and is read afresh on each request; what the
 * server learns (used codes, machines, their new apps and reports) is kept in DATA/state.json.
 *   dotnet run --project stubs/ParentsServer -- --urls http://127.0.0.1:5080 --data DIR
 */
using System.Security.Cryptography;
using System.Text.Json;
using KidsTime.Shared;

var builder = WebApplication.CreateBuilder(args);
var data = Path.GetFullPath(builder.Configuration["data"] ?? "server-data");
var app = builder.Build();
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
var gate = new object();

T Read<T>(string name) where T : new() =>
    File.Exists(Path.Combine(data, name)) ? JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(data, name)), json)! : new T();

void Save(ServerState state)
{
    Directory.CreateDirectory(data);
    File.WriteAllText(Path.Combine(data, "state.json"), JsonSerializer.Serialize(state, json));
}

AgentRelease? Release(HttpRequest http, Settings settings)
{
    if (settings.ReleaseVersion == null || settings.ReleaseFile == null) return null;
    var path = Path.Combine(data, settings.ReleaseFile);
    var bytes = File.ReadAllBytes(path);
    return new AgentRelease(settings.ReleaseVersion, $"{http.Scheme}://{http.Host}/api/agent/download/{Path.GetFileName(path)}",
        Convert.ToHexString(SHA256.HashData(bytes)), bytes.Length, File.GetLastWriteTimeUtc(path));
}

app.MapPost("/api/pair", (PairRequest request) =>
{
    lock (gate)
    {
        var state = Read<ServerState>("state.json");
        if (!Read<Settings>("settings.json").PairingCodes.Contains(request.Code) || state.UsedCodes.Contains(request.Code))
            return Results.NotFound();
        var machine = new Machine { Id = Guid.NewGuid(), Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), Name = request.MachineName };
        state.UsedCodes.Add(request.Code);
        state.Machines.Add(machine);
        Save(state);
        return Results.Ok(new PairResponse(machine.Id, machine.Token, machine.Name));
    }
});

app.MapPost("/api/sync", (HttpRequest http, SyncRequest report) =>
{
    lock (gate)
    {
        var settings = Read<Settings>("settings.json");
        var state = Read<ServerState>("state.json");
        var header = http.Headers.Authorization.ToString();
        var machine = state.Machines.FirstOrDefault(m => header.StartsWith("Bearer ") && m.Token == header[7..]);
        if (machine == null) return Results.Unauthorized();
        if (!AccessModes.IsValid(settings.Mode) || settings.Apps.Any(a => !AppCategories.IsValid(a.Category)))
            return Results.Problem("settings.json: unknown mode or app category");

        var key = $"{machine.Id}/{report.WindowsUser}/{report.Day}";
        var old = state.Reports.GetValueOrDefault(key) ?? new DayTotals(report.Day, 0, []);
        var seconds = old.Apps.ToDictionary(a => a.ExeName, a => a.Seconds);
        foreach (var row in report.Apps) seconds[row.ExeName] = Math.Max(seconds.GetValueOrDefault(row.ExeName), row.Seconds);
        var today = new DayTotals(report.Day, Math.Max(old.GameSeconds, report.GameSeconds), [.. seconds.Select(p => new AppSeconds(p.Key, p.Value))]);
        state.Reports[key] = today;

        foreach (var row in report.Apps.Where(r => !settings.Apps.Concat(machine.NewApps).Any(a => a.ExeName == r.ExeName)))
            machine.NewApps.Add(new AppPolicy(row.ExeName, row.DisplayName, AppCategories.New, null, false));
        var apps = settings.Apps.Concat(machine.NewApps).ToList();
        var fingerprint = JsonSerializer.Serialize(new { settings.Mode, settings.DailyGameLimitMinutes, apps, settings.NightFrom, settings.NightTo });
        if (fingerprint != machine.PolicyFingerprint)
        {
            machine.PolicyVersion++;
            machine.PolicyFingerprint = fingerprint;
        }
        Save(state);

        var release = Release(http, settings);
        var update = release != null && Version.TryParse(release.Version, out var offered) &&
                     Version.TryParse(report.AgentVersion, out var running) && offered > running
            ? new AgentUpdate(release.Version, release.Url, release.Sha256, release.Size, settings.UpdateRequested)
            : null;
        return Results.Ok(new SyncResponse(machine.PolicyVersion, machine.Name, settings.Mode, settings.DailyGameLimitMinutes,
            apps, today, DateTimeOffset.Now, update, settings.NightFrom, settings.NightTo));
    }
});

app.MapGet("/api/agent/release", (HttpRequest http) =>
    Release(http, Read<Settings>("settings.json")) is { } release ? Results.Ok(release) : Results.NotFound());

app.MapGet("/api/agent/download/{name}", (string name) =>
    Read<Settings>("settings.json").ReleaseFile is { } file && Path.GetFileName(file) == name
        ? Results.File(Path.Combine(data, file), "application/octet-stream", name)
        : Results.NotFound());

app.Run();

/// <summary>What the parent decides, in DATA/settings.json.</summary>
sealed class Settings
{
    public List<string> PairingCodes { get; init; } = [];
    public string Mode { get; init; } = AccessModes.Blacklist;
    public int? DailyGameLimitMinutes { get; init; }
    public List<AppPolicy> Apps { get; init; } = [];
    public string? NightFrom { get; init; }
    public string? NightTo { get; init; }
    public string? ReleaseVersion { get; init; }
    public string? ReleaseFile { get; init; }
    public bool UpdateRequested { get; init; }
}

/// <summary>What the server has learned, in DATA/state.json.</summary>
sealed class ServerState
{
    public List<string> UsedCodes { get; set; } = [];
    public List<Machine> Machines { get; set; } = [];
    public Dictionary<string, DayTotals> Reports { get; set; } = [];
}

sealed class Machine
{
    public Guid Id { get; set; }
    public string Token { get; set; } = "";
    public string Name { get; set; } = "";
    public List<AppPolicy> NewApps { get; set; } = [];
    public int PolicyVersion { get; set; }
    public string PolicyFingerprint { get; set; } = "";
}
