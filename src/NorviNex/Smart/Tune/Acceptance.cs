/*
 * Fits a staged thermal model of a CPU coolant loop and GPU to a recorded run, judges the fit
 * against fixed acceptance checks, and assembles the model document. Analyze calls Stages, which
 * fits stage A (coolant, and case when the radiator does not take intake air), then R (Tctl), then
 * B (GPU temperatures, and case otherwise). Each later stage starts from the theta the previous
 * one produced, and R and B are skipped once A times out. Analyze then replays the final theta,
 * scores a P6 shadow window, propagates A's covariance into half-widths, runs the check lists,
 * grades confidence and calls BuildModel. One Stopwatch is shared by every fit and the covariance
 * step, so a single deadline covers them all.
 */
using System.Diagnostics;
using NorviNex.Ipc;

namespace NorviNex.Smart.Tune;

/// <summary>The accept test, the acceptance checks, and the tune model assembly. The fit hands
/// its fitted model and its measured data here; acceptance judges the fit, never the accumulated
/// model.</summary>
public static class Acceptance
{
    /// <summary>
    /// Phases whose rows feed the coolant term of stage A and the CPU data-quality check; P6 is
    /// absent, so the shadow-window scores in Analyze use coolant rows this term never fitted.
    /// </summary>
    private static readonly string[] AWindow = { "P1", "P2", "P3", "P4", "P5", "P7" };
    /// <summary>
    /// Tctl rows come only from P2 to P5, and StageR further limits them to settled rows above 60
    /// W.
    /// </summary>
    private static readonly string[] TctlWindow = { "P2", "P3", "P4", "P5" };

    /// <summary>The ambient prior: witnessed, then the start's temperatures, then 24 °C.</summary>
    public static (double TambC, double SdC) AmbientPrior(FitData d, SmartPriors pri, double? roomC)
    {
        // A witnessed room temperature wins outright with a tight 1.5 K spread; a NaN or infinite
        // reading falls through to the estimate below.
        if (roomC is { } room && double.IsFinite(room)) return (Math.Clamp(room, 5, 45), 1.5);
        var p1 = Identifier.Ph(d, "P1");
        // Q0 stands in for P1 when the run has no P1.
        if (p1 < 0) p1 = Identifier.Ph(d, "Q0");
        var prior = 24.0;
        if (p1 >= 0 && d.Ran(p1))
        {
            // Uses the last 120 rows of the phase, or the whole phase if it is shorter; for a
            // phase spanning rows 100 to 400, a = 280.
            var a = Math.Max(d.PhaseStart[p1], d.PhaseEnd[p1] - 120);
            var b = d.PhaseEnd[p1];
            var tc0 = FitData.Mean(d.Coolant, a, b);
            var pCpu = Mean(d.PCpu, a, b);
            var pGpu = Mean(d.PGpu, a, b);
            if (double.IsFinite(tc0) && d.PhaseFlows.TryGetValue(p1, out var fl))
            {
                // With ambient set to 0, the steady coolant value acts as the rise over ambient,
                // so subtracting it from the measured coolant leaves an ambient estimate; for
                // example, 31 °C measured minus a 6 K rise gives 25 °C.
                var (tsH, _, _, _, _, _, _) = TuneModel.Steady(TuneTheta.Of(pri, 0), d.RadIntake, pCpu, pGpu,
                    fl.QRad, fl.QFeed, Math.Max(fl.QIn, fl.QOut), fl.NGpu);
                prior = tc0 - tsH;
            }
        }
        // Without P1/Q0, a finite coolant mean or flows for that phase, the 24 °C default is kept;
        // either way the result is clamped to 15–35 °C with a wider 3 K spread.
        return (Math.Clamp(prior, 15, 35), 3);
    }

    /// <summary>
    /// Unlike FitData.Mean, this helper does not skip NaN; it clips the range to the array and
    /// returns 0 for an empty range, so a missing window reads as 0 W.
    /// </summary>
    private static double Mean(double[] x, int a, int b)
    {
        double s = 0; int n = 0;
        for (var i = Math.Max(0, a); i < Math.Min(b, x.Length); i++) { s += x[i]; n++; }
        return n > 0 ? s / n : 0;
    }

    /// <summary>Ambient and time-constant are free only from a run that began near idle
    /// equilibrium.</summary>
    private static int WindowStart(FitData d)
    {
        // The fit window starts at P1 when that phase ran, otherwise at row 0; replay, predictions
        // and data quality all use this start.
        var p1 = Identifier.Ph(d, "P1");
        return p1 >= 0 && d.Ran(p1) ? d.PhaseStart[p1] : 0;
    }

    /// <summary>A row near a power step is not steady state; movement within 3% over eight rows is.</summary>
    public static bool PowerSettled(FitData d, int r) =>
        r >= 8 && Math.Abs(d.PCpu[r] - d.PCpu[r - 8]) <= 0.03 * Math.Max(d.PCpu[r], 1);

    /// <summary>
    /// Builds the stage-A problem: priors for ambient and the loop parameters, alpha only when the
    /// radiator does not take intake air and alpha is not fixed, and terms for coolant (index 0)
    /// and, where applicable, case (index 5). Analyze later looks up scores by these indices: 0
    /// coolant, 1 Tctl, 2 GPU core, 3 hotspot, 4 memory, 5 case. FitWithFallback calls this again
    /// with a growing fixed set.
    /// </summary>
    public static Identifier.Stage StageA(FitData d, SmartPriors pri, (double TambC, double SdC) amb, HashSet<string> fixedSet)
    {
        var p4 = d.Ran(Identifier.Ph(d, "P4"));
        var preP = Identifier.StageAParams(pri, amb.TambC, amb.SdC, p4, fixedSet).ToList();
        if (!d.RadIntake && !fixedSet.Contains("alpha")) preP.Add(Identifier.AlphaParam());
        var s = new Identifier.Stage { Params = preP.ToArray(), R0 = WindowStart(d), R1 = d.N };
        Identifier.AddSeconds(d, s.Terms, 0, d.Coolant, r => Identifier.InPhases(d, r, AWindow), 0.4, s.R0, s.R1);
        // Case is fitted here only when the radiator does not take intake air; StageB fits it in
        // the opposite case, so a case-bound run fits case in exactly one stage.
        if (!d.RadIntake && d.CaseBound)
            Identifier.AddSeconds(d, s.Terms, 5, d.Case, r => !Identifier.InPhases(d, r, "P6", "P0"), 0.4, s.R0, s.R1);
        return s;
    }

    /// <summary>
    /// Tctl term (index 1) at weight 1.1, restricted to settled rows in P2–P5 above 60 W, so
    /// transients after power steps do not bias rDw.
    /// </summary>
    public static Identifier.Stage StageR(FitData d)
    {
        var s = new Identifier.Stage { Params = Identifier.StageRParams(), R0 = WindowStart(d), R1 = d.N };
        Identifier.AddRows(d, s.Terms, 1, d.Tctl,
            r => Identifier.InPhases(d, r, TctlWindow) && d.PCpu[r] > 60 && PowerSettled(d, r), 1.1, s.R0, s.R1);
        return s;
    }

    /// <summary>
    /// GPU rows are every P5 row plus at most the first 360 rows of P7; for P7 spanning rows
    /// 1000–2000 that is rows 1000–1359. If P7 exists but did not run, p7End is −1 and no P7 row
    /// passes.
    /// </summary>
    private static Func<int, bool> GpuRows(FitData d)
    {
        var p7 = Identifier.Ph(d, "P7");
        var p7End = p7 >= 0 && d.Ran(p7) ? Math.Min(d.PhaseEnd[p7], d.PhaseStart[p7] + 360) : -1;
        return r => Identifier.InPhases(d, r, "P5") || (p7 >= 0 && d.Phase[r] == p7 && r < p7End);
    }

    /// <summary>
    /// Builds stage B; its parameter list depends on which GPU sensors are bound, on the feed step
    /// and on whether case moves, so it can have case terms only when gpu is false.
    /// </summary>
    public static Identifier.Stage StageB(FitData d, SmartPriors pri, bool gpu, bool gammaStep, HashSet<string> fixedSet)
    {
        // Case moves in stage B only when the radiator takes intake air, which complements the
        // case term in StageA.
        var caseMoves = d.CaseBound && d.RadIntake;
        var s = new Identifier.Stage { Params = Identifier.StageBParams(pri, d.GpuTestRpm, gpu, gpu && d.HotBound, gpu && d.MemBound, gammaStep, caseMoves, fixedSet), R0 = WindowStart(d), R1 = d.N };
        if (gpu)
        {
            var gr = GpuRows(d);
            Identifier.AddSeconds(d, s.Terms, 2, d.Core, gr, 0.4, s.R0, s.R1);
            if (d.HotBound) Identifier.AddSeconds(d, s.Terms, 3, d.Hot, gr, 0.6, s.R0, s.R1);
            if (d.MemBound) Identifier.AddSeconds(d, s.Terms, 4, d.Mem, gr, 0.6, s.R0, s.R1);
        }
        if (caseMoves)
            Identifier.AddSeconds(d, s.Terms, 5, d.Case, r => !Identifier.InPhases(d, r, "P6", "P0"), 0.4, s.R0, s.R1);
        return s;
    }

    /// <summary>On the phase-specific model FIT: staged fit with fallback → R → B, assemble.</summary>
    public static AnalysisResult Stages(AnalysisInput inp, Stopwatch clock)
    {
        var d = inp.Data;
        var res = new AnalysisResult();
        var amb = AmbientPrior(d, inp.Base, inp.RoomTempC);
        var prior = TuneTheta.Of(inp.Base, amb.TambC);
        // The lambda lets the fallback rebuild stage A with whichever parameters it pins to their
        // priors.
        res.A = Identifier.FitWithFallback(d, fs => StageA(d, inp.Base, amb, fs), prior, inp.MaxIter, clock, inp.DeadlineMs);
        var theta = res.A.Theta;
        // A timeout in A skips R and B, and the result keeps A's theta.
        if (!res.A.TimedOut)
        {
            var sr = StageR(d);
            // R is fitted only when some Tctl row qualifies; otherwise theta passes to B
            // unchanged.
            if (sr.Terms.Count > 0)
            {
                res.R = Identifier.Fit(d, sr, theta, sr.Params.Select(p => p.Prior).ToArray(), inp.MaxIter, clock, inp.DeadlineMs);
                theta = res.R.Theta;
            }
        }
        // GPU fitting needs a loaded GPU, a bound GPU sensor and a P5 that ran.
        var gpu = inp.GpuLoaded && d.GpuBound && d.Ran(Identifier.Ph(d, "P5"));
        var gammaStep = gpu && inp.Plan.HasFeed;
        if ((gpu || d.CaseBound) && !res.A.TimedOut)
        {
            // A trial build with no fixed parameters checks that B has both terms and parameters
            // before spending a fit on it.
            var sb = StageB(d, inp.Base, gpu, gammaStep, new HashSet<string>(StringComparer.Ordinal));
            if (sb.Terms.Count > 0 && sb.Params.Length > 0)
            {
                res.B = Identifier.FitWithFallback(d, fs => StageB(d, inp.Base, gpu, gammaStep, fs), theta, inp.MaxIter, clock, inp.DeadlineMs);
                theta = res.B.Theta;
                // GpuFitted stays false when B ran only for case, which keeps the GPU predictions
                // and checks off.
                res.GpuFitted = gpu;
            }
        }
        res.Theta = theta;
        // A timeout in any stage marks the whole result as timed out, which later blocks
        // acceptance.
        res.TimedOut = res.A.TimedOut || (res.R?.TimedOut ?? false) || (res.B?.TimedOut ?? false);
        return res;
    }

    /// <summary>Round a derived value for the model document; NaN and infinity become 0 — the
    /// document writer maps them to null, and a non-finite JSON token would corrupt the row.</summary>
    private static double Rd(double v, int digits) => double.IsFinite(v) ? Math.Round(v, digits) : 0;
    /// <summary>
    /// Nullable rounding for reported values: null and non-finite both become null.
    /// </summary>
    private static double? Rn(double? v, int digits = 2) => v is { } x && double.IsFinite(x) ? Math.Round(x, digits) : null;
    /// <summary>
    /// Gives the measured flows for a phase id, or null when the phase is absent or has no flow
    /// record.
    /// </summary>
    private static PlantModel.ActualFlows? Flows(FitData d, string id)
    {
        var p = Identifier.Ph(d, id);
        return p >= 0 && d.PhaseFlows.TryGetValue(p, out var f) ? f : null;
    }

    /// <summary>A steady value from a phase's record: a least-squares level over an exponential
    /// basis with the given time constant. Fewer than ten usable blocks, or no positive
    /// time constant, give no value.</summary>
    public static double? SteadyOf(double[] x, int a, int b, double tauS)
    {
        // means over four-row blocks
        var rel = new List<double>();
        var yo = new List<double>();
        // Builds non-overlapping four-row blocks and drops a trailing partial block; block times
        // are block centres in seconds at 0.25 s per row, so the block starting 8 rows in sits at
        // 8·0.25 + 0.5 = 2.5 s.
        for (var i = a; i + 4 <= b; i += 4)
        {
            var m = FitData.Mean(x, i, i + 4);
            // Blocks whose mean is NaN are skipped rather than counted.
            if (!double.IsNaN(m)) { rel.Add((i - a) * 0.25 + 0.5); yo.Add(m); }
        }
        // At least ten blocks (40 rows) are needed; the negated test also rejects a NaN time
        // constant.
        if (rel.Count < 10 || !(tauS > 0)) return null;
        // Least-squares fit of y = L + c·z with z = exp(−t/τ); the intercept L is the level the
        // record tends to as t grows, which is the steady value.
        double n = 0, sz = 0, szz = 0, so = 0, szo = 0;
        for (var k = 0; k < rel.Count; k++)
        {
            var z = Math.Exp(-rel[k] / tauS);
            n++; sz += z; szz += z * z; so += yo[k]; szo += z * yo[k];
        }
        var det = n * szz - sz * sz;
        // The intercept comes from the normal equations by Cramer's rule; when det is near zero
        // (all z nearly equal, for example with a huge τ) the last block mean is used instead.
        return Math.Abs(det) < 1e-12 ? yo[^1] : (so * szz - sz * szo) / det;
    }

    /// <summary>Fits the stages, replays and verifies the model, runs the acceptance checks,
    /// grades confidence and builds the model document.</summary>
    public static AnalysisResult Analyze(AnalysisInput inp)
    {
        var d = inp.Data;
        var clock = Stopwatch.StartNew();
        // The final theta is whichever stage ran last: B, then R, then A.
        var res = Stages(inp, clock);
        var th = res.Theta;
        var a = res.A;
        var p2f = Flows(d, "P2");
        var p3f = Flows(d, "P3");
        var p4f = Flows(d, "P4");
        var p6f = Flows(d, "P6");
        var p5f = Flows(d, "P5");
        // Conductance at the high (P2) and low (P3) radiator flows; boundsCpu later requires GHi
        // to exceed GLo by more than 15%.
        res.GHi = p2f != null ? th.G(p2f.QRad) : double.NaN;
        res.GLo = p3f != null ? th.G(p3f.QRad) : double.NaN;
        var radGroup = inp.Plan.RadGroup;
        // Average measured rpm of the radiator-group headers in a phase; it is NaN when there is
        // no group, no rpm record for the phase, or no matching header in it.
        double RadRpmOf(string ph)
        {
            var p = Identifier.Ph(d, ph);
            if (p < 0 || !d.PhaseRpm.TryGetValue(p, out var rpm) || radGroup == null) return double.NaN;
            var rads = inp.Plan.Headers.Where(h => h.GroupId == radGroup).Select(h => h.Id).ToList()
                .Where(rpm.ContainsKey).Select(h => rpm[h]).ToList();
            return rads.Count > 0 ? rads.Average() : double.NaN;
        }
        // Worst absolute gap between four-row block means of measurement and model; blocks with
        // NaN measurement or non-finite model are skipped, and a phase with no usable block gives
        // NaN.
        double MaxAbsError(string ph, double[] meas, double[] model)
        {
            var p = Identifier.Ph(d, ph);
            if (p < 0 || !d.Ran(p)) return double.NaN;
            double worst = 0; var any = false;
            for (var i = d.PhaseStart[p]; i + 4 <= d.PhaseEnd[p]; i += 4)
            {
                var o = FitData.Mean(meas, i, i + 4);
                if (double.IsNaN(o)) continue;
                var m = 0.0; for (var j = i; j < i + 4; j++) m += model[j]; m /= 4;
                if (!double.IsFinite(m)) continue;
                worst = Math.Max(worst, Math.Abs(o - m)); any = true;
            }
            return any ? worst : double.NaN;
        }
        res.RadRpmHi = RadRpmOf("P2");
        res.RadRpmLo = RadRpmOf("P3");
        // kappaPull is derived only when stage A fitted rho4: 1 − G(rho4·Q_P4)/G(Q_P2), so a
        // conductance ratio of 0.85 gives 0.15.
        if (p4f != null && p2f != null && a.IndexOf("rho4") >= 0)
        {
            res.KappaPull = 1 - th.G(th.Rho4 * p4f.QRad) / th.G(p2f.QRad);
            res.KappaPullFitted = true;
        }
        var sim = new SimOut(d.N);
        var ws = WindowStart(d);
        var (c0, t0) = TuneModel.InitAt(d, ws, th);
        // One continuous simulation from the fit-window start across the whole run, used for
        // predictions and the P2/P5 replay errors.
        TuneModel.Simulate(d, th, ws, d.N, c0, t0, sim);
        res.PCoolant = new double[d.N]; res.PTctl = new double[d.N]; res.PCore = new double[d.N];
        for (var r = 0; r < d.N; r++)
        {
            // Rows before the window stay NaN, and the core trace stays NaN unless the GPU was
            // fitted.
            var inFit = r >= ws;
            res.PCoolant[r] = inFit ? sim.Ts[r] : double.NaN;
            res.PTctl[r] = inFit ? sim.Tctl[r] : double.NaN;
            res.PCore[r] = inFit && res.GpuFitted ? sim.Core[r] : double.NaN;
        }
        res.Replay.P2["coolantMaxErrK"] = Rn(MaxAbsError("P2", d.Coolant, sim.Ts));
        res.Replay.P2["tctlMaxErrK"] = Rn(MaxAbsError("P2", d.Tctl, sim.Tctl));
        res.Replay.P5["coolantMaxErrK"] = Rn(MaxAbsError("P5", d.Coolant, sim.Ts));
        res.Replay.P5["gpuCoreMaxErrK"] = res.GpuFitted ? Rn(MaxAbsError("P5", d.Core, sim.Core)) : null;
        res.WitnessBand = WitnessBand(d, th.Rdw);
        res.RdwLinearity = RdwLinearity(d, th.Rdw, res.WitnessBand);

        // shadow window RMSE and, when references are steady, steady-state errors
        var p6 = Identifier.Ph(d, "P6");
        // q is the coolant RMSE, rs the Tctl RMSE, rr the GPU core RMSE, t and u the coolant and
        // core steady-state errors; they stay null when P6 did not run.
        double? q = null, rr = null, rs = null, t = null, u = null;
        if (p6 >= 0 && d.Ran(p6))
        {
            var a6 = d.PhaseStart[p6]; var b6 = d.PhaseEnd[p6];
            // In row mode each row with a measurement counts; in block mode four-row block means
            // are compared, as in MaxAbsError, but non-finite model blocks are not skipped here.
            double Rmse(double[] meas, double[] model, bool rows)
            {
                double s = 0; int n = 0;
                if (rows) { for (var i = a6; i < b6; i++) if (!double.IsNaN(meas[i])) { var e = meas[i] - model[i]; s += e * e; n++; } }
                else for (var i = a6; i + 4 <= b6; i += 4)
                {
                    var o = FitData.Mean(meas, i, i + 4);
                    if (double.IsNaN(o)) continue;
                    var m = 0.0; for (var j = i; j < i + 4; j++) m += model[j]; m /= 4;
                    s += (o - m) * (o - m); n++;
                }
                return n > 0 ? Math.Sqrt(s / n) : double.NaN;
            }
            // A fresh simulation started at P6 measures the model over that window alone, without
            // drift carried in from earlier phases.
            var (s0, s1) = TuneModel.InitAt(d, a6, th);
            var sim6 = new SimOut(d.N);
            TuneModel.Simulate(d, th, a6, b6, s0, s1, sim6);
            q = Rn(Rmse(d.Coolant, sim6.Ts, false));
            rs = Rn(Rmse(d.Tctl, sim6.Tctl, true));
            if (res.GpuFitted) rr = Rn(Rmse(d.Core, sim6.Core, false));
            // Power for the steady reference is the mean over the last 80 rows of P6.
            var ss0 = Math.Max(a6, b6 - 80);
            var pCpu = Mean(d.PCpu, ss0, b6); var pGpu = Mean(d.PGpu, ss0, b6);
            if (p6f != null)
            {
                var (tsH, _, coreH, _, _, _, gSs) = TuneModel.Steady(th, d.RadIntake, pCpu, pGpu, p6f.QRad, p6f.QFeed, Math.Max(p6f.QIn, p6f.QOut), p6f.NGpu);
                // The coolant time constant is Cw divided by the steady conductance; Cw 2000 J/K
                // over 20 W/K gives 100 s, matching the seconds SteadyOf works in.
                var tauS = th.Cw / Math.Max(1e-6, gSs);
                // The steady-state error compares the model's steady coolant with the level
                // SteadyOf extrapolates from the P6 record; it stays null when SteadyOf returns
                // none.
                if (SteadyOf(d.Coolant, a6, b6, tauS) is { } hsH) t = Rn(Math.Abs(tsH - hsH));
                // The GPU core uses the time constant Cg·Rg at the P6 GPU fan count.
                if (res.GpuFitted && SteadyOf(d.Core, a6, b6, th.Cg * th.Rg(p6f.NGpu)) is { } hcH) u = Rn(Math.Abs(coreH - hcH));
            }
        }
        res.Verify.CoolantRmseK = q; res.Verify.GpuCoreRmseK = rr; res.Verify.TctlRmseK = rs;
        res.Verify.CoolantSsErrK = t; res.Verify.GpuCoreSsErrK = u;
        // The ambient prior is recomputed from the same inputs Stages used, so this stage-A
        // rebuild matches the fitted problem.
        var ambA = AmbientPrior(d, inp.Base, inp.RoomTempC);
        // This covariance feeds SsHalf, GHalf95, the cW half-width and the cW and uaRef intervals
        // in the document.
        var C = res.ACov = Identifier.CovarianceWithPriors(d,
            fs => StageA(d, inp.Base, ambA, fs), a, TuneTheta.Of(inp.Base, ambA.TambC), clock);
        // Gives a 90% half-width of steady coolant: a forward-difference Jacobian with step 1e-4
        // in the fit's parameter space, propagated through the covariance, then 1.645·σ. A
        // variance of 1.0 K² gives 1.645 K.
        double SsHalf(PlantModel.ActualFlows fl, double pCpu, double pGpu)
        {
            double SteadyCoolant(double[] x)
            {
                var e = th.Clone();
                // Perturbed values go into a clone, so the shared theta is never changed.
                for (var i = 0; i < C.Params.Length; i++) C.Params[i].Set(e, C.Params[i].Physical(x[i]));
                var (ts, _, _, _, _, _, _) = TuneModel.Steady(e, d.RadIntake, pCpu, pGpu, fl.QRad, fl.QFeed, Math.Max(fl.QIn, fl.QOut), fl.NGpu);
                return ts;
            }
            var np = C.Params.Length;
            var jac = new double[np];
            var ts0 = SteadyCoolant(C.X);
            for (var i = 0; i < np; i++)
            {
                var xp = (double[])C.X.Clone(); xp[i] += 1e-4;
                jac[i] = (SteadyCoolant(xp) - ts0) / 1e-4;
            }
            double varT = 0;
            for (var i = 0; i < np; i++) for (var k = 0; k < np; k++) varT += jac[i] * C.Cov[i, k] * jac[k];
            return 1.645 * Math.Sqrt(Math.Max(0, varT));
        }
        // The reference GPU load is the measured maximum capped at 380 W, or 0 when unknown.
        var v = inp.GpuMaxW is { } mw ? Math.Min(380, mw) : 0.0;
        var flSsRef = p5f ?? p2f;
        // The steady-coolant half-width is taken at 110 W CPU with P5 flows, or P2 flows when P5
        // has none.
        if (flSsRef != null) res.CoolantSsHalf90 = SsHalf(flSsRef, 110, v);
        var p3 = Identifier.Ph(d, "P3");
        // Actual P3 dwell in seconds is compared with the planned duration; a shortfall of more
        // than 1 s counts as an early end.
        var dwell = p3 >= 0 && d.Ran(p3) ? (d.PhaseEnd[p3] - d.PhaseStart[p3]) * d.Dt : double.NaN;
        var pp = p3 >= 0 && p3 < inp.Plan.Phases.Count ? inp.Plan.Phases[p3].DurS : double.NaN;
        res.P3EarlyEnd = double.IsFinite(dwell) && double.IsFinite(pp) && dwell < pp - 1;
        // The full-load low-flow figures need P3 flows and a positive observed package power.
        if (p3f != null && inp.PptObsW is { } pj && pj > 0)
        {
            res.CoolantFullLoHalf90 = SsHalf(p3f, pj, 0);
            var gLo = th.G(p3f.QRad);
            // Rise = heat (CPU plus VRM share, plus pump) over GLo; pj 100 W, psiVrm 0.1, pump 5 W
            // and GLo 10 W/K give 11.5 K.
            var riseFullLo = ((1 + th.PsiVrm) * pj + th.PPump) / Math.Max(1e-6, gLo);
            var tauLoS = th.Cw / Math.Max(1e-6, gLo);
            res.RiseFullLo = riseFullLo;
            res.TauLoS = tauLoS;
            // Budget is 8% of the rise scaled by τ/dwell; a rise of 11.5 K, τ 200 s and dwell 400
            // s give 0.46 K, and a shorter dwell gives a larger budget.
            if (double.IsFinite(dwell) && dwell > 0)
                res.BudgetK = 0.08 * riseFullLo * tauLoS / dwell;
        }

        var chk = new List<TuneCheckResultDto>();
        var gChk = new List<TuneCheckResultDto>();
        // Rebuilding A with the parameters the fit pinned to prior makes the scores use the same
        // terms the fit ended with.
        var stA0 = StageA(d, inp.Base, ambA, new HashSet<string>(a.FixedToPrior, StringComparer.Ordinal));

        // (#b) + (#c): acceptance rows
        var scA = Identifier.Scores(d, stA0, th);
        var scR = Identifier.Scores(d, StageR(d), th);
        // A missing score becomes NaN, and NaN fails every ≤ comparison, so the check fails.
        var (cRms, cNrm, _) = scA.TryGetValue(0, out var v0) ? v0 : (double.NaN, double.NaN, 0);
        var (tRms, tNrm, _) = scR.TryGetValue(1, out var v1) ? v1 : (double.NaN, double.NaN, 0);
        res.Fit.CpuLoop.Rms["coolant"] = Rd(cRms, 3);
        res.Fit.CpuLoop.Rms["tctl"] = Rd(tRms, 3);
        res.Fit.CpuLoop.Nrmse["coolant"] = Rd(cNrm, 4);
        res.Fit.CpuLoop.Nrmse["tctl"] = Rd(tNrm, 4);
        // Both NRMSE ≤ 0.08 and RMS ≤ 1.5 K are required, but only the NRMSE is reported as the
        // value.
        AddCheck(chk, "fitCoolant", cNrm <= 0.08 && cRms <= 1.5, cNrm, 0.08);
        AddCheck(chk, "fitTctl", tNrm <= 0.12, tNrm, 0.12);
        // Low-flow time constant Cw/GLo must fall within 20–400 s for boundsCpu.
        var gLoS = th.Cw / Math.Max(1e-9, res.GLo);
        var bnd = th.Rdw >= 0.08 && th.Rdw <= 0.50 && th.Cw >= 500 && th.Cw <= 8000 && th.M >= 0.30 && th.M <= 0.90
            && double.IsFinite(res.GHi) && double.IsFinite(res.GLo) && res.GHi > 1.15 * res.GLo && gLoS >= 20 && gLoS <= 400;
        AddCheck(chk, "boundsCpu", bnd);
        // The loop ordering gates the CPU check and the GPU ordering gates the GPU check further
        // down.
        var (mM, mL) = Monotone(inp, th);
        AddCheck(chk, "monotone", mM);
        // A missing half-width counts as infinite, so identifiable fails whenever R or the cW
        // entry is absent.
        var halfRow = res.R?.Half95("rDw") ?? double.PositiveInfinity;
        var halfC = C.Half95("cW") ?? double.PositiveInfinity;
        // G's relative half-width is taken at P3, P2 and, when present, P5 flows; a phase without
        // flows gives infinity.
        var halfG = Math.Max(GHalf95(C, th, p3f), GHalf95(C, th, p2f));
        if (p5f != null) halfG = Math.Max(halfG, GHalf95(C, th, p5f));
        var idnt = Math.Max(Math.Max(halfRow, halfC), halfG);
        AddCheck(chk, "identifiable", idnt <= 0.25, idnt, 0.25);
        AddCheck(chk, "verifyCoolant", t is { } ss && ss <= 2.0, t, 2.0);
        bool consOk = true; double? consD = null;
        // Consistency is tested only against an accepted model in force with the same fingerprint
        // and no hardware change, and passes with no value otherwise. A missing or non-positive
        // old value counts as no change; old GHi 20 against new 24 gives 0.20, which passes.
        if (!inp.HardwareChanged && inp.ModelInForce is { Accepted: true } mif && mif.Fingerprint == inp.Fingerprint)
        {
            double? oG = mif.Params.TryGetValue("gHiWPerK", out var og) ? og.Value : null;
            double? oR = mif.Params.TryGetValue("rDw", out var orr) ? orr.Value : null;
            var dG = oG is { } oGv && oGv > 0 ? Math.Abs(res.GHi - oGv) / oGv : 0;
            var dR = oR is { } oRv && oRv > 0 ? Math.Abs(th.Rdw - oRv) / oRv : 0;
            consD = Math.Max(dG, dR);
            consOk = consD <= 0.30;
        }
        AddCheck(chk, "consistency", consOk, consD, 0.30);
        var floorShare = FloorShare(inp);
        AddCheck(chk, "floorShare", floorShare < 0.2, floorShare, 0.2);
        // Coolant may have at most 5% dropped rows and no NaN run longer than 5 s within the
        // stage-A rows.
        var (cDrop, cMaxK) = DataQuality(d, d.Coolant, stA0.R0, d.N, r => Identifier.InPhases(d, r, AWindow));
        AddCheck(chk, "dataQuality", cDrop <= 0.05 && cMaxK <= 5.0, cDrop, 0.05);
        AddCheck(chk, "drill", !inp.Drill);

        // CPU acceptance needs every check plus no timeout in any stage.
        res.CpuAccepted = chk.All(c => c.Ok) && !res.TimedOut;
        res.Fit.CpuLoop.Status = res.CpuAccepted ? "accepted" : "rejected";
        res.Fit.CpuLoop.Iterations = a.Iterations;
        res.Fit.CpuLoop.Cost = Rn(a.Cost, 3);
        res.Fit.CpuLoop.Checks = chk;
        // GPU checks run only when B fitted GPU terms; a case-only B leaves the GPU status
        // skipped.
        if (res.GpuFitted && res.B != null)
        {
            var accB = res.B;
            // Rebuilding B with gpu true and the feed flag matches the stage Stages fitted, since
            // GpuFitted implies gpu.
            var stB0 = StageB(d, inp.Base, true, inp.Plan.HasFeed, new HashSet<string>(accB.FixedToPrior, StringComparer.Ordinal));
            var scB = Identifier.Scores(d, stB0, th);
            var (gRms, gNrm, _) = scB.TryGetValue(2, out var v2) ? v2 : (double.NaN, double.NaN, 0);
            res.Fit.Gpu.Rms["gpuCore"] = Rd(gRms, 3);
            res.Fit.Gpu.Nrmse["gpuCore"] = Rd(gNrm, 4);
            if (scB.TryGetValue(3, out var v3)) res.Fit.Gpu.Rms["gpuHotspot"] = Rd(v3.Item1, 3);
            if (scB.TryGetValue(4, out var v4)) res.Fit.Gpu.Rms["gpuMemory"] = Rd(v4.Item1, 3);
            if (scB.TryGetValue(5, out var v5)) res.Fit.Gpu.Rms["case"] = Rd(v5.Item1, 3);
            AddCheck(gChk, "fitGpu", gNrm <= 0.08 && gRms <= 2.5, gNrm, 0.08);
            // The GPU time constant Cg·rG at the test rpm must fall within 5–300 s.
            var rG = th.Rg(inp.Data.GpuTestRpm); var csK = th.Cg * rG;
            var bndG = rG >= 0.04 && rG <= 0.20 && th.Cg >= 300 && th.Cg <= 6000 && csK >= 5 && csK <= 300;
            AddCheck(gChk, "boundsGpu", bndG); AddCheck(gChk, "monotone", mL);
            var rGHalf = accB.Half95("rG") ?? double.PositiveInfinity;
            var cGHalf = accB.Half95("cG") ?? double.PositiveInfinity;
            var halfGg = Math.Max(rGHalf, cGHalf);
            AddCheck(gChk, "identifiable", halfGg <= 0.25, halfGg, 0.25);
            AddCheck(gChk, "verifyGpu", u is { } u3 && u3 <= 3.0, u, 3.0);
            AddCheck(gChk, "floorShare", floorShare < 0.2, floorShare, 0.2);
            var (gDrop, gMaxK) = DataQuality(d, d.Core, stB0.R0, d.N, GpuRows(d));
            AddCheck(gChk, "dataQuality", gDrop <= 0.05 && gMaxK <= 5.0, gDrop, 0.05);
            AddCheck(gChk, "drill", !inp.Drill);

            res.GpuAccepted = gChk.All(c => c.Ok) && !res.TimedOut;
            res.Fit.Gpu.Status = res.GpuAccepted ? "accepted" : "rejected";
            res.Fit.Gpu.Iterations = accB.Iterations;
            res.Fit.Gpu.Cost = Rn(accB.Cost, 3);
            res.Fit.Gpu.Checks = gChk;
        }
        else res.Fit.Gpu.Status = "skipped";
        // Overall acceptance follows the CPU loop alone, and only CPU check failures become reject
        // reasons.
        res.Accepted = res.CpuAccepted;
        foreach (var ck in chk) if (!ck.Ok) res.RejectReasons.Add(ck.Id);
        if (res.TimedOut) res.RejectReasons.Add("timeout");
        // The claim half-width takes the larger coolant half-width and adds the dwell budget in
        // quadrature; 1.2 K and 0.5 K give 1.3 K.
        var half = Math.Max(res.CoolantSsHalf90, double.IsFinite(res.CoolantFullLoHalf90) ? res.CoolantFullLoHalf90 : res.CoolantSsHalf90);
        var kbud = double.IsFinite(res.BudgetK) ? res.BudgetK : 0.0;
        res.ClaimHalf = Math.Sqrt(half * half + kbud * kbud);
        // GPU core RMSE counts toward confidence only when the GPU was accepted; a rejected model
        // gets none.
        var conf = !res.Accepted ? "none"
            : ConfidenceOf(q, res.GpuAccepted ? rr : null, res.ClaimHalf);
        // An early P3 end drops high confidence to medium.
        if (conf == "high" && res.P3EarlyEnd) conf = "medium";
        conf = CapForBusy(conf, inp.AllowBusy);
        res.Confidence = conf;

        res.Model = BuildModel(inp, res);
        res.Ms = clock.Elapsed.TotalMilliseconds;
        return res;
    }

    /// <summary>±1.96·SE of G at the given flow, relative to G, from the fit's covariance.</summary>
    private static double GHalf95(StageResult A, TuneTheta th, PlantModel.ActualFlows? f2)
    {
        if (f2 == null) return double.PositiveInfinity;
        // The relative 95% half-width of G uses the same forward-difference propagation as SsHalf;
        // a non-positive G gives infinity and fails identifiable.
        var P = A.Params.Length;
        double G(double[] x)
        {
            var e = th.Clone();
            for (var i = 0; i < P; i++) A.Params[i].Set(e, A.Params[i].Physical(x[i]));
            return e.G(f2.QRad);
        }
        var Gh = G(A.X);
        var jac = new double[P];
        for (var i = 0; i < P; i++)
        {
            var xp = (double[])A.X.Clone(); xp[i] += 1e-4;
            jac[i] = (G(xp) - Gh) / 1e-4;
        }
        double varG = 0;
        for (var i = 0; i < P; i++) for (var k = 0; k < P; k++) varG += jac[i] * A.Cov[i, k] * jac[k];
        return Gh > 0 ? 1.96 * Math.Sqrt(Math.Max(0, varG)) / Gh : double.PositiveInfinity;
    }

    /// <summary>"high" caps at "medium" when the session was hardware-busy.</summary>
    public static string CapForBusy(string conf, bool allowBusy) => allowBusy && conf == "high" ? "medium" : conf;

    /// <summary>
    /// A missing coolant RMSE means low. High needs coolant ≤ 0.8 K, GPU ≤ 1.5 K or absent and
    /// half-width ≤ 2.0 K; medium relaxes these to 1.5, 2.5 and 3.5 K. Coolant 1.0 K, no GPU and
    /// 1.8 K give medium.
    /// </summary>
    public static string ConfidenceOf(double? coolRmse, double? gpuRmse, double ssHalf90)
    {
        if (coolRmse is not { } cr) return "low";
        var gOk = gpuRmse is not { } gr || gr <= 1.5;
        var gHigh = gpuRmse is not { } gr2 || gr2 <= 2.5;
        if (cr <= 0.8 && gOk && ssHalf90 <= 2.0) return "high";
        if (cr <= 1.5 && gHigh && ssHalf90 <= 3.5) return "medium";
        return "low";
    }

    /// <summary>Share of the claim's 90% half-width bought with the measured residual sample variance.</summary>
    public static double FloorShare(AnalysisInput inp) => inp.Data.FloorShare;

    /// <summary>Dropped share and longest run over the rows under fit.</summary>
    public static (double Drop, double MaxK) DataQuality(FitData d, double[] x, int a, int b, Func<int, bool> rowOk)
    {
        // Only rows passing rowOk count; a NaN row extends the current run and a finite one resets
        // it.
        int arm = 0, drop = 0, run = 0, longest = 0;
        for (var i = a; i < b; i++)
        {
            if (!rowOk(i)) continue;
            arm++;
            if (double.IsNaN(x[i])) { drop++; run++; longest = Math.Max(longest, run); } else run = 0;
        }
        // With no eligible rows the drop share is 1, which fails the check; the run length
        // converts to seconds at 0.25 s per row, so 400 rows with 12 NaN in a longest run of 8
        // give (0.03, 2 s).
        return (arm > 0 ? (double)drop / arm : 1, longest * 0.25);
    }

    /// <summary>Both coupled orderings behind the gate: steady coolant for the loop groups and
    /// steady GPU core for the GPU-feeding groups must not rise as the duty rises.</summary>
    public static (bool MOrd, bool LOrd) Monotone(AnalysisInput inp, TuneTheta th)
    {
        var d = inp.Data;
        var p5 = Identifier.Ph(d, "P5");
        // Without P5 rpm there is no base operating point, and both orderings pass.
        if (p5 < 0 || !d.PhaseRpm.TryGetValue(p5, out var rpm))
            return (true, true);
        var map = inp.Map;
        var pwr0 = inp.GpuMaxW is { } mw ? Math.Min(380, mw) : 0.0;
        var mOk = true; var lOk = true;
        foreach (var g in map.Groups)
        {
            // GPU groups and GPU-feeding intake groups are checked for the core ordering, and loop
            // groups for the coolant ordering; one group can be both.
            var air = g.Kind == "gpu" || (g.Kind == "air" && g.FeedsGpu && g.Role == "intake");
            var cpu = map.LoopGroups.Contains(g.Id);
            if (!cpu && !air) continue;
            var hs = inp.Plan.Headers.Where(h => h.GroupId == g.Id && h.Scheduled).ToList();
            if (hs.Count == 0) continue;
            var prevU = double.PositiveInfinity; var prevT = double.PositiveInfinity;
            // Sweeps duty 20–100% over the group's scheduled headers, starting from P5 rpm and
            // raising a duty below a header's start duty to that start duty.
            foreach (var wl in new[] { 20.0, 40, 60, 80, 100 })
            {
                var r = new Dictionary<string, double>(rpm, StringComparer.Ordinal);
                foreach (var h in hs)
                    if (map.Headers.TryGetValue(h.Id, out var rh))
                        r[h.Id] = RoleMaps.RpmOf(map, h.Id, Math.Max(wl, h.StartDuty), rh.TachSpecId);
                var fl = inp.Flows(r);
                var (coolantSs, _, coreSs, _, _, _, _) =
                    TuneModel.Steady(th, d.RadIntake, 110, pwr0, fl.QRad, fl.QFeed, Math.Max(fl.QIn, fl.QOut), fl.NGpu);
                // A rise of more than 0.1 K over the lowest value seen so far in this group fails;
                // the running minimum resets for each group.
                if (cpu && coolantSs > prevU + 0.1) mOk = false;
                // The GPU ordering is tested only when a reference GPU load is known.
                if (air && pwr0 > 0 && coreSs > prevT + 0.1) lOk = false;
                prevU = Math.Min(prevU, coolantSs);
                prevT = Math.Min(prevT, coreSs);
            }
        }
        return (mOk, lOk);
    }

    /// <summary>
    /// Rounds the value; a bound is omitted when null or non-finite.
    /// </summary>
    private static SmartModelParam P(double v, double? lo, double? hi, string status, int digits = 4) =>
        new() { Value = Math.Round(v, digits), Lo90 = lo.HasValue && double.IsFinite(lo.Value) ? Math.Round(lo.Value, digits) : null, Hi90 = hi.HasValue && double.IsFinite(hi.Value) ? Math.Round(hi.Value, digits) : null, Status = status };
    /// <summary>
    /// Builds a 90% interval, x ± 1.645·sd, mapped back through exp for log-scaled parameters: x =
    /// ln 2000 with sd 0.1 gives about 1697–2358. A stage lacking the key yields a prior with no
    /// bounds.
    /// </summary>
    private static SmartModelParam FromStage(StageResult? s, string key, double value, string fittedStatus, int digits = 4)
    {
        var idx = s?.IndexOf(key) ?? -1;
        if (s == null || idx < 0) return P(value, null, null, "prior", digits);
        var spec = s.Params[idx]; var x = s.X[idx]; var sd = s.Sd[idx];
        double lo, hi;
        if (spec.Log) { lo = Math.Exp(x - 1.645 * sd); hi = Math.Exp(x + 1.645 * sd); }
        else { lo = x - 1.645 * sd; hi = x + 1.645 * sd; }
        return P(value, lo, hi, fittedStatus, digits);
    }

    /// <summary>Mean settled CPU power and the mean Tctl − coolant − R·P residual over P2,
    /// with its block standard error.</summary>
    public static (double PCpu, double DeltaK, double SeK)? WitnessBand(FitData d, double rdw)
    {
        var p2 = Identifier.Ph(d, "P2");
        if (p2 < 0 || !d.Ran(p2) || !double.IsFinite(rdw)) return null;
        var seg = new List<double>();
        double wsum = 0;
        // Residual offset over settled P2 rows above 60 W, with the given rDw subtracted.
        for (var r = d.PhaseStart[p2]; r < d.PhaseEnd[p2] && r < d.N; r++)
        {
            if (!PowerSettled(d, r) || d.PCpu[r] <= 60) continue;
            var x = d.Tctl[r] - d.Coolant[r] - rdw * d.PCpu[r]; // exact inversion at the fit's θ
            if (double.IsFinite(x)) { seg.Add(x); wsum += d.PCpu[r]; }
        }
        // At least 40 usable rows are required.
        if (seg.Count < 40) return null;
        var delta = seg.Average();
        double seM = 0.5;
        var blocks = new List<double>();
        // The standard error comes from non-overlapping 40-sample blocks, dropping the tail: the
        // spread of the block means over √count. It stays 0.5 with fewer than two blocks and is
        // floored at 0.05.
        for (var i = 0; i + 40 <= seg.Count; i += 40) blocks.Add(seg.Skip(i).Take(40).Average());
        var mean = blocks.Count > 0 ? blocks.Average() : delta;
        if (blocks.Count >= 2) seM = Math.Sqrt(blocks.Sum(x => (x - mean) * (x - mean)) / (blocks.Count - 1)) / Math.Sqrt(blocks.Count);
        return (wsum / seg.Count, delta, Math.Max(0.05, seM));
    }

    /// <summary>
    /// Returns the R8 resistance, mean (Tctl − coolant) minus the P2 offset over mean power, from
    /// settled rows above 30 W. A mean difference of 20 K, offset 2 K and power 90 W give 0.2;
    /// against a P2 rDw of 0.2 the ratio is 1.0.
    /// </summary>
    public static TuneRdwLinearityDto? RdwLinearity(FitData d, double rdw,
        (double PCpu, double DeltaK, double SeK)? band)
    {
        // the R8 phase is the linearity point
        var p8 = Array.IndexOf(d.PhaseIds, "R8");
        if (p8 < 0 || !d.Ran(p8) || band == null || rdw <= 0) return null;
        double dsum = 0, wsum = 0; int n = 0;
        for (var r = d.PhaseStart[p8]; r < d.PhaseEnd[p8] && r < d.N; r++)
        {
            if (!PowerSettled(d, r) || d.PCpu[r] <= 30) continue;
            var x = d.Tctl[r] - d.Coolant[r];
            if (!double.IsFinite(x)) continue;
            dsum += x; wsum += d.PCpu[r]; n++;
        }
        if (n < 40 || wsum <= 0) return null;
        var rdw8 = (dsum / n - band.Value.DeltaK) / (wsum / n);
        return new TuneRdwLinearityDto { P2RdW = Math.Round(rdw, 4), P8RdW = Math.Round(rdw8, 4), Ratio = Math.Round(rdw8 / rdw, 3) };
    }


    /// <summary>
    /// Turns the result into a model document: fitted entries carry 90% bounds from their stage,
    /// and everything else falls back to priors or measured values.
    /// </summary>
    public static SmartModel BuildModel(AnalysisInput inp, AnalysisResult res)
    {
        var th = res.Theta;
        var A = res.A;
        // A parameter reads as prior when A is missing, lacks it, or pinned it to prior.
        string Key(string v) => A == null || A.IndexOf(v) < 0 || A.FixedToPrior.Contains(v) ? "prior" : "fitted";
        // GPU parameters come from B only when the GPU was accepted.
        var B = res.GpuAccepted ? res.B : null;
        var pri = inp.Base;

        var m = new SmartModel
        {
            Version = 1, Revision = 0, Fingerprint = inp.Fingerprint, Source = "tune",
            TuneId = inp.TuneId, TunedAt = inp.TunedAtMs, UpdatedAt = inp.TunedAtMs,
            Confidence = res.Confidence, Accepted = res.Accepted,
            Status = new SmartModelStatus { CpuLoop = res.CpuAccepted ? "fitted" : "prior", Gpu = res.GpuAccepted ? "fitted" : "prior", Case = res.B?.IndexOf("alpha") >= 0 || A?.IndexOf("alpha") >= 0 ? "fitted" : "prior" },
            Verify = new SmartModelVerify { CoolantRmseK = res.Verify.CoolantRmseK, GpuCoreRmseK = res.Verify.GpuCoreRmseK, CoolantSsErrK = res.Verify.CoolantSsErrK, GpuCoreSsErrK = res.Verify.GpuCoreSsErrK },
        };
        // cW takes its interval from the covariance-with-priors result when present, and is marked
        // low when the full-load low-flow rise is under 8 K.
        m.Params["cW"] = FromStage(res.ACov ?? A, "cW", th.Cw, (double.IsFinite(res.RiseFullLo) && res.RiseFullLo < 8 ? "low" : "fitted"));
        m.Params["uaRef"] = FromStage(res.ACov ?? A, "uaRef", th.UaRef, "fitted");
        m.Params["m"] = Key("m") == "fitted" ? FromStage(A, "m", th.M, "fitted") : P(th.M, null, null, "prior");
        // rDw carries prior status, with no bounds, when R did not run.
        m.Params["rDw"] = FromStage(res.R, "rDw", th.Rdw, "fitted");
        m.Params["tAmbC"] = FromStage(A, "tAmbC", th.Tamb, "measured", 2);
        m.Params["lagW"] = Key("lagW") == "fitted" ? FromStage(A, "lagW", th.TauS, "fitted", 2) : P(th.TauS, null, null, "prior", 2);
        m.Params["kappaQ"] = P(pri.KappaQ, null, null, "prior");
        m.Params["psiVrm"] = P(pri.PsiVrm, null, null, "prior");
        m.Params["kappaPull"] = res.KappaPullFitted && Key("rho4") == "fitted"
            ? P(res.KappaPull, null, null, "fitted")
            : P(pri.KappaPull, null, null, "prior");
        // The conductances carry fitted status only when the CPU loop was accepted.
        if (double.IsFinite(res.GHi)) m.Params["gHiWPerK"] = P(res.GHi, null, null, res.CpuAccepted ? "fitted" : "prior", 3);
        if (double.IsFinite(res.GLo)) m.Params["gLoWPerK"] = P(res.GLo, null, null, res.CpuAccepted ? "fitted" : "prior", 3);
        if (double.IsFinite(res.RadRpmHi)) m.Params["radRpmHi"] = P(res.RadRpmHi, null, null, "measured", 0);
        if (double.IsFinite(res.RadRpmLo)) m.Params["radRpmLo"] = P(res.RadRpmLo, null, null, "measured", 0);
        if (inp.PptObsW is { } pj) m.Params["pptObsW"] = P(pj, null, null, "measured", 1);
        if (inp.GpuMaxW is { } gwm) m.Params["gpuMaxW"] = P(gwm, null, null, "measured", 1);
        if (B != null)
        {
            m.Params["cG"] = FromStage(B, "cG", th.Cg, "fitted");
            // These are scaled by RgScale and carry no interval.
            m.Params["rG0"] = P(th.RgScale * th.RG0, null, null, "fitted", 5);
            m.Params["rGc"] = P(th.RgScale * th.RGc, null, null, "fitted", 5);
            m.Params["rgRpm"] = P(inp.Data.GpuTestRpm, null, null, "measured", 0);
            m.Params["dHot"] = B.IndexOf("dHot") >= 0 ? FromStage(B, "dHot", th.DHot, "fitted", 2) : P(pri.DHotK, null, null, "prior", 2);
            m.Params["dMem"] = B.IndexOf("dMem") >= 0 ? FromStage(B, "dMem", th.DMem, "fitted", 2) : P(pri.DMemK, null, null, "prior", 2);
            m.Params["gamma"] = B.IndexOf("gamma") >= 0 && !B.FixedToPrior.Contains("gamma")
                ? FromStage(B, "gamma", th.Gamma, "low") : P(pri.Gamma, null, null, "prior", 3);
        }
        else
        {
            m.Params["cG"] = P(pri.CGJPerK, null, null, "prior");
            m.Params["rG0"] = P(pri.RG0KPerW, null, null, "prior", 5);
            m.Params["rGc"] = P(pri.RGcKPerW, null, null, "prior", 5);
            m.Params["dHot"] = P(pri.DHotK, null, null, "prior", 2);
            m.Params["dMem"] = P(pri.DMemK, null, null, "prior", 2);
            m.Params["gamma"] = P(pri.Gamma, null, null, "prior", 3);
        }
        // Alpha is taken from A first, then from B even when the GPU was rejected.
        var alphaSrc = A != null && A.IndexOf("alpha") >= 0 ? A : (res.B != null && res.B.IndexOf("alpha") >= 0 ? res.B : null);
        m.Params["alpha"] = alphaSrc == null ? P(pri.AlphaCase, null, null, "prior", 3) : FromStage(alphaSrc, "alpha", th.Alpha, "low", 3);
        // A failure here is logged and the model is still returned, without a learn block.
        try
        {
            var plan = inp.Plan;
            var geo = Learner.GeometryOf(inp.Map, inp.Base, h => { var d0 = plan.Header(h)?.StartDuty; return d0 is > 0 ? d0.Value : 20; });
            m.Learn = Learner.NewBlock(m, geo, res.WitnessBand, inp.TunedAtMs);
        }
        catch (Exception e) { Log.Warn($"Tune: the learn block could not be built ({e.Message}) — the engine builds it at the first learning step"); }
        return m;
    }

    /// <summary>
    /// Value and limit are rounded to four digits, and a NaN value becomes null.
    /// </summary>
    internal static void AddCheck(List<TuneCheckResultDto> l, string id, bool ok, double? value = null, double? limit = null) =>
        l.Add(new TuneCheckResultDto { Id = id, Ok = ok, Value = Rn(value, 4), Limit = Rn(limit, 4) });
}
