namespace KidsTime.Agent.Core;

/// <summary>An app the agent closes, politely through its window, and why.</summary>
public sealed record Closure(int Pid, string ExeName, string DisplayName, CloseReason Reason);
