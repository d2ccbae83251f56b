/*
 * Starts the agent for one Windows user: parses flags, then runs the updater, runs only the
 * pairing dialog, or starts the tray agent. The order of these steps matters. The update path
 * returns before logging starts. The user override is applied before the single-instance mutex and
 * per-user paths are built. An unpaired PC is paired only from an elevated process.
 */
using System.Security.Principal;
using KidsTime.Agent;
using KidsTime.Agent.Ui;

internal static class Program
{
    static int Main(string[] args)
    {
        var options = Options.Parse(args);
        ApplicationConfiguration.Initialize();

        var files = new AgentFiles(options.DataRoot ?? AgentFiles.DefaultRoot);
        if (options.Update)
        {
            // Blocks on the async updater and returns its exit code directly, so logging and the
            // single-instance check never run on this path.
            return Updater.RunAsync(files, options.Server).GetAwaiter().GetResult();
        }

        Log.Init(files.LogFile);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Info($"необработанная ошибка: {e.ExceptionObject}");
        Application.ThreadException += (_, e) => Log.Info($"ошибка интерфейса: {e.Exception}");

        static bool IsAdministrator()
        {
            using var identity = WindowsIdentity.GetCurrent();
            // True only when some claim of the current identity carries exactly this SID value.
            return identity.Claims.Any(claim => claim.Value == "S-1-5-32-544");
        }

        if (options.PairOnly)
        {
            // Server precedence is the --server argument, then the saved device's URL, then the
            // built-in default.
            var server = options.Server ?? files.LoadDevice()?.ServerUrl ?? "https://kidstime.example";
            using var pairing = new PairingForm(files, server);
            return pairing.ShowDialog() == DialogResult.OK ? 0 : 1;
        }
        if (!string.IsNullOrEmpty(options.User))
        {
            AgentFiles.UserOverride = options.User;
        }

        // The name includes the Windows user after any --user override, so each user in a session
        // gets one copy. A second copy exits with 0, and the mutex is held until Main returns.
        using var mutex = new Mutex(true, @"Local\KidsTimeAgent-" + AgentFiles.WindowsUser, out var first);
        if (!first) return 0;

        var device = files.LoadDevice();
        if (device == null)
        {
            // The per-user agent belongs to a child and must never turn into a
            // setup wizard. Only the elevated installer's launch (and an
            // elevated manual `--pair`, handled above) may connect the PC.
            if (!IsAdministrator())
            {
                Log.Problem("unpaired", "компьютер ещё не подключён — жду, пока родитель запустит установку");
                return 0;
            }

            using var pairing = new PairingForm(files, options.Server ?? "https://kidstime.example");
            if (pairing.ShowDialog() != DialogResult.OK) return 1;
            // Re-reads what the dialog should have saved; an OK result with no device file still
            // ends with exit code 1.
            device = files.LoadDevice();
            if (device == null) return 1;
        }

        var service = new AgentService(files, device);
        Application.Run(new TrayContext(service));
        return 0;
    }
}

internal sealed record Options(bool PairOnly, bool Update, string? Server, string? DataRoot, string? User)
{
    public static Options Parse(string[] args) => new(
        args.Any(a => string.Equals(a, "--pair", StringComparison.OrdinalIgnoreCase)),
        args.Any(a => string.Equals(a, "--update", StringComparison.OrdinalIgnoreCase)),
        Value(args, "--server"),
        Value(args, "--data"),
        Value(args, "--user"));

    static string? Value(string[] values, string name)
    {
        // Names match case-insensitively and the first occurrence wins; a flag given as the last
        // argument yields null.
        var index = Array.FindIndex(values, arg => string.Equals(arg, name, StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index + 1 < values.Length ? values[index + 1] : null;
    }
}

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
