namespace KidsTime.Agent.Core;

/// <summary>What the agent shows the child: a title and a text, warning or closed.</summary>
public sealed record Notice(NoticeKind Kind, string Title, string Text);
