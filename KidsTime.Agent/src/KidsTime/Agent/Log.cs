/*
 * The agent's log: timestamped lines in one file. A problem that repeats under the same key with
 * the same text is written once, so a retry loop does not fill the file.
 */
namespace KidsTime.Agent;

public static class Log
{
    static readonly Dictionary<string, string> Problems = [];
    static string? path;

    public static void Init(string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        path = file;
    }

    public static void Info(string message) => Write(message);

    public static void Problem(string key, string message)
    {
        lock (Problems)
        {
            if (Problems.TryGetValue(key, out var last) && last == message) return;
            Problems[key] = message;
        }
        Write($"проблема ({key}): {message}");
    }

    internal static void Append(string file, string message)
    {
        lock (Problems) File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
    }

    static void Write(string message)
    {
        if (path != null) Append(path, message);
    }
}
