/*
 * Stand-in for System.TimeOnly, which net48 lacks and no served package has: a time of day with
 * only the members the Core calls (FromDateTime, TryParseExact, ToTimeSpan, comparison, formatting).
 */
using System.Globalization;

namespace System;

public readonly record struct TimeOnly : IFormattable
{
    private readonly long ticks;

    private TimeOnly(long ticks) => this.ticks = ticks;

    public static TimeOnly FromDateTime(DateTime dateTime) => new(dateTime.TimeOfDay.Ticks);

    public static bool TryParseExact(string? s, string format, IFormatProvider? provider, DateTimeStyles style, out TimeOnly result)
    {
        var parsed = DateTime.TryParseExact(s, format, provider, style, out var dateTime);
        result = parsed ? FromDateTime(dateTime) : default;
        return parsed;
    }

    public TimeSpan ToTimeSpan() => new(ticks);

    public string ToString(string? format, IFormatProvider? provider) => DateTime.MinValue.AddTicks(ticks).ToString(format, provider);

    public static bool operator <(TimeOnly left, TimeOnly right) => left.ticks < right.ticks;
    public static bool operator >(TimeOnly left, TimeOnly right) => left.ticks > right.ticks;
    public static bool operator <=(TimeOnly left, TimeOnly right) => left.ticks <= right.ticks;
    public static bool operator >=(TimeOnly left, TimeOnly right) => left.ticks >= right.ticks;
}
