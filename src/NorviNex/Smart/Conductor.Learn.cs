using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorviNex.Smart;

/// <summary>One engine run's Smart brain. This part covers the step's online learning, which
/// folds the step's rows into samples and republishes the learned model. It also holds the
/// learner and quiet-hours reports and the generation types the step reads as a whole.</summary>
public sealed partial class Conductor : IDisposable
{
    private static readonly int KCpuPower = KindIndex("cpuPower");
    private static readonly int KGpuPower = KindIndex("gpuPower");
    private static readonly int KCoolant = KindIndex("coolant");
    private static readonly int KTctl = KindIndex("tctl");
    private static readonly int KGpuCore = KindIndex("gpuCore");

    private static readonly string[] ComponentKind = { "tctl", "coolant", "gpuCore", "gpuHotspot", "gpuMemory", "case" };

    /// <summary>The learner's identity. It is built from the fingerprint, tune, epoch, parameters and
    /// learn settings. The result is serialized canonically unless the legacy form is pinned for tests.</summary>
    internal static string LearnerKeyOf(SmartModel m)
    {
        var r = new
        {
            fp = m.Fingerprint, t = m.TuneId, ep = m.Epoch, pa = m.Params, l = m.Learn,
        };
        // The canonical form sorts object keys, so the same settings give the same key whatever
        // order their properties were written in.
        return LegacyLearnerKeyForTests
            ? JsonSerializer.Serialize(r, Json.Options)
            : Canonical(JsonSerializer.SerializeToNode(r, Json.Options))?.ToJsonString() ?? "";
    }

    /// <summary>Canonical form: object keys sort ordinally, and arrays keep their order.</summary>
    internal static JsonNode? Canonical(JsonNode? n)
    {
        switch (n)
        {
            case JsonObject o:
                var s = new JsonObject();
                // Keys are sorted ordinally so the order does not depend on the current culture.
                foreach (var kv in o.OrderBy(kv => kv.Key, StringComparer.Ordinal)) s[kv.Key] = Canonical(kv.Value);
                return s;
            case JsonArray a:
                var t = new JsonArray();
                foreach (var x in a) t.Add(Canonical(x));
                return t;
            default:
                // Leaf values are deep-cloned because a JsonNode can have only one parent, and
                // adding the source's own node to the new tree would throw.
                return n?.DeepClone();
        }
    }

    private void LearnStep(Built built, long nowMs, long epochNow, string state,
                           SentinelReportDto? sen, List<SmartEvent> events,
                           List<(SmartModel model, string reason)> emissions)
    {
        // Timing is recorded in the finally block, so failed steps count too. Only the latest
        // StatsMax timings are kept.
        var w = Stopwatch.StartNew();
        try { LearnStepBody(built, nowMs, epochNow, state, sen, events, emissions); return; }
        catch (Exception ex)
        {
            _learnExc.Enqueue(nowMs);
            while (_learnExc.Count > 0 && nowMs - _learnExc.Peek() > LearnPolicy.Default.BreakerWindowMs) _learnExc.Dequeue();
            // The warning is rate-limited. Failures in between are still counted.
            if (nowMs - _learnExcLogMs >= LearnPolicy.Default.ExceptionLogEveryMs)
            {
                _learnExcLogMs = nowMs;
                Log.Warn($"Smart: learning step failed ({ex.GetType().Name}: {ex.Message}) — this step's learning dropped");
            }
            // The `!_learnOff` test makes the trip, and its log line, happen only once.
            if (_learnExc.Count >= LearnPolicy.Default.BreakerExceptions && !_learnOff)
            {
                // Latched for this engine run: the learner turns off, the applied model stays,
                // and control is not affected.
                _learnOff = true; _learnState = "error"; _learnWhy = null;
                Log.Warn($"Smart: learning off for this engine run ({_learnExc.Count} errors in 10 min); the applied model stays, control is not affected");
            }
            // The failed step's rows are discarded so they are not folded in on the next step.
            _learnRows.Clear();
        }
        finally { lock (_learnMs) { _learnMs.Enqueue(w.Elapsed.TotalMilliseconds); while (_learnMs.Count > StatsMax) _learnMs.Dequeue(); } }
    }

    private void LearnStepBody(Built built, long nowMs, long epochNow, string state,
                               SentinelReportDto? sen, List<SmartEvent> events,
                               List<(SmartModel model, string reason)> emissions)
    {
        // Rows are dropped even while off, so they do not pile up. A breaker trip keeps its
        // "error" state instead of being reported as "mode".
        if (_learnOff || !_opt.Learning) { _learnRows.Clear(); if (!_learnOff) { _learnState = "off"; _learnWhy = "mode"; } return; }
        if (_opt.LearnFaultForTests?.Invoke() ?? false) throw new InvalidOperationException("learner fault (test seam)");

        var model = built?.Model;
        // A missing learn block passes the version test, because a null Version compares false.
        var skip = built is null || built.Norm.TooNew
            ? "mode"
            : built.Norm.RunMode is not ("trial" or "active") ? "mode"
            : model is null || !built.ModelUsable ? "noModel"
            : model.Learn?.Version > 1 ? "tooNew"
            : null;
        if (skip is not null || model is null)
        {
            // Clearing the learner here means the next eligible step builds a fresh one.
            _learnRows.Clear(); _learner = null; _learnerKey = "";
            _learnState = "off"; _learnWhy = skip; return;
        }

        var key = LearnerKeyOf(model);
        if (_learner is null || key != _learnerKey)
        {
            // The sample builder keeps its history only when the lineage is unchanged.
            // That test must run BEFORE the swap: once _learner is reassigned it is always false.
            bool knownLineage = _learner is not null
                && _learnerLineage == $"{model.Fingerprint}|{model.TuneId}|{model.Epoch}";
            _learner = new Learner(model, _opt.LearnPolicy ?? LearnPolicy.Default, GeometryOf(built), epochNow);
            _learnerKey = key;
            _learnerLineage = $"{model.Fingerprint}|{model.TuneId}|{model.Epoch}";
            // This is the baseline that the applied-values branch below compares against.
            _learnAppliedSeen = _learner.AppliedVersion;
            // A new lineage marks a discontinuity, so no sample spans the old and new models.
            if (!knownLineage) { _learnBuilder.Reset(); _learnDisc = true; }
            // Saved run state is restored only when its tune and epoch match the model.
            if (_restoreRun is { } rr && rr.TuneId == model.TuneId && rr.Epoch == model.Epoch)
                _learner.RestoreRun(rr.State, epochNow);
            if (_learner.Runs) Log.Info($"Smart: learning on {model.TuneId} e{model.Epoch}/r{model.Revision} — {string.Join(", ", _learner.Learnable)}");
        }
        var learner = _learner;
        if (!learner.Runs) { _learnRows.Clear(); _learnState = "off"; _learnWhy = "noModel"; return; }
        // The context is rebuilt only when the Built instance changes.
        if (!ReferenceEquals(_learnCtxFor, built)) { _learnCtx = ContextOf(built); _learnCtxFor = built; learner.Health.SetHeaders(_learnCtx.HealthHeaders); }

        // Trial and active both count as "live", so moving between them is not a discontinuity.
        // Any other change of state is one.
        var runState = state is "trial" or "active" ? "live" : state;
        if (runState != _prevLearnRunState) { _learnDisc = true; _prevLearnRunState = runState; }
        var floor = sen is { State: "floor" };
        var fault = false;
        try
        {
            // Only fights on this surface's own headers count.
            var fights = _opt.Fights?.Invoke();
            // Any single owned header in a fight marks the whole step as a fault.
            if (fights is not null) foreach (var id in fights) if (built.OwnedSet.Contains(id)) { fault = true; break; }
        }
        catch { /* tracker fault → no fight known */ }
        var built2 = _learnBuilder.From(_learnRows, _learnCtx, floor, fault, _learnDisc, null);
        _learnRows.Clear();
        // The discontinuity flag is cleared only once a sample has been built, so it survives
        // steps that yield no samples.
        if (built2.Count > 0) _learnDisc = false;
        // The CUSUM state is handed over before the samples are pushed, so those samples see it.
        learner.SetCusum(_cusumCoolant.State, _cusumGpu.State);
        foreach (var s in built2) learner.Push(s);
        foreach (var e in learner.TakeEvents()) events.Add(e);
        var sends = learner.TakeEmissions();
        _learnState = learner.State; _learnWhy = learner.Why;
        // At most one model goes out per step. Its reason is picked by priority: relearn, then
        // rollover, then finding, then witness.
        var mergeTrig = sends.Count == 0 ? null
            : sends.Any(x => x.Item1 == "relearn") ? "relearn"
            : sends.Any(x => x.Item1 == "rollover") ? "rollover"
            : sends.Any(x => x.Item1 == "finding") ? "finding" : "witness";

        {
            // A connect check arms a merge when the applied model is newer than the last one
            // pushed in the same lineage; the merge fires at most once per emit interval.
            if (Interlocked.Exchange(ref _connectCheck, 0) == 1)
            {
                lock (_learnLock)
                    if (_modelInForce is { } applied && _lastPushedModel is { } pushed
                        && ModelMerge.SameLineage(applied, pushed) && ModelMerge.Newer(applied, pushed))
                        Interlocked.Exchange(ref _mergePending, 1);
            }
            // The pending merge is consumed every step. When a learner emission wins or the
            // interval has not passed, that merge is dropped rather than kept for later.
            var connectMerge = Interlocked.Exchange(ref _mergePending, 0) == 1;
            // The interval is tracked per fingerprint and tune, so a new epoch in the same tune
            // shares the last emit time.
            if (mergeTrig is null && connectMerge
                && (!_mergeEmitAt.TryGetValue($"{model.Fingerprint}|{model.TuneId}", out var lastEmit)
                    || nowMs - lastEmit >= LearnPolicy.Default.MergeEmitEveryMs))
            {
                _mergeEmitAt[$"{model.Fingerprint}|{model.TuneId}"] = nowMs;
                mergeTrig = "merge";
            }
        }
        if (mergeTrig is not null)
        {
            // The learner's model goes out at rev+1 and the current time. It is built before the
            // lock and swapped under it.
            var pushed = learner.ToModel(model);
            // The revision counts from the generation's model, so 7 goes out as 8.
            pushed.Revision = model.Revision + 1;
            pushed.Source = "online";
            pushed.UpdatedAt = epochNow;
            // The in-force model is swapped under the same lock that the connect check and
            // LearnDto read it under.
            lock (_learnLock) _modelInForce = pushed;
            emissions.Add((pushed, mergeTrig));
            // Rebuild from the pushed model, then key the learner to it.
            RebuildForModel(built, pushed);
            // The learner is keyed to the model it just pushed, so the next step does not read its
            // own revision as a new model and rebuild the learner.
            _learnerKey = LearnerKeyOf(pushed);
            _learnAppliedSeen = learner.AppliedVersion;
        }
        else if (learner.AppliedVersion != _learnAppliedSeen)
        {
            // The learner's applied values changed, so rebuild from them.
            _learnAppliedSeen = learner.AppliedVersion;
            RebuildForModel(built, learner.ToModel(model));
        }
    }

    /// <summary>Rebuild the current generation under a replaced model. The parked settings are
    /// swapped too when they are the ones the generation was built from.</summary>
    private void RebuildForModel(Built built, SmartModel m)
    {
        var parked = _latest;
        var adjusted = new Parked { Cfg = WithModel(built.Cfg, m), Owned = built.Owned, ConfigSeq = built.Active.ConfigSeq };
        var next = BuildFor(adjusted);
        _built = next;
        // Parked settings are replaced only when they are still the exact instance this generation
        // was built from. Newer parked settings are left alone.
        if (parked is not null && ReferenceEquals(parked.Cfg, built.Cfg)) _latest = adjusted;
        // This forces ContextOf to run again against the new generation on the next step.
        _learnCtxFor = null; // built context is keyed to the old Built
        Log.Info($"Smart: learned model r{m.Revision} in force ({string.Join(", ", (_learner?.Applied ?? new Dictionary<string, double>()).Select(kv => $"{kv.Key} {kv.Value.ToString("0.####", CultureInfo.InvariantCulture)}"))})");
    }

    /// <summary>
    /// A header with no start duty falls back to 20 %.
    /// </summary>
    private static LearnGeometry GeometryOf(Built b) => Learner.GeometryOf(b.Map, PlantModel.Priors(b.Cfg, b.Map), h =>
        b.Active.StartPct.TryGetValue(h, out var sp) ? sp : 20);

    private static List<string> RadHeadersOf(RoleMap map)
    {
        var set = new List<string>();
        foreach (var g in map.LoopGroups)
        {
            var i = map.GroupIndex(g);
            if (i < 0) continue;
            // Duplicates across loop groups are skipped, and first-seen order is kept.
            foreach (var h in map.Groups[i].Headers) if (!set.Contains(h)) set.Add(h);
        }
        return set;
    }

    private LearnContext ContextOf(Built b)
    {
        var map = b.Map;
        var m = b.Model;
        var basePriors = PlantModel.Priors(b.Cfg, map);
        var priors = basePriors;
        // Priors take in the baseline model's values as well as those in force.
        if (m is not null) { var bm = Learner.BaseModelOf(m); priors = PlantModel.PriorsWith(priors, bm); } // the baseline model's values too, not just the in-force ones
        var radH = RadHeadersOf(map);
        var gpuH = map.Groups.Where(g => g.Kind == "gpu").SelectMany(g => g.Headers).Distinct().ToList();
        var pumpH = b.Active.Pumps.ToList();
        var cfg = b.Norm.Config;
        var notDriven = new HashSet<string>(StringComparer.Ordinal);
        foreach (var h in radH.Concat(gpuH).Concat(pumpH))
        {
            var excluded = cfg.Actuators.TryGetValue(h, out var o) && o is { Excluded: true };
            // An excluded pump still counts as driven. Any other excluded or unowned header does
            // not.
            if (!b.OwnedSet.Contains(h) || (excluded && !b.Active.Pumps.Contains(h))) notDriven.Add(h);
        }
        // Each channel's calibration curve is collected. Owned channels with a curve also get a
        // health header.
        var calib = new Dictionary<string, IReadOnlyList<RpmPoint>>(StringComparer.Ordinal);
        var baseHealth = new List<HealthHeader>();
        foreach (var ch in b.Cfg.Channels ?? new List<ChannelConfig>())
        {
            if (ch is null || string.IsNullOrEmpty(ch.ChannelId)) continue;
            var cal = ch.Calibration?.RpmCurve ?? new List<RpmPoint>();
            // Curves with fewer than two points are ignored for calibration and give no health
            // header.
            if (cal.Count >= 2) calib[ch.ChannelId] = cal;
            if (!b.OwnedSet.Contains(ch.ChannelId) || cal.Count < 2) continue;
            var pump = b.Active.Pumps.Contains(ch.ChannelId);
            // A pump's user duty is its curve's mean.
            double? user = pump && ch.Curve?.Points is { Count: > 0 } curve ? curve.Average(p => p.PwmPct) : null;
            baseHealth.Add(new HealthHeader
            {
                Id = ch.ChannelId, Pump = pump,
                MinStartPct = ch.Calibration.StartDuty > 0 ? ch.Calibration.StartDuty : (ch.Output?.MinStartPct ?? 20),
                Curve = cal, UserDutyPct = user,
            });
        }
        return new LearnContext
        {
            Map = map, BasePriors = priors, RadIntake = PlantModel.RadIntakeOf(map),
            RadHeaders = radH, GpuHeaders = gpuH, PumpHeaders = pumpH,
            NotDriven = notDriven, Owned = b.OwnedSet, Calibration = calib,
            Column = _ring is { } r ? new Dictionary<string, int>(r.ChannelIndex, StringComparer.Ordinal) : new(StringComparer.Ordinal),
            HealthHeaders = baseHealth, AmbientOverrideC = cfg.AmbientOverrideC, ModelUsable = b.ModelUsable, TickHz = _ring?.TickHz ?? 4,
        };
    }

    /// <summary>The learner block for this step's report. It holds only the state, reason and
    /// model stamp when no learner is running.</summary>
    private SmartLearnRuntimeDto LearnDto(Built? built)
    {
        // Non-finite values are reported as null rather than rounded.
        double? R(double? v, int digits) => v is { } g && double.IsFinite(g) ? Math.Round(g, digits) : null;
        var l = _learner;
        var model = built?.Model;
        var dto = new SmartLearnRuntimeDto
        {
            State = _learnState, Why = _learnWhy, Revision = model?.Revision ?? 0, Epoch = model?.Epoch ?? 0,
        };
        lock (_learnLock)
        {
            // This uses the same test as the connect check, so the report shows when a merge would
            // be armed.
            if (_modelInForce is { } applied && _lastPushedModel is { } pushed
                && ModelMerge.SameLineage(applied, pushed) && ModelMerge.Newer(applied, pushed))
                dto.NewerUnsent = true;
        }
        if (l is null || !l.Runs) return dto;
        dto.SamplesToday = l.SamplesToday;
        dto.LastUpdateMs = l.LastUpdateMs;
        dto.DayCount = l.Day.Count;
        dto.WitnessQualified = l.Witness.Qualified;
        var prop = l.Proposal;
        foreach (var kv in l.Applied)
        {
            if (!l.Learnable.Contains(kv.Key)) continue;
            double? b0 = l.Base.Values.TryGetValue(kv.Key, out var bv) ? bv : null;
            prop.TryGetValue(kv.Key, out var p);
            var e = new SmartLearnParamDto
            {
                Value = Math.Round(kv.Value, 5),
                Base = b0 is { } b ? Math.Round(b, 5) : null,
                Pct = b0 is { } b2 && b2 != 0 && kv.Key is not ("tAmbC" or "m") ? Math.Round((kv.Value / b2 - 1) * 100, 2) : null,
                Proposal = p is not null && double.IsFinite(p.Value) ? Math.Round(p.Value, 5) : null,
                Sigma = p is not null && double.IsFinite(p.Sigma) ? Math.Round(p.Sigma, 5) : null,
            };
            dto.Params[kv.Key] = e;
        }
        dto.Relearn = l.Relearn;
        dto.Frozen = l.Frozen.ToList();
        dto.Findings = l.Findings.ToList();
        dto.CoolantTargetShiftK = l.CoolantTargetShiftK;
        var (g, rw, rg, tAmb) = l.HealthValues();
        var (rat, rpm, pumpRatio, pumpRpm) = l.Health.Snapshot();
        dto.Health = new SmartLearnHealthDto
        {
            Valid = g is not null || rw is not null || rat.Count > 0 || pumpRatio is not null,
            GRefWPerK = R(g, 2), RDwKPerW = R(rw, 4), RGRefKPerW = R(rg, 4), TAmbC = R(tAmb, 1),
            FanRatio = new(rat.Select(kv => new KeyValuePair<string, double>(kv.Key, Math.Round(kv.Value, 3))), StringComparer.Ordinal),
            FanRpmAt60 = new(rpm.Select(kv => new KeyValuePair<string, double>(kv.Key, Math.Round(kv.Value))), StringComparer.Ordinal),
            PumpRatio = R(pumpRatio, 3), PumpRpmAtDuty = R(pumpRpm, 0),
        };
        return dto;
    }

    // ---- Quiet hours ----

    /// <summary>The quiet-hours object this surface's step reports. It is null when the surface
    /// runs no quiet hours at all (clear, or Enabled = false). The next start is found through
    /// the <see cref="LocalOffsetAt"/> seam.</summary>
    private SmartQuietRuntimeDto? QuietDto(Built? built, long epochNow)
    {
        var q = built?.Norm.Config.Noise?.QuietHours;
        if (built is null || built.Norm.TooNew || q is null || !q.Enabled) return null;
        return new SmartQuietRuntimeDto
        {
            Enabled = true,
            Active = _quietActive,
            CapDba = q.CapDba,
            EffectiveCapDba = _quietActive ? Math.Round(_quietEffCap ?? q.CapDba, 1) : null,
            CapInfeasible = _quietActive && _quietInfeasible,
            From = q.From,
            To = q.To,
            UntilMs = _quietActive ? _quietUntil : null,
            NextMs = !_quietActive && QuietHours.NextStart(q, epochNow, LocalOffsetAt) is { } n and > 0 ? n : null,
        };
    }

    /// <summary>One generation of everything derived from a settings snapshot, swapped as a whole.</summary>
    private sealed class Built
    {
        public double BuildMs;                       // this generation's build time
        public SmartModel? Model;
        public bool ModelUsable;
        public string? ModelWhy;
        public TordeMexConfig Cfg = new();
        public SmartNormalized Norm = new();
        public RoleMap Map = new();
        public SmartPriors Priors = new();
        public PlantTables Tables = new();
        public List<string> Owned = new();
        public HashSet<string> OwnedSet = new(StringComparer.Ordinal);
        public ActiveTables Active = new();
        public Built() { }
    }

    /// <summary>The settings the next generation should be built from, with their sequence.</summary>
    private sealed class Parked
    {
        public TordeMexConfig Cfg = new();
        public List<string> Owned = new();
        public long ConfigSeq;
    }

    /// <summary>Running count, sum and sum of squares, plus the latest value.</summary>
    private sealed class ResStat { public int N; public double Sum, SumSq; public double? Last; }

    /// <summary>Per-header tables the step reads, swapped as a whole with their Built.</summary>
    private sealed class ActiveTables
    {
        public Dictionary<string, ImmutableArray<double>> RpmAtDuty = new(StringComparer.Ordinal);
        public Dictionary<string, ImmutableArray<double>> WeakMinPctAt = new(StringComparer.Ordinal);
        public Dictionary<string, string> DuoStrongOf = new(StringComparer.Ordinal);
        public Dictionary<string, IReadOnlyList<string>> Serves = new(StringComparer.Ordinal);
        public Dictionary<string, double> StartPct = new(StringComparer.Ordinal);
        public Dictionary<string, ChannelConfig> Channel = new(StringComparer.Ordinal);
        public HashSet<string> Pumps = new(StringComparer.Ordinal);
        public long ConfigSeq;
    }
}
