namespace NorviNex;

/// <summary>Monotonic millisecond clock for RPM-sample timestamps.</summary>
public static class Clock
{
    /// <summary>
    /// Starts on first use of Clock, so readings count from then, never wall time.
    /// </summary>
    private static readonly System.Diagnostics.Stopwatch _sw = System.Diagnostics.Stopwatch.StartNew();

    public static long NowMs => _sw.ElapsedMilliseconds;
}
