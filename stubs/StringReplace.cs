/*
 * Stand-in for string.Replace(string, string, StringComparison), which net48 lacks (AgentFiles.LoadDevice calls it).
 */
namespace System;

internal static class StringReplace
{
    public static string Replace(this string text, string oldValue, string newValue, StringComparison comparison)
    {
        var result = new Text.StringBuilder();
        var start = 0;
        // Unlike .NET, an empty oldValue is not rejected with ArgumentException here.
        for (var at = text.IndexOf(oldValue, comparison); at >= 0; at = text.IndexOf(oldValue, start, comparison))
        {
            result.Append(text, start, at - start).Append(newValue);
            start = at + oldValue.Length;
        }
        return result.Append(text, start, text.Length - start).ToString();
    }
}
