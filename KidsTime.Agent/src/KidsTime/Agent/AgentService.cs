/*
 * Joins the rules engine to this PC for one Windows user. Tick hands the user's live processes to
 * the engine, closes what it says, puts the PC to sleep at night and saves the state and enforce
 * files. Sync reports today's usage to the parents' server and takes its policy, totals and update
 * offer; without an answer the saved policy stays in force.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using KidsTime.Agent.Core;
using KidsTime.Shared;

namespace KidsTime.Agent;

public sealed class AgentService
{
    public static readonly string Version = typeof(AgentService).Assembly.GetName().Version!.ToString(3);
    /// <summary>
    /// One client is shared by sync, pairing and the updater. A request that runs past 30 seconds
    /// ends in TaskCanceledException, which each caller catches.
    /// </summary>
    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    readonly AgentFiles files;
    readonly DeviceConfig device;
    readonly EnforcementEngine engine;
    /// <summary>
    /// These are the processes seen by the latest tick. SyncAsync checks them to learn whether a
    /// game is running before it asks for an update.
    /// </summary>
    IReadOnlyList<RunningApp> lastRunning = [];
    DateTime lastTick;
    string connection = "подключаюсь…";

    public AgentService(AgentFiles files, DeviceConfig device)
    {
        this.files = files;
        this.device = device;
        // Starting the clock at construction means the first tick charges only the seconds since
        // the service was created.
        lastTick = DateTime.Now;
        // On a first run there is no state file, so LoadState yields null and the engine receives
        // that null. The saved policy, or Policy.Empty, is in force from the start.
        engine = new EnforcementEngine(files.LoadState()!, files.LoadPolicy(), lastTick);
    }

    public TickResult Tick() => Tick(RunningApps(), DateTime.Now);

    public TickResult Tick(IReadOnlyList<RunningApp> running, DateTime now)
    {
        // The seconds passed to the engine are the wall-clock gap since the previous tick. Ticks
        // at 10:00:00 and 10:00:05 give 5.
        var result = engine.Tick(running, now, (now - lastTick).TotalSeconds);
        lastTick = now;
        lastRunning = running;

        foreach (var closure in result.Closures)
        {
            try
            {
                using var process = Process.GetProcessById(closure.Pid);
                // CloseMainWindow only asks the main window to close. It does not kill the
                // process, and it does nothing when the process has no main window.
                process.CloseMainWindow();
            }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException)
            {
                // The process has already ended.
            }
        }
        foreach (var notice in result.Notices) Log.Info($"{notice.Title}: {notice.Text}");
        if (result.Sleep)
        {
            Log.Info("ночной режим: усыпляю компьютер");
            // The two false arguments mean the suspend is not forced and wake events stay enabled.
            Application.SetSuspendState(PowerState.Suspend, false, false);
        }

        files.SaveState(engine.State);
        // State and enforce files are written after every tick. Closures are reduced to distinct
        // exe names, so two closed "game" processes are listed as one "game".
        files.SaveEnforce(new EnforceState(now, [.. result.Closures.Select(closure => closure.ExeName).Distinct()], result.Sleep));
        return result;
    }

    public async Task SyncAsync()
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, device.ServerUrl.TrimEnd('/') + "/api/sync")
            {
                Content = JsonBody(engine.BuildReport(Version, AgentFiles.WindowsUser)),
            };
            // The machine token saved at pairing identifies this PC to the server.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", device.MachineToken);
            using var response = await Http.SendAsync(request);
            // A non-success status throws HttpRequestException, which the catch below turns into
            // the offline status.
            response.EnsureSuccessStatusCode();
            var sync = JsonSerializer.Deserialize<SyncResponse>(await response.Content.ReadAsStringAsync(), AgentFiles.Json)!;

            var now = DateTime.Now;
            // The policy file is saved before the engine takes the new policy, so a restart starts
            // from what the server last sent.
            files.SavePolicy(sync);
            engine.UpdatePolicy(Policy.From(sync));
            engine.MergeServerTotals(sync.Today);
            // Game detection uses the policy just received, so a newly categorised game already
            // counts here.
            var gamesRunning = lastRunning.Any(app => engine.Policy.CategoryOf(app.ExeName) == AppCategories.Game);
            // ShouldRequest also sees the pending request and the last result, so a request is
            // written only when the planner agrees.
            if (sync.Update is { } update &&
                UpdatePlanner.ShouldRequest(update, Version, gamesRunning, files.LoadUpdateRequest(), files.LoadUpdateResult(), now))
            {
                files.SaveUpdateRequest(UpdateRequest.From(update, now));
                Log.Info($"запрошено обновление до {update.Version}");
            }
            connection = "на связи";
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Only network, timeout and JSON failures land here. Any other exception reaches the
            // caller, and the engine keeps its previous policy.
            connection = "нет связи, действуют сохранённые правила";
            Log.Problem("sync", $"нет связи с сервером родителей: {e.Message}");
        }
    }

    /// <summary>
    /// The device name falls back to the one in device.json when the policy's name is empty.
    /// Enforcing is true whenever the policy is not Policy.Empty.
    /// </summary>
    public AgentStatus Status() => new(
        engine.Policy.DeviceName is { Length: > 0 } name ? name : device.MachineName,
        engine.Policy != Policy.Empty,
        connection,
        engine.Summary());

    internal static StringContent JsonBody(object value) =>
        new(JsonSerializer.Serialize(value, AgentFiles.Json), Encoding.UTF8, "application/json");

    static List<RunningApp> RunningApps()
    {
        using var self = Process.GetCurrentProcess();
        var apps = new List<RunningApp>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    // The agent's own process and processes in other Windows sessions are skipped,
                    // so only this user's session is examined.
                    if (process.Id == self.Id || process.SessionId != self.SessionId) continue;
                    string? path = null;
                    var displayName = process.ProcessName;
                    try
                    {
                        // MainModule can throw for protected processes. In that case path stays
                        // null and the display name stays the process name.
                        path = process.MainModule?.FileName;
                        if (process.MainModule?.FileVersionInfo.FileDescription is { Length: > 0 } description) displayName = description;
                    }
                    catch (Exception)
                    {
                        // Another user's or a protected process: its name is enough.
                    }
                    // An app counts as having a window when its main window handle is non-zero.
                    apps.Add(new RunningApp(process.Id, ExeNames.Normalize(process.ProcessName), displayName, path, process.MainWindowHandle != IntPtr.Zero));
                }
                catch (InvalidOperationException)
                {
                    // The process ended while being looked at.
                }
            }
        }
        return apps;
    }
}
