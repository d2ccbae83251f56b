/*
 * Turns a server SyncResponse into the agent's immutable policy, indexing apps by exe name and
 * parsing optional night-window times. CategoryOf then classifies any exe, and HasNight tells
 * whether the window applies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KidsTime.Shared;

namespace KidsTime.Agent.Core;

/// <summary>What the agent enforces — mirror of the server's SyncResponse.</summary>
public sealed record Policy(
    int Version,
    string DeviceName,
    string Mode,
    int? DailyGameLimitMinutes,
    IReadOnlyDictionary<string, AppPolicy> Apps,
    TimeOnly? NightFrom = null,
    TimeOnly? NightTo = null)
{
    /// <summary>
    /// Version 0, blacklist mode, no daily limit, no apps and no night window.
    /// </summary>
    public static readonly Policy Empty = new(0, "", AccessModes.Blacklist, null,
        new Dictionary<string, AppPolicy>());

    /// <summary>
    /// Grouping first keeps only the first entry for a repeated exe name, so ToDictionary never
    /// throws on a duplicate key.
    /// </summary>
    public static Policy From(SyncResponse response) =>
        new(response.PolicyVersion,
            response.DeviceName,
            response.Mode,
            response.DailyGameLimitMinutes,
            response.Apps.GroupBy(app => app.ExeName).ToDictionary(group => group.Key, group => group.First()),
            ParseTime(response.NightFrom),
            ParseTime(response.NightTo));

    /// <summary>A night window is set when both ends are known and differ.</summary>
    public bool HasNight =>
        NightFrom is { } from && NightTo is { } to && from != to;

    /// <summary>
    /// Only exact "HH:mm" text such as "21:30" parses; null or other input gives null, which leaves
    /// HasNight false.
    /// </summary>
    private static TimeOnly? ParseTime(string value) =>
        TimeOnly.TryParseExact(value, "HH:mm", null, DateTimeStyles.None, out var time) ? time : null;

    /// <summary>Lookup by exe name. Unknown = "new".</summary>
    public string CategoryOf(string exeName) =>
        Apps.TryGetValue(exeName, out var app) ? app.Category : AppCategories.New;
}
