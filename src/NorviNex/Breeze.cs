using System.Collections.Generic;
using System;

namespace NorviNex;

/// <summary>
/// Breeze control engine — TordeMex's native closed-loop fan control. It lives in the always-on elevated service
/// so it keeps running while the GUI is closed; the GUI only configures it.
///
/// Pipeline per tick:
///   E. emergency preempt with hysteresis (on the raw hottest fresh source)
///   B. multi-source mix: MAX/MIN/AVG/SUM/WEIGHTED of the source temps (each + offset, clamped)
///   D. sensor-dropout fallback (no fresh source)
///   C. piecewise LUT curve (linear / points / steps) + LUT hysteresis
///   F. feedforward boost added to the command BEFORE the slew
///   G. slew limiter (rate- or tau-based, per-direction) — the stability backbone
///   H. gusting inside the safe band, with an S-Curve gust fade above the stop edge
///   + optional coarse-step quantization
///   I. stop/spin-up gating + optional NoiseBudget cap
///
/// STATELESS / PURE: Tick takes a BreezeInput (the channel config + this tick's sensor readings + dt + time +
/// feedforward sample) and a caller-owned BreezeState it mutates, returning the duty percent. No globals.
/// </summary>
public sealed class BreezeState
{
    /// <summary>Slew-output filter target / ramp state (percent). Init 0 on first enabled tick.</summary>
    public double YPrev;
    /// <summary>LUT input (temperature) hysteresis state (°C). Init to the first tick's temp.</summary>
    public double LutTempC;
    /// <summary>
    /// False makes the next mixed temperature seed LutTempC.
    /// </summary>
    public bool LutInit;
    /// <summary>Gust waveform phase (radians), integrated so a frequency change never discontinuity-jumps it.</summary>
    public double GustPhase;
    /// <summary>Latched emergency state.</summary>
    public bool Emergency;
    /// <summary>True while the fan is running (stop/spin-up gate engaged).</summary>
    public bool Running;
    /// <summary>Ticks of spin-up boost remaining from the last engage.</summary>
    public int SpinupTicksLeft;
    /// <summary>Previous tick's final (gated) output %.</summary>
    public double LastOutputPct;

    /// <summary>Reset to the cold/disabled default.</summary>
    public void Reset()
    {
        // Running false makes the next engage start a fresh spin-up boost. LutInit false re-seeds
        // the LUT hysteresis.
        YPrev = 0;
        LutTempC = 0;
        LutInit = false;
        GustPhase = 0;
        Emergency = false;
        Running = false;
        SpinupTicksLeft = 0;
        LastOutputPct = 0;
    }
}

/// <summary>Per-tick inputs to Breeze.Tick.</summary>
public sealed class BreezeInput
{
    /// <summary>The owned channel's config.</summary>
    public required ChannelConfig Channel;
    /// <summary>This channel's mix sources already resolved to readings (ordinal with Channel.Mix.Sources).</summary>
    public required IReadOnlyList<SensorReading> Sources;
    /// <summary>Tick period in seconds (1/tickRateHz).</summary>
    public double Dt;
    /// <summary>Monotonic seconds.</summary>
    public double TimeSec;
    /// <summary>Feedforward referent sample.</summary>
    public double FeedForwardSignal;
    /// <summary>NoiseBudget ceiling this tick, or null when the cap is off.</summary>
    public double? NoiseBudgetCeilingPct;
    /// <summary>True when the manual-hold gesture is over the budget (ceiling is ignored).</summary>
    public bool NoiseBudgetHoldExceeded;
    /// <summary>Per-channel attack α override (null → derive from tauAttackSec).</summary>
    public double? AlphaAttack;
    /// <summary>Per-channel release α override (null → derive from tauReleaseSec).</summary>
    public double? AlphaRelease;
}

/// <summary>
/// Holds no state: everything that persists between ticks lives in the caller's BreezeState.
/// </summary>
public static class Breeze
{
    /// <summary>Divide-by-zero guard.</summary>
    private const double Epsilon = 1e-9;

    /// <summary>2^-53: maps a 53-bit integer onto [0,1).</summary>
    private const double UnitRoundoff = 1.1102230246251565e-16;

    // ── main tick ────────────────────────────────────────────────────────────

    /// <summary>
    /// One engine tick for one channel, INCLUDING the unconditional stop/spin-up gate at the end — gust /
    /// NoiseBudget / quantize can't re-enter the sub-stop dead zone. The caller owns the per-channel BreezeState.
    /// </summary>
    public static double Tick(BreezeInput input, BreezeState st)
    {
        var ch = input.Channel;
        // A negative dt counts as 0. Rate mode then does not move, and tau mode with τ > 0 gets α
        // = 0.
        double dt = Math.Max(0.0, input.Dt);
        // Readings beyond the configured sources, and sources beyond the readings, are ignored.
        int n = Math.Min(ch.Mix.Sources.Count, input.Sources.Count);

        // ── gather fresh sources + hottest raw across them for emergency ──
        bool anyFresh = false;
        // Emergency uses raw readings, without the per-source offset and clamp that ComputeMix
        // applies.
        double hottestForEmerg = double.NegativeInfinity;
        for (int i = 0; i < n; i++)
        {
            var s = input.Sources[i];
            if (!s.Fresh) continue;
            anyFresh = true;
            if (s.TempC > hottestForEmerg) hottestForEmerg = s.TempC;
        }

        // ── E: EMERGENCY preempt (with hysteresis) ──
        // emergT is on the RAW hottest temperature — a sensor-specific threshold.
        if (anyFresh)
        {
            // Example: TempC 90, ClearHystC 5 → latches at ≥ 90, clears at ≤ 85. With no fresh
            // source the latch holds.
            if (!st.Emergency && hottestForEmerg >= ch.Emergency.TempC) st.Emergency = true;
            else if (st.Emergency && hottestForEmerg <= ch.Emergency.TempC - ch.Emergency.ClearHystC) st.Emergency = false;
        }
        if (st.Emergency)
        {
            // Skips the gate, the MinStartPct floor and NoiseBudget. YPrev is set so the slew
            // resumes from this level afterwards.
            double eout = Clamp(ch.Emergency.PwmPct, 0.0, ch.Output.MaxPct);
            st.YPrev = eout;
            st.Running = eout > 0.0;
            st.LastOutputPct = eout;
            return eout;
        }

        // ── B: mix / D: dropout ──
        if (!ComputeMix(ch, input.Sources, out double tmix))
        {
            // All sources stale → dropout fallback; do NOT poison the LUT with a stale temp.
            double dfb = Clamp(ch.DropoutFallbackPct, 0.0, ch.Output.MaxPct);
            // Dropout still passes the stop/spin-up gate. LUT state is left untouched.
            double dOut = GateOutput(ch, dfb, st, dropout: true);
            st.YPrev = dfb; // keep the slew state tracking the fallback
            st.LastOutputPct = dOut;
            return dOut;
        }

        // ── C: LUT curve on the hysteretic temp ──
        if (!st.LutInit) { st.LutTempC = tmix; st.LutInit = true; }

        // Example: LutTempC 50, HystUpC 2, HystDownC 3 → it moves only above 52 or below 47.
        if (tmix > st.LutTempC + ch.Curve.HystUpC) st.LutTempC = tmix;
        else if (tmix < st.LutTempC - ch.Curve.HystDownC) st.LutTempC = tmix;

        double curveOut = LookupCurve(ch.Curve, st.LutTempC);

        // ── F: feedforward — ADD the sample BEFORE the slew and gust. ──
        double ffga = 0.0;
        var ff = ch.FeedForward;
        if (ff.Enabled)
        {
            // A negative signal gives no boost; feedforward never lowers the command.
            ffga = Clamp(ff.GainPctPerUnit * input.FeedForwardSignal, 0.0, ff.MaxBoostPct);
        }
        double yPreGust = Clamp(curveOut + ffga, 0.0, ch.Output.MaxPct);

        // ── G: slew the business value (gust is applied AFTER the slew, H) ──
        double yslew = Slew(ch.Slew, yPreGust, st.YPrev, dt, input.AlphaAttack, input.AlphaRelease);
        // YPrev keeps the pre-gust value, so the gust wobble never feeds back into the slew.
        st.YPrev = yslew;

        // ── H: gust — inside the safe band, then coarsen ──
        double gust = ApplyGust(ch, yslew, st, dt);

        // ── coarse-step quantization ──
        if (ch.Output.Steps > 0) gust = Quantize(gust, ch.Output.Steps, ch.Output.MaxPct);

        // ── I: stop/spin-up gating + band clamp on the FINAL (gusted, quantized) value; under a ceiling, once after the cap ──
        double gY = input.NoiseBudgetCeilingPct is not null && !input.NoiseBudgetHoldExceeded ? gust : GateOutput(ch, gust, st, dropout: false);

        // ── NoiseBudget: cap at the ceiling (hold gestures exempted) ──
        if (input.NoiseBudgetCeilingPct is {} ceiling)
        {
            // With a ceiling, the gate runs only here, after the cap, so spin-up ticks are used
            // once per tick. The MinStartPct floor and spin-up boost can still lift the result
            // above the ceiling.
            if (!input.NoiseBudgetHoldExceeded)
            {
                // A negative ceiling caps at 0, which the gate then stops.
                if (gY > ceiling) gY = Math.Max(ceiling, 0.0);
                gY = GateOutput(ch, gY, st, dropout: false);
            }
            // Hold exceeded → the uncapped gY stands.
        }

        st.LastOutputPct = gY;
        return gY;
    }

    // ── multi-source mixing ──────────────────────────────────────────────────

    /// <summary>Combine the FRESH sources per op (each gets offset+clamp first); false = all stale;
    /// Max is the default.</summary>
    public static bool ComputeMix(ChannelConfig ch, IReadOnlyList<SensorReading> sources, out double tmix)
    {
        tmix = 0.0;
        var src = ch.Mix.Sources;
        double sum = 0.0, weightedSum = 0.0, minV = double.NaN;
        int cnt = 0;
        // A null op, and any unrecognised op, behaves as max.
        string op = ch.Mix.Op ?? "max";

        for (int i = 0; i < src.Count && i < sources.Count; i++)
        {
            var reading = sources[i];
            if (!reading.Fresh) continue;
            var s = src[i];
            // The offset is applied first, then the clamp.
            double v = Clamp(reading.TempC + s.OffsetC, s.ClampMinC, s.ClampMaxC); // per-source offset AND clamp
            cnt++;
            switch (op)
            {
                case "min": minV = double.IsNaN(minV) ? v : Math.Min(minV, v); break;
                case "avg": sum += v; break;
                case "sum":
                    sum += v;
                    break;
                case "weighted":
                    sum += v * s.Weight;
                    weightedSum += s.Weight;
                    break;
                default: // "max"
                    // minV doubles as the running maximum for max.
                    minV = double.IsNaN(minV) ? v : Math.Max(minV, v);
                    break;
            }
        }

        // With no fresh source, tmix stays 0 and the caller uses the dropout fallback.
        if (cnt == 0) return false; // caller falls back

        switch (op)
        {
            case "min": tmix = minV; break;
            case "avg": tmix = sum / cnt; break;
            case "sum": tmix = sum; break;
            case "weighted":
                // Weights summing to about zero return the unnormalised weighted sum.
                tmix = Math.Abs(weightedSum) < Epsilon ? sum : sum / weightedSum;
                break;
            default: tmix = minV; break;
        }
        return true;
    }

    // ── piecewise LUT curve ──────────────────────────────────────────────────

    /// <summary>Piecewise LUT evaluated at a (hysteretic) temperature.</summary>
    public static double LookupCurve(CurveConfig curve, double tempC)
    {
        var pts = curve.Points;
        // An empty curve gives 0 and a single point gives a constant. Points are expected in
        // ascending TempC order.
        if (pts == null || pts.Count == 0) return 0.0;
        if (pts.Count == 1) return pts[0].PwmPct;
        if (tempC <= pts[0].TempC) return pts[0].PwmPct;
        if (tempC >= pts[^1].TempC) return pts[^1].PwmPct;

        for (int i = 1; i < pts.Count; i++)
        {
            if (tempC <= pts[i].TempC)
            {
                var A = pts[i - 1];
                var B = pts[i];
                switch (curve.Type)
                {
                    case "steps":
                        // Example: points (40 °C, 30 %) and (60 °C, 50 %) → 55 °C gives 30.
                        return A.PwmPct; // hold the LOWER neighbour until the next boundary
                    case "linear":
                    case "points":
                    default:
                        double segT = B.TempC - A.TempC;
                        // Two points at the same temperature take the upper one's value.
                        if (Math.Abs(segT) < Epsilon) return B.PwmPct;
                        double v = (tempC - A.TempC) / segT;
                        // Same points: 50 °C → 30 + 0.5 × 20 = 40.
                        return A.PwmPct + v * (B.PwmPct - A.PwmPct);
                }
            }
        }
        return pts[^1].PwmPct;
    }

    // ── slew limiter (attack/release) ────────────────────────────────────────

    /// <summary>
    /// Time-base-independent slew toward yTarget. Either RATE mode (percent/s, ∝ dt) or TAU mode
    /// (first-order approach, y += (1 − e^(−dt/τ)) × (target − y)). Direction picked by comparing the target
    /// with the current state BEFORE moving.
    /// </summary>
    public static double Slew(SlewConfig slew, double target, double yPrev, double dt,
        double? alphaAttack = null, double? alphaRelease = null)
    {
        // An equal target picks the release side, which does nothing because the difference is
        // zero.
        bool up = target > yPrev; // target ABOVE current = Attack
        if (slew.Mode == "rate")
        {
            double rate = up ? slew.UpRatePctPerSec : slew.DownRatePctPerSec;
            // Example: 10 %/s at dt 0.5 → at most 5 points per tick.
            double maxStep = Math.Max(0.0, rate) * Math.Max(0.0, dt);
            double diff = target - yPrev;
            if (Math.Abs(diff) <= maxStep) return target;
            return yPrev + Math.Sign(diff) * maxStep;
        }

        // TAU mode — an explicit α override wins over the τ-derived one.
        double alpha;
        var alphaOverride = up ? alphaAttack : alphaRelease;
        if (alphaOverride is {} ov) alpha = Clamp(ov, 0.0, 1.0);
        else
        {
            double tau = up ? slew.TauAttackSec : slew.TauReleaseSec;
            // Example: dt 1 s, τ 1 s → α ≈ 0.632. τ ≤ 0 jumps straight to the target.
            alpha = tau <= 0.0 ? 1.0 : 1.0 - Math.Exp(-dt / tau);
        }
        return yPrev + alpha * (target - yPrev);
    }

    /// <summary>α from a time constant + tick period: 1 − e^(−dt/τ); τ ≤ 0 → 1 (pass-through). Used to pre-resolve
    /// the per-channel attack/release α once at config-apply.</summary>
    public static double Alpha(double tauSec, double dt) => tauSec <= 0.0 ? 1.0 : 1.0 - Math.Exp(-dt / Math.Max(tauSec, 1e-12));

    // ── gust overlay (H: inside the safe band) ───────────────────────────────

    /// <summary>No change when the gust is off / amp 0, or below the stop edge (the gate stops the fan there).
    /// Otherwise: a smooth bounded wobble around the slewed y, S-Curve-faded in above the stop edge and clamped to
    /// the band.</summary>
    private static double ApplyGust(ChannelConfig ch, double yIn, BreezeState st, double dt)
    {
        var g = ch.Gust;
        // Below StopPct the phase does not advance, so the gust cannot lift a stopped fan.
        if (!g.Enabled || g.AmpPct <= 0.0 || yIn < ch.Output.StopPct) return yIn;

        double period = Math.Max(g.PeriodSec, Epsilon);
        double jitter = Clamp(g.Jitter, 0.0, 1.0);

        // Modulate the wave frequency with low-frequency Perlin (bounded, ±50%).
        double wfreq = 1.0 / period;
        if (jitter > 0.0)
        {
            double per1 = PerlinNoise(st.GustPhase / (2.0 * Math.PI) / 6.0, g.Seed ^ 0x5DEECE66DL);
            // per1 is in [-1, 1] and jitter in [0, 1], so the frequency stays between 0.5× and
            // 1.5× of 1/period.
            wfreq = (1.0 / period) * (1.0 + jitter * 0.5 * per1);
            if (wfreq < Epsilon) wfreq = Epsilon;
        }
        st.GustPhase += 2.0 * Math.PI * wfreq * dt; // phase-continuous so a frequency change never jumps

        double wave = Waveform(g.Waveform, st.GustPhase, g.Seed);

        // Scale the gust amplitude by a slowly-wandering factor in jitter mode.
        double env = 1.0;
        if (jitter > 0.0)
        {
            double per2 = PerlinNoise(st.GustPhase / (2.0 * Math.PI) / 4.0 + 17.0, g.Seed ^ 0x14057B7EF767814FL);
            // per2 is in [-1, 1], so env is in [1 - jitter/2, 1]; at jitter 1 that is [0.5, 1].
            env = 1.0 - jitter * 0.5 * (1.0 - per2) * 0.5;
        }

        // S-Curve gust fade just above the band's stop edge.
        double fade = Smoothstep(ch.Output.StopPct, ch.Output.StopPct + g.FadeBandPct, yIn);

        // Don't take a spinning fan through the sub-stop dead zone or into the gate — floor at the band's low edge.
        double lo = Math.Max(ch.Output.MinStartPct, ch.Output.StopPct);

        // The floor keeps a gusted value at or above both MinStartPct and StopPct.
        return Clamp(yIn + g.AmpPct * env * wave * fade, lo, ch.Output.MaxPct);
    }

    // ── stop / spin-up / band gating + quantize ──────────────────────────────

    /// <summary>I. Applied at the end of every tick (after gust, Quantize and the NoiseBudget cap)
    /// so none of them can re-enter the sub-stop dead zone. Below StopPct the fan STOPS (0) and resets the spin-up
    /// timer; the first run above it gets a SpinupTicks boost; the result is floored at MinStartPct and clamped to
    /// MaxPct. The emergency override is exempt. Dropout gates too.</summary>
    public static double GateOutput(ChannelConfig ch, double pwm, BreezeState st, bool dropout)
    {
        var o = ch.Output;
        double hi = o.MaxPct;

        // StopPct 0 disables stopping. A value exactly at StopPct runs.
        if (o.StopPct > 0.0 && pwm < o.StopPct)
        {
            // below the dead zone → STOP.
            st.Running = false;
            st.SpinupTicksLeft = 0;
            return 0.0;
        }

        // engaging from a stop → seed the spin-up ramp
        if (!st.Running)
        {
            st.Running = true;
            // The boost counts this tick as the first of SpinupTicks.
            st.SpinupTicksLeft = Math.Max(0, o.SpinupTicks);
        }

        // Floor at minStart and apply the spin-up boost on the first ticks.
        double outV = Math.Max(pwm, o.MinStartPct);
        // Example: SpinupTicks 3, SpinupBoostPct 60 → the first three running ticks are at least
        // 60.
        if (st.SpinupTicksLeft > 0)
        {
            outV = Math.Max(outV, o.SpinupBoostPct);
            st.SpinupTicksLeft--;
        }
        return Clamp(outV, 0.0, hi);
    }

    /// <summary>Snap to the nearest of 'steps' equal increments of maxPct, then re-clamp.
    /// steps ≤ 0 disables quantization (continuous PWM).</summary>
    public static double Quantize(double pwm, int steps, double maxPct)
    {
        if (steps <= 0) return pwm;
        double step = maxPct / steps;
        if (step < Epsilon) return pwm;
        // Example: maxPct 100, steps 4 → step 25; 37 → 25, 38 → 50. Math.Round rounds an exact
        // half to even, so 12.5 → 0.
        return Clamp(Math.Round(pwm / step) * step, 0.0, maxPct);
    }

    // ── waveform overlay ─────────────────────────────────────────────────────

    private static double Waveform(string? kind, double phase, long seed)
    {
        switch (kind)
        {
            case "sine":
                return Math.Sin(phase);
            case "triangle":
            {
                double f = Frac(phase / (2.0 * Math.PI));
                // f = 0 gives 1, f = 0.5 gives -1.
                return 4.0 * Math.Abs(f - 0.5) - 1.0;
            }
            case "value":
                // Maps [0, 1) onto [-1, 1).
                return SmoothValueNoise(phase / (2.0 * Math.PI), seed) * 2.0 - 1.0;
            case "perlin":
            default:
                return PerlinNoise(phase / (2.0 * Math.PI), seed);
        }
    }

    // ── math helpers ─────────────────────────────────────────────────────────

    public static double Clamp(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);

    /// <summary>Smoothstep (GLSL): 0 below edge0, 1 above edge1, S-Curve between. Degenerate
    /// zero-width band → a hard step at edge1.</summary>
    public static double Smoothstep(double edge0, double edge1, double x)
    {
        // Example: edges 20 and 30, x 25 → t 0.5 → 0.5.
        if (Math.Abs(edge1 - edge0) < Epsilon) return x >= edge1 ? 1.0 : 0.0;
        double t = Clamp((x - edge0) / (edge1 - edge0), 0.0, 1.0);
        return t * t * (3.0 - 2.0 * t);
    }

    private static double Frac(double x) => x - Math.Floor(x);

    /// <summary>Seeded 64-bit integer hash. Stateless, same (key, seed) → same value.</summary>
    private static ulong Hash(long i, long seed)
    {
        unchecked
        {
            // * binds tighter than ^, so this is (i·K1) ^ (seed·K2), with wrap-around products.
            // >>> is a logical shift, so the sign bit is not smeared in.
            long x = i * unchecked((long)0x9E3779B97F4A7C15UL) ^ seed * unchecked((long)0xD1B54A32D192ED03UL);
            long y = (x ^ (x >>> 30)) * unchecked((long)0xBF58476D1CE4E5B9UL);
            long z = (y ^ (y >>> 27)) * unchecked((long)0x94D049BB133111EBUL);
            return (ulong)(z ^ (z >>> 31));
        }
    }

    /// <summary>
    /// The top 53 bits times 2^-53 stay strictly below 1.
    /// </summary>
    private static double Hash01(long i, long seed) => (Hash(i, seed) >> 11) * UnitRoundoff; // [0,1)

    /// <summary>Per-lattice-point scalar in [-1,1] — a stand-in for a perlin gradient.</summary>
    private static double Gradient(long i, long seed) => Hash01(i, seed) * 2.0 - 1.0;

    /// <summary>Value noise: hashed values at integer lattice points, smoothstep-interpolated between them.
    /// Continuous, deterministic, in [0,1).</summary>
    public static double SmoothValueNoise(double x, long seed)
    {
        // Floor before the cast, so a negative x uses the lower lattice point; the cast alone
        // truncates toward zero.
        long i0 = (long)Math.Floor(x);
        double f = Frac(x);
        double u = f * f * (3.0 - 2.0 * f);
        double a = Hash01(i0, seed), b = Hash01(i0 + 1, seed);
        return a + (b - a) * u;
    }

    /// <summary>Perlin 1-D noise, quintic fade, in [-1,1]. Gradients here are scalar stand-ins for perlin's
    /// dot-product form. Clamped so it stays inside [-1,1].</summary>
    public static double PerlinNoise(double x, long seed)
    {
        long i0 = (long)Math.Floor(x);
        double f = x - i0;
        double g0 = Gradient(i0, seed), g1 = Gradient(i0 + 1, seed);
        // n0 is 0 at f = 0 and n1 is 0 at f = 1, so the noise is 0 at every lattice point.
        double n0 = g0 * f, n1 = g1 * (f - 1.0);
        double u = Fade(f);
        return Clamp((n0 + u * (n1 - n0)) * 2.0, -1.0, 1.0);
    }

    /// <summary>
    /// 6t⁵ - 15t⁴ + 10t³: the first and second derivatives are 0 at t = 0 and t = 1, so segments
    /// join smoothly.
    /// </summary>
    private static double Fade(double t) => t * t * t * (t * (t * 6.0 - 15.0) + 10.0);
}
