using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace NorviNex.Smart;

/// Assembles per-second LearnSamples from decoded ring rows and derives the
/// sensor gates, ownership flags, tach checks, ambient estimate and the
/// baseline plant evaluation the learner consumes. Observation derivation
/// only: nothing here writes tuning or touches fans.
public sealed class LearnSampleBuilder {
    private readonly List<LearnRow> _pending = new();
    private readonly AmbientEstimator _ambient = new();
    private readonly Dictionary<string, PlantModel.ActualFlows> _flowCache =
        new(StringComparer.Ordinal);
    private readonly Queue<(long MonoMs, double StepK)> _steps = new();
    private RoleMap _flowMap;
    private double? _lastRaw;
    private long _lastMono = long.MinValue;

    public AmbientEstimator Ambient => _ambient;

    public void Reset() {
        _pending.Clear(); _ambient.Reset(); _steps.Clear();
        _lastRaw = null; _lastMono = long.MinValue;
    }

    /// <summary>Linear interpolation of a calibration curve's RPM at the given
    /// duty; null outside the curve's duty range or for an empty curve.</summary>
    public static double? CurveRpm(IReadOnlyList<RpmPoint> curve, double duty) {
        if (curve == null || curve.Count == 0 || !double.IsFinite(duty)) return null;
        var p = curve.Where(x => x != null).OrderBy(x => x.DutyPct).ToList();
        if (p.Count == 0) return null;
        // A single point matches only its exact duty, with no tolerance.
        if (p.Count == 1) return duty == p[0].DutyPct ? p[0].Rpm : null;
        if (duty < p[0].DutyPct - 1e-9
            || duty > p[p.Count - 1].DutyPct + 1e-9) return null;
        for (int i = 1; i < p.Count; i++) {
            if (duty <= p[i].DutyPct + 1e-9) {
                double d0 = p[i - 1].DutyPct, d1 = p[i].DutyPct;
                // For duplicate duty points the later point's RPM is returned, which also avoids
                // dividing by zero.
                if (d1 <= d0) return p[i].Rpm;
                // Example: points (20 %, 600) and (60 %, 1400) at duty 40 give t = 0.5 and 1000
                // RPM.
                double t = (duty - d0) / (d1 - d0);
                return p[i - 1].Rpm + t * (p[i].Rpm - p[i - 1].Rpm);
            }
        }
        return p[p.Count - 1].Rpm;
    }

    // Filter status 1 means Good.
    private static bool Good(byte q) => q == 1;
    private static double? Fv(float v) => float.IsFinite(v) ? (double?)v : null;
    private static int KindIndex(string kind) {
        IReadOnlyList<KindPolicy> ks = SentinelPolicy.Kinds;
        for (int i = 0; i < ks.Count; i++) if (ks[i].Kind == kind) return i;
        return -1;
    }
    // Cached once: the kind table is static, so the per-second loops never
    // search it again.
    private static readonly int KCpuP = KindIndex("cpuPower");
    private static readonly int KGpuP = KindIndex("gpuPower");
    private static readonly int KCool = KindIndex("coolant");
    private static readonly int KTctl = KindIndex("tctl");
    private static readonly int KCore = KindIndex("gpuCore");
    private static readonly int KCase = KindIndex("case");

    // The mean of a quantity over the second's ticks, or NaN with allFinite
    // false as soon as one tick's value is non-finite.
    private static double MeanOrNaN(Func<RowView, float> pick, out bool allFinite,
        List<LearnRow> sec) {
        double s = 0; allFinite = true;
        foreach (var t in sec) {
            float v = pick(t.Row);
            if (!float.IsFinite(v)) { allFinite = false; return double.NaN; }
            s += v;
        }
        return s / sec.Count;
    }

    // Filter-status gate for one kind column: every tick Good (1). Unknown
    // kinds (negative index) are never Good.
    private static bool KindGood(LearnContext c, List<LearnRow> sec, int k) {
        if (k < 0) return false;
        foreach (var t in sec) if (!Good(t.Row.KindQ[k])) return false;
        return true;
    }

    // Mean over the second for one thermal column, or null when its Filter
    // status is not Good for every tick or a value is non-finite.
    private static double? KindMean(LearnContext c, List<LearnRow> sec, int k,
        bool filt) {
        if (!KindGood(c, sec, k)) return null;
        double v = MeanOrNaN(t => filt ? t.KindFilt[k] : t.Kind[k],
            out bool ok, sec);
        return ok ? (double?)v : null;
    }

    // A header set counts as released when any member is not driven, or when
    // the controller reported a bios-owned zone (mode 9) for a member in any
    // tick of the second.
    private static bool SetReleased(LearnContext c, List<LearnRow> sec,
        IEnumerable<string> ids) {
        foreach (string id in ids) {
            if (c.NotDriven.Contains(id)) return true;
            if (c.Column.TryGetValue(id, out int k))
                foreach (var t in sec)
                    if (k < t.Row.Mode.Length && t.Row.Mode[k] == 9) return true;
        }
        return false;
    }

    // Per-zone mean duty for the second, or null when the zone has no column.
    private static double? ZoneMeanDuty(LearnContext c, List<LearnRow> sec,
        string id) {
        return c.Column.TryGetValue(id, out int k)
            ? MeanDutyCol(sec, k, r => r.Row.Duty) : null;
    }

    private static double? ZoneMeanRpm(LearnContext c, List<LearnRow> sec,
        string id) {
        return c.Column.TryGetValue(id, out int k)
            ? MeanDutyCol(sec, k, r => r.Row.Rpm) : null;
    }

    // Mean of one per-ring-column float over the second, or null when any
    // tick lacks the column or holds a non-finite value.
    private static double? MeanDutyCol(List<LearnRow> sec, int k,
        Func<LearnRow, float[]> pick) {
        double s = 0;
        foreach (var t in sec) {
            var col = pick(t);
            if (k >= col.Length || !float.IsFinite(col[k])) return null;
            s += col[k];
        }
        return s / sec.Count;
    }

    // Rows -> per-second LearnSamples. A second starts at a seq divisible by
    // TickHz and is built once TickHz consecutive rows of that second are
    // pending; a seq gap or a row of another second discards the partial
    // second. The first sample built in this call carries the caller's
    // discontinuity flag.
    public List<LearnSample> From(IReadOnlyList<LearnRow> rows, LearnContext ctx,
        bool floorAny, bool fight, bool discontinuity,
        double? ambientSensorC = null) {
        var outl = new List<LearnSample>();
        if (ctx == null) return outl;     // learning off
        int tickHz = Math.Max(1, ctx.TickHz);
        foreach (var row in rows ?? Array.Empty<LearnRow>()) {
            if (_pending.Count > 0) {
                var prev = _pending[_pending.Count - 1].Row;
                // Example with TickHz 10: pending seqs 20–23 followed by seq 25 is a gap, so 20–23
                // are dropped. Seq 25 is then skipped by the alignment check, and collection
                // resumes at 30.
                if (row.Row.Seq != prev.Seq + 1
                    || row.Row.Seq / tickHz != _pending[0].Row.Seq / tickHz) {
                    _pending.Clear();
                }
            }
            if (_pending.Count == 0
                && row.Row.Seq % tickHz != 0) continue; // align to second start
            _pending.Add(row);
            if (_pending.Count < tickHz) continue;
            LearnSample s = Build(_pending, ctx, floorAny, fight, ambientSensorC);
            // This clears before the null check, so a second that Build rejects is dropped rather
            // than retried with later rows.
            _pending.Clear();
            if (s == null) continue;
            // A second that Build rejects does not consume the flag; it moves to the next sample
            // that is actually emitted.
            if (discontinuity) { s.Discontinuity = true; discontinuity = false; }
            outl.Add(s);
        }
        return outl;
    }

    private LearnSample Build(List<LearnRow> sec, LearnContext ctx, bool floorAny,
        bool fight, double? ambientSensorC) {
        var first = sec[0].Row; var last = sec[sec.Count - 1].Row;
        // A second whose first and last ticks are more than 1.5 s apart on the monotonic clock
        // yields no sample.
        if (last.NowMs - first.NowMs > 1500) return null;
        var s = new LearnSample {
            EpochMs = last.EpochMs, MonoMs = last.NowMs,
            RadIntake = ctx.RadIntake,
        };

        s.CpuPowerGood = KindGood(ctx, sec, KCpuP);
        s.GpuPowerGood = KindGood(ctx, sec, KGpuP);
        s.PCpuW = KindMean(ctx, sec, KCpuP, false);
        s.PGpuW = KindMean(ctx, sec, KGpuP, false);
        // EMA means need an EMA on every tick and the power gate Good for the whole second.
        s.PCpuEmaW = sec.All(x => x.CpuEmaW != null) && s.CpuPowerGood
            ? (double?)sec.Average(x => x.CpuEmaW.Value) : null;
        s.PGpuEmaW = sec.All(x => x.GpuEmaW != null) && s.GpuPowerGood
            ? (double?)sec.Average(x => x.GpuEmaW.Value) : null;
        s.CoolantGood = KindGood(ctx, sec, KCool);
        s.TctlGood = KindGood(ctx, sec, KTctl);
        s.GpuCoreGood = KindGood(ctx, sec, KCore);
        s.TwC = KindMean(ctx, sec, KCool, true);
        // This is the last tick's unfiltered coolant value, not a mean, so the step tracking below
        // sees raw readings.
        s.TwRawC = s.CoolantGood ? Fv(last.Kind[KCool]) : null;
        s.TctlC = KindMean(ctx, sec, KTctl, true);
        s.GpuCoreC = KindMean(ctx, sec, KCore, true);
        s.TCaseSensorC = KindMean(ctx, sec, KCase, true);
        s.TAmbSensorC = ambientSensorC;

        foreach (var t in sec) {
            var r = t.Row;
            s.Guard |= r.Guard; s.Emergency |= r.Emergency;
            s.Tune |= r.Tuning; s.Released |= r.Bios;
            s.Identify |= (r.Flags & 16) != 0;
            s.Calibrating |= (r.Flags & 8) != 0;
        }
        // Floor and fight flags are supplied by the caller.
        s.FloorAny = floorAny;
        s.Fight = fight;
        // Owned zones' per-tick modes raise the matching sample flags.
        foreach (string id in ctx.Owned) {
            // These modes only set flags; they never clear flags already raised by the rows' own
            // booleans.
            if (!ctx.Column.TryGetValue(id, out int k)) continue;
            foreach (var t in sec) {
                if (k >= t.Row.Mode.Length) continue;
                byte mode = t.Row.Mode[k];
                if (mode == 4) s.Manual = true;
                if (mode == 3 || mode == 7) s.Emergency = true;
                if (mode == 6) s.Guard = true;
                if (mode == 8) s.Calibrating = true;
                if (mode == 5) s.Identify = true;
            }
        }
        // A fight marks both the rad/pump set and the GPU set as bios-owned, whatever the modes
        // say.
        s.BiosRad = fight
            || SetReleased(ctx, sec,
                ctx.RadHeaders.Concat(ctx.PumpHeaders));
        s.BiosGpu = fight
            || SetReleased(ctx, sec, ctx.GpuHeaders);
        s.Bios = s.BiosRad || s.BiosGpu;

        var radDuty = new List<double>();
        // This stays true only if there is at least one rad header and every header passes three
        // checks: it has a duty mean, a positive RPM mean, and an RPM within RatioTachTol of its
        // calibration curve wherever that curve covers the duty. Example: against a curve RPM of
        // 1000, a measured 1250 is a ratio error of 0.25.
        bool radTach = ctx.RadHeaders.Count > 0;
        foreach (string id in ctx.RadHeaders) {
            double? d = ZoneMeanDuty(ctx, sec, id), r = ZoneMeanRpm(ctx, sec, id);
            // A header without a duty mean fails the tach gate but still has its RPM checked.
            if (d != null) radDuty.Add(d.Value); else radTach = false;
            if (r == null || r.Value <= 0) { radTach = false; continue; }
            if (d != null && ctx.Calibration.TryGetValue(id, out var cal)) {
                double? exp = CurveRpm(cal, d.Value);
                if (exp != null && exp.Value > 0
                    && Math.Abs(r.Value / exp.Value - 1.0)
                    > LearnPolicy.Default.RatioTachTol) {     // physically impossible RPM
                    radTach = false;
                }
            }
        }
        // This is the minimum over headers that have a duty mean; headers without one are skipped.
        s.RadDutyMinPct = radDuty.Count > 0 ? (double?)radDuty.Min() : null;
        s.RadTachOk = radTach;
        bool gpuTach = ctx.GpuHeaders.Count > 0;
        double gpuRpmSum = 0; int gpuRpmCount = 0;
        foreach (string id in ctx.GpuHeaders) {
            double? r = ZoneMeanRpm(ctx, sec, id);
            if (r != null && r.Value > 0) { gpuRpmSum += r.Value; gpuRpmCount++; }
            else gpuTach = false;
        }
        s.GpuTachOk = gpuTach;
        // The average covers only headers with a positive mean, so it can be set even when
        // GpuTachOk is false.
        s.GpuRpm = gpuRpmCount > 0 ? (double?)(gpuRpmSum / gpuRpmCount) : null;

        int hc = ctx.HealthHeaders.Count;
        s.HeaderDuty = new double[hc]; s.HeaderRpm = new double[hc];
        for (int j = 0; j < hc; j++) {
            // NaN marks a missing mean; both arrays stay index-aligned with HealthHeaders.
            s.HeaderDuty[j] = ZoneMeanDuty(ctx, sec, ctx.HealthHeaders[j].Id) ?? double.NaN;
            s.HeaderRpm[j] = ZoneMeanRpm(ctx, sec, ctx.HealthHeaders[j].Id) ?? double.NaN;
        }

        // _lastRaw survives seconds with bad coolant, so the next good reading is compared with
        // the last good one. Changes of 1e-6 K or less are not steps.
        if (s.TwRawC is double raw) {
            if (_lastRaw is double prev && Math.Abs(raw - prev) > 1e-6)
                _steps.Enqueue((s.MonoMs, Math.Abs(raw - prev)));
            _lastRaw = raw;
        }
        // Only steps from the last hour count. Example: steps of 0.25 and 0.125 K in that hour
        // give 0.125 K, raised to QuantumFloorK if below it. With no steps the quantum is unknown.
        while (_steps.Count > 0
            && s.MonoMs - _steps.Peek().MonoMs > 3600000)
            _steps.Dequeue();
        s.TwRawStepK = _steps.Count == 0 ? LearnPolicy.Default.QuantumUnknownK
            : Math.Max(LearnPolicy.Default.QuantumFloorK, _steps.Min(x => x.Item2));

        var p = ctx.BasePriors;
        // Flows at the last tick's commands, cached per quantized command set.
        PlantModel.ActualFlows flows = FlowsFor(ctx, sec);
        s.QRadCfm = flows.QRad;
        // Plant evaluation falls back from EMA to mean to 0 W, while the ambient estimator below
        // receives null for missing power rather than 0.
        double pCpu = s.PCpuEmaW ?? s.PCpuW ?? 0;
        double pGpu = s.PGpuEmaW ?? s.PGpuW ?? 0;
        s.PLoopW = PlantModel.LoopPowerW(p, pCpu);
        double q = PlantModel.Conductance(p, flows.QRad);
        // Ambient slew is clocked by the rows' monotonic stamps, the same
        // clock as the gap guard above, with each step capped at 10 s.
        double dtMono = _lastMono == long.MinValue ? 1.0
            : Math.Clamp((s.MonoMs - _lastMono) / 1000.0, 0, 10);
        // dtMono above is 1 s for the first sample after construction or Reset. A 2500 ms spacing
        // gives 2.5 s, a 30 s gap gives 10 s, and stamps running backwards give 0.
        _lastMono = s.MonoMs;
        // Conductance must be positive so the division is defined.
        double? obs = ctx.ModelUsable && q > 0 ? s.PLoopW / q : null;
        _ambient.Push(dtMono, s.PCpuEmaW ?? s.PCpuW, s.PGpuEmaW ?? s.PGpuW, s.TwC,
            s.PLoopW, q, radDuty.Count > 0 ? (double?)radDuty.Min() : null,
            s.CoolantGood, obs, s.EpochMs);

        // Precedence is override, then the estimator, then the prior's ambient.
        s.AmbientC = ctx.AmbientOverrideC ?? _ambient.C ?? p.TAmbC;
        // "idle" needs both an estimator value and an anchor time; any other non-override case is
        // reported as "prior".
        s.AmbientSource = ctx.AmbientOverrideC != null ? "override"
            : (_ambient.C is double ac && _ambient.AnchoredAtMs is long at ? "idle"
            : "prior");
        s.AmbientAnchoredAtMs = ctx.AmbientOverrideC != null ? s.EpochMs : _ambient.AnchoredAtMs;

        // Without an ambient sensor reading, the case sensor stands in while
        // the idle anchor is fresh.
        if (s.TAmbSensorC == null && s.TCaseSensorC is double caseTrim
            && s.AmbientSource == "idle" && s.AmbientAnchoredAtMs is long asat
            && s.EpochMs - asat <= LearnPolicy.Default.AmbientSensorFreshMs)
            s.TAmbSensorC = caseTrim;

        var m = ctx.Map;
        var ev = PlantModel.EvaluateOn(m, p, flows,
            new PlantState { PCpuW = pCpu, PGpuW = pGpu, TAmbC = s.AmbientC ?? p.TAmbC });
        s.TCaseBaseC = ev.E.TCaseC; s.TGinBaseC = ev.E.TGinC;
        return s;
    }

    // Flows for the second's last tick: each mapped header contributes the
    // RPM of its rounded duty command, or else its measured RPM rounded to a
    // 50 RPM band. The rounded values form the cache key, so an unchanged
    // tune is evaluated once; the cache is dropped when the map changes or
    // the cache is full.
    private PlantModel.ActualFlows FlowsFor(LearnContext ctx, List<LearnRow> sec) {
        RoleMap map = ctx.Map;
        // The cache is tied to the map instance: a new RoleMap object clears it even when its
        // contents are equal.
        if (!ReferenceEquals(_flowMap, map)) {
            _flowCache.Clear(); _flowMap = map;
        }
        var means = new Dictionary<string, double>(StringComparer.Ordinal);
        var key = new StringBuilder();
        RowView last = sec[sec.Count - 1].Row;
        foreach (string id in map.HeaderOrder) {
            int k;
            if (!ctx.Column.TryGetValue(id, out k)
                || !map.Headers.TryGetValue(id, out RoleHeader region)) continue;
            double? cmd = null;
            if (k < last.Duty.Length && float.IsFinite(last.Duty[k])) {
                // Duty is rounded to whole percent, e.g. 47.6 → 48. Math.Round's default rounds
                // halves to even, so 46.5 → 46.
                double dq = Math.Round((double)last.Duty[k]);
                cmd = RoleMaps.RpmOf(map, id, dq, region.TachSpecId);
                // '=' marks a duty and '~' a measured RPM, so equal numbers from the two sources
                // give different keys. Invariant culture keeps the key independent of locale.
                key.Append(id).Append('=').Append(dq.ToString(CultureInfo.InvariantCulture)).Append(';');
            } else if (k < last.Rpm.Length && float.IsFinite(last.Rpm[k]) && last.Rpm[k] > 0) {
                // Example: 1237 RPM → 24.74 bands → 25 → 1250 RPM.
                double rq = Math.Round((double)(last.Rpm[k] / 50f)) * 50;   // 50 RPM band
                cmd = rq;
                key.Append(id).Append('~').Append(rq.ToString(CultureInfo.InvariantCulture)).Append(';');
            }
            // A header with neither a finite duty nor a positive finite RPM is left out of both
            // the flows input and the key.
            if (cmd is double dval) means[id] = dval;
        }
        string sig = key.ToString();
        if (_flowCache.TryGetValue(sig, out PlantModel.ActualFlows hit)) return hit;
        PlantModel.ActualFlows f = PlantModel.FlowsAt(map, means);
        // At 256 entries the whole cache is dropped rather than single entries.
        if (_flowCache.Count >= 256) _flowCache.Clear();
        _flowCache[sig] = f;
        return f;
    }
}

/// <summary>
/// Sliding time-window minimum: the minimum of the finite samples within the
/// last window seconds of contiguous monotonic time. Discontinuity
/// (decreasing time or a gap beyond 1.5 s) resets the window. The value is
/// null until the window span is full and no sample was missing within it.
/// </summary>
public sealed class MinWindow {
    private readonly double _windowS;
    private readonly LinkedList<(double t, double v)> _mono = new();
    private double? _firstT, _lastT, _missingT;

    public MinWindow(double windowS) { _windowS = windowS > 0 && double.IsFinite(windowS) ? windowS : 10; }

    public double? Value { get; private set; }

    public double? Push(double tS, double? x) {
        if (!double.IsFinite(tS)) { Reset(); return null; }
        // Backwards time or a gap over 1.5 s restarts the window, including span and
        // missing-sample tracking.
        if (_lastT is double lt && (tS < lt || tS - lt > 1.5)) Reset();
        _firstT ??= tS;
        _lastT = tS;
        // Kept values increase from front to back. A new value removes every later-kept value that
        // is not smaller, since those can never be the minimum again. Example: pushing 5, 3, 4
        // leaves 3, 4.
        if (x is not double v || !double.IsFinite(v)) _missingT = tS; else {
            while (_mono.Last != null && _mono.Last.Value.v >= v) _mono.RemoveLast();
            _mono.AddLast((tS, v));
        }
        while (_mono.First != null && tS - _mono.First.Value.t > _windowS) _mono.RemoveFirst();
        // The span is measured from the first sample since the last reset. Example: with a 10 s
        // window and the first sample at t = 0, a value is first available at t = 10.
        bool spanFull = tS - _firstT!.Value >= _windowS - 1e-9;
        // A missing sample blocks the value until more than a full window has passed since it.
        bool lastFresh = _missingT == null || tS - _missingT.Value > _windowS;
        return Value = spanFull && lastFresh && _mono.First is { } f ? f.Value.v : null;
    }

    public void Reset() { _mono.Clear(); _firstT = _lastT = _missingT = null; Value = null; }
}

/// <summary>
/// First-order EMA with separate time constants for rising and falling input.
/// Non-finite or missing inputs leave the value unchanged.
/// </summary>
public sealed class AsymEma {
    private readonly double _tauUp, _tauDown;

    public AsymEma(double tauUpS, double tauDownS) { _tauUp = tauUpS; _tauDown = tauDownS; }

    public double? Value { get; private set; }

    public double? Push(double? x, double dtS) {
        if (x is not double v || !double.IsFinite(v)) return Value;
        // The first finite input seeds the value directly.
        if (Value is not double prev) return Value = v;
        double tau = v > prev ? _tauUp : _tauDown;
        // Example: dt 1 s and tau 10 s give a ≈ 0.095, so a 10 K step moves the value by about
        // 0.95 K.
        double a = 1 - Math.Exp(-dtS / tau);
        return Value = prev + a * (v - prev);
    }

    public void Reset() { Value = null; }
}

// ── Limit-state classifier + plateau tracker ──────────────────────────────

/// <summary>
/// Limit-state classification of a power reading against the observed plateau
/// power, with a 10 s confirmation hold so a single tick cannot relabel the
/// reported state.
/// </summary>
public sealed class LimitClassifier {
    private string _reported = "unknown";
    private string _cand;
    private double _candSince;

    public const double PersistS = 10;
    public string Value => _reported;

    public static string Raw(double? pW, double? tempC, double? obsW, double tjmaxC, bool gpu) {
        if (obsW is not double w || pW is not double p || !double.IsFinite(p)) return "unknown";
        // Thresholds are relative to the plateau w: below 60 % is light, and 93–95 % without a
        // thermal condition is none. Example: w 100 W and p 94 W give none.
        if (p < 0.6 * w) return "light";
        if (gpu) {
            // GPU uses fixed 82 °C and 80 °C bounds, while the CPU branch uses tjmax − 2 and tjmax
            // − 3.
            if (tempC is double tg && tg >= 82 && p < 0.93 * w) return "thermal";
            return p >= 0.95 * w && (tempC is not double t80 || t80 < 80) ? "power" : "none";
        }
        if (tempC is double tc && tc >= tjmaxC - 2 && p < 0.93 * w) return "thermal";
        return p >= 0.95 * w && (tempC is not double t2 || t2 < tjmaxC - 3) ? "power" : "none";
    }

    /// <summary>Step with the unit's own monotonic time (seconds).</summary>
    public string Step(double tS, double? pW, double? tempC, double? obsW,
        double tjmaxC, bool gpu) {
        string raw = Raw(pW, tempC, obsW, tjmaxC, gpu);
        // Returning to the reported state drops any pending candidate.
        if (raw == _reported) { _cand = null; return _reported; }
        // A new candidate restarts the hold, so a candidate that changes within 10 s is never
        // reported.
        if (raw != _cand) { _cand = raw; _candSince = tS; return _reported; }
        // Example: a candidate first seen at t = 100 is reported at the first step with t ≥ 110.
        if (tS - _candSince >= PersistS) { _reported = raw; _cand = null; }
        return _reported;
    }

    public void Reset() { _reported = "unknown"; _cand = null; _candSince = 0; }
}

/// <summary>
/// OBS_W plateau tracker: a 20-sample, one-second-cadence window of finite
/// PLoopW with spread ≤ 5 % of its mean and contiguity ≤ 1.5 s; OBS_W is the
/// running maximum window mean (at least the minimum power) over all plateaux.
/// </summary>
public sealed class PlateauTracker {
    public const int WindowS = 20;
    public const double Spread = 0.05;
    private readonly double _minW;
    private readonly List<(double t, double w)> _win = new(WindowS + 1);

    public PlateauTracker(double minW) { _minW = minW; }

    public double? ObsW { get; private set; }

    public void Push(double tS, double? w) {
        // A missing or non-finite power clears the window, so a plateau needs 20 consecutive
        // finite samples.
        if (w is not double v || !double.IsFinite(v)) { _win.Clear(); return; }
        _win.Add((tS, v));
        while (_win.Count > WindowS) _win.RemoveAt(0);
        if (_win.Count < WindowS) return;
        // A gap over 1.5 s keeps only the samples from the gap onward, and the window must refill
        // before it is judged again.
        for (int i = 1; i < _win.Count; i++)
            if (_win[i].t - _win[i - 1].t > 1.5) { _win.RemoveRange(0, i); return; }
        double sum = 0, mn = double.PositiveInfinity, mx = double.NegativeInfinity;
        foreach (var (_, x) in _win) { sum += x; if (x < mn) mn = x; if (x > mx) mx = x; }
        double mean = sum / _win.Count;
        // Example: a mean of 200 W qualifies only if max − min ≤ 10 W. ObsW only rises, and
        // windows below the minimum power never set it.
        if (mean >= _minW && mx - mn <= Spread * mean && mean > (ObsW ?? double.NegativeInfinity))
            ObsW = mean;
    }

    public void Reset() { _win.Clear(); ObsW = null; }
}
