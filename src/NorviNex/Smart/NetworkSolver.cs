// The operating point of several serial fan sections connected through
// a shared static-pressure node. Each section is the series operating
// point between its fans and the node; the node pressure Ps is the
// root of
//     sum_intake Q_i(Ps) - sum_exhaust Q_i(Ps) - LeakOut(Ps) = 0,
// solved by bracketed bisection. A solved network is balanced, so
// leakage is reported as intake minus exhaust flow.
using System;
using System.Collections.Generic;

namespace NorviNex.Smart;

public sealed record NetworkResult(
    double PcPa,
    double IntakeCfm,
    double ExhaustCfm,
    double LeakCfm,
    IReadOnlyList<NetSectionResult> Sections);

public static partial class Physics
{
    public static NetworkResult SolveNetwork(
        IReadOnlyList<NetSection> sections,
        double cLeak,
        double fixedInCfm = 0d,
        double fixedOutCfm = 0d)
    {
        // The leakage coefficient never drops below 0.5.
        double cl = cLeak > 0.5 ? cLeak : 0.5;

        // Bulk flows contributed outside the enumerated sections enter
        // the balance exactly like a fan section's flow.
        double fIn = double.IsFinite(fixedInCfm) ? fixedInCfm : 0d;
        double fOut = double.IsFinite(fixedOutCfm) ? fixedOutCfm : 0d;

        double G(double Pt)
        {
            double py = Pt / MmH2OPa;
            double qi = fIn, qo = fOut;
            for (int j = 0; j < sections.Count; j++)
            {
                var s = sections[j];
                // Intake sections feel the node pressure as back-pressure and exhaust sections
                // feel it negated, following the sign convention in Physics.cs.
                double q = SolveQ(s.Fans, s.Paths, s.Intake ? py : -py);
                if (s.Intake) qi += q; else qo += q;
            }
            // The balance only decreases as Pt rises: intake flow falls under more back-pressure,
            // exhaust flow rises under less, and the leak term grows. That ordering is what lets
            // the bisection below keep the root between a and b.
            return qi - qo - cl * SignOf(Pt) * Math.Sqrt(Math.Abs(Pt));
        }

        // Bracket [-b, b]: b seeds from the largest summed fan base
        // pressure of any section, then both ends double until the
        // balance changes sign.
        double b = 1d;
        for (int j = 0; j < sections.Count; j++)
        {
            double pbase = 0d;
            var fans = sections[j].Fans;
            for (int i = 0; i < fans.Count; i++)
                if (KnownFan(fans[i]))
                {
                    double r = RatioOf(fans[i]);
                    pbase += fans[i].P0 * r * r;
                }
            // For example, one known fan with P0 = 3 mmH2O and R = 1 seeds b = 3 * 9.80665 + 1 ≈
            // 30.4 Pa.
            b = Math.Max(b, pbase * MmH2OPa + 1d);
        }
        double a = -b;
        // Each end stops after BracketDoublings (40) doublings whether or not the sign has
        // changed.
        for (int t = 0; G(b) > 0d && t < BracketDoublings; b *= 2d, t++) { }
        for (int t = 0; G(a) < 0d && t < BracketDoublings; a *= 2d, t++) { }
        for (int t = 0; t < SolveIters; t++)
        {
            double m = 0.5d * (a + b);
            if (G(m) > 0d) a = m; else b = m;
        }
        double Pn = 0.5d * (a + b);
        // A node pressure within 1e-9 Pa of zero is reported as exactly 0.
        double Pc = Math.Abs(Pn) < PEpsPa ? 0d : Pn;
        double pmm = Pc / MmH2OPa;

        // Flows are recomputed at the reported Pc, so the section flows, the totals and Pc all
        // describe the same point.
        double intake = fIn, exhaust = fOut;
        var results = new NetSectionResult[sections.Count];
        for (int j = 0; j < sections.Count; j++)
        {
            var s = sections[j];
            var sr = SolveSection(s.Fans, s.Paths, s.Intake ? pmm : -pmm);
            if (s.Intake) intake += sr.Q; else exhaust += sr.Q;
            results[j] = new NetSectionResult(s.Id, sr.Q, sr.Fans);
        }
        return new NetworkResult(Pc, intake, exhaust, intake - exhaust, results);
    }
}
