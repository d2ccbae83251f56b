namespace KidsTime.Agent.Core;

/// <summary>
/// The state persisted to disk between restarts: the day's tallies. It holds no running session.
/// </summary>
public sealed class AgentState
{
    public string Day { get; set; } = "";
    public double GameSeconds { get; set; }
    public Dictionary<string, AppCounter> Apps { get; set; } = [];
    public HashSet<string> Shown { get; set; } = [];

    /// <summary>Night descent grace: until when a running game may finish before sleep. Null = no descent in progress.</summary>
    public DateTime? NightGraceUntil { get; set; }

    /// <summary>When the agent put the machine to sleep for the night. Null = not yet.</summary>
    public DateTime? NightSleepAt { get; set; }
}
