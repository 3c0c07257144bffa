/*
 * Supports the Conductor's active control phase: it works out per-header temperature margins,
 * curve estimates, written duty and tach from the last ring snapshot, and turns per-header gate
 * ranks into level names for logs, hourly totals and the report DTO. CusumPair feeds paired
 * prediction residuals into the coolant and GPU drift detectors, and Transition turns their state
 * changes into warnings or recoveries. MergeModel and WithModel decide which model is in force,
 * under _learnLock, when a config is pushed. QuietStep sets the quiet-hour fields each step, and
 * StepCap reads them afterwards, so QuietStep must run first.
 */
using System.Globalization;

namespace NorviNex.Smart;

public sealed partial class Conductor : IDisposable
{
    /// <summary>
    /// Rank 0 allows any target, and any rank allows its own target; rank 1 also allows every
    /// target of 1 or more, and ranks 2 and 3 additionally allow 4. For example, (2,4) is allowed
    /// but (2,3) is not.
    /// </summary>
    private static bool GateAllows(int r, int t) => r == 0 || r == t || (r == 1 && t >= 1) || ((r is 2 or 3) && t == 4);

    /// <summary>
    /// Maps a non-active run state to the reason shown on a channel; "fallback" is reported as
    /// "breaker", and any unlisted state becomes "off".
    /// </summary>
    private static string OutsideWhy(string state) => state switch
    {
        "warmup" => "warmup",
        "fallback" => "breaker",
        "paused" => "paused",
        "trial" => "trial",
        "tooNew" => "tooNew",
        _ => "off",
    };

    /// <summary>
    /// Returns the smallest ceiling-minus-reading over the component kinds this header serves, or
    /// null when none qualify. For example, ceilings 85 and 70 with readings 60 and 62 give margins
    /// 25 and 8, so 8 is returned.
    /// </summary>
    private double? MarginOf(ActiveTables at, string h, ComponentCeiling[] ceil, string[] onlyStates = null)
    {
        if (ceil is null || !at.Serves.TryGetValue(h, out var kinds)) return null;
        double? margin = null;
        foreach (var kind in kinds)
        {
            // The position in ComponentKind is the index shared by ceil and onlyStates.
            int i = Array.IndexOf(ComponentKind, kind);
            if (i < 0 || i >= ceil.Length || !ceil[i].Active || ceil[i].C is not { } c) continue;
            // When onlyStates is given, only components whose state is "held" or "price" count.
            if (onlyStates is not null && (i >= onlyStates.Length || onlyStates[i] is not ("held" or "price"))) continue;
            if (KindOk(kind) is not { } ok) continue;
            var m = c - ok;
            // Non-finite differences are skipped so that one bad reading cannot turn the minimum
            // into NaN.
            if (double.IsFinite(m)) margin = margin is { } prev ? Math.Min(prev, m) : m;
        }
        return margin;
    }

    /// <summary>
    /// Recomputes what the header's plain curve would output from the last snapshot's mix readings.
    /// The result is clamped to 0..MaxPct, or 0..100 when no output limit is set, and is null when
    /// the mix or curve gives no usable value.
    /// </summary>
    private double? CurveEst(ActiveTables at, string h)
    {
        // Reads _ring once so the whole lookup uses one ring instance.
        var ring = _ring;
        if (!_haveLast || ring is null || !at.Channel.TryGetValue(h, out var ch) || ch.Mix?.Sources is null) return null;
        var inputs = new List<SensorReading>(ch.Mix.Sources.Count);
        foreach (var src in ch.Mix.Sources)
        {
            int k = -1;
            for (int m = 0; m < ring.MixIds.Count; m++)
                if (ring.MixIds[m] == src.SensorId) { k = m; break; }
            // A source that cannot be found in the ring is passed as a not-fresh zero, so
            // ComputeMix decides how to handle it.
            if (k < 0 || k >= _last.Mix.Length) { inputs.Add(new SensorReading(0d, false)); continue; }
            var v = _last.Mix[k];
            // A NaN reading becomes 0 and is marked not fresh; a finite value counts as fresh only
            // when MixFresh is nonzero.
            inputs.Add(new SensorReading(float.IsFinite(v) ? v : 0f, float.IsFinite(v) && _last.MixFresh[k] != 0));
        }
        if (!Breeze.ComputeMix(ch, inputs, out double mix)) return null;
        var duty = Breeze.LookupCurve(ch.Curve, mix);
        if (!double.IsFinite(duty)) return null;
        return Breeze.Clamp(duty, 0d, ch.Output?.MaxPct ?? 100d);
    }

    /// <summary>
    /// Last duty written to this header's ring channel, or null when there is no snapshot, the
    /// header is unknown, the index is out of range or the value is not finite.
    /// </summary>
    private double? Written(string h)
    {
        var ring = _ring;
        if (!_haveLast || ring is null || !ring.ChannelIndex.TryGetValue(h, out var i) || i >= _last.Duty.Length || !float.IsFinite(_last.Duty[i])) return null;
        return _last.Duty[i];
    }

    /// <summary>
    /// Last tach RPM for this header's ring channel, with the same null cases as Written.
    /// </summary>
    private double? Tach(string h)
    {
        var ring = _ring;
        if (!_haveLast || ring is null || !ring.ChannelIndex.TryGetValue(h, out var i) || i >= _last.Rpm.Length || !float.IsFinite(_last.Rpm[i])) return null;
        return _last.Rpm[i];
    }

    /// <summary>
    /// The order of checks matters. {} or {0,0} gives curves, {4,4} full, {3,3} prudent, {3,4}
    /// mixed, {1,3} lite, and {0,4} or {2,0} mixed, because any rank of 0 blocks lite.
    /// </summary>
    internal static string LevelSummary(IReadOnlyCollection<int> ranks)
    {
        if (ranks.Count == 0 || ranks.All(r => r == 0)) return "curves";
        if (ranks.All(r => r == 4)) return "full";
        if (ranks.All(r => r == 3)) return "prudent";
        if (ranks.All(r => r is 3 or 4)) return "mixed";
        if (ranks.Any(r => r is 1 or 2) && !ranks.Any(r => r == 0)) return "lite";
        return "mixed";
    }

    /// <summary>
    /// Outside the active state the remembered line is cleared, so the next active count is not
    /// treated as a repeat.
    /// </summary>
    private void LogLevelCounts(Dictionary<string, (int Rank, string Why, bool CurveFound, GateInput Gate)> levels, long nowMs, string state)
    {
        if (state != "active") { _levelCountsLine = ""; return; }
        int full = levels.Count(l => l.Value.Rank == 4);
        int prudent = levels.Count(l => l.Value.Rank == 3);
        int lite = levels.Count(l => l.Value.Rank is 1 or 2);
        int curves = levels.Count(l => l.Value.Rank == 0);
        var line = $"Smart: active — {levels.Count} header(s): full {full}, prudent {prudent}, lite {lite}, curves {curves}";
        // Unchanged counts are not logged again.
        if (line == _levelCountsLine) return;
        // A changed line arriving within 10 s of the last log is dropped without being remembered,
        // so it is retried on a later call.
        if (_levelCountsLogMs != long.MinValue && nowMs - _levelCountsLogMs < 10000L) return;
        _levelCountsLine = line;
        _levelCountsLogMs = nowMs;
        Log.Info(line);
    }

    /// <summary>
    /// Splits the step's elapsed seconds equally among headers. For example, dtS 1.0 with 4 headers
    /// adds 0.25 s to each header's rank bucket, and ranks outside 1–4 count as curves.
    /// </summary>
    private void HourLevels(Dictionary<string, (int Rank, string Why, bool CurveFound, GateInput Gate)> levels, double dtS, string state)
    {
        if (state != "active" || levels.Count == 0) return;
        double share = dtS / levels.Count;
        foreach (var lv in levels.Values)
        {
            switch (lv.Rank)
            {
                case 4: _hourFullS += share; break;
                case 3: _hourPrudentS += share; break;
                case 1:
                case 2: _hourLiteS += share; break;
                default: _hourCurvesS += share; break;
            }
        }
    }

    private bool HourlyActive(SmartStatsDto st)
    {
        if (_runMode != "active") return false;
        long stale = StaleCountNow();
        // The stale count is cumulative: the first hour reports the whole count, and later hours
        // report the difference since the previous base.
        long hourStale = _hourStaleBase < 0 ? stale : stale - _hourStaleBase;
        _hourStaleBase = stale;
        Log.Info($"Smart: active hour — {_hourPlans} plans, p99 {st.P99Ms.ToString("0.0", CultureInfo.InvariantCulture)} ms, "
            + $"max {_hourMaxMs.ToString("0.0", CultureInfo.InvariantCulture)} ms, overruns {_hourOverruns}, exceptions {_hourExceptions}, "
            + $"stale {hourStale}, full {_hourFullS:0} s, prudent {_hourPrudentS:0} s, lite {_hourLiteS:0} s, curves {_hourCurvesS:0} s");
        // Only the four level-second buckets are reset here.
        _hourFullS = _hourPrudentS = _hourLiteS = _hourCurvesS = 0;
        return true;
    }

    /// <summary>
    /// True when, for every group, the spread of knob values at prediction time, at due time and
    /// across the recorded range is at most 3. A missing entry counts as 0. For example, pred 10,
    /// due 12 and range (9,13) give a spread of 4, so the result is false. No groups gives true.
    /// </summary>
    internal static bool KnobsStillOver(Dictionary<string, int> atPred, Dictionary<string, (int, int)> range,
        Dictionary<string, int> atDue, IEnumerable<string> groups)
    {
        if (atPred is null || atDue is null) return false;
        foreach (var grp in groups)
        {
            int pred = atPred.TryGetValue(grp, out var p) ? p : 0;
            int due = atDue.TryGetValue(grp, out var d) ? d : 0;
            int lo = Math.Min(pred, due), hi = Math.Max(pred, due);
            if (range is not null && range.TryGetValue(grp, out var rg))
            {
                lo = Math.Min(lo, rg.Item1);
                hi = Math.Max(hi, rg.Item2);
            }
            if (hi - lo > 3) return false;
        }
        return true;
    }

    /// <summary>
    /// A residual is pushed only when the sensor is good, the prediction is finite, the current
    /// load EMA is within 15 of the load at prediction, and the relevant knobs held still. Returns
    /// whether either node was fed, and the counters rise once per call.
    /// </summary>
    private bool CusumPair(ResEntry e, long nowMs, long epochNow, List<SmartEvent> events)
    {
        bool KnobsStill(IEnumerable<string> groups) => KnobsStillOver(e.Knobs, e.Range, _accepted, groups);
        var built = _built;
        if (built is null) return false;
        var map = built.Map;
        bool paired = false;
        // Step length in minutes with a 0.1 s floor; for example, PeriodMs 1000 gives 1/60.
        double perMin = Math.Max(0.1, _opt.PeriodMs / 1000d) / 60d;
        // Coolant pairing is skipped for maps without a loop and checks only the loop groups.
        if (!map.NoLoop && KindGood("coolant") && KindOk("coolant") is { } coolant && double.IsFinite(e.TwU)
            && e.PCpu is { } pCpu && _cpuEma.Value is { } cpu && Math.Abs(cpu - pCpu) <= 15 && KnobsStill(map.LoopGroups))
        {
            var tr = _cusumCoolant.Push(coolant - e.TwU, perMin, nowMs);
            Transition("coolant", _cusumCoolant, tr, epochNow, events);
            paired = true;
        }
        // GPU pairing checks groups that are GPU kind or feed the GPU.
        var gpuGroups = map.Groups.Where(g => g.Kind == "gpu" || g.FeedsGpu).Select(g => g.Id).ToList();
        if (KindGood("gpuCore") && KindOk("gpuCore") is { } core && double.IsFinite(e.CoreU)
            && e.PGpu is { } pGpu && _gpuEma.Value is { } gpu && Math.Abs(gpu - pGpu) <= 15 && KnobsStill(gpuGroups))
        {
            var tr = _cusumGpu.Push(core - e.CoreU, perMin, nowMs);
            Transition("gpuCore", _cusumGpu, tr, epochNow, events);
            paired = true;
        }
        if (paired)
        {
            _pairsSinceStart++;
            _pairsSinceWarmup++;
        }
        return paired;
    }

    /// <summary>
    /// Only "alarm" and "cleared" produce output; any other transition string is ignored. Events
    /// may be null, in which case only the log is written.
    /// </summary>
    private static void Transition(string node, CusumNode n, string tr, long epochNow, List<SmartEvent> events)
    {
        if (tr == "alarm")
        {
            var detail = $"{node} {n.AlarmMeanK.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture)} K";
            Log.Warn($"Smart: modelDrift {detail} — prudent");
            events?.Add(new SmartEvent { Kind = "warning", Reason = "modelDrift", Detail = detail, AtMs = epochNow });
        }
        else if (tr == "cleared")
        {
            Log.Info($"Smart: modelDrift {node} cleared");
            events?.Add(new SmartEvent { Kind = "recovered", Reason = "modelDrift", Detail = node, AtMs = epochNow });
        }
    }

    private static SmartCusumNodeDto CusumDto(CusumNode n)
    {
        // A node with no pairs yet is omitted from the report.
        if (n.Pairs == 0) return null;
        return new SmartCusumNodeDto
        {
            GPos = Math.Round(n.GPos, 2), GNeg = Math.Round(n.GNeg, 2), K = n.K, H = n.H, State = n.State, Pairs = n.Pairs,
            AlarmMeanK = n.State == "alarm" && double.IsFinite(n.AlarmMeanK) ? Math.Round(n.AlarmMeanK, 1) : null,
        };
    }

    /// <summary>
    /// For "off" or "tooNew" only the trust fields are cleared and the rest of the report is left
    /// as it is.
    /// </summary>
    private void DecorateActive(SmartReportDto r, Built built, string state)
    {
        if (state is "off" or "tooNew")
        {
            r.Trust = null;
            r.TrustWhy = [];
            return;
        }
        r.Trust = _trust.Trust;
        r.TrustWhy = _trust.Why.ToList();
        r.Cusum = new SmartCusumDto { Coolant = CusumDto(_cusumCoolant), GpuCore = CusumDto(_cusumGpu) };
        r.Trim = new SmartTrimDto
        {
            CoolantK = Math.Round(_trimCoolant.ValueK, 1), GpuK = Math.Round(_trimGpu.ValueK, 1),
            CoolantClamped = _trimCoolant.Clamped, GpuClamped = _trimGpu.Clamped,
        };
        var map = built.Map;
        var all = new List<int>();
        foreach (var grp in r.Groups)
        {
            int gi = map.GroupIndex(grp.Id);
            var role = gi >= 0 ? map.Groups[gi] : null;
            var ranks = new List<int>();
            // When the state is not active, the ranks of non-fixed groups are forced to 0, so they
            // summarise as curves.
            if (role is not null && !role.Fixed)
                foreach (var hid in role.Headers)
                    if (_gates.TryGetValue(hid, out var g)) ranks.Add(state == "active" ? g.Rank : 0);
            grp.Level = role is null || role.Fixed ? "curves" : LevelSummary(ranks);
            // Collects every non-fixed header rank for the overall level at the end.
            all.AddRange(ranks);
            // The deadband multiplier defaults to 1, and the limit-cycle state defaults to "none"
            // when the group has no cycle record.
            grp.DeadbandX = _cycles.TryGetValue(grp.Id, out var cyc) ? cyc.DeadbandMult : 1;
            grp.LimitCycle = cyc?.State ?? "none";
            if (grp.Duo is not null)
            {
                // Kappa is shown only from a usable model whose kappaPull parameter has moved off
                // its prior.
                double? kappa = built.ModelUsable && built.Model?.Params is { } ps
                    && ps.TryGetValue("kappaPull", out var p) && p.Status != "prior" ? p.Value : null;
                grp.Duo.KappaPull = kappa is { } k ? Math.Round(k, 2) : null;
                grp.Duo.KappaState = kappa is { } ks ? RingSync.KappaState(ks) : null;
            }
        }
        foreach (var (hid, ch) in r.Channels)
        {
            if (ch.Reason == "pump") { ch.Why = null; continue; }
            if (!_gates.TryGetValue(hid, out var g))
            {
                // Headers without a gate keep their level; they get an outside reason only when
                // they are not off and the state is not active.
                if (ch.Level != "off" && state != "active") ch.Why = OutsideWhy(state);
            }
            else if (state == "active")
            {
                ch.Level = SmartLevel.Name(LevelOfRank(g.Rank));
                // A reason is shown only below full rank.
                ch.Why = g.Rank == 4 ? null : g.Why;
                if (ch.Reason == "trial") ch.Reason = "active";
                ch.LiteOffsetPct = Math.Round(g.LiteOffsetPct, 1);
                ch.BeatOffsetRpm = g.BeatOffsetRpm is { } beat ? Math.Round(beat) : null;
                // The plan percent is overwritten only when the gate has a positive plan and the
                // channel already reports one.
                if (g.PlanPct > 0 && ch.PlanPct is not null) ch.PlanPct = Math.Round(g.PlanPct, 1);
            }
            else
            {
                ch.Level = "curves";
                ch.Why = OutsideWhy(state);
                ch.LiteOffsetPct = null;
                ch.BeatOffsetRpm = null;
            }
        }
        r.Active = state != "active" ? null : new SmartActiveDto
        {
            Level = LevelSummary(all),
            ActiveLevel = built.Norm.Config.ActiveLevel ?? "auto",
            DayOne = _dayOne ?? new SmartDayOneDto(),
            PromotedAtMs = _promotedAtMs,
        };
    }

    public SmartModel ModelInForce { get { lock (_learnLock) return _modelInForce; } }
    internal Learner LearnedForTests => _learner;
    /// <summary>
    /// Median and maximum of the learn step times, taken from a sorted copy made under the lock.
    /// With 5 samples these are indexes 2 and 4; with none the result is (0,0).
    /// </summary>
    public (double, double) LearnStepMs { get { double[] s; lock (_learnMs) s = _learnMs.OrderBy(x => x).ToArray(); return s.Length == 0 ? (0, 0) : (s[s.Length / 2], s[s.Length - 1]); } }
    public void OnClientConnected() { Interlocked.Exchange(ref _connectCheck, 1); }
    /// <summary>
    /// Non-null only while a learner exists, a model is in force and the learner reports Runs.
    /// </summary>
    public (string Tune, long Epoch, LearnRunState State)? LearnRunSnapshot { get {
        var lr = _learner; var m = ModelInForce;
        return (lr is not null && m is not null && lr.Runs) ? (m.TuneId, m.Epoch, lr.RunState) : null; } }
    /// <summary>
    /// Only stores the requested run; it takes effect wherever _restoreRun is read.
    /// </summary>
    public void RestoreLearnRun(string tuneId, long epoch, LearnRunState state) => _restoreRun = (tuneId, epoch, state);

    /// <summary>A pushed config is ADOPTED with its model unless that model is older than the one
    /// in force at the same tune, in which case the merge rule keeps the learned one.</summary>
    private TordeMexConfig MergeModel(TordeMexConfig cfg, bool record)
    {
        var pushed = cfg.Smart?.Model;
        lock (_learnLock)
        {
            // Choose returns the winning model and a decision name.
            var (model, decision) = ModelMerge.Choose(pushed, _modelInForce);
            // With record false, nothing about the push is remembered or logged; only the model in
            // force is updated.
            if (record) _lastPushedModel = pushed;
            if (decision == "keptNewer" && model is not null)
            {
                // The merged model is not the operator's latest object: the next engine push is
                // the learner's own.
                if (record) Log.Info($"Smart: pushed model e{pushed.Epoch}/r{pushed.Revision} is older than the learned e{model.Epoch}/r{model.Revision} — kept the newer (merge rule)");
                // The pending flag marks that the merged model differs from the pushed one.
                Interlocked.Exchange(ref _mergePending, 1);
                _modelInForce = model;
                return WithModel(cfg, model);
            }
            // In every other case the pushed model, which may be null, becomes the model in force
            // and cfg is returned unchanged.
            _modelInForce = pushed;
        }
        return cfg;
    }

    /// <summary>
    /// Builds a new config that shares every other member with cfg; the model is set on a copy of
    /// Smart, so cfg.Smart keeps its own model.
    /// </summary>
    internal static TordeMexConfig WithModel(TordeMexConfig cfg, SmartModel model)
    {
        var smart = cfg.Smart is null ? null : CopySmart(cfg.Smart);
        if (smart is not null) smart.Model = model;
        return new TordeMexConfig
        {
            SchemaVersion = cfg.SchemaVersion, Engine = cfg.Engine, Channels = cfg.Channels,
            VirtualSensors = cfg.VirtualSensors, Profiles = cfg.Profiles, ProfileRules = cfg.ProfileRules,
            Rig = cfg.Rig, NoiseBudget = cfg.NoiseBudget, AutoTune = cfg.AutoTune,
            Calibrations = cfg.Calibrations, Sentinel = cfg.Sentinel, Smart = smart,
        };
    }

    /// <summary>
    /// Shallow copy: nested objects such as Components and Noise are shared with the source.
    /// </summary>
    internal static SmartConfig CopySmart(SmartConfig s) => new()
    {
        Version = s.Version, Mode = s.Mode, CeilingC = s.CeilingC, Character = s.Character,
        EngageBandC = s.EngageBandC, CpuPolicy = s.CpuPolicy, Components = s.Components,
        Actuators = s.Actuators, Noise = s.Noise, AmbientOverrideC = s.AmbientOverrideC,
        HeaderConfirmations = s.HeaderConfirmations, Model = s.Model, ActiveRequested = s.ActiveRequested,
        FirstDayPrudent = s.FirstDayPrudent, Pressure = s.Pressure,
        ActiveLevel = s.ActiveLevel, PrudentUntilMs = s.PrudentUntilMs, PrudentTuneId = s.PrudentTuneId,
    };

    /// <summary>
    /// A negative learned coolant shift lowers the coolant soft maximum, floored at the policy
    /// value. For example, SoftMaxC 40 with a shift of -3 gives 37. Otherwise the same object is
    /// returned.
    /// </summary>
    private SmartConfig PlanSmart(SmartConfig smart)
    {
        var shift = _learner?.CoolantTargetShiftK ?? 0;
        if (shift >= 0 || smart.Components?.Coolant is null) return smart;
        var effective = CopySmart(smart);
        var comps = smart.Components;
        effective.Components = new SmartComponents
        {
            Cpu = comps.Cpu, Gpu = comps.Gpu, Case = comps.Case,
            Coolant = new SmartCoolantComponent
            {
                SoftMaxC = Math.Max(LearnPolicy.Default.CoolantShiftFloorC, comps.Coolant.SoftMaxC + shift),
                Weight = comps.Coolant.Weight,
            },
        };
        return effective;
    }

    private TimeSpan LocalOffsetAt(long epochMs)
    {
        var custom = _opt.LocalOffset; // a consumer-supplied resolver is authoritative
        // A resolver that throws is treated as UTC.
        if (custom is not null) { try { return custom(epochMs); } catch { return TimeSpan.Zero; } }
        try { return TimeZoneInfo.Local.GetUtcOffset(DateTimeOffset.FromUnixTimeMilliseconds(epochMs)); }
        catch { return TimeSpan.Zero; } // unresolvable — founded in UTC
    }

    private void QuietStep(Built built, long nowMs, long epochNow)
    {
        // Without a custom resolver, the cached time-zone data is cleared at most every 10 minutes
        // so that zone or daylight-saving changes are picked up.
        if (_opt.LocalOffset is null && (_tzClearedMs == long.MinValue || nowMs - _tzClearedMs >= 10 * 60000L))
        {
            try { TimeZoneInfo.ClearCachedData(); } catch { }
            _tzClearedMs = nowMs;
        }
        if (_lastStepEpoch != long.MinValue && !_clockJumpLogged)
        {
            // Compares wall-clock progress with monotonic progress. For example, 1 s of monotonic
            // time against 61 min of wall time logs a 60 min jump.
            var d = epochNow - _lastStepEpoch; var m = nowMs - _lastStepMono;
            if (Math.Abs(d - m) > 5 * 60000L)
            {
                _clockJumpLogged = true; // once per session, so an hour change does not become a log flood
                Log.Warn($"Smart: the wall clock jumped by {(d - m) / 60000L} min — quiet hours follow the new time");
            }
        }
        _lastStepEpoch = epochNow; _lastStepMono = nowMs;
        var noise = built?.Norm.Config.Noise;
        var q = noise?.QuietHours;
        // The quiet fields are reset every step, so they stay off unless quiet hours are enabled
        // and active.
        _quietActive = false; _quietUntil = 0; _quietEffCap = null; _quietInfeasible = false;
        if (built is null || built.Norm.TooNew || q is null || !q.Enabled) return;
        var (active, until) = QuietHours.ActiveAt(q, epochNow, LocalOffsetAt);
        _quietActive = active; _quietUntil = until;
    }

    /// <summary>
    /// Relies on _quietActive from QuietStep. For example, a user cap of 38 and a quiet cap of 32
    /// give 32, and with no user cap the quiet cap alone applies.
    /// </summary>
    private double? StepCap(Built built, SmartConfig smart, IReadOnlyDictionary<string, FixedKnob> fixedIn)
    {
        var user = Planner.UserCapDba(built.Cfg, smart);
        if (!_quietActive || smart.Noise?.QuietHours is not { } q) return user;
        var (effCap, infeasible) = Planner.EffectiveQuietCap(built.Tables, new PlanInput { Fixed = fixedIn }, q.CapDba);
        _quietEffCap = effCap; _quietInfeasible = infeasible;
        return Math.Min(user ?? double.PositiveInfinity, effCap); // the NEARER of the two caps
    }

    private void CaptureLearnRow(RowView r)
    {
        if (_learnOff || !_opt.Learning) return;
        // The row is copied so that later reuse of r does not change the stored sample.
        var row = new RowView();
        CopyRow(r, row);
        _learnRows.Add(new LearnRow(row, _cpuEma.Value, _gpuEma.Value));
        // Only the newest 2400 rows are kept.
        if (_learnRows.Count > 2400) _learnRows.RemoveRange(0, _learnRows.Count - 2400);
    }
}
