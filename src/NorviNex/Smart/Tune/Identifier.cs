/*
 * Fits thermal-model parameters stage by stage to measured signals with a Levenberg–Marquardt
 * least-squares that uses Huber-robust residuals and Gaussian priors. Measurement terms come from
 * AddRows or AddSeconds, and parameter sets come from StageAParams, StageBParams or StageRParams.
 * Every cost evaluation writes the candidate values into a clone of the base theta, simulates rows
 * R0..R1 through TuneModel, and compares each term's model value with its measurement. After the
 * fit, a covariance is built from the final Jacobian, with each signal's weight reduced by its
 * residual autocorrelation (SignalVif), and inverted to give per-parameter standard deviations.
 * FitWithFallback uses those deviations to fix parameters that cannot be identified to their
 * priors and then refits.
 */
using System.Diagnostics;

namespace NorviNex.Smart.Tune;

public static class Identifier
{
    /// <summary>
    /// Signal indices 0..5 choose which SimOut array Model reads for a term; SignalVif keeps
    /// accumulators for exactly these six.
    /// </summary>
    public const int SCoolant = 0;
    public const int STctl = 1;
    public const int SCore = 2;
    public const int SHot = 3;
    public const int SMem = 4;
    public const int SCase = 5;

    // LMA + Huber on standardized residuals with diagonal Gaussian prior
    private static double Huber(double r, double k)
    {
        double a = Math.Abs(r);
        // Quadratic up to |r| = k, then linear and continuous at the join; with k = 1.5 and r = 3
        // the cost is 6.75 instead of 9.
        return a <= k ? r * r : 2 * k * a - k * k;
    }

    private static double Model(SimOut o, in Residual t)
    {
        // Signal 5 and any value not listed read Case.
        var s = t.Signal switch { 0 => o.Ts, 1 => o.Tctl, 2 => o.Core, 3 => o.Hot, 4 => o.Mem, _ => o.Case };
        // A one-row term reads that row directly; wider terms average rows A through B-1, so A=10,
        // B=14 gives the mean of four rows.
        if (t.B - t.A == 1) return s[t.A];
        double acc = 0;
        for (int i = t.A; i < t.B; i++) acc += s[i];
        return acc / (t.B - t.A);
    }

    private static bool Residuals(FitData d, Stage st, TuneTheta baseTheta, double[] x, double[] r, SimOut o)
    {
        var th = baseTheta.Clone();
        // x[q] is in the same units as Prior, Lo and Hi (log units for Log parameters); Physical
        // converts it before Set writes it into theta.
        for (int q = 0; q < st.Params.Length; q++) st.Params[q].Set(th, st.Params[q].Physical(x[q]));
        // The initial state at R0 is derived from the candidate theta, so it moves with the
        // parameters as well.
        var (t0, tc0) = TuneModel.InitAt(d, st.R0, th);
        TuneModel.Simulate(d, th, st.R0, st.R1, t0, tc0, o);
        bool finite = true;
        for (int k = 0; k < st.Terms.Count; k++)
        {
            var t = st.Terms[k];
            // Standardized residual: a term one Sigma above the model gives 1.
            double v = (t.Meas - Model(o, in t)) / t.Sigma;
            // A non-finite residual becomes 1e6, so the cost stays finite but is too large for Fit
            // to accept the trial.
            if (!double.IsFinite(v)) { v = 1e6; finite = false; }
            r[k] = v;
        }
        return finite;
    }

    private static double Cost(Stage st, double[] x, double[] r)
    {
        // The cost is the Huber sum of the residuals plus squared prior z-scores; a parameter one
        // Sigma from its prior adds 1.
        double J = 0;
        for (int k = 0; k < st.Terms.Count; k++) J += Huber(r[k], 1.5);
        for (int q = 0; q < st.Params.Length; q++)
        {
            double z = (x[q] - st.Params[q].Prior) / st.Params[q].Sigma;
            J += z * z;
        }
        return J;
    }

    // Gaussian elimination with partial pivoting; x gets the solution. false = singular.
    public static bool Solve(double[,] a, double[] b, double[] x)
    {
        int n = b.Length;
        // Works on copies, so callers' a and b are left unchanged; a is taken as n×n with n =
        // b.Length.
        var m = (double[,])a.Clone();
        var rhs = (double[])b.Clone();
        for (int col = 0; col < n; col++)
        {
            int piv = col;
            // Partial pivoting picks the largest magnitude in the column to limit round-off.
            for (int row = col + 1; row < n; row++) if (Math.Abs(m[row, col]) > Math.Abs(m[piv, col])) piv = row;
            // A pivot below 1e-300 is treated as singular.
            if (Math.Abs(m[piv, col]) < 1e-300) return false;
            if (piv != col)
            {
                for (int q = 0; q < n; q++) (m[col, q], m[piv, q]) = (m[piv, q], m[col, q]);
                (rhs[col], rhs[piv]) = (rhs[piv], rhs[col]);
            }
            for (int row = col + 1; row < n; row++)
            {
                double f = m[row, col] / m[col, col];
                if (f == 0) continue;
                // Columns left of col are already zero in both rows, so the update starts at col.
                for (int q = col; q < n; q++) m[row, q] -= f * m[col, q];
                rhs[row] -= f * rhs[col];
            }
        }
        // Back substitution on the upper-triangular result, from the last row upwards.
        for (int row = n - 1; row >= 0; row--)
        {
            double s = rhs[row];
            for (int q = row + 1; q < n; q++) s -= m[row, q] * x[q];
            x[row] = s / m[row, row];
        }
        // Overflow or NaN in the solution also counts as failure.
        for (int q = 0; q < n; q++) if (!double.IsFinite(x[q])) return false;
        return true;
    }

    // Inverse by solving against each unit vector; a singular solve leaves a large diagonal entry in that column.
    public static double[,] Inverse(double[,] a)
    {
        int n = a.GetLength(0);
        var inv = new double[n, n];
        var e = new double[n];
        var sol = new double[n];
        for (int i = 0; i < n; i++)
        {
            Array.Clear(e); e[i] = 1;
            if (!Solve(a, e, sol))
                for (int q = 0; q < n; q++) sol[q] = q == i ? 1e6 : 0;
            for (int q = 0; q < n; q++) inv[q, i] = sol[q];
        }
        return inv;
    }

    // Levenberg-Marquardt until relative cost change < 1e-6, step < 1e-5, no accepted step, the iteration cap or the deadline.
    public static StageResult Fit(FitData d, Stage st, TuneTheta baseTheta, double[] x0, int maxIter, Stopwatch clock, double deadlineMs)
    {
        int P = st.Params.Length, M = st.Terms.Count;
        var res = new StageResult { Params = st.Params };
        var x = (double[])x0.Clone();
        // The starting point is clamped into [Lo, Hi]; every later trial is clamped the same way.
        for (int q = 0; q < P; q++) x[q] = Math.Clamp(x[q], st.Params[q].Lo, st.Params[q].Hi);   // prior box
        // This single SimOut is overwritten by every simulation in the fit.
        var o = new SimOut(d.N);
        var r = new double[M]; var r2 = new double[M]; var rt = new double[M];
        var J = new double[M, P]; var w = new double[M];
        var A = new double[P, P]; var g = new double[P];
        Residuals(d, st, baseTheta, x, r, o);
        double c = Cost(st, x, r);
        // Damping starts at 0.01 and is rescaled after each attempt.
        double lambda = 0.01; int it = 0;
        // J_ij = dr_i/dx_j: per-parameter forward-difference step 1e-4, recompute model, restore.
        void Jacobian()
        {
            // The IRLS weight matches the Huber cost: r = 3 gets weight 0.5, and |r| ≤ 1.5 gets
            // weight 1.
            for (int i = 0; i < M; i++) { var a = Math.Abs(r[i]); w[i] = a <= 1.5 ? 1 : 1.5 / a; }   // Huber weight
            var tmp = (double[])x.Clone();
            for (int q = 0; q < P; q++)
            {
                double h = 1e-4;
                tmp[q] = x[q] + h;
                // Residuals at the perturbed point go into rt; r stays at the current x.
                Residuals(d, st, baseTheta, tmp, rt, o);
                for (int i = 0; i < M; i++) J[i, q] = (rt[i] - r[i]) / h;
                tmp[q] = x[q];
            }
        }
        void Normal()
        {
            for (int i = 0; i < P; i++)
            {
                double bi = 0;
                // g is half the gradient of Cost (JᵀWr plus the prior term (x − Prior)/σ²), and A
                // is half the Gauss–Newton Hessian, so the factor cancels in the step.
                for (int k = 0; k < M; k++) bi += J[k, i] * w[k] * r[k];
                g[i] = bi + (x[i] - st.Params[i].Prior) / (st.Params[i].Sigma * st.Params[i].Sigma);
                for (int j = i; j < P; j++)
                {
                    double s = 0;
                    for (int k = 0; k < M; k++) s += J[k, i] * w[k] * J[k, j];
                    // The prior adds 1/σ² to the diagonal, and the lower triangle is mirrored from
                    // the upper.
                    if (i == j) s += 1.0 / (st.Params[i].Sigma * st.Params[i].Sigma);
                    A[i, j] = s; A[j, i] = s;
                }
            }
        }
        var h = new double[P]; var xn = new double[P];
        // With no parameters or no terms there is nothing to iterate, and x stays at the clamped
        // start.
        if (P > 0 && M > 0)
        {
            Jacobian(); Normal();
            while (it < maxIter)
            {
                // The deadline is checked only between iterations, so one iteration can run past
                // it.
                if (clock.Elapsed.TotalMilliseconds > deadlineMs) { res.TimedOut = true; break; }
                it++;
                bool accepted = false;
                double stepNorm = 0, cOld = c;
                // Up to 12 damping attempts per iteration; each rejected or singular attempt
                // multiplies lambda by 10.
                for (int attempt = 0; attempt < 12 && !accepted; attempt++)
                {
                    var m = (double[,])A.Clone();
                    // Marquardt scaling by the diagonal with a 1e-9 floor, so a zero-diagonal
                    // parameter is still damped.
                    for (int i = 0; i < P; i++) m[i, i] += lambda * Math.Max(A[i, i], 1e-9);
                    var rhsv = new double[P];
                    for (int i = 0; i < P; i++) rhsv[i] = -g[i];                     // solve (H+λdiag(H))h=-g
                    if (!Solve(m, rhsv, h)) { lambda *= 10; continue; }
                    stepNorm = 0;
                    // stepNorm is measured after clamping, so a step pushed against a bound can
                    // look small and end the loop.
                    for (int i = 0; i < P; i++) { xn[i] = Math.Clamp(x[i] + h[i], st.Params[i].Lo, st.Params[i].Hi); stepNorm += (xn[i] - x[i]) * (xn[i] - x[i]); }
                    stepNorm = Math.Sqrt(stepNorm);
                    Residuals(d, st, baseTheta, xn, r2, o);
                    double c2 = Cost(st, xn, r2);
                    // Only a strict decrease is accepted; success divides lambda by 3, down to no
                    // less than 1e-12.
                    if (c2 < c)
                    {
                        Array.Copy(xn, x, P); Array.Copy(r2, r, M); c = c2;
                        lambda = Math.Max(1e-12, lambda / 3); accepted = true;
                    }
                    else lambda = Math.Min(1e12, lambda * 10);
                }
                if (!accepted) break;
                // Recomputing here leaves J and w at the final x, which the covariance below
                // relies on.
                Jacobian(); Normal();
                // Relative stop test: cOld = 100 and c = 99.99995 give 5e-7, which is below 1e-6.
                if (Math.Abs(cOld - c) / Math.Max(Math.Abs(cOld), 1e-12) < 1e-6 || stepNorm < 1e-5) break;
            }
        }
        res.X = x; res.Iterations = it; res.Cost = c;
        // covariance = (Jᵀ·W·J/VIF + Σp⁻²)⁻¹: each term's weight is divided by its signal's residual VIF.
        if (P > 0 && M > 0)
        {
            // The VIFs come from the final residuals and are also written into res.Vif when that
            // array is non-null.
            double[] vif = SignalVif(st.Terms, r, res.Vif);
            for (int i = 0; i < P; i++)
                for (int j = i; j < P; j++)
                {
                    double s = 0;
                    // Dividing a term's weight by its signal's VIF reduces that signal's
                    // information; a VIF of 3 counts three correlated terms roughly as one.
                    for (int k = 0; k < M; k++) s += J[k, i] * w[k] * J[k, j] / vif[st.Terms[k].Signal];
                    if (i == j) s += 1.0 / (st.Params[i].Sigma * st.Params[i].Sigma);
                    A[i, j] = s; A[j, i] = s;
                }
        }
        // If P > 0 but M = 0, A holds only the prior diagonal.
        res.Cov = P > 0 ? Inverse(A) : new double[0, 0];
        res.Sd = new double[P];
        // Max(0, ·) keeps a slightly negative diagonal from producing NaN.
        for (int q = 0; q < P; q++) res.Sd[q] = Math.Sqrt(Math.Max(0, res.Cov[q, q]));   // per-parameter sd
        var th = baseTheta.Clone();
        // The returned theta is rebuilt from the final x on a fresh clone of baseTheta.
        for (int q = 0; q < P; q++) st.Params[q].Set(th, st.Params[q].Physical(x[q]));   // final theta from x
        res.Theta = th;
        return res;
    }

    // VIF_s = 1 + ((1+ρ_s)/(1-ρ_s) - 1)·min(1, 4·var_s/E_s) — silent/flat = 1 by formula.
    public static double[] SignalVif(IReadOnlyList<Residual> terms, double[] r, double[]? outVif = null)
    {
        var s2 = new double[6]; var den = new double[6]; var nPairs = new int[6]; var varSum = new double[6]; var eSum = new int[6];
        var lastIdx = new int[6]; Array.Fill(lastIdx, -1);
        for (int k = 0; k < terms.Count; k++)
        {
            int s = terms[k].Signal;
            // Terms with a signal outside 0..5 add nothing.
            if (s < 0 || s >= 6) continue;
            if (double.IsFinite(r[k])) { varSum[s] += r[k] * r[k]; eSum[s]++; }
            int j = lastIdx[s];
            // A lag-one pair is formed only when the previous term of the same signal ends exactly
            // where this one starts.
            if (j >= 0 && terms[j].B == terms[k].A && double.IsFinite(r[j]) && double.IsFinite(r[k]))   // contiguous succession
            {
                // Dividing by the mean of the two squares makes s2/den a lag-one correlation
                // estimate.
                s2[s] += r[j] * r[k]; den[s] += 0.5 * (r[j] * r[j] + r[k] * r[k]); nPairs[s]++;
            }
            lastIdx[s] = k;
        }
        var vif = outVif ?? new double[6];
        for (int s = 0; s < 6; s++)
        {
            // At least 8 pairs are needed; rho is clamped to [0, 0.95], so negative correlation
            // never lowers the VIF and the factor is at most 39.
            double rho = nPairs[s] >= 8 && den[s] > 1e-12 ? Math.Clamp(s2[s] / den[s], 0.0, 0.95) : 0.0;
            // With a mean r² below 0.25 the inflation shrinks: a mean r² of 0.1 scales it by 0.4.
            // A signal with no finite residuals gets 0, and so a VIF of 1.
            double varShrink = eSum[s] > 0 ? Math.Min(1.0, 4.0 * varSum[s] / eSum[s]) : 0.0;
            // rho = 0.5 with a full shrink factor gives 1 + (3 − 1) = 3.
            vif[s] = 1.0 + ((1.0 + rho) / (1.0 - rho) - 1.0) * varShrink;
        }
        return vif;
    }

    public static Dictionary<int, (double rms, double ratio, int n)> Scores(FitData d, Stage st, TuneTheta th)
    {
        var o = new SimOut(d.N);
        var (t0, tc0) = TuneModel.InitAt(d, st.R0, th);
        TuneModel.Simulate(d, th, st.R0, st.R1, t0, tc0, o);
        // For each signal, tracks the sum of squared raw errors, the measured min and max, and the
        // count.
        var ss = new Dictionary<int, (double sq, double min, double max, int n)>();
        foreach (var t in st.Terms)
        {
            double e = t.Meas - Model(o, in t);
            ss.TryGetValue(t.Signal, out var a);
            // A missing key yields a default tuple, so min and max are seeded at its first term.
            if (a.n == 0) { a.min = double.PositiveInfinity; a.max = double.NegativeInfinity; }
            a.sq += e * e; a.n++;
            a.min = Math.Min(a.min, t.Meas); a.max = Math.Max(a.max, t.Meas);
            ss[t.Signal] = a;
        }
        var res = new Dictionary<int, (double, double, int)>();
        foreach (var kv in ss)
        {
            double rms = Math.Sqrt(kv.Value.sq / Math.Max(1, kv.Value.n));
            double range = kv.Value.max - kv.Value.min;
            // The ratio is RMS over the measured range; a flat signal (range ≤ 1e-9) gets +∞.
            res[kv.Key] = (rms, range > 1e-9 ? rms / range : double.PositiveInfinity, kv.Value.n);
        }
        return res;
    }

    // Means over blocks of 4 rows; blocks with any rejected row are skipped.
    public static void AddSeconds(FitData d, List<Residual> terms, int signal, double[] meas, Func<int, bool> rowOk, double sigma, int r0, int r1)
    {
        // Blocks of 4 rows start at r0; the last block can be shorter.
        for (int s = r0; s < r1; s += 4)
        {
            int e = Math.Min(r1, s + 4);
            double acc = 0; int n = 0; bool flagged = false;
            for (int k = s; k < e; k++)
                if (rowOk(k) && !double.IsNaN(meas[k])) { acc += meas[k]; n++; flagged |= d.Flagged[k]; }
            // The block is skipped unless every row in it passes rowOk and is not NaN.
            if (n == 0 || n < e - s) continue;
            // A flagged block gets σ/√0.3 ≈ 1.83σ, which cuts its weight in the cost to 0.3.
            terms.Add(new Residual(signal, s, e, acc / n, flagged ? sigma / Math.Sqrt(0.3) : sigma));
        }
    }

    public static void AddRows(FitData d, List<Residual> terms, int signal, double[] meas, Func<int, bool> rowOk, double sigma, int r0, int r1)
    {
        for (int k = r0; k < r1; k++)
            if (rowOk(k) && !double.IsNaN(meas[k]))
                terms.Add(new Residual(signal, k, k + 1, meas[k], d.Flagged[k] ? sigma / Math.Sqrt(0.3) : sigma));
    }

    /// <summary>
    /// Returns -1 when the mapped id is not among the phase ids.
    /// </summary>
    public static int Ph(FitData d, string id) => Array.IndexOf(d.PhaseIds, TunePolicy.ExtractPhase(TunePolicy.KindOfPhases(d.PhaseIds), id));

    public static bool InPhases(FitData d, int r, params string[] ids)
    {
        int p = d.Phase[r];
        // Rows with a phase index out of range belong to no phase.
        if (p < 0 || p >= d.PhaseIds.Length) return false;
        string had = d.PhaseIds[p];
        // The requested ids are first mapped by WindowIds for the detected phase kind, then
        // compared with the row's id.
        foreach (var want in TunePolicy.WindowIds(TunePolicy.KindOfPhases(d.PhaseIds), ids))
            if (want == had) return true;
        return false;
    }

    // Stage A fit set.
    public static FitParam[] StageAParams(SmartPriors pri, double tAmbPrior, double tAmbSigma, bool p4Ran, HashSet<string>? fixedToPrior = null)
    {
        // For Log entries, Prior, Sigma, Lo and Hi are natural logs, so cW's prior is 2200 with a
        // factor-1.6 spread.
        var list = new List<FitParam>
        {
            new FitParam { Key = "cW", Log = true, Prior = Math.Log(2200.0), Sigma = Math.Log(1.6), Lo = Math.Log(200.0), Hi = Math.Log(30000.0), KeyParam = true,
                Set = (t, v) => t.Cw = v, Get = t => t.Cw },
            new FitParam { Key = "uaRef", Log = true, Prior = Math.Log(Math.Max(1.0, pri.UaRefWPerK)), Sigma = Math.Log(1.5), Lo = Math.Log(2.0), Hi = Math.Log(1000.0), KeyParam = true,
                Set = (t, v) => t.UaRef = v, Get = t => t.UaRef },
            new FitParam { Key = "m", Prior = 0.55, Sigma = 0.15, Lo = 0.1, Hi = 1.2, Rule = "m",
                Set = (t, v) => t.M = v, Get = t => t.M },
            new FitParam { Key = "tAmbC", Prior = tAmbPrior, Sigma = tAmbSigma, Lo = 0.0, Hi = 60.0,
                Set = (t, v) => t.Tamb = v, Get = t => t.Tamb },
            new FitParam { Key = "lagW", Log = true, Prior = Math.Log(5.0), Sigma = Math.Log(2.0), Lo = Math.Log(0.3), Hi = Math.Log(120.0), Rule = "log",
                Set = (t, v) => t.TauS = v, Get = t => t.TauS },
        };
        // rho4 has a log prior of 0, which is a factor of 1.
        if (p4Ran)
            list.Add(new FitParam { Key = "rho4", Log = true, Prior = 0.0, Sigma = Math.Log(1.3), Lo = Math.Log(0.3), Hi = Math.Log(3.0), Rule = "log",
                Set = (t, v) => t.Rho4 = v, Get = t => t.Rho4 });
        // Filtering keeps the list order, so indices in x still line up with the remaining
        // parameters.
        return fixedToPrior == null ? list.ToArray() : list.Where(p => !fixedToPrior.Contains(p.Key)).ToArray();
    }

    // Stage R fit set: the single rDw parameter.
    public static FitParam[] StageRParams() => new[]
    {
        new FitParam { Key = "rDw", Log = true, Prior = Math.Log(0.26), Sigma = Math.Log(1.3), Lo = Math.Log(0.02), Hi = Math.Log(2.0), KeyParam = true,
            Set = (t, v) => t.Rdw = v, Get = t => t.Rdw },
    };

    // Covariance over the full parameter set: fixed parameters at their prior, the others at their fitted value, no iterations.
    public static StageResult CovarianceWithPriors(FitData d, Func<HashSet<string>, Stage> build, StageResult res, TuneTheta baseTheta, Stopwatch clock)
    {
        // Nothing was fixed, so the existing covariance already covers every parameter.
        if (res.FixedToPrior.Count == 0) return res;
        // An empty fixed set rebuilds the stage with all parameters.
        var st2 = build(new HashSet<string>(StringComparer.Ordinal));
        var x = st2.Params.Select(p => { int idx = res.IndexOf(p.Key); return idx < 0 ? p.Prior : res.X[idx]; }).ToArray();
        // With maxIter 0 the loop never runs, but Fit still computes the Jacobian and covariance
        // at x; x is clamped to the bounds first.
        return Fit(d, st2, baseTheta, x, 0, clock, double.PositiveInfinity);
    }

    // Stage B fit set: GPU capacity and resistance, optional hot-spot, memory, gamma and case-air terms.
    public static FitParam[] StageBParams(SmartPriors pri, double gpuTestRpm, bool gpu, bool hot, bool mem, bool gammaStep, bool caseAir, HashSet<string>? fixedToPrior = null)
    {
        var list = new List<FitParam>();
        // fixed RG0 plus variable RGc·(n/1400)^-0.7
        double rgPrior = pri.RG0KPerW + pri.RGcKPerW * Math.Pow(Math.Max(gpuTestRpm, pri.GpuRpmMin) / 1400.0, -0.7);
        if (gpu)
        {
            list.Add(new FitParam { Key = "cG", Log = true, Prior = Math.Log(1500.0), Sigma = Math.Log(1.6), Lo = Math.Log(50.0), Hi = Math.Log(30000.0), KeyParam = true,
                Set = (t, v) => t.Cg = v, Get = t => t.Cg });
            // rG is fitted in K/W but stored as a scale over rgPrior, so fitting exactly rgPrior
            // gives RgScale = 1.
            list.Add(new FitParam { Key = "rG", Log = true, Prior = Math.Log(rgPrior), Sigma = Math.Log(1.4), Lo = Math.Log(0.005), Hi = Math.Log(1.0), KeyParam = true,
                Set = (t, v) => t.RgScale = v / rgPrior, Get = t => t.RgScale * rgPrior });
            if (hot)
                list.Add(new FitParam { Key = "dHot", Prior = 12.0, Sigma = 5.0, Lo = -10.0, Hi = 60.0,
                    Set = (t, v) => t.DHot = v, Get = t => t.DHot });
            if (mem)
                list.Add(new FitParam { Key = "dMem", Prior = 16.0, Sigma = 5.0, Lo = -10.0, Hi = 60.0,
                    Set = (t, v) => t.DMem = v, Get = t => t.DMem });
            if (gammaStep)
                list.Add(new FitParam { Key = "gamma", Prior = 0.6, Sigma = 0.3, Lo = 0.0, Hi = 1.5, Rule = "gamma",
                    Set = (t, v) => t.Gamma = v, Get = t => t.Gamma });
        }
        // alpha is added whenever caseAir is set, whether or not gpu is.
        if (caseAir) list.Add(AlphaParam());
        return fixedToPrior == null ? list.ToArray() : list.Where(p => !fixedToPrior.Contains(p.Key)).ToArray();
    }

    // Case-air α, log prior centred at 1.
    public static FitParam AlphaParam() =>
        new FitParam { Key = "alpha", Log = true, Prior = 0.0, Sigma = Math.Log(1.5), Lo = Math.Log(0.1), Hi = Math.Log(10.0), Rule = "log",
            Set = (t, v) => t.Alpha = v, Get = t => t.Alpha };

    // A parameter whose 95 percent interval is too wide for its rule counts as unidentifiable.
    public static bool Unidentifiable(FitParam p, double sd)
    {
        switch (p.Rule)
        {
            // A sd above ln(1.25)/1.96 ≈ 0.114 means the 95% multiplicative half-width exceeds
            // 25%.
            case "log":   return Math.Exp(1.96 * sd) - 1 > 0.25;
            // Flags m when sd > 0.0612.
            case "m":     return 1.96 * sd > 0.12;
            // Flags gamma when sd > 0.153.
            case "gamma": return 1.96 * sd > 0.3;
            // Parameters without a Rule (cW, uaRef, rG and others) are never flagged.
            default:      return false;
        }
    }

    // Fit from the priors; unidentifiable parameters are then fixed to their prior and the stage is refit.
    public static StageResult FitWithFallback(FitData d, Func<HashSet<string>, Stage> build, TuneTheta baseTheta, int maxIter, Stopwatch clock, double deadlineMs)
    {
        var fixedSet = new HashSet<string>(StringComparer.Ordinal);
        var st0 = build(fixedSet);
        // The first fit starts at the priors.
        double[] x0 = st0.Params.Select(p => p.Prior).ToArray();
        var res = Fit(d, st0, baseTheta, x0, maxIter, clock, deadlineMs);
        var newly = new List<string>();
        for (int q = 0; q < st0.Params.Length; q++)
            if (Unidentifiable(st0.Params[q], res.Sd[q])) newly.Add(st0.Params[q].Key);
        // Only one fallback round: a timed-out first fit is returned as is.
        if (newly.Count == 0 || res.TimedOut) return res;
        foreach (string k in newly) fixedSet.Add(k);
        var st1 = build(fixedSet);
        // The refit starts from the first fit's values for the parameters that remain.
        double[] x1 = st1.Params.Select(p => { int q = res.IndexOf(p.Key); return q < 0 ? p.Prior : res.X[q]; }).ToArray();
        var res2 = Fit(d, st1, baseTheta, x1, maxIter, clock, deadlineMs);
        res2.FixedToPrior.AddRange(newly);
        // The reported iterations cover both fits.
        res2.Iterations += res.Iterations;
        return res2;
    }

    /// <summary>
    /// One fitting problem: the simulated row span R0..R1, the parameters that vary, and the
    /// measurement terms compared with the model.
    /// </summary>
    public sealed class Stage
    {
        public int R0;
        public int R1;
        public FitParam[] Params = Array.Empty<FitParam>();
        public List<Residual> Terms = new();
    }
}
