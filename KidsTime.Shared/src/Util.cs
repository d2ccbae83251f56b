/*
 * Reduces executable paths to lowercase bare names, and turns user names into hyphenated tokens
 * safe for file names.
 */
namespace KidsTime.Shared;
public static class ExeNames
{
    public const int MaxLength = 120;

    /// <summary>
    /// Example: " C:\Games\Foo.EXE " becomes "foo". Blank input returns an empty string, and
    /// results are cut to 120 characters.
    /// </summary>
    public static string Normalize(string nameOrPath)
    {
        if (string.IsNullOrWhiteSpace(nameOrPath)) return "";
        var s = nameOrPath.Trim();
        var sep = s.LastIndexOfAny(new[] { '\\', '/' });
        if (sep >= 0) s = s[(sep + 1)..];
        if (s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) s = s[..^4];
        s = s.Trim().ToLowerInvariant();
        return s.Length > MaxLength ? s[..MaxLength] : s;
    }
}

public static class FileNames
{
    /// <summary>
    /// Null is treated as empty, and every non-letter, non-digit becomes a hyphen before edge
    /// hyphens are trimmed; "Ann B." gives "ann-b", and an empty result becomes "user".
    /// </summary>
    public static string SafeUser(string user) =>
        new string((user ?? "").ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-') is { Length: > 0 } s ? s : "user";
}
