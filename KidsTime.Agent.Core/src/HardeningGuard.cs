using KidsTime.Shared;

namespace KidsTime.Agent.Core;

/// <summary>
/// Проверки записанного состояния надзора: доверяем ему, только пока оно свежее —
/// не старше HonorStaleFor и не из будущего больше чем на минуту.
/// </summary>
public static class HardeningGuard
{
    public static readonly TimeSpan HonorStaleFor = TimeSpan.FromMinutes(5);

    public static bool IsFresh(EnforceState state, DateTimeOffset now) =>
        state is not null && state.WrittenAt <= now.AddMinutes(1) && now - state.WrittenAt <= HonorStaleFor;

    public static bool ShouldClose(EnforceState state, string exeName) =>
        state.CloseExes.Any(name => string.Equals(ExeNames.Normalize(name), ExeNames.Normalize(exeName), StringComparison.OrdinalIgnoreCase));
}
