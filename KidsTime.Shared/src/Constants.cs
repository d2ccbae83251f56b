/*
 * Fixed lowercase string values for app categories and access modes, each with a check for allowed
 * values.
 */
namespace KidsTime.Shared;

public static class AppCategories
{
    public const string New = "new";
    public const string Game = "game";
    public const string Other = "other";

    /// <summary>
    /// Matching is exact and case-sensitive, so "Game" or null returns false.
    /// </summary>
    public static bool IsValid(string value) => value is New or Game or Other;
}

public static class AccessModes
{
    public const string Blacklist = "blacklist";
    public const string Whitelist = "whitelist";

    public static bool IsValid(string value) => value is Blacklist or Whitelist;
}
