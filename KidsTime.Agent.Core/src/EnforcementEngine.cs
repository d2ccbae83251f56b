/*
 * Tracks daily screen time and decides, once per tick, which processes to close and which notices
 * to show the child, without touching the Windows API. All counters, shown-notice keys and
 * night-mode times live in one AgentState for a single day; the constructor and Tick call
 * EnsureDay first, so a new date discards that state. Tick first adds time to apps with an active
 * window and to the shared game pool, then checks every process group against blocks and limits,
 * then hands the same notice list to TickNight. MergeServerTotals can only raise counters, and
 * BuildReport and Summary read the current state.
 */
using KidsTime.Shared;

namespace KidsTime.Agent.Core;

/// <summary>
/// Правила надзора, собранные в одном месте и без Windows API.
///
/// Каждый предъявленный процесс получает закрытие, пока его приложение запрещено
/// или у него кончилось время; закрылся ли он на деле — не дело движка.
/// </summary>
public sealed class EnforcementEngine
{
    /// <summary>За столько секунд до конца напоминаем — дважды: за 5 минут и за минуту.</summary>
    public static readonly int[] WarnAtSeconds = [300, 60];

    /// <summary>
    /// Caps the seconds credited per tick, so an elapsed time of 45 still counts as 10.
    /// </summary>
    public const double MaxTickSeconds = 10.0;

    public EnforcementEngine(AgentState state, Policy policy, DateTime localNow)
    {
        Policy = policy;
        // A null state is replaced here, and EnsureDay then swaps in a fresh one if its Day
        // differs from today.
        State = state ?? new AgentState();
        EnsureDay(localNow);
    }

    public Policy Policy { get; private set; }
    public AgentState State { get; private set; }

    /// <summary>
    /// This key is compared with State.Day and with DayTotals.Day.
    /// </summary>
    public static string DayOf(DateTime localNow) => localNow.ToString("yyyy-MM-dd");

    /// <summary>
    /// Only the policy changes; counters and shown notices stay, and the new rules apply from the
    /// next Tick.
    /// </summary>
    public void UpdatePolicy(Policy policy) => Policy = policy;

    /// <summary>
    /// Подтягивает счётчики к суммам сервера за тот же день — только вверх.
    /// </summary>
    public void MergeServerTotals(DayTotals totals)
    {
        // Totals for any other day are ignored entirely.
        if (totals.Day != State.Day) return;

        // Max only raises the count: local 600 against server 540 stays 600.
        State.GameSeconds = Math.Max(State.GameSeconds, totals.GameSeconds);
        foreach (var row in totals.Apps)
        {
            if (!State.Apps.TryGetValue(row.ExeName, out var counter))
            {
                var known = Policy.Apps.TryGetValue(row.ExeName, out var appPolicy);
                counter = new AppCounter { DisplayName = known ? appPolicy!.DisplayName : row.ExeName };
                State.Apps[row.ExeName] = counter;
            }
            counter.Seconds = Math.Max(counter.Seconds, row.Seconds);
        }
    }

    /// <summary>
    /// Один проход надзора. running — все живые процессы пользователя.
    /// elapsedSeconds — сколько прошло с прошлого прохода; больше MaxTickSeconds
    /// не засчитываем, чтобы долгая пауза не съела минуты.
    /// </summary>
    public TickResult Tick(IReadOnlyList<RunningApp> running, DateTime localNow, double elapsedSeconds)
    {
        EnsureDay(localNow);

        var seconds = Math.Clamp(elapsedSeconds, 0, MaxTickSeconds);
        var closures = new List<Closure>();
        var notices = new List<Notice>();

        // Processes with an empty exe name are dropped; the rest are grouped by exact name, so
        // several processes share one counter.
        var groups = running.Where(app => app.ExeName.Length > 0)
                            .GroupBy(app => app.ExeName)
                            .ToList();

        // --- счётчики ---

        bool anyGameRunning = false;
        // A group counts once per tick if any of its processes is active, however many processes
        // it has.
        foreach (var group in groups.Where(group => group.Any(app => app.Active)))
        {
            // Counter is called before the forbidden check, so an active forbidden app still gets
            // an entry, but no time.
            var counter = Counter(group.First());

            // Минуты идут только приложениям с активным окном и не идут запрещённым.
            if (!IsForbidden(group.Key, out _))
            {
                counter.Seconds += seconds;
                if (Policy.CategoryOf(group.Key) == AppCategories.Game) anyGameRunning = true;
            }
        }

        // The pool grows once per tick even when two games are active: each game gets +10 and the
        // pool gets +10.
        if (anyGameRunning) State.GameSeconds += seconds;

        // --- закрытия ---

        foreach (var group in groups)
        {
            var exe = group.Key;

            // Forbidden apps lose every process, active or not.
            if (IsForbidden(exe, out var forbidden))
            {
                var blockedName = Counter(group.First()).DisplayName;
                closures.AddRange(group.Select(app => new Closure(app.Pid, exe, blockedName, forbidden)));
                // Closures repeat each tick, but the notice appears once per day for each exe and
                // reason.
                if (State.Shown.Add($"{exe}:{forbidden}"))
                    notices.Add(Messages.Closed(blockedName, forbidden));
                continue;
            }

            // AppSecondsLeft indexes State.Apps directly, so an exe without a counter must stop
            // here.
            if (!State.Apps.TryGetValue(exe, out var counter)) continue;

            var name = counter.DisplayName;
            var appLeft = AppSecondsLeft(exe);
            // Only games are limited by the shared pool.
            var poolLeft = Policy.CategoryOf(exe) == AppCategories.Game ? PoolSecondsLeft() : double.PositiveInfinity;

            var left = Math.Min(appLeft, poolLeft);
            if (double.IsPositiveInfinity(left)) continue;

            // On a tie the pool wins: 120 seconds left on both counts as a pool limit.
            var byPool = poolLeft <= appLeft;
            // All games share the "pool" key, so one pool warning covers every game.
            var limitKey = byPool ? "pool" : exe;

            if (left <= 0)
            {
                var reason = byPool ? CloseReason.GamePool : CloseReason.AppLimit;
                closures.AddRange(group.Select(app => new Closure(app.Pid, exe, name, reason)));
                if (State.Shown.Add($"{limitKey}:up"))
                    notices.Add(Messages.Closed(name, reason));
                continue;
            }

            // Picks the smallest threshold that is at least the time left: 250 gives 300, 45 gives
            // 60, and 400 gives 0, which means no warning.
            var dueWarning = WarnAtSeconds.Where(threshold => left <= threshold).DefaultIfEmpty(0).Min();
            if (dueWarning <= 0) continue;

            // The key is already in the set, so this warning was shown today.
            if (!State.Shown.Add($"{limitKey}:{dueWarning}")) continue;

            // Более ранние пороги считаем показанными: пропущенное напоминание уже не нужно.
            foreach (var skipped in WarnAtSeconds.Where(threshold => threshold > dueWarning))
                State.Shown.Add($"{limitKey}:{skipped}");

            notices.Add(Messages.Warning(name, left, byPool));
        }

        // Night notices go into the same list after the app notices.
        return new TickResult(closures, notices, TickNight(localNow, notices));
    }

    /// <summary>
    /// Ночной режим: заранее предупреждаем, с наступлением ночи даём минуту и
    /// возвращаем true, когда компьютер пора усыплять; повторно — не раньше чем
    /// через две минуты после прошлого раза.
    /// </summary>
    private bool TickNight(DateTime now, List<Notice> notices)
    {
        // With night mode off, stale grace and sleep times are cleared so they cannot fire later.
        if (!Policy.HasNight)
        {
            State.NightGraceUntil = null;
            State.NightSleepAt = null;
            return false;
        }

        var from = Policy.NightFrom!.Value;
        var to = Policy.NightTo!.Value;
        var time = TimeOnly.FromDateTime(now);
        // Handles a window past midnight: from 22:00 to 07:00 counts 23:30 and 06:00 as night, but
        // not 12:00.
        var inNight = from < to ? time >= from && time < to : time >= from || time < to;

        if (!inNight)
        {
            State.NightGraceUntil = null;
            State.NightSleepAt = null;

            var left = (from.ToTimeSpan() - time.ToTimeSpan()).TotalSeconds;
            // Wraps across midnight: at 23:00 with night from 22:00, -3600 becomes 82800.
            if (left < 0) left += TimeSpan.FromDays(1).TotalSeconds;

            var dueWarning = WarnAtSeconds.Where(threshold => left <= threshold).DefaultIfEmpty(0).Min();
            if (dueWarning > 0)
            {
                if (State.Shown.Add($"night:{dueWarning}"))
                {
                    foreach (var skipped in WarnAtSeconds.Where(threshold => threshold > dueWarning))
                        State.Shown.Add($"night:{skipped}");

                    notices.Add(Messages.NightSoon(from, left));
                }
            }

            return false;
        }

        // After a sleep signal nothing happens for 120 seconds; after that the state resets and
        // the grace notice repeats.
        if (State.NightSleepAt is { } slept)
        {
            if ((now - slept).TotalSeconds <= 120) return false;

            State.NightSleepAt = null;
            State.NightGraceUntil = null;
        }

        // On the first night tick the child gets a notice and 60 seconds before sleep is
        // requested.
        if (State.NightGraceUntil is null)
        {
            State.NightGraceUntil = now.AddSeconds(60);
            notices.Add(Messages.NightNow(to));
            return false;
        }
        if (now < State.NightGraceUntil) return false;

        // Stores the sleep time so the 120-second pause can be counted from it.
        State.NightSleepAt = now;
        return true;
    }

    /// <summary>
    /// Seconds are rounded to whole numbers: 89.6 becomes 90.
    /// </summary>
    public SyncRequest BuildReport(string agentVersion, string? windowsUser = null) => new(
        State.Day,
        (int)Math.Round(State.GameSeconds),
        [.. State.Apps.Select(pair => new AppUsageReport(
            pair.Key, pair.Value.DisplayName, pair.Value.ExePath, (int)Math.Round(pair.Value.Seconds)))],
        agentVersion,
        windowsUser);

    /// <summary>
    /// The first line holds game time, followed by at most eight apps with at least 30 seconds,
    /// busiest first.
    /// </summary>
    public IReadOnlyList<string> Summary()
    {
        var lines = new List<string>
        {
            "Игры: " + Messages.Duration(State.GameSeconds)
                     + (Policy.DailyGameLimitMinutes is { } gameLimit ? " из " + Messages.Duration(gameLimit * 60) : ""),
        };

        foreach (var (exe, counter) in State.Apps.Where(pair => pair.Value.Seconds >= 30)
                                                  .OrderByDescending(pair => pair.Value.Seconds)
                                                  .Take(8))
        {
            // The "из" suffix appears only when the app's policy has a daily limit.
            var limit = Policy.Apps.TryGetValue(exe, out var appPolicy) && appPolicy.DailyLimitMinutes is { } minutes
                ? " из " + Messages.Duration(minutes * 60)
                : "";

            lines.Add($"{counter.DisplayName}: {Messages.Duration(counter.Seconds)}{limit}");
        }

        return lines;
    }

    private void EnsureDay(DateTime localNow)
    {
        var day = DayOf(localNow);
        // Replacing the whole state also resets the shown notices and the night times for the new
        // day.
        if (State.Day != day)
            State = new AgentState { Day = day };
    }

    /// <summary>
    /// Счётчик по имени exe, общий для всех его процессов; заодно обновляет имя и путь.
    /// </summary>
    private AppCounter Counter(RunningApp app)
    {
        if (!State.Apps.TryGetValue(app.ExeName, out var counter))
        {
            counter = new AppCounter();
            State.Apps[app.ExeName] = counter;
        }

        // The display name is refreshed on every call: the policy's name if it is not empty,
        // otherwise the process's own name.
        counter.DisplayName = Policy.Apps.TryGetValue(app.ExeName, out var appPolicy) && appPolicy.DisplayName.Length > 0
            ? appPolicy.DisplayName
            : app.DisplayName;
        // A null path keeps the last known path.
        counter.ExePath = app.ExePath ?? counter.ExePath;

        return counter;
    }

    private bool IsForbidden(string exe, out CloseReason reason)
    {
        // An explicit block wins over the whitelist check.
        if (Policy.Apps.TryGetValue(exe, out var appPolicy) && appPolicy.Blocked)
        {
            reason = CloseReason.Blocked;
            return true;
        }

        if (Policy.Mode == AccessModes.Whitelist && Policy.CategoryOf(exe) == AppCategories.New)
        {
            reason = CloseReason.NotAllowed;
            return true;
        }

        // When the method returns false, this reason carries no meaning.
        reason = CloseReason.Blocked;
        return false;
    }

    private double AppSecondsLeft(string exe)
    {
        if (!Policy.Apps.TryGetValue(exe, out var appPolicy) || appPolicy.DailyLimitMinutes is not { } limit)
            return double.PositiveInfinity;

        // The result may be negative: a 30-minute limit is 1800, so 1850 seconds used leaves -50.
        return limit * 60 - State.Apps[exe].Seconds;
    }

    private double PoolSecondsLeft()
    {
        if (Policy.DailyGameLimitMinutes is not { } limit)
            return double.PositiveInfinity;

        return limit * 60 - State.GameSeconds;
    }
}
