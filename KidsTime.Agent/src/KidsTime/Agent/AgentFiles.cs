/*
 * Keeps the agent's data under one root folder. A shared device.json sits beside per-user state,
 * policy and enforce files named from the current Windows user, plus shared log, update
 * request/result files and a nightly-check timestamp. All JSON passes through one reader, which
 * treats a missing or unreadable file as absent, and one writer, which replaces the target through
 * a temporary file. Paths are recomputed on every access, so they follow UserOverride whenever it
 * is set.
 */
using System.Text.Json;
using KidsTime.Shared;
using KidsTime.Agent.Core;

namespace KidsTime.Agent;

public sealed record DeviceConfig(string ServerUrl, Guid MachineId, string MachineToken, string MachineName);

public sealed class AgentFiles
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    public AgentFiles(string root) => Root = root;
    public static string DefaultRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KidsTime");
    /// <summary>
    /// When set, UserOverride replaces the logged-in name in every per-user path and in the
    /// instance mutex name used by Program.
    /// </summary>
    public static string WindowsUser => UserOverride ?? Environment.UserName;
    public static string? UserOverride { get; set; }
    public string Root { get; }
    public string DeviceFile => Path.Combine(Root, "device.json");
    public string StateFolder => Path.Combine(Root, "state");
    public string StateFile => Path.Combine(StateFolder, "state-" + FileNames.SafeUser(WindowsUser) + ".json");
    public string PolicyFile => Path.Combine(StateFolder, "policy-" + FileNames.SafeUser(WindowsUser) + ".json");
    public string LogFile => Path.Combine(StateFolder, "agent.log");
    public string EnforceFile => Path.Combine(StateFolder, "enforce-" + FileNames.SafeUser(WindowsUser) + ".json");

    public void SaveEnforce(EnforceState state) => Write(EnforceFile, state);
    public string UpdateRequestFile => Path.Combine(StateFolder, "update-request.json");
    public string UpdateResultFile => Path.Combine(StateFolder, "update-result.json");
    public string UpdatesFolder => Path.Combine(StateFolder, "updates");
    public string UpdateLogFile => Path.Combine(StateFolder, "update.log");
    public string UpdateSetupLog => Path.Combine(StateFolder, "update-setup.log");
    string NightlyCheckFile => Path.Combine(StateFolder, "update-check.txt");

    public UpdateRequest? LoadUpdateRequest() => Read<UpdateRequest>(UpdateRequestFile);
    public void SaveUpdateRequest(UpdateRequest request) => Write(UpdateRequestFile, request);
    public void DeleteUpdateRequest()
    {
        // Any failure is swallowed, so callers never get an exception from deleting the request.
        try { File.Delete(UpdateRequestFile); }
        catch { }
    }

    public UpdateResult? LoadUpdateResult() => Read<UpdateResult>(UpdateResultFile);
    public void SaveUpdateResult(UpdateResult result) => Write(UpdateResultFile, result);

    public DateTime LastNightlyCheck()
    {
        // A missing or unparsable file gives DateTime.MinValue, which is earlier than any real
        // saved check.
        return File.Exists(NightlyCheckFile) && DateTime.TryParse(File.ReadAllText(NightlyCheckFile), out var when)
            ? when
            : DateTime.MinValue;
    }

    public void SaveNightlyCheck(DateTime at)
    {
        Directory.CreateDirectory(StateFolder);
        // The round-trip "O" format keeps full precision and the DateTime kind, so
        // LastNightlyCheck can parse it back.
        File.WriteAllText(NightlyCheckFile, at.ToString("O"));
    }

    public DeviceConfig? LoadDevice()
    {
        var device = Read<DeviceConfig>(DeviceFile);
        if (device != null && device.ServerUrl.Contains("://kidtime.", StringComparison.OrdinalIgnoreCase))
        {
            device = device with { ServerUrl = device.ServerUrl.Replace("://kidtime.", "://kidstime.", StringComparison.OrdinalIgnoreCase) };
        }
        return device;
    }
    public void SaveDevice(DeviceConfig device) => Write(DeviceFile, device);
    public AgentState? LoadState() => Read<AgentState>(StateFile);
    public void SaveState(AgentState state) => Write(StateFile, state);
    /// <summary>
    /// A missing or unreadable policy file yields Policy.Empty rather than null, so callers always
    /// receive a policy.
    /// </summary>
    public Policy LoadPolicy() => Read<SyncResponse>(PolicyFile) is { } response ? Policy.From(response) : Policy.Empty;
    public void SavePolicy(SyncResponse response) => Write(PolicyFile, response);

    static T? Read<T>(string path)
    {
        // Any exception, such as denied access or bad JSON, returns default, so a corrupt file
        // looks the same as no file.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : default; }
        catch { return default; }
    }

    static void Write<T>(string path, T value)
    {
        // Creating the folder first lets the very first save on a fresh machine succeed.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Json));
        // The value is fully written to a .tmp file first and then moved over the target with
        // overwrite, so the target is replaced in one step. A .tmp file left by a failed write is
        // overwritten on the next save.
        File.Move(temp, path, true);
    }
}

public sealed record AgentStatus(string DeviceName, bool Enforcing, string Connection, IReadOnlyList<string> Summary);
