namespace KidsTime.Agent.Core;

/// <summary>What the agent shows the minor: a fact plus its relay. Relay coverage is the product.</summary>
public sealed record Notice(NoticeKind Kind, string Title, string Text);
