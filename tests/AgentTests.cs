/*
 * Runs the agent's pieces end to end against LocalServer, a local HTTP server that answers each
 * path and body with a status and payload and records every request. Each test gets a fresh
 * temporary root for user "kid". The tests check pairing, duplicate-problem logging, closing a
 * real blocked process on tick, sync with and without a server, and the updater's nightly install,
 * checksum refusal and give-up after the last attempt.
 */
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows.Forms;
using KidsTime.Agent;
using KidsTime.Agent.Core;
using KidsTime.Agent.Ui;
using KidsTime.Shared;
using Microsoft.CSharp;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KidsTime.Tests;

public class AgentTests
{
    /// <summary>
    /// Nothing is expected to answer at this address, so a sync sent to it fails.
    /// </summary>
    static readonly DeviceConfig Device = new("http://127.0.0.1:9", Guid.NewGuid(), "token", "vm");

    static AgentFiles Files()
    {
        AgentFiles.UserOverride = "kid";
        return new AgentFiles(Path.Combine(Path.GetTempPath(), "kidstime-" + Guid.NewGuid()));
    }

    [Fact]
    public async Task Pairing_saves_the_device_only_for_a_code_the_server_takes()
    {
        var id = Guid.NewGuid();
        using var server = new LocalServer((_, body) => body.Contains("\"123456\"") ? (200, new PairResponse(id, "secret", "vm")) : (404, null));
        var files = Files();
        using var form = new PairingForm(files, server.Url);
        // Clearing the context lets awaits inside PairAsync continue without the form's message
        // loop, which the test never runs.
        SynchronizationContext.SetSynchronizationContext(null);

        await form.PairAsync(" ");
        await form.PairAsync("000000");
        // A blank code sends nothing and a wrong one sends one request, so exactly one request is
        // recorded.
        Assert.Single(server.Requests);
        Assert.Null(files.LoadDevice());
        Assert.NotEqual(DialogResult.OK, form.DialogResult);

        await form.PairAsync("123456");
        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.Equal(new DeviceConfig(server.Url, id, "secret", "vm"), files.LoadDevice());
    }

    [Fact]
    public void Log_writes_a_repeating_problem_once()
    {
        var path = Path.Combine(Files().StateFolder, "agent.log");
        Log.Init(path);
        Log.Problem("sync", "нет связи");
        Log.Problem("sync", "нет связи");
        Log.Problem("sync", "сервер ответил 500");
        Log.Info("готово");
        Assert.Equal(3, File.ReadAllLines(path).Length);
    }

    [Fact]
    public void Tick_closes_a_blocked_process_and_saves_state_and_enforce_files()
    {
        var files = Files();
        var exe = Path.Combine(files.Root, "ktblocked");
        Directory.CreateDirectory(files.Root);
        // A copy of sleep under a blocked name gives a process whose name matches the policy.
        File.Copy("/bin/sleep", exe);
        files.SavePolicy(EngineTests.Response(apps: new AppPolicy("ktblocked", "Blocked", "other", null, true)));
        using var child = Process.Start(exe, "30");
        var service = new AgentService(files, Device);

        var result = service.Tick();

        Assert.Contains(result.Closures, closure => closure.Pid == child.Id);
        Assert.True(child.WaitForExit(5000));
        Assert.Equal(["ktblocked"], Read(files.EnforceFile).CloseExes);
        // The state records the shown notice under "exe:DisplayName".
        Assert.Contains("ktblocked:Blocked", files.LoadState()!.Shown);
    }

    [Fact]
    public async Task Sync_reports_usage_and_takes_policy_totals_and_update()
    {
        var files = Files();
        var day = EnforcementEngine.DayOf(DateTime.Now);
        // The server reports 1200 s for paint against a 60-minute limit, which the summary shows
        // as "Paint: 20 мин из 1 ч".
        var response = EngineTests.Response(apps: new AppPolicy("paint", "Paint", "other", 60, false)) with
        {
            Today = new DayTotals(day, 0, [new("paint", 1200)]),
            Update = new AgentUpdate("9.0.0", "http://server/setup.exe", "ab", 1, false),
        };
        using var server = new LocalServer((_, _) => (200, response));
        var service = new AgentService(files, Device with { ServerUrl = server.Url });
        service.Tick([new RunningApp(1, "paint", "Paint", null)], DateTime.Now);

        await service.SyncAsync();

        var request = Assert.Single(server.Requests);
        Assert.Equal(("/api/sync", "Bearer token"), (request.Path, request.Authorization));
        Assert.Contains("\"paint\"", request.Body);
        var status = service.Status();
        Assert.Equal(("Детский ПК", true, "на связи"), (status.DeviceName, status.Enforcing, status.Connection));
        Assert.Equal(["Игры: 0 мин", "Paint: 20 мин из 1 ч"], status.Summary);
        Assert.Equal(1, files.LoadPolicy().Version);
        Assert.Equal("9.0.0", files.LoadUpdateRequest()!.Version);
    }

    [Fact]
    public async Task Without_the_server_the_saved_policy_stays_in_force()
    {
        var files = Files();
        files.SavePolicy(EngineTests.Response(apps: new AppPolicy("tiktok", "TikTok", "other", null, true)));
        var service = new AgentService(files, Device);

        await service.SyncAsync();

        Assert.Equal("нет связи, действуют сохранённые правила", service.Status().Connection);
        Assert.True(service.Status().Enforcing);
        // Pid -1 matches no process, so closing it is swallowed, yet the closure is still
        // reported.
        Assert.Single(service.Tick([new RunningApp(-1, "tiktok", "TikTok", null)], DateTime.Now).Closures);
    }

    [Fact]
    public async Task Updater_installs_a_newer_release_once_a_night()
    {
        var files = Files();
        var setup = SetupProgram(files.Root);
        var url = "";
        // The release URL must include the server's own address, so url is filled in after the
        // server starts and read when the handler runs.
        using var server = new LocalServer((path, _) => path == "/api/agent/release"
            ? (200, new AgentRelease("9.0.0", url + "/api/agent/download/setup.exe", Sha256(setup), setup.Length, DateTimeOffset.Now))
            : (200, setup));
        url = server.Url;

        Assert.Equal(0, await Updater.RunAsync(files, server.Url));
        Assert.Equal(0, await Updater.RunAsync(files, server.Url));

        // Only two requests appear, because the second run falls inside the day after the saved
        // check.
        Assert.Equal(["/api/agent/release", "/api/agent/download/setup.exe"], server.Requests.Select(r => r.Path));
        Assert.Equal(("9.0.0", true), (files.LoadUpdateResult()!.Version, files.LoadUpdateResult()!.Ok));
        Assert.Contains("setup ok", File.ReadAllText(files.UpdateSetupLog));
    }

    [Fact]
    public async Task Updater_refuses_a_download_that_does_not_match_and_gives_up_after_max_attempts()
    {
        var files = Files();
        var setup = SetupProgram(files.Root);
        using var server = new LocalServer((_, _) => (200, setup));
        // The hash "00" never matches, so install fails before setup runs and no setup log is
        // written.
        var request = new UpdateRequest("9.0.0", server.Url + "/setup.exe", "00", setup.Length, DateTime.Now, false, 0);
        files.SaveUpdateRequest(request);

        Assert.Equal(1, await Updater.RunAsync(files, server.Url));
        Assert.False(files.LoadUpdateResult()!.Ok);
        Assert.Equal(1, files.LoadUpdateRequest()!.Attempts);
        Assert.False(File.Exists(files.UpdateSetupLog));

        // At MaxAttempts - 1, one more failure reaches the limit, and the request is deleted.
        files.SaveUpdateRequest(request with { Attempts = UpdatePlanner.MaxAttempts - 1 });
        Assert.Equal(1, await Updater.RunAsync(files, server.Url));
        Assert.Null(files.LoadUpdateRequest());
    }

    static EnforceState Read(string path) => System.Text.Json.JsonSerializer.Deserialize<EnforceState>(File.ReadAllText(path), new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))!;

    /// <summary>
    /// The hash uses the same hex form that Updater computes.
    /// </summary>
    static string Sha256(byte[] bytes) => BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace("-", "");

    static byte[] SetupProgram(string folder)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "built-setup.exe");
        // A console program that prints "setup ok" and exits with 0 serves as the installer.
        var built = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = path },
            "class Setup { static void Main() { System.Console.WriteLine(\"setup ok\"); } }");
        Assert.Empty(built.Errors);
        return File.ReadAllBytes(path);
    }
}
