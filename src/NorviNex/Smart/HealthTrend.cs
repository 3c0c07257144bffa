using System;
using System.Collections.Generic;
using System.Linq;

namespace NorviNex.Smart
{
    /// <summary>
    /// Result of HealthTrend.GRadTrend — the reserve-trend gate. <see cref="Fires"/> is true only
    /// when ALL THREE — slope, significance, and cumulative change — are at or below the LearnPolicy
    /// thresholds (slope ≤ TrendSlopePerDay, t ≤ TrendT, change ≤ TrendChange; negative = a real
    /// DECLINE; a near-zero slope alone is NOT enough).
    /// </summary>
    public readonly record struct TrendResult(bool Fires, double SlopePerDay, double T, double Change, int N)
    {
        /// <summary>% per week, for display.</summary>
        public double PctPerWeek => SlopePerDay * 7.0 * 100.0;
    }

    /// <summary>
    /// Health-trend computation.
    /// </summary>
    public static class HealthTrend
    {
        /// <summary>
        /// Reserve-trend gate: a weighted least-squares fit over the most recent TrendWindow daily
        /// <see cref="SmartModelDaily.GRefEst"/> values (weights 1/σ², normalised by the base G_ref).
        ///
        /// <para><b>All three must meet the LearnPolicy's trend thresholds</b> for the gate to
        /// <see cref="TrendResult.Fires"/> — slope, t-statistic and cumulative change over the window.</para>
        /// </summary>
        public static TrendResult GRadTrend(IReadOnlyList<SmartModelDaily>? daily, double baseGRef,
            LearnPolicy? policy = null)
        {
            LearnPolicy pol = policy ?? LearnPolicy.Default;
            // The negated comparison also rejects a NaN baseGRef.
            if (daily == null || !(baseGRef > 0) || !double.IsFinite(baseGRef))
            {
                return new TrendResult(false, 0, 0, 0, 0);
            }

            // Window: the most recent TrendWindow valid entries.
            List<SmartModelDaily> window = daily.Where(d => d != null
                && double.IsFinite(d.GRefEst)
                && d.GRefSigma > 0
                && double.IsFinite(d.GRefSigma)).ToList();
            // The tail of the list is treated as the most recent days.
            if (window.Count > pol.TrendWindow)
            {
                window = window.Skip(window.Count - pol.TrendWindow).ToList();
            }
            int n = window.Count;
            if (n < pol.TrendMinEntries)
            {
                return new TrendResult(false, 0, 0, 0, n);
            }

            // x = days from the oldest entry in window.
            double[] x = new double[n];
            for (int i = 1; i < n; i++)
            {
                // A non-increasing Day, whether duplicate or out of order, counts as one day, so x
                // strictly increases. Example: Days 10, 11, 11, 14 give x 0, 1, 2, 5.
                x[i] = window[i].Day > window[i - 1].Day ? x[i - 1] + (window[i].Day - window[i - 1].Day) : x[i - 1] + 1;
            }

            // Weighted least squares over (x, gRefEst/BaseGRef) with weights 1/σ². Sigma-weighted
            // so the noisier point days speak less. c is normalised by baseGRef, so slopeOverDays
            // is per unit chip-health (not absolute W/°C).
            double sw = 0, swx = 0, swy = 0, swxx = 0, swxy = 0;
            for (int i = 0; i < n; i++)
            {
                double g = window[i].GRefEst / baseGRef;
                double sg = window[i].GRefSigma / baseGRef;
                double xi = x[i];
                // Both value and σ are normalised by baseGRef, so weights are in the same units as
                // the fitted values.
                double w = 1.0 / (sg * sg);
                sw += w;
                swx += w * xi;
                swy += w * g;
                swxx += w * xi * xi;
                swxy += w * xi * g;
            }

            double Delta = (sw * swxx) - (swx * swx);
            // The negated test also returns no-fire when Delta is NaN.
            if (!(Delta > 1e-18))
            {
                return new TrendResult(false, 0, 0, 0, n);
            }

            double slopeOverDays = ((sw * swxy) - (swx * swy)) / Delta;
            double intercept = (swy - (slopeOverDays * swx)) / sw;

            // RMSE = sqrt(mean of standardised residual², floored at 1), then SE = RMSE × sqrt(sw / Delta).
            double sumZsq = 0;
            for (int i = 0; i < n; i++)
            {
                double g = window[i].GRefEst / baseGRef;
                double sg = window[i].GRefSigma / baseGRef;
                double z = (g - intercept - (slopeOverDays * x[i])) / sg;
                sumZsq += z * z;
            }
            // This is the reduced chi-square over n−2 degrees of freedom. The floor of 1 keeps a
            // fit tighter than the stated σ from shrinking SE, and Math.Max guards n ≤ 2.
            double sigmaN = Math.Max(1.0, sumZsq / Math.Max(1, n - 2));
            double rmse = Math.Sqrt(sigmaN);
            double se = rmse * Math.Sqrt(sw / Delta);
            // T keeps the slope's sign, so a decline gives a negative T and the thresholds compare
            // with ≤.
            double negativeT = se > 0 ? slopeOverDays / se : 0.0;

            // Cumulative change over the window = slope per day × window days.
            double change = slopeOverDays * (x[n - 1] - x[0]);

            // A steep but noisy slope fails the t test, and a significant but tiny one fails on
            // change.
            bool fires = slopeOverDays <= pol.TrendSlopePerDay
                && negativeT <= pol.TrendT
                && change <= pol.TrendChange;

            return new TrendResult(fires, slopeOverDays, negativeT, change, n);
        }
    }
}
