/*
 * Holds two per-tick controllers that keep state between calls and restart from zero through
 * Reset. BiasTrim slowly learns an offset from measured minus predicted steady-state readings,
 * only during sustained steady conditions, and tracks how long it sits at its limits. Its
 * PlanValueK then decides how much of a negative trim a plan may use, depending on the CUSUM
 * state. CeilingLift is a PI controller that engages when the margin drops below -1 K and outputs
 * a 0–100 % lift until its integral drains.
 */
using System;
using System.Collections.Immutable;

namespace NorviNex.Smart
{
    // ===== bias trim =====
    public sealed class BiasTrim
    {
        /// <summary>
        /// Set at the first steady tick and cleared by any unsteady one, so the 30 s qualification
        /// starts over.
        /// </summary>
        private long? _steadySinceMs;     // time-qualified accumulation
        private long? _clampSinceMs;      // clamp hygiene
        /// <summary>
        /// The last negative trim handed to the plan, which decays while the state is "cool".
        /// </summary>
        private double _planNegK;         // plan latch
        private long? _planAtMs;
        public double ValueK { get; private set; }
        public bool Clamped { get; private set; }
        public bool ClampedLong { get; private set; }

        public void Push(
            double dtS, double? measC, double? predSsC, double? dPowerDtWps, double? dTempDtKps,
            long nowMs, double tauScale = 1.0)
        {
            bool usable = dtS > 0 && double.IsFinite(dtS)
                && measC is { } m && double.IsFinite(m)
                && predSsC is { } p && double.IsFinite(p)
                && dPowerDtWps is { } dp && double.IsFinite(dp)
                && dTempDtKps is { } dk && double.IsFinite(dk);
            // Steady means power changing by less than 2 W/s and temperature by less than 0.02
            // K/s; unusable input never counts as steady.
            bool dwell = usable && Math.Abs(dPowerDtWps!.Value) < 2.0 && Math.Abs(dTempDtKps!.Value) < 0.02;
            if (!dwell)
                _steadySinceMs = null;                       // timer resets; state kept
            else
            {
                _steadySinceMs ??= nowMs;
                // Example: dtS 2, a measured-minus-predicted gap of 3 and tauScale 1 add 2/120 × 3
                // = 0.05 per tick.
                if (nowMs - _steadySinceMs.Value >= 30000)
                {
                    double ts = double.IsFinite(tauScale) && tauScale > 0 ? tauScale : 1.0;
                    double nv = ValueK + (dtS / (120.0 * ts)) * (measC!.Value - predSsC!.Value);
                    if (double.IsFinite(nv))
                        ValueK = Math.Clamp(nv, -2.0, 5.0);
                }
            }
            UpdateClamp(nowMs);
        }

        private void UpdateClamp(long nowMs)
        {
            // The 1e-9 tolerance catches values left exactly at a limit by Clamp.
            Clamped = ValueK <= -2.0 + 1e-9 || ValueK >= 5.0 - 1e-9;
            if (!Clamped) { _clampSinceMs = null; return; }
            _clampSinceMs ??= nowMs;
            // Once set, ClampedLong stays true until Reset.
            if (nowMs - _clampSinceMs.Value >= 600000)       // 10 min
                ClampedLong = true;
        }

        public double PlanValueK(string cusumState, long nowMs)
        {
            // Seconds since the previous call, 0 on the first call, and never negative or above
            // one hour.
            double dt = _planAtMs is { } t0 ? Math.Clamp((nowMs - t0) / 1000.0, 0.0, 3600.0) : 0.0;
            _planAtMs = nowMs;
            if (ValueK >= 0) { _planNegK = 0; return ValueK; }
            if (cusumState == "green") { _planNegK = ValueK; return ValueK; }
            if (cusumState == "cool" && _planNegK < 0)
            {
                // Example: a latch of -1.0 read 120 s later decays to about -0.37. Max keeps the
                // result no more negative than the current ValueK.
                double decay = _planNegK * Math.Exp(-dt / 120.0);
                _planNegK = double.IsFinite(decay) ? Math.Max(decay, ValueK) : 0.0;
                if (_planNegK > -0.001) _planNegK = 0.0;
                return _planNegK;
            }
            // Alarm, amber, none, or cool without a latch: a negative trim is dropped and the
            // latch cleared.
            _planNegK = 0;
            return 0.0;
        }

        // stateless overload
        public double PlanValueK(string cusumState) =>
            ValueK >= 0 ? ValueK : (cusumState == "green" ? ValueK : 0.0);

        public void Reset()
        {
            ValueK = 0; Clamped = false; ClampedLong = false;
            _steadySinceMs = null; _clampSinceMs = null; _planNegK = 0; _planAtMs = null;
        }
    }

    // ===== lift (the ceiling defense) =====
    public sealed class CeilingLift
    {
        public const double KpPctPerK = 8.0;
        public const double TiS = 30.0;
        public const double EngageK = 1.0;
        public const double MaxPct = 100.0;
        public double OutPct { get; private set; }
        public double I { get; private set; }
        public bool Engaged { get; private set; }

        public void Step(double dtS, double? marginK)
        {
            bool usable = marginK is { } mk && double.IsFinite(mk) && double.IsFinite(dtS) && dtS >= 0;
            if (!Engaged)
            {
                // Until the margin falls below -1 K, output and integral are held at zero.
                if (!usable || marginK!.Value >= -EngageK) { OutPct = 0; I = 0; return; }
                Engaged = true;
            }
            if (!usable)
            {
                // Unusable input while engaged holds the output at the integral term alone.
                OutPct = Math.Clamp(double.IsFinite(I) ? I : 0.0, 0.0, MaxPct);
                return;
            }
            double e = -marginK!.Value;
            double v = KpPctPerK * e + I;
            // The integral stops growing while output is saturated and error is still positive.
            // Example: margin -2 K, I 0, dtS 2 gives I ≈ 1.07 and output ≈ 17.07 %.
            if (!(v >= MaxPct && e > 0))
                I += KpPctPerK * (Math.Min(dtS, 60.0) / TiS) * e;
            if (!double.IsFinite(I)) I = 0.0;
            I = Math.Clamp(I, 0.0, MaxPct);
            v = KpPctPerK * e + I;
            OutPct = double.IsFinite(v) ? Math.Clamp(v, 0.0, MaxPct) : 0.0;
            // Disengages once the integral has drained and the margin is back at or above zero.
            if (I <= 1e-9 && e <= 0) { Engaged = false; I = 0; OutPct = 0; }
        }

        public void Reset() { OutPct = 0; I = 0; Engaged = false; }
    }
}
