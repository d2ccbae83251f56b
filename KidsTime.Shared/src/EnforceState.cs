/*
 * Immutable record pairing a write timestamp with executables to close and a sleep flag.
 */
namespace KidsTime.Shared;

public sealed record EnforceState(DateTimeOffset WrittenAt, List<string> CloseExes, bool Sleep);
