/*
 * Three independent helpers with no shared state. AmbientEstimator derives a temperature C from
 * coolant temperature minus loop power divided by conductance, once CPU and GPU power have stayed
 * low long enough. LitePi is a proportional-integral trim whose output is bounded to ±15%, or 0 to
 * 15% when raise-only. ModelMerge picks between a pushed and a learned SmartModel.
 */
namespace NorviNex.Smart;

public sealed class AmbientEstimator
{
    public const double PriorC = 24.0, IdleS = 600.0, TauS = 600.0, IdleMaxW = 40.0;
    public const double RadMinPct = 40.0, ReanchorK = 2.0, LowDutyMaxK = 3.0;
    public double? C { get; private set; }
    public long? AnchoredAtMs { get; private set; }
    /// <summary>
    /// Seconds of consecutive idle Push calls; any non-idle call resets it to zero.
    /// </summary>
    private double _idleS;

    public void Push(double dtS, double? pCpuW, double? pGpuW, double? coolantC,
        double pLoopW, double gActualWPerK, double? radDutyMinPct, bool coolantGood = true)
        => Push(dtS, pCpuW, pGpuW, coolantC, pLoopW, gActualWPerK, radDutyMinPct, coolantGood,
                null, 0);

    public void Push(double dtS, double? pCpuW, double? pGpuW, double? coolantC,
        double pLoopW, double gActualWPerK, double? radDutyMinPct, bool coolantGood,
        double? loopRiseK, long epochMs)
    {
        var cOk = coolantC is { } cc && double.IsFinite(cc);
        // Duty counts as resolved at 40% or more, or below that when loop rise is finite and at
        // most 3 K; a null duty never qualifies.
        var radResolved = radDutyMinPct is { } rd && (rd >= RadMinPct
            || (loopRiseK is { } lk && double.IsFinite(lk) && lk <= LowDutyMaxK));
        var idle = pCpuW is < IdleMaxW && pGpuW is < IdleMaxW && cOk && radResolved;
        _idleS = idle ? _idleS + dtS : 0;
        if (idle && _idleS >= IdleS && gActualWPerK > 0 && coolantC is { } cool)
        {
            // Example: coolant 30, loop 60 W, conductance 10 W/K gives raw 24, clamped to 10..40.
            var raw = Math.Clamp(cool - pLoopW / gActualWPerK, 10.0, 40.0);
            // A raw value within 2 K of the current estimate is filtered with factor
            // 1-exp(-dt/600), about 0.0017 for dt 1 s; a larger jump replaces the estimate
            // outright.
            C = C is { } c && Math.Abs(raw - c) <= ReanchorK
                ? c + (1 - Math.Exp(-dtS / TauS)) * (raw - c) : raw;
            if (epochMs > 0) AnchoredAtMs = epochMs;
        }
        // Applies whether idle or not: coolant more than 1 K below the estimate (or the 24 prior)
        // pulls it to coolant-1, floored at 10; coolant 20 against 24 gives 19.
        if (cOk && coolantGood && coolantC is { } cd && cd < (C ?? PriorC) - 1) C = Math.Max(10, cd - 1);
    }

    public void Reset() { _idleS = 0; C = null; AnchoredAtMs = null; }
}

public sealed class LitePi
{
    public const double KpPctPerK = 2.0, TiS = 120.0, AuthorityPct = 15.0;
    public double OutPct { get; private set; }
    public double I { get; private set; }

    private static double Lo(bool raiseOnly) => raiseOnly ? 0 : -AuthorityPct;

    /// <summary>
    /// Seeds the integrator so the output equals planPct minus curveEstPct. Example: plan 50, curve
    /// 45, margin 8, target 10 gives proportional 4, I 1, output 5.
    /// </summary>
    public void Track(double planPct, double curveEstPct, double? marginK, double targetK,
        bool raiseOnly, double gainScale)
    {
        var gS = double.IsFinite(gainScale) && gainScale > 0 ? gainScale : 1.0;
        var dTrack = marginK is { } mk && double.IsFinite(mk) && double.IsFinite(targetK)
            ? targetK - mk : 0;
        I = double.IsFinite(planPct - curveEstPct - KpPctPerK * gS * dTrack)
            ? Math.Clamp(planPct - curveEstPct - KpPctPerK * gS * dTrack, Lo(raiseOnly), AuthorityPct)
            : 0;
        var raw = KpPctPerK * gS * dTrack + I;
        OutPct = double.IsFinite(raw) ? Math.Clamp(raw, Lo(raiseOnly), AuthorityPct) : 0;
    }

    public void Step(double dtS, double? marginK, double targetK, bool raiseOnly,
        double gainScale, bool freeze)
    {
        var lo = Lo(raiseOnly);
        const double hi = AuthorityPct;
        var gs = double.IsFinite(gainScale) && gainScale > 0 ? gainScale : 1.0;
        if (!double.IsFinite(I)) I = 0.0;
        // On freeze or invalid input, negative integrator and output are dropped to zero and the
        // output is held.
        if (freeze || marginK is not { } mk || !double.IsFinite(mk) || !double.IsFinite(dtS)
            || dtS < 0 || !double.IsFinite(targetK))
        {
            I = Math.Max(I, 0.0);
            OutPct = Math.Clamp(Math.Max(double.IsFinite(OutPct) ? OutPct : 0, 0), lo, hi);
            return;
        }
        var e = targetK - mk;
        var u = KpPctPerK * gs * e + I;
        // Anti-windup: integration is skipped while saturated with error pushing further out.
        var freezeClamp = (u >= hi && e > 0) || (u <= lo && e < 0);
        if (!freezeClamp) I += KpPctPerK * gs * (dtS / TiS) * e;
        if (!double.IsFinite(I)) I = 0.0;
        I = Math.Clamp(I, lo, hi);
        u = KpPctPerK * gs * e + I;
        OutPct = double.IsFinite(u) ? Math.Clamp(u, lo, hi) : Math.Max(0, lo);
    }

    public void Reset() { OutPct = 0; I = 0; }
}

public static class ModelMerge
{
    public const string Adopted = "adopted", KeptNewer = "keptNewer";

    public static bool SameLineage(SmartModel? a, SmartModel? b)
        => a is not null && b is not null && !string.IsNullOrEmpty(a.Fingerprint)
            && !string.IsNullOrEmpty(a.TuneId)
            && string.Equals(a.Fingerprint, b.Fingerprint, StringComparison.Ordinal)
            && string.Equals(a.TuneId, b.TuneId, StringComparison.Ordinal);

    public static bool Newer(SmartModel a, SmartModel b)
        => a.Epoch > b.Epoch || (a.Epoch == b.Epoch && a.Revision > b.Revision);

    public static (SmartModel Model, string Origin) Choose(SmartModel? pushed, SmartModel? learned)
    {
        // If learned is null, pushed is returned; if pushed is null, the result is null with
        // Adopted.
        if (learned is null || pushed is null) return (pushed!, Adopted);
        // The learned model wins only from the same lineage and with a higher epoch, or an equal
        // epoch and a higher revision.
        if (SameLineage(pushed, learned) && Newer(learned, pushed)) return (learned, KeptNewer);
        return (pushed, Adopted);
    }
}
