using static NorviNex.Physics;

namespace NorviNex.Smart;

// Sync is not resonance: a push-pull duo works while the fans run at different rpm. So the duo solver
// does not snap the rings, it coordinates them: it picks the section rpm that the coordinated flow curve
// can sustain, then lets the weak side move only between its own rpm at that flow and the coordinated line.

public sealed class RingSyncPrep
{
    public RoleSection Section { get; init; } = new();
    public string StrongSide { get; init; } = "push";
    public string StrongHeader { get; init; } = "";
    public string WeakHeader { get; init; } = "";
    public string StrongSpecId { get; init; } = "";
    public string WeakSpecId { get; init; } = "";
    /// <summary>
    /// Qf is each rotor's free-air flow. The R values are rpm ratios (rpm over the rotor spec's
    /// MaxRpm), Lo at the header floor duty and Hi at its cap duty.
    /// </summary>
    public double QfS { get; init; }
    public double QfW { get; init; }
    public double RLoS { get; init; }
    public double RHiS { get; init; }
    public double RLoW { get; init; }
    public double RHiW { get; init; }
    /// <summary>
    /// RCap lies in [RLoS, RHiS]. Prepare may lower it so the weak side can keep up, and Lifted
    /// resets it to RHiS.
    /// </summary>
    public double RCap { get; internal set; }
}

public sealed class RingSyncPoint
{
    public double RS { get; init; }
    public double RW { get; init; }
    public double DutyS { get; init; }
    public double DutyW { get; init; }
    public string StrongHeader { get; init; } = "";
    public string WeakHeader { get; init; } = "";
    /// <summary>
    /// One of "coordinated", "capped" or "stallZone".
    /// </summary>
    public string State { get; init; } = "coordinated";
    public double RCap { get; init; }
}

public static class RingSync
{
    /// <summary>
    /// 40 halvings shrink the bisection bracket by 2^40, about 1.1e12, so the cap settles far below
    /// any useful ratio step.
    /// </summary>
    public const int CapIters = 40;
    public const int WeakIters = 3;
    public const double WeakMargin = 1.1;

    // The duo of a group's section: named, with two rotors, or the first section that is one.
    public static RoleSection? DuoSection(RoleGroup g)
    {
        // "rad:top" gives zone "top". Any other id gives "", which only matches sections with an
        // empty zone id before the fallback applies.
        var zone = g.Id.StartsWith("rad:", StringComparison.Ordinal) ? g.Id[4..] : "";
        return g.Sections.FirstOrDefault(s => s.ZoneId == zone && s.Rotors.Count >= 2)
               ?? g.Sections.FirstOrDefault(s => s.Rotors.Count >= 2);
    }

    public static double QopOf(RoleMap map, RoleSection sec, double rPush, double rPull)
    {
        // Rotors are ordered push first, so index 0 is push and 1 is pull. This needs at least two
        // rotors.
        var push = sec.Rotors[0];
        var pull = sec.Rotors[1];
        return SolveSection(new[]
        {
            new FanTerm(map.SpecOf(push.SpecId).MaxStaticPressure, push.Qf, rPush),
            new FanTerm(map.SpecOf(pull.SpecId).MaxStaticPressure, pull.Qf, rPull)
        }, sec.Paths, 0).Q;
    }

    // Frozen geometry, evaluated at a pair of section ratios (strong, weak).
    public static double Qop(RoleMap map, RingSyncPrep g, double rS, double rW)
        => g.StrongSide == "push" ? QopOf(map, g.Section, rS, rW) : QopOf(map, g.Section, rW, rS);

    public static RingSyncPrep? Prepare(RoleMap map, RoleGroup group)
    {
        var section = DuoSection(group);
        if (section == null) return null;
        var a = section.Rotors[0];
        var b = section.Rotors[1];
        double headA = map.SpecOf(a.SpecId).MaxStaticPressure;
        // On equal static pressure, push counts as the strong side.
        bool aStrong = headA >= map.SpecOf(b.SpecId).MaxStaticPressure;
        string strongSide = aStrong ? "push" : "pull";
        var strong = aStrong ? a : b;
        var weak = aStrong ? b : a;

        double Ratio(string header, string specId, double duty)
        {
            double max = map.SpecOf(specId).MaxRpm;
            // !(max > 0) also catches NaN, so a spec without a usable MaxRpm yields ratio 0.
            return !(max > 0) ? 0 : RoleMaps.RpmOf(map, header, duty, specId) / max;
        }
        // A header missing from the map leaves floor 0 and cap 100 through the ?? defaults below.
        map.Headers.TryGetValue(strong.Header, out var hs);
        map.Headers.TryGetValue(weak.Header, out var hw);
        var prep = new RingSyncPrep
        {
            Section = section, StrongSide = strongSide,
            StrongHeader = strong.Header, WeakHeader = weak.Header,
            StrongSpecId = strong.SpecId, WeakSpecId = weak.SpecId,
            QfS = strong.Qf, QfW = weak.Qf,
            RLoS = Ratio(strong.Header, strong.SpecId, hs?.FloorPct ?? 0),
            RHiS = Ratio(strong.Header, strong.SpecId, hs?.CapPct ?? 100),
            RLoW = Ratio(weak.Header, weak.SpecId, hw?.FloorPct ?? 0),
            RHiW = Ratio(weak.Header, weak.SpecId, hw?.CapPct ?? 100),
        };
        prep.RCap = prep.RHiS;

        // The coordinated line must stay reachable while the weak side is at its flow. The condition is
        // monotone in the cap, so bisection finds the largest strong ratio the weak fan can track.
        double reserved = weak.Qf * prep.RHiW;
        if (Qop(map, prep, prep.RHiS, prep.RHiW) <= reserved)
            return prep;
        // When the strong floor already stays within the reserve, bisect. Otherwise the last
        // branch caps at the floor.
        if (Qop(map, prep, prep.RLoS, prep.RHiW) <= reserved)
        {
            double lo = prep.RLoS, hi = prep.RHiS;
            for (int i = 0; i < CapIters; i++)
            {
                double m = (lo + hi) / 2;
                // hi moves only when the flow exceeds the reserve, so lo always satisfies Qop <=
                // reserved and is the cap kept.
                if (Qop(map, prep, m, prep.RHiW) - reserved > 0) hi = m; else lo = m;
            }
            prep.RCap = lo;
            return prep;
        }
        prep.RCap = prep.RLoS; // even the strong floor outruns the weak side: cap at the floor
        return prep;
    }

    /// <summary>
    /// A copy with the cap reset to RHiS. The given prep is left unchanged.
    /// </summary>
    public static RingSyncPrep Lifted(RingSyncPrep g) => new()
    {
        Section = g.Section, StrongSide = g.StrongSide, StrongHeader = g.StrongHeader, WeakHeader = g.WeakHeader,
        StrongSpecId = g.StrongSpecId, WeakSpecId = g.WeakSpecId, QfS = g.QfS, QfW = g.QfW,
        RLoS = g.RLoS, RHiS = g.RHiS, RLoW = g.RLoW, RHiW = g.RHiW, RCap = g.RHiS
    };

    // The cap is lifted only by a measured pull-over-push figure, never by the catalogue guess alone.
    public static bool LiftsCap(SmartPriors? p) => p != null && p.KappaPullMeasured && p.KappaPull > 0.1;

    /// <summary>
    /// Same 0.1 threshold as LiftsCap, mirrored for the braking side.
    /// </summary>
    public static string KappaState(double k)
        => k > 0.1 ? "lifted" : k < -0.1 ? "brakes" : "little";

    // x: how far along the strong ring's plan range (0..100) the section operates.
    public static RingSyncPoint At(RoleMap map, RingSyncPrep g, double x)
    {
        // Normalise first, then clamp to the ring's own floor and cap.
        double DutyFor(string header, string specId, double r)
        {
            map.Headers.TryGetValue(header, out var h);
            double raw = RoleMaps.DutyOf(map, header, r * map.SpecOf(specId).MaxRpm, specId);
            double floor = h?.FloorPct ?? 0, cap = h?.CapPct ?? 100;
            return raw < floor ? floor : raw > cap ? cap : raw;
        }

        // x is clamped to 0..100 and mapped linearly onto [RLoS, RCap]. Example: RLoS 0.3, RCap
        // 0.8, x 50 gives rS 0.55.
        double rS = g.RLoS + (x < 0 ? 0 : x > 100 ? 100 : x) / 100 * (g.RCap - g.RLoS);
        double rW = g.RHiW;
        for (int i = 0; i < WeakIters; i++)
        {
            double q = Qop(map, g, rS, rW);
            // The weak ring aims 10% above the ratio that would carry the current flow alone.
            // Example: q 40, QfW 80 gives want 0.55. With QfW <= 0 it stays at RHiW.
            double want = g.QfW > 0 ? WeakMargin * q / g.QfW : g.RHiW;
            // Each pass feeds the new rW back into Qop. The result is clamped to the weak ring's
            // own range.
            rW = want < g.RLoW ? g.RLoW : want > g.RHiW ? g.RHiW : want;
        }

        double dutyS = DutyFor(g.StrongHeader, g.StrongSpecId, rS);
        double dutyW = DutyFor(g.WeakHeader, g.WeakSpecId, rW);
        double qOp = Qop(map, g, rS, rW);
        string s = "coordinated";
        // capped: the section runs at its lowered cap
        if (g.RCap < g.RHiS - 1e-6 && rS >= g.RCap - 1e-6) s = "capped";
        // stallZone: either ring is doing hard work per unit of flow.
        else if (rS > 0 && g.QfS > 0 && qOp / (g.QfS * rS) < 0.35
            || rW > 0 && g.QfW > 0 && qOp / (g.QfW * rW) < 0.35) s = "stallZone";

        return new RingSyncPoint
        {
            RS = rS, RW = rW, DutyS = dutyS, DutyW = dutyW,
            StrongHeader = g.StrongHeader, WeakHeader = g.WeakHeader, State = s, RCap = g.RCap
        };
    }

    // One coordinated point for the whole radiator. Mode comes from the group's planner classification, not
    // the section shape, so a single-header radiator that happens to have two geometric rings still reports
    // the header-owned axis. Per-ring rpm comes from the ratio times that rotor's own rpm ceiling; in split
    // mode the geometry is the given prep, else the group's own.
    public static SmartDuoDto? DuoAt(RoleMap map, RoleGroup group, int x, RingSyncPoint? point,
        RingSyncPrep? geometry = null)
    {
        // QNorm is null when the ratio or Qf is zero, which avoids a division by zero.
        SmartRingDto Ring(string side, RoleRotor rotor, double duty, double r, double q)
            => new()
            {
                Side = side, Header = rotor.Header, PlanPct = duty,
                Rpm = r * map.SpecOf(rotor.SpecId).MaxRpm,
                QNorm = r > 0 && rotor.Qf > 0 ? q / (rotor.Qf * r) : null
            };
        // Only reached in the split branch, where point is non-null. A header matching neither
        // side gets 0.
        double DutyOfHeader(string h)
            => h == point!.StrongHeader ? point.DutyS : h == point.WeakHeader ? point.DutyW : 0;

        if (group.Duo == null) return null;
        var section = DuoSection(group);
        if (section == null) return null;
        RoleRotor a = section.Rotors[0], b = section.Rotors[1];

        // Both rings follow the same duty u, each through its own header curve and spec.
        if (group.Duo == "single" || point == null)
        {
            double u = x < 0 ? 0 : x > 100 ? 100 : x;
            double Ratio(RoleRotor r) => !(map.SpecOf(r.SpecId).MaxRpm > 0)
                ? 0
                : RoleMaps.RpmOf(map, r.Header, u, r.SpecId) / map.SpecOf(r.SpecId).MaxRpm;
            double rA = Ratio(a), rB = Ratio(b);
            double qE = QopOf(map, section, rA, rB);
            return new SmartDuoDto
            {
                Mode = "single", State = "sameHeader",
                Strong = null, RCap = null,
                Rings = new List<SmartRingDto> { Ring("push", a, u, rA, qE), Ring("pull", b, u, rB, qE) }
            };
        }

        var split = geometry ?? group.Sync;
        if (split == null) return null;
        // The point stores strong/weak. This maps it back to push/pull order for QopOf and the
        // rings.
        double rS = split.StrongSide == "push" ? point.RS : point.RW;
        double rW = split.StrongSide == "push" ? point.RW : point.RS;
        double qE2 = QopOf(map, section, rS, rW);
        return new SmartDuoDto
        {
            Mode = "split",
            State = point.State,
            Strong = split.StrongSide,
            RCap = point.RCap,
            Rings = new List<SmartRingDto>
            {
                Ring("push", a, DutyOfHeader(a.Header), rS, qE2),
                Ring("pull", b, DutyOfHeader(b.Header), rW, qE2)
            }
        };
    }
}
