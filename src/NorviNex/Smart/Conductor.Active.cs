/*
 * Runs one control tick of the smart fan conductor and publishes a per-header actuation only while
 * the state is "active". A tick measures elapsed time, discards monitor state when the model
 * identity changes, feeds the learning trims, derives a trust level, and tracks per-kind ceiling
 * overruns. It then moves each owned header along a five-rank gate ladder with timed promotion,
 * builds raw duties from the planner outcome, and passes them through the tie, beat, stall-probe
 * and clamp passes. Lite PI and ceiling lift then run on those duties before everything folds into
 * the gate state. Dictionaries such as _gates, _pi, _lift and _faultSeenMs, plus the _over timers,
 * carry state across ticks. Ranks must be settled before the PI and lift steps read them.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using NorviNex;

namespace NorviNex.Smart;

public sealed partial class Conductor : IDisposable
{
    /// <summary>
    /// nowMs drives every hold and timer in this method, while epochNow is compared with
    /// PrudentUntilMs and stamped on events. Any warnings or promotions found this tick are
    /// appended to events.
    /// </summary>
    private void ActiveStep(Built built, long nowMs, long epochNow, string state, PlanOutcome outcome,
        SentinelReportDto? sen, string cpuSource, string gpuSource, List<SmartEvent> events)
    {
        var map = built.Map;
        var b = built.Norm.Config;
        var t0 = built.Active;
        // Stall and fanDegraded faults count for 600 s, and a guarded row keeps a unit recovering
        // for 600 s. An overrun latches after 30 s and clears after 60 s.
        const int StallHoldSec = 600, RecoverHoldSec = 600;
        const int OverHoldMs = 30000, OverClearMs = 60000;
        // The trims learn in both "active" and "trial", but the ladder only climbs and actuation
        // is only published in "active".
        bool live = state is "active" or "trial";

        // The first tick uses the configured period, floored at 0.1 s. Later ticks use the
        // measured gap clamped to 0–60 s, so a 90 s stall yields dt 60 and a backwards clock
        // yields 0.
        double dt = _prevActiveStepMs == long.MinValue
            ? Math.Max(0.1, _opt.PeriodMs / 1000.0)
            : Math.Clamp((nowMs - _prevActiveStepMs) / 1000.0, 0, 60);
        _prevActiveStepMs = nowMs;
        // a model change must not let last run's monitors speak to the new curves
        string identity = built.ModelUsable && built.Model != null
            ? built.Model.TuneId + "#e" + built.Model.Epoch.ToString(CultureInfo.InvariantCulture) : "";
        // The identity is empty without a usable model, otherwise it looks like "T1#e3". The reset
        // is skipped only when both old and new identities are empty, so losing a model also
        // clears the monitors.
        if (identity != _modelIdentity)
        {
            if (_modelIdentity != "" || identity != "") ResetMonitors(pipeline: true);
            _modelIdentity = identity;
        }

        // ── trims: the one place learning proposes knob values ──
        if (live && _actual != null)
        {
            var covSc = Slope(r => r.CovCpuSlope);
            var covSg = Slope(r => r.CovGpuSlope);
            var tauC = Slope(r => r.TauCpuSlope);
            var tauG = Slope(r => r.TauGpuSlope);
            // zone2 selects mode 2 for the trim push whenever any loop group has a limit-cycle
            // record whose state is not "none".
            bool zone2 = map.LoopGroups.Any(g => _cycles.TryGetValue(g, out var cd) && cd.State != "none");
            bool zone2Gpu = map.Groups.Any(g => g.Kind == "gpu" && _cycles.TryGetValue(g.Id, out var cd) && cd.State != "none");
            // unknown reads as at-target; only learn where the reading is good
            double? tcC = KindGood("coolant") ? KindOk("coolant") : null;
            double? tcG = KindGood("gpuCore") ? KindOk("gpuCore") : null;
            // When the kind's reading is not good, the target check passes as null, so the trim
            // gets no learning signal from that reading.
            _trimCoolant.Push(dt, tcC, _actual.E.Ss[1], covSc, tauC, nowMs, zone2 ? 2 : 1);
            _trimGpu.Push(dt, tcG, _actual.E.Ss[2], covSg, tauG, nowMs, zone2Gpu ? 2 : 1);
            // The warning and event fire once when the latch is first set, not on every clamped
            // tick.
            if (_trimCoolant.ClampedLong || _trimGpu.ClampedLong)
            {
                if (!_trimClampLatched)
                {
                    _trimClampLatched = true;
                    // If both trims are clamped, the coolant loop and its value are the ones
                    // reported.
                    string loop = _trimCoolant.ClampedLong ? "coolant" : "gpuCore";
                    double val = _trimCoolant.ClampedLong ? _trimCoolant.ValueK : _trimGpu.ValueK;
                    Log.Warn("Smart: trimClamp " + loop + " " + val.ToString("+0.0;-0.0", CultureInfo.InvariantCulture)
                        + " K for 10 min — trust lowered");
                    events.Add(new SmartEvent { Kind = "warning", Reason = "trimClamp",
                        Detail = loop + " " + val.ToString("+0.0;-0.0", CultureInfo.InvariantCulture) + " K", AtMs = epochNow });
                }
            }
        }

        // ── trust ──
        int fanUnknownKinds = 0;
        // Constraint kinds whose sensor is marked suspect and bound to an id are counted and feed
        // the trust decision.
        if (sen?.Sensors != null)
            foreach (var kindId in SentinelPolicy.ConstraintKinds)
                if (sen.Sensors.TryGetValue(kindId, out var sens) && sens != null
                    && sens.Quality == "suspect" && sens.Id != null) fanUnknownKinds++;
        var (trust, why) = ActiveGate.Trust(built.ModelUsable, built.Model?.Confidence ?? "none",
            _cusumCoolant.State, _cusumGpu.State, fanUnknownKinds,
            _trimCoolant.ClampedLong || _trimGpu.ClampedLong);
        _trust = new SmartTrustSnapshot { Trust = trust, Why = why };

        // ── fault ages from the sentinel ──
        if (sen?.Faults != null)
            foreach (var f in sen.Faults)
                if (f != null && (f.Kind == "stall" || f.Kind == "fanDegraded")
                    && !string.IsNullOrEmpty(f.ChannelId)) _faultSeenMs[f.ChannelId] = nowMs;

        // ── ladder ──
        var ceilings = outcome?.Ceilings;
        int over0 = 0;

        // ceiling-overrun monitors, one per component kind
        for (int g = 0; g < 6; g++)
        {
            // There is one slot per component kind. A ceiling counts only when it is active and
            // carries a value.
            bool hasCeil = ceilings != null && g < ceilings.Length && ceilings[g].Active
                && ceilings[g].C.HasValue;
            double? max = KindOk(ComponentKind[g]);
            // Without a ceiling, the latch and both timers are dropped. A missing reading with a
            // ceiling only resets the pending overrun timer, so an existing latch holds.
            if (!(hasCeil && max.HasValue))
            {
                _overSince[g] = null;
                if (!hasCeil) { _over[g] = false; _clearSince[g] = null; } // unknown = no evidence
                continue;
            }
            double cap = ceilings![g].C!.Value;
            // With cap 80, a reading of 83 held for 30 s latches the overrun. A reading of 81
            // resets both timers and holds the latch as it is. A reading of 79.5 held for 60 s
            // clears it.
            if (max.Value > cap + 2.0)
            {
                _overSince[g] ??= nowMs;
                if (nowMs - _overSince[g]!.Value >= OverHoldMs) _over[g] = true;
            }
            else _overSince[g] = null;
            if (max.Value <= cap)
            {
                _clearSince[g] ??= nowMs;
                if (_over[g] && nowMs - _clearSince[g]!.Value >= OverClearMs) _over[g] = false;
            }
            else _clearSince[g] = null;
        }

        bool first1 = false;
        _dayOne = null;
        if (built.ModelUsable && built.Model != null)
        {
            var model = built.Model;
            // promised means a prudent window is configured for exactly this tune.
            bool promised = b.PrudentTuneId == model.TuneId && b.PrudentUntilMs > 0;
            bool healthy = (_cusumCoolant.State is "green" or "none") && (_cusumGpu.State is "green" or "none");
            // Full operation needs the window elapsed, both CUSUM streams green or none, and at
            // least StatsMax pairs since warmup.
            bool fullNow = (promised && epochNow >= b.PrudentUntilMs) && healthy && _pairsSinceWarmup >= StatsMax;
            // Day-one prudence stays on until this tune is promoted. Once fullNow holds, it is off
            // even in "trial", but the promotion itself is recorded only in "active".
            first1 = b.FirstDayPrudent && _promotedTuneId != model.TuneId
                && (!promised || epochNow < b.PrudentUntilMs || !fullNow);
            if (b.FirstDayPrudent && fullNow && _promotedTuneId != model.TuneId && state == "active")
            {
                _promotedTuneId = model.TuneId; _promotedAtMs = epochNow; first1 = false;
                Log.Info("Smart: first day done for " + model.TuneId + " — full where the gate allows");
                events.Add(new SmartEvent { Kind = "promoted", Reason = "firstDay", Detail = "first day done",
                    AtMs = epochNow, TuneId = model.TuneId });
            }
            // Waiting marks the case where the window has passed but health or pair count still
            // hold the unit back.
            _dayOne = new SmartDayOneDto { Active = first1, UntilMs = (long)b.PrudentUntilMs,
                TuneId = b.PrudentTuneId ?? "", Waiting = first1 && promised && epochNow >= b.PrudentUntilMs,
                Pairs = _pairsSinceWarmup, NeedPairs = StatsMax };
        }
        bool sentinelOn = sen != null && sen.Enabled && sen.State != "off";

        // ── re-learn signal feeding (call-sites resolve the stream per channel) ──
        bool relearnCpu, relearnGpu;
        // Without a usable model, neither loop reports a re-learn signal.
        if (!built.ModelUsable) relearnCpu = relearnGpu = false;
        else (relearnCpu, relearnGpu) = SmartPolicy.RelearnFlags(built.Model);

        // ── per-unit gate evaluation (percentages) ──
        var unitServes = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // Each group maps to the union of kinds served by its headers. This set is used for fault,
        // overrun and kind matching.
        foreach (var g in map.Groups)
        {
            var serve = new HashSet<string>(StringComparer.Ordinal);
            foreach (var hdr in g.Headers)
                if (t0.Serves.TryGetValue(hdr, out var ks)) foreach (var k in ks) serve.Add(k);
            unitServes[g.Id] = serve;
        }
        var s = _ring;
        var levels = new Dictionary<string, (int Rank, string? Why, bool RaiseOnly, GateInput Input)>(StringComparer.Ordinal);
        foreach (var g in map.Groups)
        {
            var (cpuActive, gpuActive) = Submodels(map, g);
            // A unit on both submodels takes the worse CUSUM stream. When neither submodel is
            // active, the GPU stream is used.
            string stream = cpuActive && gpuActive ? ActiveGate.WorstCusum(_cusumCoolant.State, _cusumGpu.State)
                : cpuActive ? _cusumCoolant.State : _cusumGpu.State;
            // A CPU submodel needs a good coolant reading. A GPU submodel needs at least one good
            // GPU kind.
            bool unbound = (cpuActive && Q(sen, "coolant") != "good")
                || (gpuActive && !new[] { "gpuCore", "gpuHotspot", "gpuMemory" }.Any(k => Q(sen, k) == "good"));
            bool calibrated = g.Headers.All(h => map.Headers.TryGetValue(h, out var hd) && hd.Calibrated);
            var unitKinds = unitServes[g.Id];
            bool fanFault = false;
            // A fan fault counts if an owned channel was seen faulting within 600 s and is either
            // a header of this group or serves any of its kinds.
            foreach (var kv in _faultSeenMs)
            {
                if (nowMs - kv.Value >= StallHoldSec * 1000L) continue;
                if (!built.OwnedSet.Contains(kv.Key)) continue;
                if (g.Headers.Contains(kv.Key) || (t0.Serves.TryGetValue(kv.Key, out var ks) && ks.Any(unitKinds.Contains))) { fanFault = true; break; }
            }
            bool overCeil = false;
            for (int i = 0; i < 6; i++) if (_over[i] && unitKinds.Contains(ComponentKind[i])) { overCeil = true; break; }
            // a recent guarded row, globally or on one of this unit's channels, marks the unit as recovering
            bool recov = _lastGuardRowMs != long.MinValue && nowMs - _lastGuardRowMs < RecoverHoldSec * 1000L;
            if (!recov && s != null)
                foreach (var h in g.Headers)
                    if (s.ChannelIndex.TryGetValue(h, out int ci) && _chEmergencyRowMs.TryGetValue(ci, out long lt)
                        && nowMs - lt < RecoverHoldSec * 1000L) { recov = true; break; }
            bool demoted = _cycles.TryGetValue(g.Id, out var cyc) && cyc.Demoted;
            foreach (var h in g.Headers)
            {
                if (!built.OwnedSet.Contains(h) || t0.Pumps.Contains(h)) continue; // pass-through and pump never reach this table
                if (!_gates.TryGetValue(h, out var gs)) _gates[h] = gs = new GateState();
                var serves = t0.Serves.TryGetValue(h, out var srv) ? srv : Array.Empty<string>();
                var input = new GateInput
                {
                    Fixed = g.Fixed, FixedWhy = g.FixedWhy, ModelUsable = built.ModelUsable,
                    Confidence = built.Model?.Confidence ?? "none", Trust = trust, CusumState = stream,
                    DayOne = first1, ActiveLevel = b.ActiveLevel ?? "prudent", Calibrated = calibrated,
                    AnySuspect = serves.Any(k => Q(sen, k) == "suspect"),
                    NeedsCpu = serves.Any(k => k is "coolant" or "tctl" or "vrm"),
                    NeedsGpu = serves.Any(k => k is "gpuCore" or "gpuHotspot" or "gpuMemory"),
                    CpuSource = cpuSource, GpuSource = gpuSource, LimitCycleDemoted = demoted,
                    SentinelOn = sentinelOn, FanFault = fanFault, OverCeiling = overCeil,
                    SubmodelUnbound = unbound, PairsSinceStart = _pairsSinceStart,
                    Recovering = recov, WasFull = gs.Rank == 4,
                    // re-learn signal sampled by this unit's own loops only
                    RelearnCpuLoop = relearnCpu, RelearnGpu = relearnGpu,
                    ServesCpuLoop = serves.Any(k => k is "coolant" or "tctl" or "vrm"),
                    ServesGpu = serves.Any(k => k is "gpuCore" or "gpuHotspot" or "gpuMemory") };
                // the one test seam: a scripted gate answer, then the real hysteresis
                var gateOverride = GateOverrideForTests;
                // A null answer from the override keeps the real input unchanged.
                if (gateOverride != null) input = gateOverride(h, input) ?? input;
                var (level, gateWhy) = ActiveGate.Decide(input);
                bool raiseOnly = ActiveGate.RaiseOnly(input);
                int targetRank = RankOf(level, raiseOnly);
                int cur = gs.Rank;

                // Outside "active", the rank drops to 0 and all allow timers clear. Re-entering
                // "active" therefore climbs again from fresh one-minute holds.
                if (state != "active")
                {
                    cur = 0;
                    for (int r = 0; r < 5; r++) gs.AllowedSince[r] = null;
                    // outside active the ladder starts over
                }
                else
                {
                    // AllowedSince for all five levels so every promotion edge has a 1-minute basis.
                    for (int r = 0; r < 5; r++)
                        if (GateAllows(r, targetRank)) gs.AllowedSince[r] ??= nowMs; else gs.AllowedSince[r] = null;

                    // Demotion takes no hold. When the target is 2 and the current rank is 3 or 1,
                    // the header lands on 1 rather than 2.
                    if (!GateAllows(cur, targetRank))
                    {
                        // demote immediately
                        bool prudent = targetRank == 2 && cur is 3 or 1;
                        cur = prudent ? 1 : targetRank;
                    }
                    else if (targetRank != cur)
                    {
                        // From rank 0, the header enters at 3 or 1 immediately. Only further
                        // climbs wait for a minute.
                        if (cur == 0) cur = targetRank >= 3 ? 3 : targetRank >= 1 ? 1 : 0;
                        // climb to the highest level allowed for a minute; rank 2 never steps to 3
                        for (int r = 4; r > cur; r--)
                        {
                            if (r == 3 && cur == 2) continue;
                            if (GateAllows(r, targetRank) && gs.AllowedSince[r] is long since
                                && nowMs - since >= 60000) { cur = r; break; }
                        }
                    }
                }
                gs.Rank = cur; int level0 = LevelOfRank(cur);
                // Rank 4 carries no reason. A rank whose level matches the gate's answer shows the
                // gate's reason, and any other rank shows "promoting".
                gs.Why = state != "active" ? OutsideWhy(state) : cur == 4 ? null : level0 == level ? gateWhy : "promoting";
                // Ranks 0 and 1 force raise-only and rank 2 never uses it. Ranks 3 and 4 follow
                // the gate's answer.
                gs.RaiseOnly = cur == 1 ? true : cur == 2 ? false : cur == 0 ? true : raiseOnly;
                levels[h] = (cur, gs.Why, gs.RaiseOnly, input);
            }
        }
        // Gate state for headers no longer evaluated this tick is dropped.
        foreach (var k in _gates.Keys.Where(k => !levels.ContainsKey(k)).ToList()) _gates.Remove(k);

        // ── raw plan tick: components → shared PWMs in device order ──
        var planRaw = new Dictionary<string, double>(StringComparer.Ordinal);
        // Each non-fixed group's headers take their duty from the table at the outcome's knob
        // index. Groups past the knob count are skipped.
        if (outcome != null && _plan != null)
            for (int gi = 0; gi < map.Groups.Count && gi < outcome.Knobs.Length; gi++)
            {
                var g = map.Groups[gi];
                if (g.Fixed) continue;
                int k = outcome.Knobs[gi];
                for (int i = 0; i < g.Headers.Count; i++)
                    planRaw[g.Headers[i]] = built.Tables.Duties[gi][i][k];
            }
        PostPasses.RearTie(map, planRaw);
        var tachByHeader = new Dictionary<string, double?>(StringComparer.Ordinal);
        foreach (string hdr in planRaw.Keys) tachByHeader[hdr] = Tach5s(hdr);
        var beat = PostPasses.BeatGuard(map, built.Tables, planRaw, tachByHeader, _beat, nowMs,
            b.Noise?.BeatAvoid ?? true);
        // Only rank 4 or 2 headers with a positive tach reading are offered to the stall probe.
        var eligible = new HashSet<string>(StringComparer.Ordinal);
        foreach (var kv in levels)
            if (kv.Value.Rank is 4 or 2)
            {
                double? rpm = Tach(kv.Key);
                if (rpm is > 0) eligible.Add(kv.Key);
            }
        foreach (string h in planRaw.Keys) _probe.ObserveWritten(h, Written(h), nowMs);
        // This snapshot is taken before probing, so partner selection can compare the pre-probe
        // and post-probe tables.
        var probeInput = new Dictionary<string, double>(planRaw, StringComparer.Ordinal);
        var probes = PostPasses.StallProbe(map, planRaw, t0.StartPct, eligible, _probe, nowMs);
        // kick partners on the post-probe table — a teammate may only rise
        var partners = PostPasses.ProbeBeatPartners(map, probeInput, planRaw, probes,
            b.Noise?.BeatAvoid ?? true);
        if (partners.Count > 0) probes = probes.Concat(partners).ToList();
        // Probed headers and their partners are kept quiet in the beat guard for ProbeQuietMs.
        foreach (string k in probes) _beat.Quiet(k, nowMs + ProbeQuietMs);
        // every header stays between its floor and its cap
        foreach (string h in planRaw.Keys.ToList())
            if (map.Headers.TryGetValue(h, out var hd))
                planRaw[h] = Math.Clamp(planRaw[h], Math.Min(hd.FloorPct, hd.CapPct), hd.CapPct);

        // ── lite PI ──
        double engageBand = (b.EngageBandC > 0 ? b.EngageBandC : 4.0) / 2.0;
        foreach (var kv in levels)
        {
            string hdr = kv.Key;
            if (!planRaw.TryGetValue(hdr, out double planPct)) continue;
            if (!_pi.TryGetValue(hdr, out var pi)) _pi[hdr] = pi = new LitePi();
            double? goalMargin = MarginOf(t0, hdr, ceilings, null);
            string group = map.GroupOfHeader.TryGetValue(hdr, out int gi2) ? map.Groups[gi2].Id : "";
            // While the group's limit-cycle record is in a state other than "none", recovery runs
            // at half scale.
            double recoveryScale = _cycles.TryGetValue(group, out var cy2) && cy2.State != "none" ? 0.5 : 1.0;
            // fastRecover reads the tuple's third element, the header's settled raise-only flag.
            bool fastRecover = (kv.Value as (int, string?, bool, GateInput)?)?.Item3 == true;
            // Only level 3 runs the PI loop. Other levels track the plan so the PI output stays
            // aligned when level 3 is entered.
            if (LevelOfRank(kv.Value.Rank) == 3)
                pi.Step(dt, goalMargin, engageBand, fastRecover, recoveryScale, !goalMargin.HasValue);
            else
                pi.Track(planPct, CurveEst(t0, hdr) ?? planPct, goalMargin, engageBand, fastRecover, recoveryScale);
        }

        // ── ceiling lift ──
        var liftOut = new Dictionary<string, double>(StringComparer.Ordinal);
        bool capRemoves = Planner.UserCapDba(built.Cfg, b) != null;
        foreach (var kv in levels)
        {
            string hdr = kv.Key;
            if (!_lift.TryGetValue(hdr, out var ch)) _lift[hdr] = ch = new CeilingLift();
            // the lift only runs while active, without a user noise cap, on ranks 3 and 4
            bool noDbaLeverage = state != "active" || capRemoves || kv.Value.Rank is not (3 or 4);
            // An ineligible header's lift is reset, so it never carries stale output into a later
            // tick.
            if (noDbaLeverage || !planRaw.ContainsKey(hdr) || outcome == null) { ch.Reset(); continue; }
            bool was = ch.Engaged;
            ch.Step(dt, MarginOf(t0, hdr, ceilings, outcome.States));
            if (ch.Engaged && !was) Log.Info("Smart: " + hdr + " over its ceiling — corrective lift");
            if (ch.OutPct > 0) liftOut[hdr] = ch.OutPct;
        }
        foreach (var k in _lift.Keys.Where(k => !levels.ContainsKey(k)).ToList()) _lift.Remove(k);

        // ── combine into APPLIED gates (percentages) — at most one write per table per tick ──
        foreach (var kv in levels)
        {
            string hdr = kv.Key;
            var gs = _gates[hdr];
            double g0 = planRaw.TryGetValue(hdr, out double raw) ? raw : 0;
            if (liftOut.TryGetValue(hdr, out double up) && map.Headers.TryGetValue(hdr, out var hdr0))
                g0 = Math.Min(g0 + up, Math.Max(g0, hdr0.CapPct));
            gs.PlanPct = g0;
            double piV = _pi.TryGetValue(hdr, out var p0) ? p0.OutPct : 0;
            if (gs.RaiseOnly) piV = Math.Max(0, piV);
            // A probed rank 2 header may only be pushed upward by the PI offset.
            if (probes.Contains(hdr) && kv.Value.Rank == 2) piV = Math.Max(piV, 0); // stall probe floor: up only
            // The offset is limited to ±15 points, and non-finite values become 0.
            gs.LiteOffsetPct = double.IsFinite(piV) ? Math.Clamp(piV, -15.0, 15.0) : 0;
            // Only a positive beat offset is kept; anything else becomes null.
            gs.BeatOffsetRpm = beat.TryGetValue(hdr, out double bo2) && bo2 > 0 ? bo2 : null;
        }
        LogLevelCounts(levels, nowMs, state);
        HourLevels(levels, dt, state);

        // ── intents (effective planner inputs) ──
        if (state != "active") { _actuation = SmartActuation.None; return; }

        var headers = new Dictionary<string, SmartHeaderCmd>(StringComparer.Ordinal);
        double rise = b.Noise?.RiseDbPerSec is { } rr && double.IsFinite(rr) ? rr : 2.5;
        foreach (var grp in map.Groups)
            foreach (var hdr in grp.Headers)
            {
                // A header listed in more than one group takes its command from the first group.
                if (!built.OwnedSet.Contains(hdr) || t0.Pumps.Contains(hdr) || headers.ContainsKey(hdr)) continue;
                var serves = t0.Serves.TryGetValue(hdr, out var srv2) ? srv2 : Array.Empty<string>();
                levels.TryGetValue(hdr, out var pair);
                _gates.TryGetValue(hdr, out var gs);
                // Fixed groups report level 2. Level 5 drops the reason, and headers without gate
                // state default to raise-only.
                int level = grp.Fixed ? 2 : LevelOfRank(pair.Rank);
                headers[hdr] = new SmartHeaderCmd
                {
                    Header = hdr, Group = grp.Id, Level = level,
                    Why = grp.Fixed ? (grp.FixedWhy ?? "excluded") : level == 5 ? null : gs?.Why ?? "curves",
                    PlanPct = gs?.PlanPct ?? 0, LiteOffsetPct = gs?.LiteOffsetPct ?? 0,
                    RaiseOnly = grp.Fixed || (gs?.RaiseOnly ?? true),
                    RiseDbPerSec = rise,
                    RpmAtDuty = t0.RpmAtDuty.TryGetValue(hdr, out var rr2) ? rr2 : default,
                    Serves = serves, NeedsCpuPower = serves.Any(k => k is "coolant" or "tctl" or "vrm"),
                    NeedsGpuPower = serves.Any(k => k is "gpuCore" or "gpuHotspot" or "gpuMemory"),
                    DuoStrong = t0.DuoStrongOf.TryGetValue(hdr, out var ds) ? ds : null,
                    WeakMinPctAt = t0.WeakMinPctAt.TryGetValue(hdr, out var wm) ? wm : default,
                };
            }
        // The actuation is stamped with the current PlanSeq and the table's ConfigSeq.
        _actuation = new SmartActuation { Active = true, CreatedMs = nowMs, PlanSeq = PlanSeq,
            ConfigSeq = t0.ConfigSeq, Headers = headers };
    }
}
