/*
 * Runs a two-sided CUSUM on per-node residuals. Push folds each residual, scaled by elapsed
 * minutes, into a hot sum GPos and a cool sum GNeg and latches hot alarm, cool and amber flags
 * with hysteresis. State reports the flags in priority order, and Reset returns the node to its
 * "none" state.
 */
using System;
using System.Collections.Generic;

namespace NorviNex.Smart
{
    /// <summary>
    /// Per-node CUSUM accumulator over residual_k = (obs_rise_k − fitted_rise_k) / RG_k. Both
    /// tails are accumulated (a node COOLER than learned is the pump-died/vent-clogged signature).
    /// </summary>
    public sealed class CusumNode
    {
        /// <summary>
        /// The most recent residuals, up to this count, are averaged into AlarmMeanK at the moment
        /// the hot alarm latches.
        /// </summary>
        public const int MeanWindow = 30;

        private readonly double _k;
        private readonly double _h;
        private bool _alarm;
        private bool _cool;
        private bool _amber;
        private long? _alarmClearSince;
        private long? _coolClearSince;
        private readonly Queue<double> _last = new Queue<double>();

        public double K => _k;
        public double H => _h;
        public double GPos { get; private set; }
        public double GNeg { get; private set; }
        public int Pairs { get; private set; }
        public double AlarmMeanK { get; private set; }

        /// <summary>Display state: alarm (hot fault) wins; then cool; then amber; else green.</summary>
        public string State
        {
            get
            {
                // Reports "none" until a valid residual has been counted, including right after
                // Reset.
                if (Pairs == 0) return "none";
                if (_alarm) return "alarm";
                if (_cool) return "cool";
                if (_amber) return "amber";
                return "green";
            }
        }

        public CusumNode(double kK, double hKMin)
        {
            // Invalid arguments fall back to k = 0.5 and h = 8.0. k may be zero, but h must be
            // strictly positive.
            _k = double.IsFinite(kK) && kK >= 0 ? kK : 0.5;
            _h = double.IsFinite(hKMin) && hKMin > 0 ? hKMin : 8.0;
        }

        /// <summary>
        /// Accumulate one residual; returns "alarm" | "cleared" | "coolAlarm" | null.
        /// </summary>
        public string? Push(double residualK, double dtMin, long nowMs)
        {
            // Rejected pushes are not counted and leave both sums untouched.
            if (!double.IsFinite(residualK) || !double.IsFinite(dtMin) || dtMin <= 0) return null;
            Pairs++;
            _last.Enqueue(residualK);
            while (_last.Count > MeanWindow) _last.Dequeue();

            // Drift is weighted by dtMin and floored at zero. With k = 0.5, residual 2.5 and dt 2,
            // GPos rises by 4, so h = 8 is reached after two such pushes.
            GPos = Math.Max(0, GPos + (residualK - _k) * dtMin);
            // Mirror of the hot sum for negative residuals, which makes a node running cooler than
            // fitted accumulate here.
            GNeg = Math.Max(0, GNeg + (-residualK - _k) * dtMin);

            string? evt = null;
            if (!_alarm)
            {
                if (GPos >= _h)
                {
                    _alarm = true;
                    _alarmClearSince = null;
                    // Amber is dropped when the alarm latches, so it does not reappear on its own
                    // when the alarm clears.
                    _amber = false;
                    double m = 0;
                    foreach (double v in _last) m += v;
                    AlarmMeanK = _last.Count > 0 ? m / _last.Count : residualK;
                    evt = "alarm";
                }
            }
            else if (GPos < _h / 4)
            {
                // Clearing needs GPos below H/4 (2 when h = 8) on pushes spanning 30 minutes. The
                // timer starts at the first low push.
                long t0 = _alarmClearSince ?? nowMs;
                if (!_alarmClearSince.HasValue) _alarmClearSince = nowMs;
                if (nowMs - t0 >= 30L * 60_000L) { _alarm = false; _alarmClearSince = null; evt = "cleared"; }
            }
            else
            {
                // Any push at or above H/4 restarts the 30-minute clear timer.
                _alarmClearSince = null;
            }

            // Amber latch hysteresis band (latch at H/2, clear at H/3).
            if (!_alarm)
            {
                // Amber latches at H/2 and clears below H/3 (4 and about 2.67 when h = 8), and
                // only while no hot alarm is latched.
                if (!_amber && GPos >= _h / 2) _amber = true;
                else if (_amber && GPos < _h / 3) _amber = false;
            }

            if (!_cool)
            {
                // The ??= makes a hot alarm or clear from the same push take precedence as the
                // returned event.
                if (GNeg >= _h) { _cool = true; _coolClearSince = null; evt ??= "coolAlarm"; }
            }
            else if (GNeg < _h / 4)
            {
                long t0 = _coolClearSince ?? nowMs;
                if (!_coolClearSince.HasValue) _coolClearSince = nowMs;
                // The cool flag clears silently, without returning an event.
                if (nowMs - t0 >= 30L * 60_000L) { _cool = false; _coolClearSince = null; }
            }
            else
            {
                _coolClearSince = null;
            }
            return evt;
        }

        public void Reset()
        {
            GPos = 0; GNeg = 0; Pairs = 0; AlarmMeanK = 0;
            _alarm = false; _cool = false; _amber = false;
            _alarmClearSince = null; _coolClearSince = null;
            _last.Clear();
        }
    }
}
