/*
 * Checks whether a stored SmartModel still matches a short captured run and, if it is close
 * enough, produces a bias-corrected copy of it. Run builds priors from the model and, when the Q0
 * warm-up ran, solves ambient temperature from Q0's tail. It then simulates from Q0's start and
 * averages measured minus predicted coolant over the tails of Q1 and Q2. GPU core is checked the
 * same way over Q2 only when the model's GPU status is "fitted". Outcome grades the absolute
 * errors, and unless the grade is "needsFull" or drill is set, the signed errors become the copy's
 * biases.
 */
using System;

namespace NorviNex.Smart.Tune;

/// <summary>Adaptive Verify + quick-mode entry fit.</summary>
public static class QuickCheck
{
    public static string Outcome(double eCool, double? eGpu)
    {
        double g = eGpu ?? 0;
        // A null GPU error counts as 0, so only coolant decides; for example, eCool 2.5 with no
        // GPU gives "drift", and eCool 3.5 gives "needsFull".
        if (eCool <= 2 && g <= 3) return "ok";
        if (eCool <= 3 && g <= 4.5) return "drift";
        return "needsFull";
    }

    /// <summary>
    /// Builds new Status, Bias, Verify and per-parameter objects, so setting Source, Bias or tAmbC
    /// on the result leaves the caller's model untouched.
    /// </summary>
    static SmartModel CloneModel(SmartModel m)
    {
        var o = new SmartModel
        {
            Version = m.Version, Revision = m.Revision, Fingerprint = m.Fingerprint,
            Source = m.Source, TuneId = m.TuneId, TunedAt = m.TunedAt, UpdatedAt = m.UpdatedAt,
            Confidence = m.Confidence, Accepted = m.Accepted,
            Status = new() { CpuLoop = m.Status.CpuLoop, Gpu = m.Status.Gpu, Case = m.Status.Case },
            Bias = new() { Coolant = m.Bias.Coolant, Gpu = m.Bias.Gpu },
            Verify = new()
            {
                CoolantRmseK = m.Verify.CoolantRmseK, GpuCoreRmseK = m.Verify.GpuCoreRmseK,
                CoolantSsErrK = m.Verify.CoolantSsErrK, GpuCoreSsErrK = m.Verify.GpuCoreSsErrK,
            },
        };
        foreach (var (k, v) in m.Params)
            o.Params[k] = new SmartModelParam { Value = v.Value, Lo90 = v.Lo90, Hi90 = v.Hi90, Status = v.Status };
        return o;
    }

    static double MeanDiff(FitData d, double[] meas, double[] model, int lo, int hiExcl)
    {
        double s = 0; int n = 0;
        // The window is clipped to [0, N), and rows with a NaN measurement or a non-finite
        // prediction are skipped; with no usable rows the result is NaN.
        for (int k = Math.Max(0, lo); k < Math.Min(hiExcl, d.N); k++)
            if (!double.IsNaN(meas[k]) && double.IsFinite(model[k])) { s += meas[k] - model[k]; n++; }
        return n > 0 ? s / n : double.NaN;
    }

    public static QuickCheckResult Run(FitData d, SmartModel model, SmartPriors basePriors, bool drill)
    {
        var r = new QuickCheckResult();
        var priors = PlantModel.PriorsWith(basePriors, model);
        // A stored tAmbC parameter takes precedence over the prior ambient.
        double tAmb = model.Params.TryGetValue("tAmbC", out var ta) ? ta.Value : priors.TAmbC;
        var th = TuneTheta.Of(priors, tAmb);
        // The lag is taken from the model unless that parameter is still at its prior.
        if (model.Params.TryGetValue("lagW", out var lp) && lp.Status != "prior") th.TauS = lp.Value;

        int q0 = Identifier.Ph(d, "Q0"), q1 = Identifier.Ph(d, "Q1"), q2 = Identifier.Ph(d, "Q2");
        double tAmbUse = tAmb;
        bool tAmbMeasured = false;
        if (q0 >= 0 && d.Ran(q0) && d.PhaseFlows.TryGetValue(q0, out var f0))
        {
            // Averages over at most the last 80 rows of Q0, or the whole phase if it is shorter.
            int z0 = Math.Max(d.PhaseStart[q0], d.PhaseEnd[q0] - 80), e0 = d.PhaseEnd[q0];
            double cw0 = FitData.Mean(d.Coolant, z0, e0);
            double cp0 = 0, cg0 = 0; int nn = 0;
            for (int k = z0; k < e0; k++) { cp0 += d.PCpu[k]; cg0 += d.PGpu[k]; nn++; }
            if (nn > 0) { cp0 /= nn; cg0 /= nn; }
            // Solve Tamb from the warm-up: Tamb = cw − steady(Θ(Tamb=0), Rad =
            // intake, measured loads, measured flows).
            var th0 = th.Clone(); th0.Tamb = 0;
            // With Tamb set to 0, ss is the steady coolant rise above ambient, so the measured
            // coolant minus ss estimates ambient.
            var (ss, _, _, _, _, _, _) = TuneModel.Steady(th0, d.RadIntake, cp0, cg0, f0.QRad, f0.QFeed,
                Math.Max(f0.QIn, f0.QOut), f0.NGpu);
            // Limited to within 3 K of the model's ambient; for example, tAmb 24, cw0 33 and ss 5
            // give 28, which is clamped to 27.
            if (double.IsFinite(cw0)) { tAmbUse = Math.Clamp(cw0 - ss, tAmb - 3, tAmb + 3); tAmbMeasured = true; }
        }
        th.Tamb = tAmbUse;
        // Simulates from Q0's start when Q0 ran, otherwise from row 0.
        int fromP = q0 >= 0 && d.Ran(q0) ? d.PhaseStart[q0] : 0;
        var o = new SimOut(d.N);
        var (pcW, pcoreW) = TuneModel.InitAt(d, fromP, th);
        TuneModel.Simulate(d, th, fromP, d.N, pcW, pcoreW, o);
        r.PCoolant = o.Ts; r.PCore = o.Core;

        double sum = 0; int cnt = 0;
        // Both calls add into the same sum and count, so Q1's 240 rows and Q2's 120 rows form one
        // pooled mean rather than two averaged means.
        void Acc(int ph, int rows)
        {
            if (ph < 0 || !d.Ran(ph)) return;
            int e1 = d.PhaseEnd[ph];
            for (int k = Math.Max(d.PhaseStart[ph], e1 - rows); k < e1; k++)
                if (!double.IsNaN(d.Coolant[k])) { sum += d.Coolant[k] - o.Ts[k]; cnt++; }
        }
        Acc(q1, 240); Acc(q2, 120);
        double eC = cnt > 0 ? sum / cnt : double.NaN;
        bool gpuFittable = model.Status.Gpu == "fitted";
        double? eG = null;
        if (gpuFittable && q2 >= 0 && d.Ran(q2))
        {
            double rg = MeanDiff(d, d.Core, o.Core, d.PhaseEnd[q2] - 120, d.PhaseEnd[q2]);
            if (double.IsFinite(rg)) eG = rg;
        }
        // With no usable coolant rows, the error is infinite, which forces "needsFull" and reports
        // ECoolK as 99.
        double ae = double.IsFinite(eC) ? Math.Abs(eC) : double.PositiveInfinity;
        double? ag = eG is { } v ? Math.Abs(v) : null;
        string outc = double.IsFinite(ae) ? Outcome(ae, ag) : "needsFull";
        r.Dto.Outcome = outc;
        // The bias keeps its sign and is limited to ±5 K, rounded to 0.01 K.
        r.Dto.BiasCoolantK = double.IsFinite(eC) ? Math.Round(Math.Clamp(eC, -5, 5), 2) : 0;
        r.Dto.BiasGpuK = eG is { } g1 ? Math.Round(Math.Clamp(g1, -5, 5), 2) : null;
        r.Dto.TAmbC = Math.Round(tAmbUse, 2);
        r.Dto.ECoolK = double.IsFinite(ae) ? Math.Round(ae, 2) : 99;
        r.Dto.EGpuK = ag is { } g2 ? Math.Round(g2, 2) : null;

        // Drill runs only report; no model is returned.
        if (outc != "needsFull" && !drill)
        {
            var m = CloneModel(model);
            m.Source = "quick";
            m.Bias.Coolant = r.Dto.BiasCoolantK;
            if (r.Dto.BiasGpuK is { } g3) m.Bias.Gpu = g3;
            // Ambient is stored, marked "measured", only when it was solved from Q0.
            if (tAmbMeasured) m.Params["tAmbC"] = new SmartModelParam { Value = r.Dto.TAmbC, Status = "measured" };
            r.Model = m;
        }
        return r;
    }
}
