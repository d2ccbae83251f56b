/*
 * Reasons for closing an app, plus notice kinds: warning or closed.
 */
namespace KidsTime.Agent.Core;

public enum CloseReason
{
    Blocked,
    NotAllowed,
    AppLimit,
    GamePool,
}

public enum NoticeKind
{
    Warning,
    Closed,
}
