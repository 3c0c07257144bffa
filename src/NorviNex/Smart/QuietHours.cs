using System;

namespace NorviNex.Smart;

/// <summary>
/// Quiet hours: a daily window on the LOCAL wall-clock, given as "HH:mm" from/to times.
///
/// Pure arithmetic helpers.
/// </summary>
public static class QuietHours
{
    private const long MinuteMs = 60_000;
    private const long DayMs = 24 * 3_600_000L;

    /// <summary>"HH:mm" → minutes since midnight; -1 when malformed (never throws on config data).</summary>
    public static int MinutesOf(string hhmm)
    {
        if (!SmartPolicy.IsHhMm(hhmm)) return -1;
        // Index 2 is the colon, whose shape IsHhMm has already checked. For example, "07:45" gives
        // 0·600 + 7·60 + 4·10 + 5 = 465.
        return ((hhmm[0] - '0') * 600) + ((hhmm[1] - '0') * 60) + ((hhmm[3] - '0') * 10) + (hhmm[4] - '0');
    }

    /// <summary>
    /// Inside <c>[from,to)</c>? Equal endpoints are an EMPTY window (never 24 h — an accidental
    /// swap must not silence every fan at midnight). Bad input is just false.
    /// </summary>
    public static bool InWindow(int minute, int from, int to)
    {
        if (from < 0 || to < 0 || from == to) return false;
        // A from later than to wraps past midnight. With 22:00–07:00 (1320, 420), minutes 1400 and
        // 100 are inside but 600 is not.
        return from < to ? (minute >= from && minute < to) : (minute >= from || minute < to);
    }

    /// <summary>Fixed-offset overload for tests and call sites with a single offset.</summary>
    public static (bool Inside, long EndMs) ActiveAt(SmartQuietHours q, long epochMs, TimeSpan utcOffset)
        => ActiveAt(q, epochMs, _ => utcOffset);

    /// <summary>
    /// Where <paramref name="epochMs"/> lands: inside the window (and when it ends) or
    /// not. The window is LOCAL wall-clock. <paramref name="offsetAt"/> supplies the UTC offset
    /// FOR A GIVEN INSTANT, so DST transitions are honoured rather than approximated.
    /// </summary>
    public static (bool Inside, long EndMs) ActiveAt(SmartQuietHours q, long epochMs, Func<long, TimeSpan> offsetAt)
    {
        if (q is null || !q.Enabled || offsetAt is null) return (false, 0);
        var from = MinutesOf(q.From);
        var to = MinutesOf(q.To);
        if (from < 0 || to < 0 || from == to) return (false, 0);
        var offsetMs = (long)offsetAt(epochMs).TotalMilliseconds;
        var local = epochMs + offsetMs;
        // This uses floor division rather than truncating division, so instants before the epoch
        // still fall on their own local midnight.
        var dayStart = FloorDiv(local, DayMs) * DayMs;
        var minuteOfDay = checked((int)((local - dayStart) / MinuteMs));
        if (!InWindow(minuteOfDay, from, to)) return (false, 0);
        var endLocal = dayStart + (to * MinuteMs);
        // If to has already passed today, the end is tomorrow's to. At 23:20 inside 22:00–07:00,
        // the window ends at 07:00 the next day.
        if (to <= minuteOfDay) endLocal += DayMs;     // wraps past midnight
        var endMs = endLocal - offsetMs;

        // One refinement pass for a DST transition inside the window: the offset that applies
        // at the END can differ from the one applied above, and without this the window would
        // end at the wrong instant every such night.
        var endOffsetMs = (long)offsetAt(endMs).TotalMilliseconds;
        // There is only one pass. The end offset is sampled at the first estimate and never
        // iterated.
        if (endOffsetMs != offsetMs) endMs = endLocal - endOffsetMs;
        return (true, endMs);
    }

    /// <summary>
    /// Next instant the window opens, STRICTLY after <paramref name="epochMs"/> (epoch ms, 0 when
    /// none — disabled or malformed).
    /// </summary>
    public static long NextStart(SmartQuietHours q, long epochMs, Func<long, TimeSpan> offsetAt)
    {
        if (q is null || !q.Enabled || offsetAt is null) return 0;
        var from = MinutesOf(q.From);
        var to = MinutesOf(q.To);
        if (from < 0 || to < 0 || from == to) return 0;
        var offsetMs = (long)offsetAt(epochMs).TotalMilliseconds;
        var local = epochMs + offsetMs;
        var candidate = FloorDiv(local, DayMs) * DayMs + (from * MinuteMs);
        // A start equal to now counts as passed, which keeps the result strictly after epochMs.
        if (candidate <= local) candidate += DayMs;
        return candidate - (long)offsetAt(candidate - offsetMs).TotalMilliseconds;   // the offset in force at that start
    }

    /// <summary>
    /// Rounds toward negative infinity when b is positive. FloorDiv(-1, DayMs) is -1, whereas -1 /
    /// DayMs truncates to 0.
    /// </summary>
    private static long FloorDiv(long a, long b) => a >= 0 ? a / b : -((-a + b - 1) / b);
}
