using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NorviNex;

// The CL internal-temperature Sentinel — the kind registry.
// A kind's constants live in exactly ONE KindPolicy; every model reads this one table instead of re-deriving it.
// Pure logic: no I/O, no logging, no environment reads — inputs in, decisions out.
#region KindPolicy
/// <summary>
/// One kind's constants. Every model READS its kind's constants by lookup (blend knees, floors, trip
/// delays, the sort order) instead of re-deriving them — editing one kind's calibration edits exactly one
/// KindPolicy.
/// </summary>
public sealed record KindPolicy(
    /// <summary>kind name (&quot;coolant&quot; …).</summary>
    string Kind,
    /// <summary>a binding/Serve target (false = requests only: the rail kinds).</summary>
    bool Constraint,
    /// <summary>max meaningful °C / W (none for the rails).</summary>
    double LimitDefault,
    /// <summary>min meaningful °C / W (none for the rails).</summary>
    double LimitMin,
    /// <summary>blend-`m` knee K_0 — demand well below it weighs little.</summary>
    double M0,
    /// <summary>blend-`m` knee K_1 — demand here (or above) dominates ("max-ish").</summary>
    double M1,
    /// <summary>blend-`m` shaping exponent.</summary>
    double Fmax,
    /// <summary>floor-handoff ramp time constant (s).</summary>
    double TauS,
    /// <summary>floor SLEW cap (per second).</summary>
    double RateLimitPerS,
    /// <summary>PER-SAMPLE floor step bound.</summary>
    double SpikeStep,
    /// <summary>rate-based quality rule enabled for this kind.</summary>
    bool RateBad,
    /// <summary>window (s): reject a stuck run past this. 0 = no window.</summary>
    int StuckWindowS,
    /// <summary>paired reject: the power kinds whose swing the stuck reject needs. Empty = alone.</summary>
    string[] StuckPower,
    /// <summary>Check-not-cooling T_on (°C). null where no guard applies.</summary>
    double? GuardOnC,
    /// <summary>Check-not-cooling T_off. null where no guard applies.</summary>
    double? GuardOffC,
    /// <summary>trip rejects below this value.</summary>
    double RangeMin,
    /// <summary>trip rejects above this value.</summary>
    double RangeMax,
    /// <summary>whether register sentinel values are rejected for this kind.</summary>
    bool SentinelValues);
#endregion
/// <summary>
/// The Sentinel handshake constants + the kind registry.
/// </summary>
public static class SentinelPolicy
{
    // kind names — the binding fields and the kind registry keys.
    /// <summary>Binding/Serve target kind name (spec vocabulary).</summary>
    public const string Coolant = "coolant";
    /// <summary>Binding/Serve target kind name (spec vocabulary).</summary>
    public const string GpuHotspot = "gpuHotspot";
    /// <summary>Binding/Serve target kind name (spec vocabulary).</summary>
    public const string GpuMemory = "gpuMemory";
    /// <summary>Binding/Serve target kind name (spec vocabulary).</summary>
    public const string GpuCore = "gpuCore";
    /// <summary>Binding/Serve target kind name (spec vocabulary).</summary>
    public const string Vrm = "vrm";
    /// <summary>Binding/Serve target kind name (spec vocabulary).</summary>
    public const string Tctl = "tctl";
    /// <summary>Binding/Serve target kind name (spec vocabulary).</summary>
    public const string Case = "case";
    /// <summary>Rail kind name (&quot;cpuPower&quot; / &quot;gpuPower&quot;) — requests only: a rail is never a Serve target.</summary>
    public const string CpuPower = "cpuPower";
    /// <summary>Rail kind name (&quot;cpuPower&quot; / &quot;gpuPower&quot;) — requests only: a rail is never a Serve target.</summary>
    public const string GpuPower = "gpuPower";

    /// <summary>Sentinel config schema version.</summary>
    public const int Version = 1;
    // handshake timing.
    /// <summary>Handshake hold time (ms).</summary>
    public const int HoldMs = 10000;
    /// <summary>Watchdog warmup (ms after this engine process's start).</summary>
    public const int WarmupMs = 10000;

    /// <summary>Rate window (ms) for counting out-of-range events.</summary>
    public const int RateWindowMs = 10000;
    /// <summary>Rate threshold: ≥ this many out-of-range events in a window marks the sensor bad.</summary>
    public const int RateEventsForBad = 3;
    /// <summary>Rate lag: ticks before a newly discovered kind is evaluated.</summary>
    public const int RateLagTicks = 8;
    /// <summary>Stuck detection span (K).</summary>
    public const double StuckSpanK = 0.5;
    /// <summary>Stuck detection: the power swing (W) required in the window.</summary>
    public const double StuckPowerSwingW = 80.0;
    /// <summary>Power mean window (s).</summary>
    public const int PowerMeanWindowS = 30;
    /// <summary>Check-not-cooling guard: held-full clock (ms).</summary>
    public const int GuardHoldMs = 30000;
    /// <summary>Check-not-cooling guard: quiet period (ms).</summary>
    public const int GuardQuietMs = 30000;
    /// <summary>Tctl-thermal sustained-band delay (ms).</summary>
    public const int TctlSustainMs = 5000;
    /// <summary>Tctl instant trip temperature (°C).</summary>
    public const double TctlInstantC = 98.0;
    /// <summary>Auto-bind + sentinel-resolve cadence (ms).</summary>
    public const int RebindEveryMs = 10000;
    /// <summary>Binding log throttle (ms, per sensor).</summary>
    public const int LogEveryMs = 10000;
    /// <summary>Suspect shift (K) applied to both floor ramp ends of a suspect kind.</summary>
    public const double SuspectShiftK = 3.0;
    /// <summary>Floor-end compare hysteresis (K).</summary>
    public const double FloorDeadbandK = 1.0;
    /// <summary>Coolant-only low cap (°C): a long run pinned at or below it reads fabricated.</summary>
    public const double CoolantLowC = 10.0;
    /// <summary>History ring length.</summary>
    public const int HistoryMax = 10;

    // Power kinds paired with the stuck reject.
    static readonly string[] Cpu = ["cpuPower"];
    /// <summary>
    /// These arrays are shared by reference across every KindPolicy that names them (Gpu by all
    /// three GPU kinds), so treat them as read-only.
    /// </summary>
    static readonly string[] Gpu = ["gpuPower"];
    static readonly string[] Both = ["cpuPower", "gpuPower"];
    /// <summary>
    /// Empty StuckPower means the stuck reject needs no paired power swing.
    /// </summary>
    static readonly string[] None = Array.Empty<string>();

    /// <summary>
    /// The kind registry, registry order = tiebreak order (coolant, gpuHotspot, gpuMemory,
    /// gpuCore, vrm, tctl, case, cpuPower, gpuPower). The two rail kinds are appended last.
    /// </summary>
    public static readonly IReadOnlyList<KindPolicy> Kinds =
    [
        new KindPolicy(Coolant,    true, 55.0,   40.0,  8.0, 2.0, 1.0, 0.0,
            1.0, 3.0, true, 300, Cpu, 60.0,     52.0,     -10.0, 130.0, true),

        new KindPolicy(GpuHotspot, true, 100.0,  80.0,  6.0, 1.0, 1.0, 2.0,
            20.0, 20.0, false, 180, Gpu, 105.0,    97.0,     -10.0, 130.0, true),
        new KindPolicy(GpuMemory,  true, 100.0,  80.0,  6.0, 1.0, 1.0, 2.0,
            20.0, 20.0, false, 180, Gpu, 104.0,    96.0,     -10.0, 130.0, true),
        new KindPolicy(GpuCore,    true,  88.0,  70.0,  3.0, 1.0, 1.0, 2.0,
            15.0, 15.0, false, 180, Gpu, 90.0,     84.0,     -10.0, 130.0, true),

        new KindPolicy(Vrm,        true, 105.0,  80.0, 15.0, 5.0, 1.0, 5.0,
            5.0,  8.0, true, 300, Cpu, 115.0,   105.0,     -10.0, 130.0, true),
        new KindPolicy(Tctl,       true,  95.0,  70.0,  2.0, 0.5, 0.6, 20.0,
            60.0, 40.0, false,  60, Cpu, 96.0,    90.0,     -10.0, 130.0, true),
        new KindPolicy(Case,       true,  70.0,  45.0, 10.0, 3.0, 0.8, 10.0,
            3.0,  5.0, true, 600, Both, null,     null,     -10.0, 130.0, true),
        // rails: limits unknown (constraint=false — never aggregated/served); no floor knees; rate limits = never bad; guards none.
        new KindPolicy(CpuPower,   false, double.NaN, double.NaN, 0.0, 0.0, 0.0, 1.0,
            double.PositiveInfinity, double.PositiveInfinity, false, 0, None, null, null, 0.0, 1000.0, false),
        new KindPolicy(GpuPower,   false, double.NaN, double.NaN, 0.0, 0.0, 0.0, 1.0,
            double.PositiveInfinity, double.PositiveInfinity, false, 0, None, null, null, 0.0, 1000.0, false),
    ];

    /// <summary>
    /// ToDictionary throws at type initialization if two records share a Kind, so registry names
    /// must be unique. Lookup is ordinal and case-sensitive.
    /// </summary>
    static readonly Dictionary<string, KindPolicy> ByKind = Kinds.ToDictionary(k => k.Kind, k => k, StringComparer.Ordinal);
    /// <summary>Constraint kinds only, in registry order — the Serve/bind legality set.</summary>
    public static readonly IReadOnlyList<string> ConstraintKinds = Kinds.Where(k => k.Constraint).Select(k => k.Kind).ToArray();

    /// <summary>Register error encodings.</summary>
    public static readonly double[] ErrorValues = [0.0, -128.0, 127.0, 255.0];

    /// <summary>the kind's policy record.</summary>
    public static KindPolicy Of(string kind) => ByKind[kind];
    /// <summary>Is this a known kind (constraint or rail)?</summary>
    public static bool IsKind(string? kind) => kind is not null && ByKind.ContainsKey(kind);
    /// <summary>May an app Serve this kind, and is the kind an aggregation/bind key?</summary>
    public static bool IsConstraint(string? kind) => kind is not null && ByKind.TryGetValue(kind, out var k) && k.Constraint;
    /// <summary>Where the kind sits in Kinds — the registry-order tiebreak, an unknown kind after every known one.</summary>
    public static int Order(string kind) { for (int i = 0; i < Kinds.Count; i++) if (Kinds[i].Kind == kind) return i; return int.MaxValue; }

    /// <summary>effective stale window = max(2000 ms, 8 × period_ms).</summary>
    public static int EffStaleMs(int periodMs) => Math.Max(2000, 8 * Math.Max(1, periodMs));

    /// <summary>Clamp a configured limit into the kind's range; non-finite → the kind's default; rails → NaN.</summary>
    public static double ClampLimit(string kind, double v)
    {
        // Of uses the dictionary indexer, so an unknown kind throws KeyNotFoundException rather
        // than returning a default.
        var k = Of(kind);
        // Rail limits are NaN, so rails return NaN before any clamping.
        if (!k.Constraint) return double.NaN;
        // Math.Clamp throws if min > max; every constraint kind keeps LimitMin < LimitDefault. For
        // example, coolant 70 → 55, 30 → 40, and NaN or ±∞ → 55.
        return double.IsFinite(v) ? Math.Clamp(v, k.LimitMin, k.LimitDefault) : k.LimitDefault;
    }

    /// <summary>one kind's raw limit off a SentinelLimits record. Total over <see cref="ConstraintKinds"/>;
    /// any other kind (a rail, "temperature", "") → NaN.</summary>
    public static double LimitOf(SentinelLimits l, string kind) => kind switch
    {
        Coolant => l.CoolantC,
        Tctl => l.TctlC,
        GpuCore => l.GpuCoreC,
        GpuHotspot => l.GpuHotspotC,
        GpuMemory => l.GpuMemC,
        Vrm => l.VrmC,
        Case => l.CaseC,
        _ => double.NaN,
    };
    /// <summary>one kind's raw binding id off a SentinelSensorBindings record; any other kind → null.</summary>
    public static string? BindingOf(SentinelSensorBindings b, string kind) => kind switch
    {
        Coolant => b.Coolant,
        Tctl => b.Tctl,
        GpuCore => b.GpuCore,
        GpuHotspot => b.GpuHotspot,
        GpuMemory => b.GpuMemory,
        Vrm => b.Vrm,
        Case => b.Case,
        CpuPower => b.CpuPower,
        GpuPower => b.GpuPower,
        _ => null,
    };

    /// <summary>The floor ramp ends: the knees off the given limit, shifted down by
    /// <see cref="SuspectShiftK"/> for a suspect kind. Returns the (k0, k1) floor ramp ends.</summary>
    public static (double K0, double K1) FloorEnds(string kind, double limitC, bool suspect)
    {
        var k = Of(kind);
        var shift = suspect ? SuspectShiftK : 0.0;
        // Because M0 > M1 for every constraint kind, K0 < K1. For example, coolant at 55 °C gives
        // (47, 53), or (44, 50) when suspect; tctl at 95 °C gives (93, 94.5).
        return (limitC - k.M0 - shift, limitC - k.M1 - shift);
    }

    /// <summary>Validate + normalize a parsed Sentinel block. A newer block version falls back to the defaults
    /// with a warning. Logical ("vs:") bindings are dropped (auto-detect) with a warning note. Limits are
    /// clamped per kind. `serves` keeps only constraint kinds.
    /// </summary>
    public static SentinelConfig Normalize(SentinelConfig? raw, out string? warning)
    {
        // The warning stays null unless the version is newer or a binding is logical.
        warning = null;
        // A missing block yields the defaults with no warning.
        if (raw is null) return new SentinelConfig();
        // Older and equal versions are accepted and re-stamped with the current Version in the
        // result.
        if (raw.Version > Version)
        {
            // forward-compat: a newer block version is untrusted; use the defaults (config stays valid)
            warning = $"ControlLoop: sentinel block version {raw.Version} > {Version} — using the Sentinel defaults";
            // Everything in a newer block is discarded, including Enabled, bindings and serves.
            return new SentinelConfig();
        }
        // Missing sub-blocks fall back to their defaults and then go through the same binding and
        // clamp steps.
        var s = raw.Sensors ?? new SentinelSensorBindings();
        var lim = raw.Limits ?? new SentinelLimits();
        // a LOGICAL bind is rejected: the engine reads physical sensors only.
        List<string>? logicalNotes = null;
        // This closure captures logicalNotes. The notes come out in the order the initializer
        // below calls Bind.
        string? Bind(string kind, string? id)
        {
            // The prefix match is ordinal and case-sensitive, so "VS:…" is kept as a physical id.
            // A null id passes through unchanged.
            if (id is null || !id.StartsWith("vs:", StringComparison.Ordinal)) return id;
            (logicalNotes ??= []).Add(
                $"Sentinel: {kind} binding \"{id}\" is a logical sensor; the Sentinel reads physical sensors only — using auto-detect");
            // Null means auto-detect for this kind.
            return null;
        }
        var sensors = new SentinelSensorBindings
        {
            Coolant = Bind(Coolant, s.Coolant), Tctl = Bind(Tctl, s.Tctl),
            GpuCore = Bind(GpuCore, s.GpuCore), GpuHotspot = Bind(GpuHotspot, s.GpuHotspot),
            GpuMemory = Bind(GpuMemory, s.GpuMemory), Vrm = Bind(Vrm, s.Vrm), Case = Bind(Case, s.Case),
            CpuPower = Bind(CpuPower, s.CpuPower), GpuPower = Bind(GpuPower, s.GpuPower),
        };
        // clamp the effective cap per kind.
        var limits = new SentinelLimits
        {
            CoolantC = ClampLimit(Coolant, lim.CoolantC),
            TctlC = ClampLimit(Tctl, lim.TctlC),
            GpuCoreC = ClampLimit(GpuCore, lim.GpuCoreC),
            GpuHotspotC = ClampLimit(GpuHotspot, lim.GpuHotspotC),
            GpuMemC = ClampLimit(GpuMemory, lim.GpuMemC),
            VrmC = ClampLimit(Vrm, lim.VrmC),
            CaseC = ClampLimit(Case, lim.CaseC),
        };
        // Serve keys are ordinal. Null or empty keys are dropped.
        var serves = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Each list loses rails, unknown kinds and repeats (the first occurrence's order is kept).
        // A null list becomes empty, and a key whose list filters to nothing is kept with an empty
        // list.
        if (raw.Serves != null) foreach (var kv in raw.Serves)
            if (!string.IsNullOrEmpty(kv.Key))
                serves[kv.Key] = (kv.Value ?? []).Where(IsConstraint).Distinct(StringComparer.Ordinal).ToList();
        var warn = (List<string>?)null;
        if (logicalNotes != null) warn = logicalNotes;
        // The version path has already returned by here, so warning is still null and the result
        // is just the notes joined with "; ".
        if (warn != null) warning = warning is null ? string.Join("; ", warn) : warning + "; " + string.Join("; ", warn);
        return new SentinelConfig
        {
            Version = Version, Enabled = raw.Enabled, Sensors = sensors, Limits = limits, Serves = serves,
        };
    }

    /// <summary>The sensor NODE of an id: the id up to (excluding) its second-to-last "/"; with only one "/"
    /// (or the second-to-last at position 0) the part before the last "/"; an id without an inner "/" is its own node.</summary>
    public static string NodeOf(string id)
    {
        // A null or empty id maps to "", not to itself.
        if (string.IsNullOrEmpty(id)) return "";
        int sl = id.LastIndexOf('/');
        // No slash, or only a leading one ("/a"), means the id is its own node.
        if (sl <= 0) return id;
        // sl > 0 here, so the search start sl - 1 is never negative.
        int prev = id.LastIndexOf('/', sl - 1);
        // For example, "x/y/z" → "x"; "/a/b/c" → "/a"; "/a/b" → "/a" (the earlier slash is at 0,
        // so the cut is at the last one); "a/b" → "a".
        return prev > 0 ? id.Substring(0, prev) : id.Substring(0, sl);
    }
}

/// <summary>
/// The slow-node schedule: slow nodes are polled at most every <see cref="IntervalMs"/> per key,
/// and the CL read path is gated by half the effective stale window.
/// </summary>
public sealed class SlowNodeSchedule
{
    /// <summary>the 5 s slow-node schedule.</summary>
    public const int IntervalMs = 5000;

    // hwId -> last ATTEMPT clock; a key's first read is always "due"
    readonly Dictionary<string, long> _lastAttemptMs = new(StringComparer.Ordinal);

    /// <summary>the bind-discovery poll: one pass per key when <see cref="IntervalMs"/> elapsed since the
    /// last ATTEMPT; the clock stamps when the pass is taken.</summary>
    public bool TakePass(string hwId, long nowMs)
    {
        // A key's first call is always due. At exactly IntervalMs the pass is taken (< not <=). If
        // nowMs goes backwards, the difference is negative and no pass is given until the clock
        // catches up.
        if (_lastAttemptMs.TryGetValue(hwId, out var prev) && nowMs - prev < IntervalMs) return false;
        _lastAttemptMs[hwId] = nowMs;
        return true;
    }

    /// <summary>the CL read path: read when the last SUCCESS is older than HALF the effective
    /// stale window, or there is no success yet — and the last ATTEMPT is also older than half the window.</summary>
    public bool TakeRead(string hwId, int effStaleMs, long? lastOkMs, long nowMs)
    {
        // A non-positive window never reads and records no attempt.
        if (effStaleMs <= 0) return false;
        // Integer division: an odd window rounds down. Values from EffStaleMs are always even, so
        // they halve exactly.
        var halfStale = effStaleMs / 2;
        // The success gate and the attempt gate both use <=, so a read is due only strictly after
        // half the window. For example, EffStaleMs(250) = 2000 gives halfStale 1000; with a
        // success at t = 0, a call at t = 1000 returns false and one at t = 1001 can return true.
        if (lastOkMs is { } ok && nowMs - ok <= halfStale) return false;
        // This dictionary is shared with TakePass, so a bind-discovery pass on the same hwId also
        // holds off the read path, and the reverse holds too.
        if (_lastAttemptMs.TryGetValue(hwId, out var prev) && nowMs - prev <= halfStale) return false; // attempt gate: half the stale window
        // The attempt is stamped before the read runs, so a failing read is retried only after
        // another half window, never on every tick.
        _lastAttemptMs[hwId] = nowMs;
        return true;
    }

    /// <summary>Schedule reset.</summary>
    public void Clear() => _lastAttemptMs.Clear();
}
