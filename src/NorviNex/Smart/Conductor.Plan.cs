/*
 * Turns each step's measurements into an accepted plan of per-group knob values and keeps that
 * plan steady between steps. SolveStep runs the planner, lets a test hook override its knobs, then
 * weighs the new plan against the accepted one using hysteresis, a noise snap and decrease
 * cooldowns. It then stores the result in the shared _accepted/_acceptedReasons/_acceptedStates
 * records, feeds the limit-cycle detectors and holds displayed reasons for a while. It also
 * records solve timings and queues prediction entries that PairResiduals matches with sensor
 * readings 60 s later. Planner overruns and step exceptions count toward a circuit breaker, and an
 * open breaker puts the published report in fallback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace NorviNex.Smart;

public sealed partial class Conductor : IDisposable
{
    #region plan build

    /// <summary>
    /// The steps run in order: measure, solve, optional override, accept or hold, cycle detection,
    /// display hold, stats, then residual queueing. Each later step reads the _accepted record the
    /// earlier ones just rewrote.
    /// </summary>
    private void SolveStep(Built built, long nowMs, long epochNow, PlantState ps, PlantState actualState,
        SmartConfig smart, string cpuSource, string gpuSource, SentinelReportDto? sen, List<SmartEvent> events)
    {
        // ---- measurements in order: tctl coolant gpuCore gpuHotspot gpuMemory case ----
        var meas = new double?[6];
        // meas[i] belongs to sensorIds[i]. A sensor that KindOk rejects stays null in
        // PlanInput.Meas.
        string[] sensorIds = ["tctl", "coolant", "gpuCore", "gpuHotspot", "gpuMemory", "case"];
        for (int i = 0; i < sensorIds.Length; i++) meas[i] = KindOk(sensorIds[i]);

        // A bound flag is true only when a sentinel report exists and lists that sensor with a
        // non-null Id, so a null sen leaves both flags false.
        bool hotBound = sen?.Sensors != null && sen.Sensors.TryGetValue("gpuHotspot", out var hs) && hs.Id != null;
        bool memBound = sen?.Sensors != null && sen.Sensors.TryGetValue("gpuMemory", out var ms) && ms.Id != null;

        // ---- plan on parameters ----
        bool fired = false; long stepIndex = _stepIndex; var faultHook = FaultForTests;
        var fixedKnobs = FixedInputs(built);
        double? capDba = StepCap(built, smart, fixedKnobs);
        var planSmart = PlanSmart(smart);
        var input = new PlanInput
        {
            State = ps, Smart = planSmart,
            Limits = built.Cfg.Sentinel?.Limits ?? new SentinelLimits(),
            CeilingC = smart.CeilingC, Character = smart.Character,
            CpuPolicy = SmartPolicy.ResolveCpuPolicy(smart.Character, smart.CpuPolicy),
            CpuLimiter = _cpuCls.Value, GpuLimiter = _gpuCls.Value, CapDba = capDba, Fixed = fixedKnobs, Meas = meas,
            WarmStart = _accepted, DeadlineMs = _opt.TimeBoxMs,
            CpuAvailable = cpuSource != "none", CoolantAvailable = cpuSource != "none" && ps.CoolantNowC != null,
            GpuAvailable = gpuSource != "none", HotspotBound = hotBound, MemoryBound = memBound,
            OnEvalForTests = faultHook == null ? null : new Action(() =>
            {
                // The planner may evaluate many times in one solve. The fired flag makes the fault
                // hook run at most once per step, always with the step index captured before the
                // solve.
                if (!fired) { fired = true; faultHook(stepIndex); }
            }),
        };
        // Only Planner.Solve is timed. Any override re-evaluation below is left out of solveMs and
        // the stats built from it.
        var swPlan = Stopwatch.StartNew();
        var sol = Planner.Solve(built.Tables, input);
        swPlan.Stop(); double solveMs = swPlan.Elapsed.TotalMilliseconds;

        // ---- test-only plan override: substitute, re-evaluate the aggregate ----
        var poFn = PlanOverrideForTests;
        if (poFn != null)
        {
            var knobsById = KnobsById(built.Map, sol.Knobs);
            bool anyOv = false;
            foreach (var grp in built.Map.Groups)
            {
                if (grp.Fixed) continue; // fixed groups are structurally non-negotiable
                // A null or non-finite override keeps the planner's value. Otherwise the value is
                // clamped and rounded, so 104.6 becomes 100 and -3 becomes 0.
                double? r = poFn(grp.Id, nowMs);
                if (r != null && double.IsFinite(r.Value)) { knobsById[grp.Id] = (int)Math.Round(Math.Clamp(r.Value, 0, 100)); anyOv = true; }
            }
            if (anyOv)
            {
                var origReasonsById = new Dictionary<string, string>(StringComparer.Ordinal);
                // The original reasons are copied by group index before sol is replaced, so the
                // re-evaluation keeps the planner's reasons for the overridden knobs.
                for (int i = 0; i < built.Map.Groups.Count; i++) origReasonsById[built.Map.Groups[i].Id] = sol.Reasons[i];
                bool wasOverrun = sol.Overrun;
                sol = Planner.EvaluateAt(built.Tables, input, knobsById, origReasonsById);
                // The overrun flag from the real solve is carried onto the replacement's DTO.
                if (wasOverrun) sol.Dto.Overrun = true;
            }
        }

        // ---- hysteresis + per-curve decrease cooldown (20 s) ----
        var reasonsById = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int i = 0; i < built.Map.Groups.Count; i++)
        {
            string id = built.Map.Groups[i].Id, reasonNew = sol.Reasons[i];
            // Display-hold: a "quiet" reason above the group's floor keeps the accepted record's reason.
            if (reasonNew == "quiet" && !built.Map.Groups[i].Fixed && sol.Knobs[i] > sol.Lo[i]
                && _acceptedReasons is not null && _acceptedReasons.TryGetValue(id, out var ah)) reasonNew = ah;
            reasonsById[id] = reasonNew;
        }
        var newById = KnobsById(built.Map, sol.Knobs);
        PlanOutcome chosen;
        if (_accepted is null)
        {
            chosen = sol;   // first accepted plan: no cooldown history to charge
            // long.MinValue / 2 makes nowMs minus this value a large positive number without
            // overflow, so the first later decrease passes the cooldown.
            foreach (var m in built.Map.Groups) _lastDecrease[m.Id] = long.MinValue / 2;
        }
        else
        {
            // The accepted knobs are scored under the current input, so the comparison with sol
            // uses the same measurements and limits.
            var accEval = Planner.EvaluateAt(built.Tables, input, _accepted, _acceptedReasons);  // re-evaluate accepted assignment now (accepted-knob reasons so staleness is judged fairly)
            bool stateChanged = !accEval.States.SequenceEqual(sol.States);
            int maxKnobDiff = 0;
            // A group missing from the accepted record counts as 0, so a new group at knob 40
            // gives a distance of 40 and forces a replacement.
            foreach (var m in built.Map.Groups) maxKnobDiff = Math.Max(maxKnobDiff, Math.Abs(newById[m.Id] - (_accepted.TryGetValue(m.Id, out int a) ? a : 0)));
            // Pressure joins the hysteresis compare only when the decays terms are (schema-tolerance) equal.
            double jAccEff = accEval.J, jNewEff = sol.J;
            // Pressure is added to both J values only when the term sums match within 1e-12.
            // Otherwise the plain J values decide.
            if (Math.Abs(accEval.TermsSum - sol.TermsSum) <= 1e-12) { jAccEff += accEval.PressureDb; jNewEff += sol.PressureDb; }
            if (!ShouldReplace(jAccEff, jNewEff, stateChanged, maxKnobDiff)) chosen = accEval;  // hold the accepted plan
            else
            {
                // A candidate whose priceCapped/unreachable state differs from the accepted one skips the noise snap.
                bool restrictCand = false;
                // If a group has just entered priceCapped or unreachable, that group's knob moves
                // as planned instead of snapping to the accepted value.
                for (int i = 0; i < sol.States.Length && i < accEval.States.Length; i++)
                    if ((sol.States[i] == "priceCapped" || sol.States[i] == "unreachable") && accEval.States[i] != sol.States[i]) restrictCand = true;
                // Close-call snap: within 2*mult noise keep the accepted curve.
                bool anyCooldownHeld = false;
                var refById = new Dictionary<string, int>(newById, StringComparer.Ordinal);
                foreach (var grp in built.Map.Groups)
                {
                    int a = _accepted.TryGetValue(grp.Id, out int av) ? av : refById[grp.Id];
                    int mult = _cycles.TryGetValue(grp.Id, out var cd) ? cd.DeadbandMult : 1;
                    // The snap width grows with the cycle detector's deadband multiplier. With
                    // mult 1 only a 1-step change snaps back. With mult 2, changes of 1 to 3 snap
                    // back. Fixed groups never snap.
                    if (!grp.Fixed && !restrictCand && refById[grp.Id] != a && Math.Abs(refById[grp.Id] - a) < 2 * mult) { refById[grp.Id] = a; anyCooldownHeld = true; }  // noise ties to the accepted curve
                    else if (refById[grp.Id] < a)
                    {
                        long lastDec = _lastDecrease.TryGetValue(grp.Id, out long d) ? d : long.MinValue / 2;
                        long lastInc = _lastIncrease.TryGetValue(grp.Id, out long u) ? u : long.MinValue / 2;
                        // A decrease needs 20 s since the last decrease and 60 s × mult since the
                        // last increase. For example, with mult 2 and an increase 90 s ago the
                        // limit is 120 s, so the knob is held.
                        if (nowMs - lastDec < 20_000 || nowMs - lastInc < 60_000L * mult) { refById[grp.Id] = a; anyCooldownHeld = true; }  // still spaced → hold the accepted curve
                        else _lastDecrease[grp.Id] = nowMs;                                                                  // allowed → spaced from now
                    }
                    else if (refById[grp.Id] > a) _lastIncrease[grp.Id] = nowMs;          // accepted increases count too
                }
                // Re-evaluate when a curve was held or the reasons differ from the planned ones.
                chosen = anyCooldownHeld || !ReasonsEqual(reasonsById, sol, built.Map) ? Planner.EvaluateAt(built.Tables, input, refById, reasonsById) : sol;
            }
        }
        // From here on, chosen is the accepted plan that the next step compares against and that
        // cooldowns are charged to.
        _accepted = KnobsById(built.Map, chosen.Knobs);
        _acceptedReasons = new(StringComparer.Ordinal);
        for (int i = 0; i < built.Map.Groups.Count; i++) _acceptedReasons[built.Map.Groups[i].Id] = chosen.Reasons[i];
        _acceptedStates = chosen.States;

        // ---- limit-cycle detection on the curve transitions just decided ----
        foreach (var grp in built.Map.Groups)
        {
            // Fixed groups and groups without a cycle detector are skipped.
            if (grp.Fixed || !_cycles.TryGetValue(grp.Id, out var cy) || !_accepted.TryGetValue(grp.Id, out int v)) continue;
            // Push returns non-null only on a detector transition. Every transition is logged, but
            // only "demoted" becomes a warning event.
            string? ev = cy.Push(nowMs, v);
            if (ev != null)
            {
                Log.Info($"Smart: {grp.Id} limit cycle — {cy.State}");
                if (ev == "demoted") events.Add(new SmartEvent { Kind = "warning", Reason = "limitCycle", Detail = $"{grp.Id} limit cycle", AtMs = epochNow, Group = grp.Id });
            }
        }
        // ---- displayed reason hold-down: reason changes wait 10 s unless the state changed ----
        bool stateChanged2 = (_prevState == "paused" || _prevState == "warmup") && (_state == "trial" || _state == "active");
        // The hold is bypassed on resuming from paused or warmup into trial or active, or when any
        // group changes into priceCapped or unreachable. The loop relies on _prevStates being at
        // least as long as chosen.States.
        if (_prevStates != null) { for (int i = 0; i < chosen.States.Length; i++) if ((chosen.States[i] == "priceCapped" || chosen.States[i] == "unreachable") && _prevStates[i] != chosen.States[i]) stateChanged2 = true; }
        _prevStates = chosen.States;
        for (int i = 0; i < built.Map.Groups.Count; i++)
        {
            string id = built.Map.Groups[i].Id, rr = chosen.Reasons[i];
            // A group's first reason is shown at once. A later change is shown only after the
            // current reason has been displayed for 10 s, unless the bypass above applies.
            if (!_displayed.TryGetValue(id, out var dsp)) _displayed[id] = (rr, nowMs);
            else if (dsp.Reason != rr && (stateChanged2 || nowMs - dsp.Since >= 10_000)) _displayed[id] = (rr, nowMs);
        }
        _plan = chosen;
        // _planSeq is incremented atomically.
        Interlocked.Increment(ref _planSeq);
        _planNowMs = nowMs; _planEpochMs = epochNow; _plans++; _hourPlans++;
        _hourMaxMs = Math.Max(_hourMaxMs, solveMs);
        // Timing samples are capped at StatsMax and expire after 10 min, which bounds the window
        // that StatsDto reads.
        _solves.Enqueue((nowMs, solveMs));
        while (_solves.Count > StatsMax || (_solves.Count > 0 && nowMs - _solves.Peek().Ms > 600_000)) _solves.Dequeue();
        // The check reads sol.Overrun, so an overrun counts even when the accepted plan was held.
        // Five overruns within 10 min open the breaker.
        if (sol.Overrun) { _stepPlannerOverrun = true; _hourOverruns++; _ovrTimes.Enqueue(nowMs); Prune(_ovrTimes, nowMs); if (_ovrTimes.Count >= 5) OpenBreaker("overruns", _ovrTimes.Count, $"{_ovrTimes.Count} planner overruns in 10 min", epochNow, events); }  // budget = 5 per 10 min
        _actual = EvaluateActualNow(built, actualState);
        if (_state is "trial" or "warmup" or "active")
        {
            // T60[1] and T60[2] are the predictions that PairResiduals later compares with the
            // coolant and gpuCore readings.
            double tw = _actual.E.T60[1], core = _actual.E.T60[2];
            // Under trim, evaluate the untrimmed counterfactual so the pair measures model error alone.
            if (actualState.TrimCoolantK != 0 || actualState.TrimGpuK != 0)
            {
                // The copied state leaves out both trim fields. If _flows is null, the trimmed
                // predictions stay in tw and core.
                var uc = _flows == null ? null : PlantModel.EvaluateOn(built.Map, built.Priors, _flows, new PlantState { PCpuW = actualState.PCpuW, PGpuW = actualState.PGpuW, TAmbC = actualState.TAmbC, CoolantNowC = actualState.CoolantNowC, GpuCoreNowC = actualState.GpuCoreNowC });
                if (uc is not null) { tw = uc.E.T60[1]; core = uc.E.T60[2]; }
            }
            // Entries still waiting are widened by the plan just accepted before the new entry
            // joins them.
            foreach (var pend in _residualQ) pend.Widen(_accepted);
            // The entry becomes due 60 s from now and carries the pause epoch, so a pause in
            // between voids it.
            _residualQ.Enqueue(new ResEntry { Due = nowMs + 60_000L, Tw = _actual.E.T60[1], Core = _actual.E.T60[2], Epoch = _pauseEpoch, TwU = tw, CoreU = core, PCpu = _cpuEma.Value, PGpu = _gpuEma.Value, Knobs = _accepted });
            while (_residualQ.Count > ResidualFifo) _residualQ.Dequeue();
        }
    }

    /// <summary>Replaces the accepted plan on a larger-than-hysteresis improvement, any state change, or a knob distance of at least 3.</summary>
    public static bool ShouldReplace(double jAccepted, double jNew, bool statesChanged, int maxKnobDiff)
    {
        // For example, a knob distance of 3 replaces the accepted plan even when J did not
        // improve.
        return jAccepted - jNew > HysteresisJ || statesChanged || maxKnobDiff >= 3;
    }

    /// <summary>Content equality of the group→reason records.</summary>
    private static bool ReasonsEqual(Dictionary<string, string> reasons, PlanOutcome sol, RoleMap map)
    {
        // Every group id must be in reasons, or the lookup throws.
        for (int i = 0; i < map.Groups.Count; i++)
            if (reasons[map.Groups[i].Id] != sol.Reasons[i]) return false;
        return true;
    }

    private static Dictionary<string, int> KnobsById(RoleMap map, int[] knobs)
    {
        var d = new Dictionary<string, int>(StringComparer.Ordinal);
        // Stops at the shorter of the group list and the knob array, so extra groups get no entry.
        for (int i = 0; i < map.Groups.Count && i < knobs.Length; i++) d[map.Groups[i].Id] = knobs[i];
        return d;
    }

    #endregion

    #region residual pairing

    /// <summary>
    /// Pops every due entry in queue order. An entry more than 3 s late or from an earlier pause
    /// epoch is dropped. Otherwise each residual is the measured value minus the prediction, so
    /// coolant at 35.2 against a prediction of 34.7 adds +0.5.
    /// </summary>
    private void PairResiduals(long nowMs, long epochNow, List<SmartEvent> events)
    {
        // Keeping a count, sum and sum of squares is enough to derive the mean and variance later.
        void Add(ResStat s, double r) { s.N++; s.Sum += r; s.SumSq += r * r; s.Last = r; }
        bool any = false;
        while (_residualQ.Count > 0 && nowMs >= _residualQ.Peek().Due)
        {
            var e = _residualQ.Dequeue();
            if (nowMs - e.Due > 3000) continue;     // late = never a valid pair
            if (e.Epoch != _pauseEpoch) continue;   // crossed a pause
            if (KindGood("coolant") && KindOk("coolant") is double c0 && double.IsFinite(e.Tw)) { Add(_resCoolant, c0 - e.Tw); any = true; }
            if (KindGood("gpuCore") && KindOk("gpuCore") is double c1 && double.IsFinite(e.Core)) { Add(_resCore, c1 - e.Core); any = true; }
            // CusumPair runs for every in-time, same-epoch entry, even when neither sensor gave a
            // residual.
            CusumPair(e, nowMs, epochNow, events);
        }
        if (any) _resSeq++;  // only a residual moves the trial data
    }

    #endregion

    #region circuit breaker & solve budget

    /// <summary>Drops entries strictly older than (nowMs - 10 min); entries exactly at the boundary (age==600s) are retained, pruned once age>600s.</summary>
    private static void Prune(Queue<long> q, long nowMs)
    { while (q.Count > 0 && nowMs - q.Peek() > 600_000) q.Dequeue(); }

    /// <summary>
    /// Once open, the breaker stays open, and later trips add neither a new fault nor a new event.
    /// </summary>
    private void OpenBreaker(string reason, int count, string detail, long epochNow, List<SmartEvent> events)
    {
        if (_breakerOpen) return;   // event logged once, at entry
        _breakerOpen = true;
        _fault = new SmartFaultDto { Reason = reason, Detail = detail, SinceMs = epochNow, Count = count };
        Log.Warn($"Smart: circuit breaker — {count} {reason} in 10 min; Smart on the curves until the next config push or engine restart");
        _actuation = SmartActuation.None;
        events.Add(new SmartEvent { Kind = "fault", Reason = reason, Detail = detail, AtMs = epochNow });
    }

    /// <summary>Logs at most once per 10 s (exception budget counts every occurrence regardless); trips 3 exceptions/10 min.</summary>
    private void OnException(long nowMs, Exception ex, List<SmartEvent> events)
    {
        _hourExceptions++;
        // Each exception is counted before any log throttling, so suppressed ones still count
        // toward the budget of 3 per 10 min.
        _excTimes.Enqueue(nowMs); Prune(_excTimes, nowMs);
        long ms = nowMs;
        // Logs at most once every 10 s. The next message reports how many failures were skipped in
        // between.
        if (ms - _lastExcLogMs >= 10_000) { Log.Warn(_suppressedExc > 0 ? $"Smart: step failed: {ex.Message} ({_suppressedExc} more since the last report)" : $"Smart: step failed: {ex.Message}"); _lastExcLogMs = ms; _suppressedExc = 0; }
        else _suppressedExc++;
        if (_excTimes.Count >= 3) OpenBreaker("exceptions", _excTimes.Count, $"{_excTimes.Count} planner exceptions in 10 min", EpochAt(nowMs), events);
    }

    /// <summary>
    /// Rebuilds the report from the last published one, refreshing stats and plan age. It reports
    /// "fallback" when the breaker is open, and otherwise marks trial or active as stale when there
    /// is no plan or the plan is older than 6 s.
    /// </summary>
    private void PublishFallbackAfterError(long nowMs)
    {
        _actuation = SmartActuation.None;
        var r = _report;
        var report = new SmartReportDto
        {
            Version = r.Version, ConfigVersion = r.ConfigVersion, Mode = r.Mode,
            State = _breakerOpen ? "fallback" : r.State, PausedBy = r.PausedBy, Warning = r.Warning, Fault = _fault, WarmupLeftMs = r.WarmupLeftMs,
            Stale = !_breakerOpen && (r.State is "trial" or "active") && (_planNowMs is not long pn || nowMs - pn > 6000),
            Confidence = r.Confidence, Fingerprint = r.Fingerprint, PlanSeq = r.PlanSeq, PlanAgeMs = _planNowMs is long pa ? nowMs - pa : null, PlanAtMs = r.PlanAtMs,
            Stats = StatsDto(), CeilingC = r.CeilingC, Character = r.Character, CpuPolicy = r.CpuPolicy, EngageBandC = r.EngageBandC, LowBandK = r.LowBandK,
            Ambient = r.Ambient, Power = r.Power, Dba = r.Dba, Limiter = r.Limiter, Envelope = r.Envelope, Components = r.Components,
            Groups = r.Groups, Channels = r.Channels, Cheapest = r.Cheapest, Residual = r.Residual, Pressure = r.Pressure,
            BuiltAtMs = nowMs, PlanNowMs = _planNowMs, WarmupUntilMs = _warmupUntilMs,
            Model = r.Model, MapFingerprint = r.MapFingerprint, Active = null,
            Trust = r.Trust, TrustWhy = r.TrustWhy, Cusum = r.Cusum, Trim = r.Trim,
        };
        if (_breakerOpen) _state = "fallback";
        _report = report;
    }

    /// <summary>
    /// Math.Round(-0.04, 1) gives -0.0. The zero check returns positive 0 instead.
    /// </summary>
    private static double? R1(double? v) { if (v is not double d || !double.IsFinite(d)) return null; double r = Math.Round(d, 1); return r == 0 ? 0 : r; }           // sign-clean ±0.0 (non-finite → null)
    /// <summary>
    /// Non-finite values become 0 instead of null.
    /// </summary>
    private static double R1d(double v) => double.IsFinite(v) ? Math.Round(v, 1) : 0;

    private SmartStatsDto StatsDto()
    {
        var ms = _solves.Select(s => s.SolveMs).OrderBy(x => x).ToArray();   // trailing 10 min
        // This is a nearest-rank percentile. With 10 samples, q = 0.5 takes index ceil(5) - 1 = 4,
        // and q = 0.99 takes index ceil(9.9) - 1 = 9, the maximum.
        double P(double q) => ms.Length == 0 ? 0 : ms[Math.Min(ms.Length - 1, (int)Math.Ceiling(q * ms.Length) - 1 < 0 ? 0 : (int)Math.Ceiling(q * ms.Length) - 1)];
        // Overruns and Exceptions are the counts still inside their 10-minute windows, not
        // lifetime totals.
        return new SmartStatsDto { Plans = _plans, P50Ms = Math.Round(P(0.5), 2), P99Ms = Math.Round(P(0.99), 2), MaxMs = Math.Round(ms.Length == 0 ? 0d : ms[^1], 2), Overruns = _ovrTimes.Count, Exceptions = _excTimes.Count };
    }

    #endregion
}
