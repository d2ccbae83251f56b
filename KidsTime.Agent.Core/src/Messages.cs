/*
 * Builds the notices the child sees and their Russian wording for time and counts. MinutesLeft
 * rounds up to whole minutes, Duration rounds down for totals, and Plural picks the Russian word
 * form that matches a number.
 */
namespace KidsTime.Agent.Core;

/// <summary>
/// Фразы для ребёнка — без кодов причин и технического жаргона.
/// </summary>
public static class Messages
{
    /// <summary>
    /// byPool chooses the wording about all games rather than about one app.
    /// </summary>
    public static Notice Warning(string name, double secondsLeft, bool byPool) =>
        byPool
            ? new Notice(NoticeKind.Warning,
                         "Скоро конец игрового времени",
                         $"Игры закроются через {MinutesLeft(secondsLeft)} — «{name}» тоже. Сохрани игру.")
            : new Notice(NoticeKind.Warning,
                         "Скоро конец времени",
                         $"«{name}» закроется через {MinutesLeft(secondsLeft)}. Сохрани, что нужно.");

    public static Notice Closed(string name, CloseReason reason) => reason switch
    {
        CloseReason.Blocked   => new(NoticeKind.Closed, "Приложение запрещено", $"«{name}» запускать нельзя — так решил родитель."),
        CloseReason.NotAllowed => new(NoticeKind.Closed, "Нужно разрешение", $"«{name}» ещё не разрешено. Родитель увидит его в списке и решит."),
        CloseReason.AppLimit  => new(NoticeKind.Closed, "Время вышло", $"Время на «{name}» на сегодня закончилось."),
        _                     => new(NoticeKind.Closed, "Игровое время вышло", "Время на игры на сегодня закончилось. Завтра будет новое!"),
    };

    public static Notice NightSoon(TimeOnly from, double secondsLeft) =>
        new(NoticeKind.Warning,
            "Скоро ночь",
            $"В {from:HH\\:mm} компьютер уйдёт в сон — через {MinutesLeft(secondsLeft)}. Сохрани, что нужно.");

    public static Notice NightNow(TimeOnly to) =>
        new(NoticeKind.Closed,
            "Пора спать",
            $"Ночной режим до {to:HH\\:mm}: компьютер уснёт через минуту.");

    /// <summary>"через минуту", "через 5 минут": считаем минутами даже полчаса.</summary>
    public static string MinutesLeft(double seconds)
    {
        // Anything under a minute reads as "минуту".
        if (seconds < 60) return "минуту";
        // Rounds up: 61 seconds gives 2 minutes and 300 gives 5.
        var minutes = (int)Math.Ceiling(seconds / 60);
        return $"{minutes} {Plural(minutes, "минуту", "минуты", "минут")}";
    }

    /// <summary>"1 ч 25 мин" / "47 мин" — для итогов.</summary>
    public static string Duration(double seconds)
    {
        // Negative input counts as zero, and partial minutes are dropped.
        var minutes = (int)Math.Floor(Math.Max(0, seconds) / 60);
        if (minutes < 60) return $"{minutes} мин";
        var rest = minutes % 60;
        // 120 minutes gives "2 ч", 65 gives "1 ч 05 мин", and 85 gives "1 ч 25 мин".
        return rest == 0 ? $"{minutes / 60} ч" : $"{minutes / 60} ч {rest:00} мин";
    }

    public static string Plural(int count, string one, string few, string many)
    {
        var mod100 = count % 100;
        // 11 to 14, and also 111 or 212, always take the "many" form.
        if (mod100 is >= 11 and <= 14) return many;

        // Otherwise the last digit decides: 21 takes "one", 23 takes "few", and 25 takes "many".
        return (count % 10) switch
        {
            1 => one,
            2 or 3 or 4 => few,
            _ => many,
        };
    }
}
