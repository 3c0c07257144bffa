/*
 * Keeps a watchdog state per channel id and turns each tick's readings into stall, degraded and
 * pump-fault edges. Step takes the tick's inputs and updates the channel's stored RPM. It works
 * out a reference duty and the curve's expected RPM, then hands the channel to the fan or the pump
 * evaluator. Both evaluators debounce their conditions through For timers, which keep their start
 * times on ChannelWatch between calls. A WatchTransition is emitted only when a fault flag flips.
 * nowMs must not go backwards between calls, or the held durations come out wrong.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorviNex;

/// <summary>
/// A stall / degraded / pump edge. `Active` carries the state.
/// </summary>
public sealed record WatchTransition(
    string ChannelId, string Kind, bool Active,
    double? Rpm, double? ExpectedRpm, double? DutyPct, double ForS, string? TachId);

/// <summary>Per-channel watchdog state.</summary>
public sealed class ChannelWatch
{
    /// <summary>
    /// Set once RPM has stayed above the arm threshold for the arm time, and never cleared here;
    /// only Reset or Retain drops it with the whole entry.
    /// </summary>
    public bool SeenSpinning { get; internal set; }
    public bool Stall { get; internal set; }
    public bool Degraded { get; internal set; }
    public bool PumpFault { get; internal set; }
    public long StallSinceEpoch { get; internal set; }
    public long DegradedSinceEpoch { get; internal set; }
    public long PumpSinceEpoch { get; internal set; }
    public double? Rpm { get; internal set; }
    public double? ExpectedRpm { get; internal set; }
    public double? DutyRef { get; internal set; }
    public bool IsPump { get; internal set; }
    public string? TachId { get; internal set; }

    /// <summary>The P0 condition this channel carries — null = none.</summary>
    public string? Fault => PumpFault ? "pumpFault" : Stall ? "stall" : Degraded ? "fanDegraded" : null;

    /// <summary>
    /// Last tick's written duty, compared with this tick's to spot a write coming up from null or
    /// zero.
    /// </summary>
    internal double? PrevWritten;
    internal long GraceUntilMs;
    internal long? SpinSinceMs;
    /// <summary>
    /// Debounce clocks: null means the condition is not being held, otherwise the ms at which it
    /// started holding.
    /// </summary>
    internal long? StallLowSince, StallZeroSince, StallClearSince;
    internal long? DegSince, DegClearSince;
    internal long? PumpLowSince, PumpZeroSince;
    /// <summary>
    /// Last ms the pump read bad or unreadable; a pump fault clears only once PumpClearMs has
    /// passed since then.
    /// </summary>
    internal long PumpQuietSince;
    /// <summary>
    /// Written duties with their ms, pruned to the last DutyRefWindowMs.
    /// </summary>
    internal readonly Queue<(long Ms, double V)> Duties = new();
}

/// <summary>
/// The stall / pump evidence evaluator — a straight port of `watchdog.ts`. Stall and
/// degraded reason from the CURVE'S OWN predicted RPM; an owned channel asked for a
/// real spin that reads zero is the P0 (raw RPM in the banner — that's the signed
/// failure). The pump reasons from its expected RPM. Per material incident:
/// never-moved, fell-to-0 (actual=0, not near_stop — 2000ms), locked-low (3000ms,
/// clear after 5s back), and fan-degraded (60s below 80%).
/// </summary>
public sealed class FanWatch
{
    /// <summary>
    /// Durations are in milliseconds and thresholds in RPM; readings above MaxRpm are treated as
    /// unreadable.
    /// </summary>
    public const int RunningGraceMs = 4000;
    public const int DutyRefWindowMs = 3000;
    public const int MaxRpm = 6000;
    public const int FanArmRpm = 200;
    public const int FanArmMs = 2000;
    public const int PumpArmRpm = 300;
    public const int PumpArmMs = 5000;
    public const int StallLowMs = 3000;
    public const int StallZeroMs = 2000;
    public const int StallClearMs = 5000;
    public const int DegradedMs = 60000;
    public const int DegradedClearMs = 10000;
    public const int PumpLowMs = 2000;
    public const int PumpZeroMs = 1000;
    public const int PumpClearMs = 30000;

    readonly Dictionary<string, ChannelWatch> _w = new(StringComparer.Ordinal);

    /// <summary>The accumulated per-channel state, read-only.</summary>
    public IReadOnlyDictionary<string, ChannelWatch> Channels => _w;

    public void Reset() => _w.Clear();

    /// <summary>Drop state for channels that vanished from the tree.</summary>
    public void Retain(IEnumerable<string> ids)
    {
        var keep = new HashSet<string>(ids, StringComparer.Ordinal);
        // Keys are copied first because removing from a dictionary while enumerating it throws.
        foreach (var k in new List<string>(_w.Keys))
            if (!keep.Contains(k)) _w.Remove(k);
    }

    /// <summary>Interpolate the curve linearly at a duty, clamped to its end points.
    /// Null for no curve.</summary>
    public static double? Expected(IReadOnlyList<RpmPoint>? curve, double? duty)
    {
        if (curve == null || curve.Count == 0 || duty == null) return null;
        // Null points are dropped and the rest sorted, so the curve may arrive in any order.
        var pts = curve.Where(p => p != null).OrderBy(p => p.DutyPct).ToList();
        // A curve whose highest RPM is zero or less counts as no curve.
        if (pts.Count == 0 || pts.Max(p => p.Rpm) <= 0) return null;
        double d = duty.Value;
        if (d <= pts[0].DutyPct) return pts[0].Rpm;
        if (d >= pts[^1].DutyPct) return pts[^1].Rpm;
        for (int i = 1; i < pts.Count; i++)
        {
            if (d > pts[i].DutyPct) continue;
            var lo = pts[i - 1]; var hi = pts[i];
            double span = hi.DutyPct - lo.DutyPct;
            // Two points at the same duty would divide by zero, so the upper point's RPM is used.
            if (span <= 0) return hi.Rpm;
            // Example: points (30, 600) and (70, 1400) at duty 50 give 600 + 20/40 × 800 = 1000.
            return lo.Rpm + (d - lo.DutyPct) / span * (hi.Rpm - lo.Rpm);
        }
        return pts[^1].Rpm;
    }

    /// <summary>
    /// Returns true once cond has held on every call for at least ms. Example with ms 3000: true at
    /// 1000, 2000 and 4000 sets since to 1000 and fires at 4000. One false tick in between restarts
    /// the clock.
    /// </summary>
    static bool For(ref long? since, bool cond, long now, int ms)
    {
        if (!cond) { since = null; return false; }
        since ??= now;
        return now - since.Value >= ms;
    }

    /// <summary>
    /// Process this tick's inputs; returns the transition edges to surface. The
    /// caller owns mode/parked resolution (`Calibrating`, `Owned`).
    /// </summary>
    public List<WatchTransition> Step(IEnumerable<WatchInput> inputs, long nowMs, long epochMs)
    {
        var tr = new List<WatchTransition>();
        foreach (var inp in inputs)
        {
            if (string.IsNullOrEmpty(inp.Id)) continue;
            if (!_w.TryGetValue(inp.Id!, out var w)) { w = new ChannelWatch(); _w[inp.Id!] = w; }
            w.IsPump = inp.IsPump;
            w.TachId = inp.TachId;
            // NaN, infinite, negative or over-MaxRpm readings become null, which the evaluators
            // treat as no reading.
            double? rpm = inp.Rpm is double r && double.IsFinite(r) && r >= 0 && r <= MaxRpm ? r : null;
            w.Rpm = rpm;
            // the reference duty over the last window: a write appearing from off → re-grace.
            if (inp.WrittenPct is double wp)
            {
                // Writing from off to on opens a RunningGraceMs window during which the fan checks
                // are skipped while it spins up.
                if (w.PrevWritten == null || w.PrevWritten <= 0) { if (wp > 0) w.GraceUntilMs = nowMs + RunningGraceMs; }
                w.Duties.Enqueue((nowMs, wp));
            }
            else w.Duties.Clear();
            while (w.Duties.Count > 0 && nowMs - w.Duties.Peek().Ms > DutyRefWindowMs) w.Duties.Dequeue();   // written = null resets the window
            w.PrevWritten = inp.WrittenPct;
            // The minimum over the window lets a duty drop take effect at once. A rise waits up to
            // 3 s: duties 40, 40, 80 inside the window still give 40.
            w.DutyRef = w.Duties.Count > 0 ? w.Duties.Min(x => x.V) : null;
            w.ExpectedRpm = Expected(inp.Curve, w.DutyRef);

            if (inp.IsPump) StepPump(inp, w, rpm, nowMs, epochMs, tr);
            else StepFan(inp, w, rpm, nowMs, epochMs, tr);
        }
        return tr;
    }

    static readonly HashSet<string> WritingModes = new(StringComparer.Ordinal)
    { "curve", "dropout", "channelEmergency", "manual", "guard", "emergency" };

    static void StepFan(WatchInput inp, ChannelWatch w, double? rpm, long now, long epoch, List<WatchTransition> tr)
    {
        // The fan arms at FanArmRpm held for FanArmMs.
        if (!w.SeenSpinning) { if (For(ref w.SpinSinceMs, rpm is double r && r >= FanArmRpm, now, FanArmMs)) w.SeenSpinning = true; }
        // Outside an owned writing mode, or while calibrating, all timers reset and any active
        // fault is cleared with a zero-duration edge.
        if (!inp.Owned || !WritingModes.Contains(inp.Mode ?? "") || inp.Calibrating)
        {
            ResetFanTimers(w);
            if (w.Stall) { w.Stall = false; tr.Add(new(inp.Id, "stall", false, rpm, w.ExpectedRpm, w.DutyRef, 0, inp.TachId)); }
            if (w.Degraded) { w.Degraded = false; tr.Add(new(inp.Id, "fanDegraded", false, rpm, w.ExpectedRpm, w.DutyRef, 0, inp.TachId)); }
            return;
        }

        // Without a curve or a seen spin, without a reading, inside grace or with no written duty,
        // nothing is judged and every clock resets.
        if ((w.ExpectedRpm != null || w.SeenSpinning) && rpm != null && now >= w.GraceUntilMs && w.DutyRef != null)
        {
            double rr = rpm.Value, duty = w.DutyRef.Value;
            // Example: StartPct 20 means only duties of 30 or more count as a real spin request.
            bool asked = inp.StartPct != null && duty >= inp.StartPct + 10;
            // Example: expected 1000 RPM counts as locked below 300.
            bool locked = asked && w.ExpectedRpm != null && rr < 0.3 * w.ExpectedRpm;
            bool zero = asked && rr < 1;
            // Both clocks run even while stalled, so their start times are still set when the
            // edge's duration is computed.
            bool lowFired = For(ref w.StallLowSince, locked, now, StallLowMs);
            bool fellFired = For(ref w.StallZeroSince, zero, now, StallZeroMs);
            if (!w.Stall)
            {
                if (lowFired || fellFired)
                {
                    w.Stall = true; w.StallSinceEpoch = epoch; w.StallClearSince = null;
                    // When both rules fire, the fell-to-zero clock supplies the reported duration.
                    double? began = fellFired ? w.StallZeroSince : w.StallLowSince;
                    tr.Add(new(inp.Id, "stall", true, rpm, w.ExpectedRpm, w.DutyRef, (now - began!.Value) / 1000.0, inp.TachId));
                }
            }
            else if (For(ref w.StallClearSince, w.ExpectedRpm is double e ? rr >= 0.5 * e : rr > 0, now, StallClearMs))
            {
                // Clearing takes 5 s at half the expected RPM or more, or at any nonzero RPM
                // without a curve.
                w.Stall = false; tr.Add(new(inp.Id, "stall", false, rpm, w.ExpectedRpm, w.DutyRef, 0, inp.TachId));
            }

            if (w.ExpectedRpm != null)
            {
                double e = w.ExpectedRpm.Value;
                if (!w.Degraded)
                {
                    // Raised below 80 % for DegradedMs and cleared only at 90 % or more for
                    // DegradedClearMs; the gap keeps a fan near one threshold from flapping.
                    if (For(ref w.DegSince, asked && rr < 0.8 * e, now, DegradedMs))
                    { w.Degraded = true; w.DegradedSinceEpoch = epoch; w.DegClearSince = null;
                        // The reported duration is the fixed 60, matching DegradedMs in seconds.
                        tr.Add(new(inp.Id, "fanDegraded", true, rpm, w.ExpectedRpm, w.DutyRef, 60, inp.TachId)); }
                }
                else if (For(ref w.DegClearSince, rr >= 0.9 * e, now, DegradedClearMs))
                { w.Degraded = false; tr.Add(new(inp.Id, "fanDegraded", false, rpm, w.ExpectedRpm, w.DutyRef, 0, inp.TachId)); }
            }
            else w.DegSince = w.DegClearSince = null;
        }
        else ResetFanTimers(w);
    }

    /// <summary>
    /// Only the clocks are cleared; the Stall and Degraded flags and the arm clock are left as they
    /// are.
    /// </summary>
    static void ResetFanTimers(ChannelWatch w)
    {
        w.StallLowSince = w.StallZeroSince = w.StallClearSince = w.DegSince = w.DegClearSince = null;
    }

    static void StepPump(WatchInput inp, ChannelWatch w, double? rpm, long now, long epoch, List<WatchTransition> tr)
    {
        // The pump arms at PumpArmRpm held for PumpArmMs.
        if (!w.SeenSpinning) { if (For(ref w.SpinSinceMs, rpm is double r && r >= PumpArmRpm, now, PumpArmMs)) w.SeenSpinning = true; }
        // Before arming or while calibrating, the pump is treated as unreadable.
        double? raw = inp.Calibrating || !w.SeenSpinning ? null : rpm;
        if (raw is not { } rr)
        {
            w.PumpLowSince = w.PumpZeroSince = null;
            // Moving the quiet clock to now stops an active fault from clearing while no reading
            // exists.
            w.PumpQuietSince = now;
            return;
        }
        // An unowned pump has no expected RPM, so only the zero rule can fire for it.
        double? expected = inp.Owned ? w.ExpectedRpm : null;
        bool locked = expected is double e && rr < 0.5 * e;
        bool zero = rr < 1;
        bool lowFired = For(ref w.PumpLowSince, locked, now, PumpLowMs);
        bool zeroFired = For(ref w.PumpZeroSince, zero, now, PumpZeroMs);
        if (!w.PumpFault)
        {
            if (lowFired || zeroFired)
            {
                // From here any locked or zero tick restarts the quiet clock. The fault clears
                // after PumpClearMs with neither condition.
                w.PumpFault = true; w.PumpSinceEpoch = epoch; w.PumpQuietSince = now;
                double? began = zeroFired ? w.PumpZeroSince : w.PumpLowSince;
                tr.Add(new(inp.Id, "pumpFault", true, rr, expected, w.DutyRef, (now - began!.Value) / 1000.0, inp.TachId));
            }
        }
        else if (locked || zero) w.PumpQuietSince = now;   // still bad → clock restarts
        else if (now - w.PumpQuietSince >= PumpClearMs)
        { w.PumpFault = false; tr.Add(new(inp.Id, "pumpFault", false, rr, expected, w.DutyRef, 0, inp.TachId)); }
    }
}
