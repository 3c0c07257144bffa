namespace NorviNex;

/// <summary>The per-control sample window; the orchestration ticks it.</summary>
public sealed class FightWindow
{
    /// <summary>
    /// Ring of the last WindowSize out-of-tolerance flags; _head is the next slot to write.
    /// </summary>
    private readonly bool[] _ring = new bool[FightLogic.WindowSize];
    private int _count;
    private int _head;
    private int _outCount;

    public int ConsecutiveOut { get; private set; }
    public bool Active { get; internal set; }
    public long SinceEpochMs { get; internal set; }
    public double LastCommandedPct { get; internal set; }
    public double LastActualPct { get; internal set; }
    public int Count => _count;
    public int OutCount => _outCount;

    /// <summary>Agreement streak start (ms), -1 = not agreeing. Lives in the window so
    /// orchestration holds no per-episode state of its own.</summary>
    public long AgreeSinceMs { get; internal set; } = -1L;

    internal void Push(bool outOfTolerance)
    {
        // Once full, the head slot holds the oldest sample. Its flag is taken off _outCount before
        // the overwrite, so the count always equals the true slots.
        if (_count == _ring.Length)
        {
            if (_ring[_head]) _outCount--;     // the slot being evicted was an out sample
        }
        else _count++;

        _ring[_head] = outOfTolerance;
        if (outOfTolerance) _outCount++;
        _head = (_head + 1) % _ring.Length;
        // The run counter is not bounded by the ring and keeps counting across wrap-around.
        ConsecutiveOut = outOfTolerance ? ConsecutiveOut + 1 : 0;
    }

    public void Reset()
    {
        Array.Clear(_ring);
        _count = 0; _head = 0; _outCount = 0;
        ConsecutiveOut = 0; Active = false;
        SinceEpochMs = 0; AgreeSinceMs = -1;
    }
}

/// <summary>The PURE hysteresis window maths — window 20 samples,
/// fight = ≥12 of 20 out-of-tolerance AND ≥3 consecutive, clear after 5 s continuous agreement. No
/// clocks, no I/O; a unit test drives it with synthetic sample streams.</summary>
public static class FightLogic
{
    public const int WindowSize = 20;
    public const double MinOutFraction = 0.60;
    public const int MinConsecutive = 3;
    public const double TolerancePct = 8.0;
    public const long ClearAfterMs = 5_000;

    /// <summary>ceil(window × MinOutFraction) — 12 at 20.</summary>
    public static int MinOutSamples => (int)Math.Ceiling(WindowSize * MinOutFraction);

    /// <summary>One sample is out of tolerance iff |actual − clamp(commanded, min, max)| &gt; 8. Comparing
    /// against the clamped command keeps a demand outside the fan's band from reading as a fight.</summary>
    public static bool IsOut(double commandedPct, double actualPct, double minPct = 0, double maxPct = 100)
    {
        var lo = Math.Min(minPct, maxPct);                          // inverted pct pair still clamps sanely
        var hi = Math.Max(minPct, maxPct);
        var clamped = Math.Clamp(commandedPct, lo, hi);
        return Math.Abs(actualPct - clamped) > TolerancePct;
    }

    /// <summary>Push one paired sample and evaluate the window; returns the episode edge, if any.</summary>
    public static FightTransition Step(FightWindow w, double commandedPct, double actualPct,
                                       long nowMs, long epochMs,
                                       double minPct = 0, double maxPct = 100)
    {
        bool outOfTol = IsOut(commandedPct, actualPct, minPct, maxPct);
        w.Push(outOfTol);
        w.LastCommandedPct = commandedPct;
        w.LastActualPct = actualPct;

        if (outOfTol)
        {
            w.AgreeSinceMs = -1;
            // The episode stamp is taken on the first out sample, before activation. It survives
            // until the window fully decays or the episode clears.
            if (!w.Active && w.SinceEpochMs == 0) w.SinceEpochMs = epochMs;   // first out-sample opens the episode
            // Both rules must hold. Twelve scattered outs without a run of three never start an
            // episode.
            if (!w.Active && w.OutCount >= MinOutSamples && w.ConsecutiveOut >= MinConsecutive)
            {
                w.Active = true;
                if (w.SinceEpochMs == 0) w.SinceEpochMs = epochMs;            // belt-and-braces
                return FightTransition.Started;
            }
            return FightTransition.None;
        }

        // Agreement sample: the streak clock runs only while there IS an episode.
        if (w.AgreeSinceMs < 0) w.AgreeSinceMs = nowMs;
        // Any out sample resets AgreeSinceMs to -1, so the 5 s must be unbroken. The ring is not
        // cleared here, so outs still in the window count toward the next episode.
        if (w.Active && nowMs - w.AgreeSinceMs >= ClearAfterMs)
        {
            w.Active = false;
            w.SinceEpochMs = 0;
            return FightTransition.Cleared;
        }
        if (!w.Active && w.OutCount == 0) w.SinceEpochMs = 0;                 // window fully decayed
        return FightTransition.None;
    }
}
