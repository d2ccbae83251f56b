using System.Collections.Generic;

namespace KidsTime.Agent.Core;

/// <summary>What one tick decided. No IO — the agent carries it out.</summary>
public sealed record TickResult(IReadOnlyList<Closure> Closures, IReadOnlyList<Notice> Notices, bool Sleep = false);
