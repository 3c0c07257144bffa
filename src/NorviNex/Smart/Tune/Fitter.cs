using System;
using System.Collections.Generic;

namespace NorviNex.Smart.Tune
{
    /// One fitted parameter of the --tune fit.
    public sealed class FitParam
    {
        public string Key { get; init; } = "";
        public Action<TuneTheta, double> Set { get; init; } = (_, _) => { };
        public Func<TuneTheta, double> Get { get; init; } = _ => 0;
        /// <summary>
        /// Both bounds default to unbounded.
        /// </summary>
        public double Lo { get; init; } = double.NegativeInfinity;
        public double Hi { get; init; } = double.PositiveInfinity;
        public bool Log { get; init; }
        /// Independent prior on the fitted value in PHYSICAL space (log-normal when
        /// Log). 0 = no prior.
        public double Prior { get; init; }
        public double Sigma { get; init; }

        /// Reported in the result summary.
        public bool KeyParam { get; init; }

        /// Name of the enabling rule for this parameter, carried as a string.
        public string Rule { get; init; }

        /// <summary>
        /// For Log parameters x is in log space, so x = 0 maps to 1 and x ≈ 0.693 maps to 2.
        /// </summary>
        public double Physical(double x) => Log ? Math.Exp(x) : x;
    }

    public readonly record struct Residual(int Signal, int A, int B, double Meas, double Sigma);

    public sealed class StageResult
    {
        public FitParam[] Params = Array.Empty<FitParam>();
        public double[] X = Array.Empty<double>();
        public double[] Sd = Array.Empty<double>();
        public double[,] Cov = new double[0, 0];
        public double[] Vif = { 1, 1, 1, 1, 1, 1 };
        public int Iterations;
        public double Cost;
        public bool TimedOut;

        /// Params that were pinned to their priors.
        public List<string> FixedToPrior = new();
        public TuneTheta Theta = new();

        /// <summary>
        /// Returns the first match when keys repeat. An unknown key gives -1, and SdOf and Half95
        /// turn that into null.
        /// </summary>
        public int IndexOf(string key) => Array.FindIndex(Params, p => p.Key == key);
        public double? SdOf(string key) => IndexOf(key) is >= 0 and var i ? Sd[i] : null;

        /// 95% two-sided half-width in the parameter's own unit — multiplicative for
        /// log-scale parameters (exp(1.96·sd(log)) − 1), additive otherwise.
        public double? Half95(string key) => IndexOf(key) is >= 0 and var i
            ? (Params[i].Log ? Math.Exp(1.96 * Sd[i]) - 1 : 1.96 * Sd[i])
            : null;
    }
}
