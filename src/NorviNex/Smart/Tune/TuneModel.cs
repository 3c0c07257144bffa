using System.Collections.Generic;
using System.Linq;

namespace NorviNex.Smart.Tune;

/// <summary>Per-row plant context for the Tune fit, indexed by capture row: smoothed powers, analytic flows, channel
/// readings and per-phase means.</summary>
public sealed class FitData
{
    /// <summary>Row count.</summary>
    public int N;
    /// <summary>True when the radiator takes in ambient air and exhausts into the case.</summary>
    public bool RadIntake;
    /// <summary>Whether the case, GPU core, hotspot and memory channels were present at row 0.</summary>
    public bool CaseBound, GpuBound, HotBound, MemBound;
    /// <summary>Share of rows with a positive CPU target that carry the clamped flag.</summary>
    public double FloorShare;

    /// <summary>True when phase <paramref name="phase"/> has captured rows (its block was skipped otherwise).</summary>
    public bool Ran(int phase) =>
        phase >= 0 && phase < PhaseStart.Length && PhaseStart[phase] >= 0 && PhaseEnd[phase] > PhaseStart[phase];

    /// <summary>Mean of the non-NaN values of <paramref name="x"/> over [<paramref name="a"/>, <paramref name="b"/>):
    /// NaN when there are none.</summary>
    public static double Mean(double[] x, int a, int b)
    {
        // Values that are NaN count as absent, so a window holding only NaN returns NaN, the same
        // as an empty window.
        double sum = 0; int n = 0;
        // Both bounds are clipped to the array, so a window that starts before 0 or ends past the
        // last row is still accepted.
        for (int i = System.Math.Max(0, a); i < System.Math.Min(b, x.Length); i++)
        {
            if (double.IsNaN(x[i])) continue;
            sum += x[i]; n++;
        }
        return n > 0 ? sum / n : double.NaN;
    }
    /// <summary>Sample period, s.</summary>
    public double Dt = 0.25;

    /// <summary>CPU power, exponentially smoothed.</summary>
    public double[] PCpu = System.Array.Empty<double>();
    /// <summary>GPU power, exponentially smoothed.</summary>
    public double[] PGpu = System.Array.Empty<double>();
    /// <summary>Radiator airflow per row (analytic).</summary>
    public double[] QRad = System.Array.Empty<double>();
    /// <summary>Air feed available to the GPU per row.</summary>
    public double[] QFeed = System.Array.Empty<double>();
    /// <summary>Case through-flow: the larger of inflow and outflow.</summary>
    public double[] Through = System.Array.Empty<double>();
    /// <summary>GPU fan RPM.</summary>
    public double[] NGpu = System.Array.Empty<double>();
    /// <summary>Phase index per row.</summary>
    public int[] Phase = System.Array.Empty<int>();
    /// <summary>True on a P4 row.</summary>
    public bool[] P4 = System.Array.Empty<bool>();
    /// <summary>True on a flagged row.</summary>
    public bool[] Flagged = System.Array.Empty<bool>();

    /// <summary>Coolant reading (ch 0); NaN when not good.</summary>
    public double[] Coolant = System.Array.Empty<double>();
    /// <summary>Tctl (ch 5), exponentially smoothed; NaN when not good.</summary>
    public double[] Tctl = System.Array.Empty<double>();
    /// <summary>GPU core, hotspot, memory and case readings; NaN when not good.</summary>
    public double[] Core = System.Array.Empty<double>(), Hot = System.Array.Empty<double>(),
        Mem = System.Array.Empty<double>(), Case = System.Array.Empty<double>();

    /// <summary>Phase ids of the plan, the row range of each phase, and per-phase mean RPM, duty and flows (present
    /// only when the phase ran).</summary>
    public string[] PhaseIds = System.Array.Empty<string>();
    /// <summary>
    /// Each phase starts at -1 and stays -1 when no row carries it. Ran relies on that marker.
    /// </summary>
    public int[] PhaseStart = System.Array.Empty<int>();
    /// <summary>
    /// This bound is exclusive. The range runs from the phase's first row to one past its last, so
    /// it also covers any rows of other phases in between.
    /// </summary>
    public int[] PhaseEnd = System.Array.Empty<int>();
    public Dictionary<int, Dictionary<string, double>> PhaseRpm = new();
    public Dictionary<int, Dictionary<string, double>> PhaseDuty = new();
    /// <summary>
    /// Filled only for phases that ran, from the phase's mean RPM.
    /// </summary>
    public Dictionary<int, PlantModel.ActualFlows> PhaseFlows = new();
    /// <summary>GPU fan RPM of the P5 phase flows; 1500 when unknown.</summary>
    public double GpuTestRpm = 1500;
}

/// <summary>Parameters of the Tune plant model.</summary>
public sealed class TuneTheta
{
    /// <summary>Shallow copy.</summary>
    public TuneTheta Clone() => (TuneTheta)MemberwiseClone();

    /// <summary>Seeds the parameters from a priors block and the ambient temperature.</summary>
    public static TuneTheta Of(SmartPriors p, double tAmb) => new()
    {
        Cw = p.CWJPerK, UaRef = p.UaRefWPerK, M = p.M, Rdw = p.RDwKPerW, Tamb = tAmb,
        KappaQ = p.KappaQ, PsiVrm = p.PsiVrm, PPump = p.PPumpW, PBoard = p.PBoardW, QRef = p.QRefCfm,
        GNat = p.GNatWPerK, Air = p.AirWPerKCfm,
        Cg = p.CGJPerK, RG0 = p.RG0KPerW, RGc = p.RGcKPerW, GpuRpmMin = p.GpuRpmMin, GpuDraw = p.GpuDrawCfm, GpuRef = p.GpuRefW, DHot = p.DHotK, DMem = p.DMemK, Gamma = p.Gamma, Alpha = p.AlphaCase,
    };

    // --- CPU radiator ---
    /// <summary>Coolant thermal capacitance, radiator reference conductance and exponent, CPU resistance, ambient.</summary>
    public double Cw = 2200, UaRef = 45, M = 0.55, Rdw = 0.26, Tamb = 24;
    /// <summary>Coolant probe lag time constant, s.</summary>
    public double TauS = 5;
    /// <summary>Radiator flow factor on P4 rows.</summary>
    public double Rho4 = 1.0;
    /// <summary>Scale on the radiator's air capacity rate.</summary>
    public double KappaQ = 1.0;
    /// <summary>VRM loss fraction added to the CPU power.</summary>
    public double PsiVrm = 0.08;
    /// <summary>Pump and board heat, W.</summary>
    public double PPump = 4.0, PBoard = 30.0;
    /// <summary>Reference radiator airflow, natural-convection floor conductance and air heat capacity per unit flow.</summary>
    public double QRef = 150, GNat = 1.5, Air = 0.57;
    /// <summary>GPU node: capacitance, resistance terms, fan and power references, hotspot and memory offsets.</summary>
    public double Cg = 1500, RgScale = 1.0, RG0 = 0.03, RGc = 0.06,
        GpuRpmMin = 300, GpuDraw = 150, GpuRef = 450, DHot = 12, DMem = 16;
    /// <summary>Share of the feed air that reaches the GPU fans.</summary>
    public double Gamma = 0.6;
    /// <summary>Case air heating gain.</summary>
    public double Alpha = 1.0;

    /// <summary>Radiator conductance at airflow q: <c>u×(1−e^(−UA/u))</c> with u = Air×KappaQ×q and
    /// UA = UaRef×(q/QRef)^M, floored at GNat.</summary>
    public double G(double q)
    {
        // The q > 0 test keeps a zero airflow from dividing by a zero u. Example with the defaults
        // at q = QRef = 150: u = 85.5 and UA = 45, so g = 85.5 × (1 − e^−0.526) ≈ 35 W/K.
        double u = Air * KappaQ * q,
            g = q > 0 && QRef > 0 ? u * (1 - System.Math.Exp(-(UaRef * System.Math.Pow(q / QRef, M)) / u)) : GNat;
        // A NaN g fails the comparison and also falls back to GNat, so the result is never below
        // the natural-convection floor.
        return g > GNat ? g : GNat;
    }
    /// <summary>GPU thermal resistance at fan speed n.</summary>
    public double Rg(double n) => RgScale * (RG0 + RGc * System.Math.Pow((n > GpuRpmMin ? n : GpuRpmMin) / 1400.0, -0.7));
}

/// <summary>
/// Per-row model outputs. Simulate writes only the rows in [r0, r1), and every other slot keeps its
/// value.
/// </summary>
public sealed class SimOut
{
    public double[] Ts, Tw, Tctl, Core, Hot, Mem, Case;
    public SimOut(int n) { Ts = new double[n]; Tw = new double[n]; Tctl = new double[n]; Core = new double[n]; Hot = new double[n]; Mem = new double[n]; Case = new double[n]; }
}

/// <summary>A phase id and its duration, s.</summary>
public readonly record struct PhaseRow(string Id, double DurS);

public static class TuneModel
{
    /// <summary>Channel slots.</summary>
    public const int KCoolant = 0, KHot = 1, KMem = 2, KCore = 3, KVrm = 4, KTctl = 5, KCase = 6, KCpuW = 7, KGpuW = 8;

    /// <summary>Row flag bits: rows marked as flagged, and rows clamped at the fan floor.</summary>
    private const byte FlaggedRowMask = 66, ClampedRowFlag = 1;

    /// <summary>RPM bucket of the flow cache key.</summary>
    public const double FlowBucketRpm = 25;
    /// <summary>Flows for a bucketed RPM set, cached by its key.</summary>
    public static PlantModel.ActualFlows CachedFlows(RoleMap map,
        IReadOnlyList<string> headers, IReadOnlyList<double> rpm, Dictionary<long, PlantModel.ActualFlows> cache)
    {
        // The key folds the bucketed RPMs in header order. The same values under a different
        // header order give a different key.
        var rd = new Dictionary<string, double>(System.StringComparer.Ordinal); long key = 17;
        for (int h = 0; h < headers.Count; h++)
        {
            // The RPM snaps to the nearest multiple of 25. Example: 1312 becomes 1300 and 1313
            // becomes 1325. Math.Round sends the exact midpoint 1312.5 to 1300, because 52.5
            // rounds to the even 52.
            double v = System.Math.Round(rpm[h] / FlowBucketRpm) * FlowBucketRpm;
            rd[headers[h]] = v; key = key * 1000003 + (long)v;
        }
        // The cache may be shared across threads, so every access is locked.
        lock (cache) { if (cache.TryGetValue(key, out var hit)) return hit; }
        // The flow computation runs outside the lock, so two callers can compute the same key at
        // once. The later write stores an equal result.
        var f = PlantModel.FlowsAt(map, rd);
        lock (cache) cache[key] = f;
        return f;
    }

    /// <summary>Builds the per-row plant context from a capture: smoothed powers and Tctl, channel readings, analytic
    /// flows per 4-row window and per-phase means. <paramref name="flowCache"/> may be shared across calls.</summary>
    public static FitData Prepare(TuneCapture cap, RoleMap map, TuneSchedulePlan plan, Dictionary<long, PlantModel.ActualFlows> flowCache = null)
    {
        int n = cap.Count;
        var d = new FitData
        {
            N = n,
            PCpu = new double[n], PGpu = new double[n], QRad = new double[n], QFeed = new double[n],
            Through = new double[n], NGpu = new double[n], Phase = new int[n], P4 = new bool[n], Flagged = new bool[n],
            Coolant = new double[n], Tctl = new double[n], Core = new double[n], Hot = new double[n], Mem = new double[n], Case = new double[n],
            RadIntake = PlantModel.RadIntakeOf(map),
            PhaseIds = plan.Phases.Select(p => p.Id).ToArray(),
        };
        // Phase ranges start at -1, meaning not run. Rows whose phase index is not below np never
        // set a range.
        int np = plan.Phases.Count; d.PhaseStart = Enumerable.Repeat(-1, np).ToArray(); d.PhaseEnd = Enumerable.Repeat(-1, np).ToArray();
        // These are smoothing factors for a 0.25 s row. Exp(-0.125) gives a 2 s time constant
        // (about 0.118 per row). Exp(-0.25) gives 1 s (about 0.221 per row).
        double aw = 1 - System.Math.Exp(-0.125),
               a5 = 1 - System.Math.Exp(-0.25);
        // Each filter stays null until its first accepted sample and is then seeded with it, so it
        // does not ramp up from zero.
        double? ew = null, e5 = null, et = null;
        int good = 0, floor = 0;
        for (int i = 0; i < n; i++)
        {
            int ph = cap.RowPhase(i); d.Phase[i] = ph;
            if (ph < np) { if (d.PhaseStart[ph] < 0) d.PhaseStart[ph] = i; d.PhaseEnd[ph] = i + 1; }
            // P4 is matched against the phase id that the policy gives for the plan's kind, not
            // against the literal "P4".
            d.P4[i] = ph < np && plan.Phases[ph].Id == TunePolicy.ExtractPhase(plan.Kind, "P4");
            var fl = cap.RowFlags(i); d.Flagged[i] = (fl & FlaggedRowMask) != 0;
            // Floor share: rows with a positive CPU target, and the clamped ones among them.
            if (cap.RowCpuTarget(i) is double tg0 && tg0 > 0) { good++; if ((fl & ClampedRowFlag) != 0) floor++; }

            // Powers: exponential smoothing over readings of quality 1..2.
            double cpu = cap.Value(i, KCpuW), gpu = cap.Value(i, KGpuW);
            // Only quality 1 or 2 updates the smoothed power. Rows in a gap keep the last smoothed
            // value.
            if (cap.Q(i, KCpuW) is >= 1 and <= 2 && double.IsFinite(cpu)) ew = ew is null ? cpu : ew + aw * (cpu - ew);
            if (cap.Q(i, KGpuW) is >= 1 and <= 2 && double.IsFinite(gpu)) e5 = e5 is null ? gpu : e5 + aw * (gpu - e5);
            // Rows before the first accepted reading carry 0 W.
            d.PCpu[i] = ew ?? 0; d.PGpu[i] = e5 ?? 0;

            // NaN marks a reading that is not good, so FitData.Mean and InitAt skip it.
            d.Coolant[i] = cap.Good(i, KCoolant) ? cap.Value(i, KCoolant) : double.NaN;
            if (cap.Good(i, KTctl))
            {
                double tc = cap.Value(i, KTctl);
                // The Tctl filter advances only on good rows. After a gap it continues from its
                // last value rather than restarting.
                et = et.HasValue ? et.Value + a5 * (tc - et.Value) : tc;
                d.Tctl[i] = et.Value;
            }
            else d.Tctl[i] = double.NaN;
            d.Core[i] = cap.Good(i, KCore) ? cap.Value(i, KCore) : double.NaN;
            d.Hot[i] = cap.Good(i, KHot) ? cap.Value(i, KHot) : double.NaN;
            d.Mem[i] = cap.Good(i, KMem) ? cap.Value(i, KMem) : double.NaN;
            d.Case[i] = cap.Good(i, KCase) ? cap.Value(i, KCase) : double.NaN;
            // Bound flags are judged on row 0 only: a quality of 0 there means the channel is
            // absent for the whole fit.
            if (i == 0) { d.CaseBound = cap.Q(0, KCase) != 0;
                d.GpuBound = cap.Q(0, KCore) != 0; d.HotBound = cap.Q(0, KHot) != 0; d.MemBound = cap.Q(0, KMem) != 0; }
        }
        // The share is 0 when no row had a positive CPU target.
        d.FloorShare = good > 0 ? (double)floor / good : 0;

        var headers = cap.Headers; int nh = headers.Count;
        // RPMs are stored row-major, one block of nh headers per row.
        var rpm = new double[n * nh];
        for (int h = 0; h < nh; h++)
        {
            map.Headers.TryGetValue(headers[h], out var hdr);
            bool gpu = map.GroupOfHeader.TryGetValue(headers[h], out int g) && map.Groups[g].Kind == "gpu";
            for (int i = 0; i < n; i++)
            {
                // On an uncalibrated header, a positive finite tach reading is kept. Otherwise the
                // duty's law is used when both a header and a duty exist, else 1500 for a
                // GPU-group header and 0 for any other.
                double duty = cap.DutyOf(i, h), r = cap.RpmOf(i, h), rv;
                if (hdr != null && hdr.Calibrated && !double.IsNaN(duty))
                {
                    // A reading outside 0.3..1.5 times the duty's law falls back to the law.
                    double law = RoleMaps.RpmOf(map, headers[h], duty, hdr.TachSpecId);
                    // On a calibrated header, a reading far from the law is replaced by the law.
                    // Example: with a law of 1000, a reading of 250 becomes 1000 and 1400 is kept.
                    // The float cast also rejects values beyond float range.
                    rv = float.IsFinite((float)r) && law > 0 && r >= 0.3 * law && r <= 1.5 * law ? r : law;
                }
                else rv = double.IsFinite(r) && r > 0 ? r : (hdr != null && !double.IsNaN(duty) ? RoleMaps.RpmOf(map, headers[h], duty, hdr.TachSpecId) : (gpu ? 1500 : 0));
                rpm[i * nh + h] = rv;
            }
        }
        // Without a shared cache, a local one still dedupes the windows within this capture.
        var cache = flowCache ?? new Dictionary<long, PlantModel.ActualFlows>();
        var rd = new double[nh];
        // One flow lookup per 4-row window on its mean RPM, shared by the window's rows.
        for (int wi = 0; wi * 4 < n; wi++)
        {
            // The last window may be shorter. Example: n = 10 gives windows 0–3, 4–7 and 8–9, and
            // the last one averages 2 rows.
            int i0 = wi * 4, i1 = System.Math.Min(n, i0 + 4);
            for (int h = 0; h < nh; h++) { double s = 0; for (int i = i0; i < i1; i++) s += rpm[i * nh + h]; rd[h] = s / (i1 - i0); }
            var af = CachedFlows(map, headers, rd, cache);
            for (int i = i0; i < i1; i++)
            {
                d.QRad[i] = af.QRad; d.QFeed[i] = af.QFeed;
                // Through-flow takes the larger of inflow and outflow, so an unbalanced case still
                // counts its stronger side.
                d.Through[i] = System.Math.Max(af.QIn, af.QOut);
                d.NGpu[i] = af.NGpu;
            }
        }
        for (int p = 0; p < np; p++)
        {
            if (!d.Ran(p)) continue;
            int a = d.PhaseStart[p], b = d.PhaseEnd[p];
            var rm = new Dictionary<string, double>(System.StringComparer.Ordinal);
            var dy = new Dictionary<string, double>(System.StringComparer.Ordinal);
            for (int h = 0; h < nh; h++)
            {
                double sr = 0, sd = 0; int nd = 0;
                // Rows with a NaN duty are left out of the duty mean only. RPM always has a value
                // per row.
                for (int i = a; i < b; i++) { sr += rpm[i * nh + h]; double du = cap.DutyOf(i, h); if (!double.IsNaN(du)) { sd += du; nd++; } }
                // b − a is positive because Ran passed.
                rm[headers[h]] = sr / (b - a);
                // A header with no duty reading in the phase gets no duty entry.
                if (nd > 0) dy[headers[h]] = sd / nd;
            }
            d.PhaseRpm[p] = rm; d.PhaseDuty[p] = dy;
            // Per-phase flows use the exact mean RPM and bypass the bucketed cache.
            d.PhaseFlows[p] = PlantModel.FlowsAt(map, rm);
        }
        // The P5 phase is used when present, otherwise Q2. GpuTestRpm stays 1500 when neither ran
        // or the flows show no positive GPU RPM.
        int gp = System.Array.IndexOf(d.PhaseIds, TunePolicy.ExtractPhase(plan.Kind, "P5"));
        if (gp < 0) gp = System.Array.IndexOf(d.PhaseIds, "Q2");
        if (gp >= 0 && d.PhaseFlows.TryGetValue(gp, out var fo)) d.GpuTestRpm = fo.NGpu > 0 ? fo.NGpu : 1500;
        return d;
    }

    /// <summary>Initial coolant and GPU core temperatures: means over the 20 rows from <paramref name="r0"/>, else
    /// Tamb + 5 and Tamb + 10.</summary>
    public static (double Ts0, double Tw0) InitAt(FitData d, int r0, TuneTheta th)
    {
        // Both windows are clipped to the data. A window without a good reading yields NaN, which
        // triggers the Tamb-based default.
        double ts = FitData.Mean(d.Coolant, r0, r0 + 20), tc = FitData.Mean(d.Core, r0, r0 + 20);
        if (double.IsNaN(ts)) ts = th.Tamb + 5;
        if (double.IsNaN(tc)) tc = th.Tamb + 10;
        return (ts, tc);
    }

    /// <summary>Forward plant trace over rows [r0, r1) from coolant <paramref name="tw0"/> and GPU core
    /// <paramref name="tc0"/>. <paramref name="o"/> receives per row the pre-update coolant state, the lagged coolant
    /// probe (τ_s), the lagged Tctl (τ 1 s), the case air and the three GPU nodes.
    /// Coolant: Cw·dTw/dt = (1+ψ)·P_c + Pump − G(q)·(Tw − T_in); GPU: C_g·R_g·dT/dt = Tg_in + R_g·P_g − T, with
    /// Tg_in the case air rise scaled by the share of the GPU fan draw the feed does not cover.</summary>
    public static void Simulate(FitData d, TuneTheta th, int r0, int r1, double tw0, double tc0, SimOut o)
    {
        // The probe starts equal to the coolant, so the lag starts settled.
        double tw = tw0, ts = tw0, tcEff = tc0;
        // TauS is floored at 0.05 s to avoid a zero or negative divisor. Example with TauS = 5 and
        // Dt = 0.25: the factor is about 0.049 per row.
        double aTs = 1 - System.Math.Exp(-d.Dt / System.Math.Max(0.05, th.TauS));
        double aTctl = 1 - System.Math.Exp(-d.Dt / 1.0);
        // The Tctl lag is seeded at its instant value for r0. If r0 is past the data, it is seeded
        // without CPU power.
        double tctlEff = tw + th.Rdw * (r0 < d.N ? d.PCpu[r0] : 0);
        for (int i = r0; i < r1; i++)
        {
            double pc = d.PCpu[i], pg = d.PGpu[i];
            double pcV = (1 + th.PsiVrm) * pc + th.PPump;
            // The P4 flow factor applies only on P4 rows.
            double q = d.QRad[i] * (d.P4[i] ? th.Rho4 : 1);
            double g = th.G(q);
            // With an intake radiator, the CPU heat lands in the case air while the coolant sees
            // ambient. Otherwise the radiator breathes case air.
            double dissBoard = pg + th.PBoard + (d.RadIntake ? pcV : 0); // radiator exhausts into the case air
            // Through-flow is floored at 10 so the case rise stays bounded. Example: 150 W over
            // 0.57 × 100 gives a rise of about 2.6 K.
            double con = d.Through[i] > 10 ? d.Through[i] : 10;
            double tcaseS = th.Tamb + th.Alpha * dissBoard / (th.Air * con);
            double tin = d.RadIntake ? th.Tamb : tcaseS;
            // Outputs hold each row's state before this row's update.
            o.Tw[i] = tw; o.Ts[i] = ts; o.Case[i] = tcaseS;
            double tctlInstant = tw + th.Rdw * pc;
            tctlEff += aTctl * (tctlInstant - tctlEff); // First-order sensor lag.
            o.Tctl[i] = tctlEff;
            // Here dt is the GPU fan draw, not the time step. Example: at 1500 RPM the draw is
            // 150. A feed of 100 with Gamma 0.6 covers 0.4 of it, so the GPU inlet sees 0.6 of the
            // case rise.
            double rg = th.Rg(d.NGpu[i]),
                nmt = d.NGpu[i] > th.GpuRpmMin ? d.NGpu[i] : th.GpuRpmMin,
                dt = th.GpuDraw * nmt / 1500.0, rho = dt > 0 ? System.Math.Min(1, th.Gamma * d.QFeed[i] / dt) : 0,
                tgIn = th.Tamb + (1 - rho) * (tcaseS - th.Tamb);
            o.Core[i] = tcEff;
            o.Hot[i] = tcEff + th.DHot * pg / th.GpuRef;
            o.Mem[i] = tcEff + th.DMem * pg / th.GpuRef;
            // Explicit Euler step. With the defaults, Cw / G ≈ 2200 / 35 ≈ 63 s, which is far
            // above the 0.25 s step.
            tw += d.Dt / th.Cw * (pcV - g * (tw - tin));
            ts += aTs * (tw - ts);
            // The GPU time constant is floored at 1 ms. Example: 1500 × 0.09 K/W is 135 s.
            double c = System.Math.Max(0.001, th.Cg * rg);
            tcEff += d.Dt / c * (tgIn + rg * pg - tcEff);
        }
    }

    /// <summary>Steady state of the model at a constant operating point.</summary>
    public static (double Ts, double Tctl, double Core, double Hot, double Mem, double TcaseS, double G) Steady(TuneTheta th, bool radIntake, double pCpu, double pGpu, double qRad, double qFeed, double through, double nGpu)
    {
        // At steady state the coolant sits pcV / G above its inlet. Example: 100 W CPU gives pcV =
        // 112 W, and with G = 35 that is 3.2 K. The probe equals the coolant, so Ts returns tw.
        double pcV = (1 + th.PsiVrm) * pCpu + th.PPump, g = th.G(qRad),
            diss = pGpu + th.PBoard + (radIntake ? pcV : 0),
            tcaseS = th.Tamb + th.Alpha * diss / (th.Air * System.Math.Max(through, 10)), tin = radIntake ? th.Tamb : tcaseS,
            tw = tin + pcV / g, rg = th.Rg(nGpu);
        double nmt = nGpu > th.GpuRpmMin ? nGpu : th.GpuRpmMin, dt = th.GpuDraw * nmt / 1500.0,
            rho = dt > 0 ? System.Math.Min(1, th.Gamma * qFeed / dt) : 0;
        // With the derivative at zero, the core equals the GPU inlet plus Rg × P_g.
        double core = th.Tamb + (1 - rho) * (tcaseS - th.Tamb) + rg * pGpu;
        return (tw, tw + th.Rdw * pCpu, core, core + th.DHot * pGpu / th.GpuRef, core + th.DMem * pGpu / th.GpuRef, tcaseS, g);
    }
}
