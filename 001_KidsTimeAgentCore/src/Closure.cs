namespace KidsTime.Agent.Core;

/// <summary>What the terminator does: close a window, politely.</summary>
public sealed record Closure(int Pid, string ExeName, string DisplayName, CloseReason Reason);
