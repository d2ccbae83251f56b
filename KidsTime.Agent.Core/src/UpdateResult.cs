namespace KidsTime.Agent.Core;

/// <summary>The agent's report on how an update request went.</summary>
public sealed record UpdateResult(string Version, bool Ok, string Message, DateTime At);
