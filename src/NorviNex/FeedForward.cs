namespace NorviNex;

/// <summary>Predictive fan boost: the PURE, deterministic maths.</summary>
public static class FeedForward
{
    // Filter / baseline constants.
    public const double FastTauS = 4.0;
    public const double SlopeWindowS = 4.0;
    public const double BaseTauUpS = 60.0;
    public const double BaseTauDownS = 10.0;
    public const double MissingResetS = 2.0;

    /// <summary>Resolve the caller-side source id the FEEDFORWARD section names. <c>gpuPower</c> = the
    /// report's <c>gpuPower</c> sensor id, <c>cpuLoad</c> = CPU Total load /
    /// <c>gpuLoad</c> = GPU Core load (a Gpu-* hardware type). Null when the source has no feed.</summary>
    public static string? ResolveSourceId(string source,
                                          IReadOnlyList<SensorMeta>? catalog,
                                          SentinelReportDto? report) => source switch
    {
        "gpuPower" => report?.Sensors != null
                      && report.Sensors.TryGetValue("gpuPower", out var s) && !string.IsNullOrEmpty(s?.Id)
                          ? s!.Id!
                          : null,
        "cpuLoad" => catalog?.FirstOrDefault(x => x != null && x.Type == "Load" && x.Name == "CPU Total")?.Id,
        "gpuLoad" => catalog?.FirstOrDefault(x => x != null && x.Type == "Load"
                                                      && x.Name == "GPU Core"
                                                      && (x.HwType ?? "").StartsWith("Gpu", StringComparison.Ordinal))?.Id,
        _ => null,
    };
}

/// <summary>One feed-forward source: a fast low-pass filter over the input, a slow asymmetric baseline,
/// and a boost of (filtered + lead × rising slope) above that baseline. Never negative.</summary>
public sealed class FeedForwardSignal
{
    private readonly Queue<(double T, double X)> _hist = new();
    private double? _xf;
    private double _base;
    private double _t;
    private double _missingS;

    /// <summary>Feed one sample (null / non-finite = missing) after <paramref name="dtS"/> seconds and
    /// return the boost. Missing input holds the last output until <see cref="FeedForward.MissingResetS"/>,
    /// then resets.</summary>
    public double Step(double? x, double dtS, double leadSec)
    {
        // A non-finite or non-positive step counts as zero time: both filters stand still (alpha
        // 0) and no missing time builds up.
        double dt = double.IsFinite(dtS) && dtS > 0 ? dtS : 0;
        // Lead is limited to 0–10 s, so the slope term adds at most ten seconds of rise.
        double lead = double.IsFinite(leadSec) ? Math.Clamp(leadSec, 0, 10) : 0;

        if (x is not { } v || !double.IsFinite(v))
        {
            _missingS += dt;
            // With no seeded filter there is no last output to hold, so a gap before the first
            // valid sample returns 0.
            if (_missingS > FeedForward.MissingResetS || _xf == null)
            {
                Reset();
                return 0;
            }
            return Output(lead);
        }

        _missingS = 0;
        // The first valid sample seeds both filter and baseline to the same value, so the boost
        // starts at 0 and no slope exists yet.
        if (_xf is not { } xf)
        {
            _xf = v;
            _base = v;
            _t = 0;
            _hist.Clear();
            _hist.Enqueue((0, v));
            return 0;
        }

        _t += dt;
        // Example: dt = 1 s gives alpha = 1 − e^(−0.25) ≈ 0.221 of the gap per step.
        double fastAlpha = dt > 0 ? 1 - Math.Exp(-dt / FeedForward.FastTauS) : 0;
        xf += fastAlpha * (v - xf);
        _xf = xf;

        // The baseline climbs slowly (60 s) and falls fast (10 s), so a rise shows as boost for a
        // while and a drop removes it quickly.
        double baseTau = xf > _base ? FeedForward.BaseTauUpS : FeedForward.BaseTauDownS;
        double baseAlpha = dt > 0 ? 1 - Math.Exp(-dt / baseTau) : 0;
        _base += baseAlpha * (xf - _base);

        _hist.Enqueue((_t, xf));
        // The slack matches SlopeWindowS. At least one entry always stays, so the oldest sample is
        // at most about 4 s old.
        while (_hist.Count > 1 && _t - _hist.Peek().T > 4.000000001)   // slope window plus float slack
            _hist.Dequeue();

        if (!double.IsFinite(xf) || !double.IsFinite(_base))
        {
            Reset();
            return 0;
        }
        return Output(lead);
    }

    private double Output(double lead)
    {
        if (_xf is not { } xf) return 0;

        double slope = 0;
        if (_hist.Count > 1)
        {
            var oldest = _hist.Peek();
            double span = _t - oldest.T;
            // A slope is taken only once the history spans at least 3.5 s, so a just-seeded or
            // just-reset signal adds no lead.
            if (span >= 3.5 && span > 0) slope = (xf - oldest.X) / span;
        }

        // Only a rising slope adds. Example: xf 50, oldest 46 four seconds back gives slope 1/s;
        // with lead 5 the prediction is 55, and over a base of 45 the boost is 10.
        double predicted = xf + lead * Math.Max(0, slope);
        double boost = Math.Max(0, predicted - _base);
        if (!double.IsFinite(boost))
        {
            Reset();
            return 0;
        }
        return boost;
    }

    public void Reset()
    {
        _xf = null;
        _base = 0;
        _t = 0;
        _missingS = 0;
        _hist.Clear();
    }
}
