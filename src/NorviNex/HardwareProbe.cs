using System;
using System.Collections.Generic;
using System.Linq;
using NorviNex.Smart;

namespace NorviNex;

/// <summary>
/// The hardware-verification judge. Pure: it takes the control element's calibration and the
/// samples the probe read, and answers what (if anything) is wrong. This file only decides.
/// </summary>
public static class HardwareProbe
{
    /// <summary>20 s.</summary>
    public const long DurationMs = 20000;

    /// <summary>How far the reported rpm may sit from the calibration before the channel is a
    /// liar. 50%: a channel carries driver rounding of its own, and a tighter threshold would
    /// fail healthy hardware.</summary>
    public const double FanTolerance = 0.5;

    public static string? Judge(bool pump,
        IReadOnlyList<RpmPoint> calibration,
        IReadOnlyList<(double? Pct, double? Rpm)> samples)
    {
        // Non-finite readings are dropped: the comparisons below are false for NaN.
        var rpms = samples
            .Where(s => s.Rpm is { } r && double.IsFinite(r))
            .Select(s => s.Rpm!.Value)
            .ToList();
        // Null means both "nothing wrong" and "no usable signal", so a caller cannot tell the two
        // apart.
        if (rpms.Count == 0) return null;   // no signal

        if (pump)
        {
            // Pinning to 100% the whole window must spin the pump up.
            return rpms.All(r => r <= 0) ? "pumpZero" : null;
        }

        // A fan: the reported rpm must sit where the pct→rpm calibration says it should.
        if (calibration == null || calibration.Count < 2) return null;  // no calibration → no analytic path
        var pairs = samples
            .Where(s => s.Rpm is { } r && double.IsFinite(r)
                     && s.Pct is { } p && double.IsFinite(p))
            .Select(s => (Expected: LearnSampleBuilder.CurveRpm(calibration, s.Pct!.Value),
                          Reported: s.Rpm!.Value))
            .Where(x => x.Expected is > 0)
            .ToList();
        // At least half of all samples must give a usable pair. For example, 10 samples need 5
        // pairs and 3 samples need 1.
        if (pairs.Count < samples.Count / 2 || pairs.Count == 0) return null;  // no signal

        // Reported 600 against an expected 1000 gives a ratio of 0.6, which is off by 0.4 and
        // passes. A ratio above 1.5 or below 0.5 is reported as a mismatch.
        var ratio = pairs.Average(x => x.Reported / x.Expected!.Value);
        return Math.Abs(ratio - 1) > FanTolerance ? "fanMismatch" : null;
    }
}
