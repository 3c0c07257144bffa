namespace NorviNex;

// What one constraint needs of this run, as a fraction 0..1 of the budget.
// FromSensor marks a floor forced by a bad sensor rather than read from a temperature.
public readonly record struct KindFloor(double F, bool FromSensor);

// A pure function, so the mapping can be unit tested.
public static class MarginFloor
{
    public const double HoldF = 1e-06;

    public static KindFloor Fraction(string kind, double limitC, bool bound, bool enabled,
        string? quality, bool countsBad, double? filtered)
    {
        // A channel that is unbound or disabled never gets a floor, whatever its readings.
        if (!bound || !enabled) return new KindFloor(0, false);

        var kp = SentinelPolicy.Of(kind);
        if (kp.Constraint is false) return new KindFloor(0, false);

        // A bad sensor forces the kind's full Fmax before any temperature is looked at, so a
        // missing reading cannot lower the floor.
        if (countsBad) return new KindFloor(kp.Fmax, true);

        // With no bad sensor and no finite filtered reading, there is no floor.
        if (filtered is not double raw || !double.IsFinite(raw)) return new KindFloor(0, false);

        var (lo, hi) = SentinelPolicy.FloorEnds(kind, limitC, quality == "suspect");

        double f;
        // A zero-width band would divide by zero in the linear branch.
        if (hi - lo <= 1e-9)
        {
            // No breadth: all or nothing at the upper end.
            f = raw >= hi ? 1 : 0;
        }
        else
        {
            // Linear between the band's ends, clamped to 0..1.
            f = Math.Clamp((raw - lo) / (hi - lo), 0.0, 1.0);
        }
        // With lo 60, hi 80 and raw 70, f is 0.5, so the floor is half of Fmax.
        return new KindFloor(f * kp.Fmax, false);
    }

    // The channel's own minimum run: the larger of its start and stop
    // percentages, or 20 when it has no output config.
    public static double MinRun(OutputConfig? o)
    {
        if (o is null) return 20;
        return Math.Clamp(Math.Max(Fin(o.MinStartPct), Fin(o.StopPct)), 0, 100);
    }

    // NaN compares false against everything, so `NaN.Clamp(0, 100)` is NaN and
    // `Math.Max(NaN, x)` is `x` - a corrupt minimum read as no minimum at all.
    private static double Fin(double v) => double.IsFinite(v) ? v : 0;

    // A channel's floor is set by the strongest kind it serves.
    public static (double Percent, string? Governor) Channel(
        IReadOnlyList<string> serves,
        IReadOnlyDictionary<string, KindFloor> fk,
        double minRun)
    {
        // A strict > keeps the first of equals.
        double f = 0;
        string? by = null;
        bool sensor = false;
        foreach (var k in serves)
        {
            // A kind must beat the current best by more than 1e-12, so zero or negative floors
            // never win.
            if (fk.TryGetValue(k, out var kf) && kf.F > f + 1e-12)
            {
                f = kf.F;
                by = k;
                sensor = kf.FromSensor;
            }
        }
        if (f <= 0) return (0, null);
        // With minRun 20 and f 0.5, this gives 20 + 0.5 * 80 = 60.0 percent.
        var pct = Math.Round(minRun + (f * (100 - minRun)), 1);
        // A floor forced by a bad sensor reports "sensor" as its governor instead of the kind.
        return (Math.Min(100, pct), sensor ? "sensor" : by);
    }
}
