// First-principles core: the operating point of fans running in series
// through a static-pressure path, with the model constants and the
// fan curve's affinity scaling.
//
// Sign convention: an intake section sees a positive back-pressure
// from the shared node, an exhaust section the negated one.
using System;
using System.Collections.Generic;
using System.IO;

namespace NorviNex.Smart;

public static partial class Physics
{
    // mmH2O -> Pa. Fan pressure is in mmH2O; the network bisection
    // works in Pa and converts.
    public const double MmH2OPa = 9.80665;

    // Bisection is bracketed and monotone, so it always lands on a
    // valid operating point.
    /// <summary>Bisection iterations.</summary>
    public const int SolveIters = 64;
    /// <summary>Doublings to find a bracket before giving up.</summary>
    public const int BracketDoublings = 40;

    /// <summary>Upper clamp on a fan's ratio R.</summary>
    public const double RMax = 1.25;
    /// <summary>Stall declaration threshold on the working-side ratio.</summary>
    public const double StallQ = 0.35;
    /// <summary>Q termination epsilon (cfm).</summary>
    public const double QEpsCfm = 1e-6;
    /// <summary>P termination epsilon (Pa).</summary>
    public const double PEpsPa = 1e-9;

    /// <summary>Reference flow the radiator run constant is calibrated at.</summary>
    public const double QRefCfm = 50d;

    /// <summary>
    /// These are the model constants. LeakMin has the same value as the 0.5 floor applied in
    /// SolveNetwork.
    /// </summary>
    public const double RadKRef = 1.1;
    public const double RadN = 1.7;
    public const double RadNSparse = 1.6;
    public const double GrillMmH2O = 0.2;
    public const double FilterMmH2O = 0.3;
    public const double LeakOpen = 30d;
    public const double LeakMixed = 15d;
    public const double LeakClosed = 6d;
    public const double LeakMin = 0.5;

    public static double FpiFactor(string fpi) => fpi switch
    {
        "sparse" => 0.65,
        "medium" => 1.0,
        "dense" => 1.4,
        _ => 1.0, // a stray value models medium
    };

    public static double DepthFactor(string depth) => depth switch
    {
        "slim" => 0.85,
        "standard" => 1.0,
        "thick" => 1.35,
        _ => 1.0,
    };

    // Squared ratio of the 120 mm reference to the rotor size.
    static double AreaScale(double rotorSizeMm)
    {
        // A rotor size that is not positive or not finite falls back to 120 mm, giving a scale of
        // 1. A 140 mm rotor gives (120/140)² ≈ 0.735.
        double d = double.IsFinite(rotorSizeMm) && rotorSizeMm > 0d ? rotorSizeMm : 120d;
        double r = 120d / d;
        return r * r;
    }

    /// <summary>The radiator run's loss as a power law: K rises with
    /// fin density and radiator thickness; sparse fins use a lower
    /// exponent.</summary>
    public static PathTerm RadPath(string fpi, string depth, double rotorSizeMm)
    {
        // The area scale is divided by QRefCfm before the exponent. At 120 mm, medium fins,
        // standard depth and q = 50 cfm, the loss is 1.1 * (50/50)^1.7 = RadKRef mmH2O.
        double n = fpi == "sparse" ? RadNSparse : RadN;
        return new PathTerm(
            RadKRef * FpiFactor(fpi) * DepthFactor(depth)
                * Math.Pow(AreaScale(rotorSizeMm) / QRefCfm, n),
            n);
    }

    /// <summary>Grill / filter mesh: a square-law loss scaled by the
    /// area ratio; intakes add the filter.</summary>
    public static PathTerm ObstructionPath(bool intake, double rotorSizeMm)
    {
        double s = AreaScale(rotorSizeMm) / QRefCfm;
        // At 120 mm and q = 50 cfm, an intake loses 0.5 mmH2O (grill plus filter) and an exhaust
        // loses 0.2.
        return new PathTerm(((GrillMmH2O + (intake ? FilterMmH2O : 0d)) * s) * s, 2d);
    }

    // Leakage prior from the glazed-face count (open 30 / mixed 15 /
    // closed 6).
    public static double LeakPrior(int glassFaces) => glassFaces switch
    {
        < 1 => LeakOpen,
        < 3 => LeakMixed,
        _ => LeakClosed,
    };

    // R clamped to [0, RMax]; a non-positive or non-numeric R counts
    // as 0.
    static double RatioOf(in FanTerm f)
    {
        double r = f.R;
        // Written as !(r > 0) so that NaN also maps to 0.
        return !(r > 0d) ? 0d : r > RMax ? RMax : r;
    }

    /// <summary>
    /// P0 and Qf must both be positive and finite; otherwise the fan adds no pressure and is left
    /// out of the bracket seeds.
    /// </summary>
    static bool KnownFan(in FanTerm f) =>
        f.P0 > 0d && f.Qf > 0d && double.IsFinite(f.P0) && double.IsFinite(f.Qf);

    /// <summary>Fan pressure contribution at series flow q: an unknown
    /// fan gives 0; with a ratio R &gt; 0 the curve is P0·R²(1-(q/(Qf·R))²);
    /// otherwise -P0·(q/Qf)².</summary>
    public static double FanDp(double q, FanTerm f)
    {
        if (!KnownFan(f)) return 0d;
        double r = RatioOf(f);
        if (r > 0d)
        {
            // The curve falls to zero at q = Qf·R. For example, P0 = 3, R = 1, Qf = 60 and q = 30
            // give u = 0.5 and dp = 2.25.
            double u = q / (f.Qf * r);
            return f.P0 * r * r * (1d - u * u);
        }
        double eq = q / f.Qf;
        // A known fan with ratio 0 acts purely as a square-law loss.
        return -f.P0 * eq * eq;
    }

    // Path pressure magnitude at flow q (always >= 0; the series balance
    // subtracts it); no positive flow means no loss.
    static double PathDp(double q, in PathTerm p) =>
        !(q > 0d) ? 0d : p.K * Math.Pow(q, p.N);

    // P(q) = sum fans − sum paths − backP: decreasing in q because fan
    // P is nonincreasing in q and every path term increases from 0.
    static double Residual(
        double q,
        IReadOnlyList<FanTerm> fans,
        IReadOnlyList<PathTerm> paths,
        double back)
    {
        double p = 0d;
        for (int i = 0; i < fans.Count; i++) p += FanDp(q, fans[i]);
        for (int i = 0; i < paths.Count; i++) p -= PathDp(q, paths[i]);
        return p - back;
    }

    /// <summary>Solve one series section: N fans in line through a
    /// path table against a fixed back-pressure. Unknown fans contribute
    /// 0; a section with no operating point yields Q 0.</summary>
    public static SectionResult SolveSection(
        IReadOnlyList<FanTerm> fans, IReadOnlyList<PathTerm> paths, double backMmH2O)
    {
        double q = SolveQ(fans, paths, backMmH2O);
        var at = new FanAtOp[fans.Count];
        for (int i = 0; i < fans.Count; i++)
        {
            var f = fans[i];
            double dp = FanDp(q, f);
            double r = RatioOf(f);
            bool has = KnownFan(f);
            // This branch covers both unknown fans and fans with a zero ratio.
            if (r <= 0d || !has)
            {
                // No working side: no ratio and no stall; a known fan
                // with positive flow through it is reported as reverse.
                bool reverse = r <= 0d && has && q > 0d;
                at[i] = new FanAtOp(dp, null, reverse, false);
            }
            else
            {
                double ratio = q / (f.Qf * r);
                // The third flag is set past the free-flow point (ratio > 1); the fourth is set
                // below StallQ (0.35).
                at[i] = new FanAtOp(dp, ratio, ratio > 1d, ratio < StallQ);
            }
        }
        return new SectionResult(q, at);
    }

    static double SolveQ(
        IReadOnlyList<FanTerm> fans, IReadOnlyList<PathTerm> paths, double backMmH2O)
    {
        // If the fans cannot beat the paths and back-pressure even at zero flow, there is no
        // forward operating point.
        if (fans.Count == 0 || !(Residual(0d, fans, paths, backMmH2O) > 0d)) return 0d;
        double a = 1d;
        for (int i = 0; i < fans.Count; i++)
            if (KnownFan(fans[i]))
                a = Math.Max(a, fans[i].Qf * Math.Max(RatioOf(fans[i]), 0.05d));
        // Doubling stops after 40 steps even if the residual is still positive.
        for (int t = 0; Residual(a, fans, paths, backMmH2O) > 0d && t < BracketDoublings; a *= 2d, t++) { }

        double b = 0d;
        for (int t = 0; t < SolveIters; t++)
        {
            double m = 0.5d * (b + a);
            // The residual decreases with q, so a positive value means the root lies above m.
            if (Residual(m, fans, paths, backMmH2O) > 0d) b = m; else a = m;
        }
        double q = 0.5d * (b + a);
        // A flow below 1e-6 cfm is reported as exactly 0.
        return q < QEpsCfm ? 0d : q;
    }

    // sign(0) = 0 so the leakage term is zero at an exactly balanced
    // node.
    static double SignOf(double p) => p > 0d ? 1d : p < 0d ? -1d : 0d;
}
