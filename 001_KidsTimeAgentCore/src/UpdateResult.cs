namespace KidsTime.Agent.Core;

/// <summary>Feedback klienta o wykonaniu requestu update.</summary>
public sealed record UpdateResult(string Version, bool Ok, string Message, DateTime At);
