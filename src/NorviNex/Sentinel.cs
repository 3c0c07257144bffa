using System.Globalization;

namespace NorviNex;

/// <summary>
/// The sensor sentinel. Once per service tick, <see cref="Step"/> binds the configured sensors,
/// classifies their quality, watches fans and pumps for failure, runs the guard latch and computes
/// the per-channel floors. It returns that tick's events and report.
/// </summary>
public sealed class Sentinel
{
    /// <summary>
    /// The latest config the service hands over, coalesced: only the newest pending object is kept
    /// and it is swapped in at the start of a Step, never in the middle of one. The file watcher
    /// reloads on its own thread and calls SetConfig directly.
    /// </summary>
    private TordeMexConfig? _pending;

    /// <summary>
    /// This is an int rather than a bool so Interlocked can set and consume it. Several OnResume
    /// calls between Steps count as one.
    /// </summary>
    private int _resumePending;
    /// <summary>False until a config has arrived; SetConfig sets _pending itself so the same swap handles
    /// both the first load and later ones.</summary>
    private bool _configured;
    private TordeMexConfig _cfg = new();
    private SentinelConfig _sc = new();

    /// <summary>The binding per kind, bound or not (an unbound entry keeps the reason for the report).</summary>
    private readonly Dictionary<string, SentinelBinding> _bindings = new(StringComparer.Ordinal);

    /// <summary>Classifier per bound kind.</summary>
    private readonly Dictionary<string, SensorClassifier> _cls = new(StringComparer.Ordinal);

    /// <summary>
    /// Per channel the sentinel needs: its pump flag, its serves list, and the tach paired with it.
    /// Rebuilt on every config change.
    /// </summary>
    private readonly Dictionary<string, ChannelInfo> _channels = new(StringComparer.Ordinal);

    /// <summary>A channel the sentinel watches for failure, plus what the service knows about it.</summary>
    private sealed class ChannelInfo
    {
        public string Id = "";
        public bool IsPump;
        public List<string> Serves = new();
        public bool ServesAuto = true;
        public string? TachId;
        public double MinRun = 20;
        public double StartPct = 20;
        public List<RpmPoint> Curve = new();
    }

    private readonly GuardLatch _guard = new();
    private readonly FanWatch _watch = new();
    /// <summary>
    /// Half of long.MinValue keeps "now - _lastBindMs" from overflowing, while still reading as
    /// "long ago" on the first tick. The same sentinel value is used for the log timers below.
    /// </summary>
    private long _lastBindMs = long.MinValue / 2;

    /// <summary>Floor latches and their transition bookkeeping, per constraint kind.</summary>
    private readonly Dictionary<string, bool> _floorOn = new(StringComparer.Ordinal);
    private readonly HashSet<string> _floorLatched = new(StringComparer.Ordinal);
    private readonly Dictionary<string, HashSet<string>> _floorChannels = new(StringComparer.Ordinal);
    private readonly Dictionary<string, bool> _floorLogged = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _floorLogMs = new(StringComparer.Ordinal);
    /// <summary>Guard triggers whose sensor is gone, already logged once (so the log does not spam).</summary>
    private readonly HashSet<string> _blindTriggerLogged = new(StringComparer.Ordinal);
    /// <summary>Per constraint kind: last known "implausible" latch, for transition events.</summary>
    private readonly Dictionary<string, bool> _implausible = new(StringComparer.Ordinal);
    /// <summary>Quality transitions already logged, per kind, and when — so the logs explain why,
    /// without spamming: one line per change, never more often than every 10 s per kind.</summary>
    private readonly Dictionary<string, string> _loggedState = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _lastLogMs = new(StringComparer.Ordinal);

    public Func<long, List<SentinelInjectionDto>>? InjectedProvider;

    public IReadOnlyCollection<string> WantedIds => _wanted;
    public IReadOnlyCollection<string> BoundIds => _boundIds;
    public IReadOnlyCollection<string> TachIds => _tachIds;
    /// <summary>
    /// These arrays are replaced, never mutated, by PublishIds. They are read through the
    /// properties, possibly from other threads.
    /// </summary>
    private volatile string[] _wanted = Array.Empty<string>();
    private volatile string[] _boundIds = Array.Empty<string>();
    private volatile string[] _tachIds = Array.Empty<string>();

    /// <summary>Called by the service when the file watcher reloads.</summary>
    public void SetConfig(TordeMexConfig cfg) => Volatile.Write(ref _pending, cfg ?? new TordeMexConfig());

    /// <summary>Called by the service's producer when sampling resumes, so the classifiers and the fan
    /// watch start again from fresh evidence rather than pre-sleep history. Consumed at the start of a Step.</summary>
    public void OnResume() => Interlocked.Exchange(ref _resumePending, 1);

    // ---- binding --------------------------------------------------------------------------------

    private void ApplyConfig(TordeMexConfig cfg, IReadOnlyList<SensorMeta> catalog, long now)
    {
        _cfg = cfg;
        _sc = cfg.Sentinel ?? new SentinelConfig();
        _configured = true;

        var per = _sc.Sensors ?? new SentinelSensorBindings();
        foreach (var p in SentinelPolicy.Kinds)
        {
            var b = SentinelBinder.Bind(p.Kind, SentinelPolicy.BindingOf(per, p.Kind), catalog);
            SetBinding(p.Kind, b, now);
            LogBinding(p.Kind, b);
        }

        // Channels: need pump flags and serves, which only the config knows.
        var pumps = SentinelBinder.PumpIds(cfg);
        _channels.Clear();
        foreach (var ch in cfg.Channels ?? new List<ChannelConfig>())
        {
            // Null entries, entries without an id, and repeated ids are skipped. The first entry
            // for an id wins.
            if (ch is null || string.IsNullOrEmpty(ch.ChannelId) || _channels.ContainsKey(ch.ChannelId)) continue;
            var (serves, auto) = SentinelBinder.Serves(cfg, ch.ChannelId, pumps);
            var cal = ch.Calibration ?? new();
            _channels[ch.ChannelId] = new ChannelInfo
            {
                Id = ch.ChannelId,
                IsPump = pumps.Contains(ch.ChannelId),
                Serves = serves,
                ServesAuto = auto,
                MinRun = MarginFloor.MinRun(ch.Output),
                StartPct = cal.StartDuty > 0 ? cal.StartDuty : (ch.Output?.MinStartPct ?? 20),
                Curve = (cal.RpmCurve ?? new()).Where(p => p is not null).ToList(),
                TachId = SentinelBinder.PairTach(ch.ChannelId, catalog),
            };
        }
        // Pumps missing from the channel list still get their tach watched.
        foreach (var pumpId in pumps)
        {
            if (_channels.ContainsKey(pumpId)) continue;
            // Pumps added here have no serves, curve or calibration of their own, so they get only
            // the watch and no margin floor.
            _channels[pumpId] = new ChannelInfo { Id = pumpId, IsPump = true, TachId = SentinelBinder.PairTach(pumpId, catalog) };
        }

        // This runs after the rebuild and the pump additions above, so the watch is given the
        // final channel set.
        _watch.Retain(_channels.Keys);
        _lastBindMs = now;
        PublishIds();
    }

    private void SetBinding(string kind, SentinelBinding b, long now)
    {
        _bindings[kind] = b;
        if (b.Id is null) { _cls.Remove(kind); return; }
        // Re-binding to the same sensor id keeps the existing classifier and its filter history.
        // Only a different id gets a fresh classifier, which starts its own warm-up at now.
        if (_cls.TryGetValue(kind, out var existing) && existing.Id == b.Id) return; // same sensor: keep its history
        _cls[kind] = new SensorClassifier(SentinelPolicy.Of(kind), b.Id, b.Auto, now);
    }

    private static void LogBinding(string kind, SentinelBinding b)
    {
        if (b.Id is not null) Log.Info($"Sentinel: {kind} = {b.Id} (\"{b.Name ?? "?"}\", {(b.Auto ? "auto" : "explicit")})");
        else Log.Info($"Sentinel: {kind} unbound ({b.Why})");
    }

    /// <summary>Whether anything computed from the catalog is still missing — decides when to re-bind.</summary>
    private bool NeedsRebind()
    {
        var per = _sc.Sensors ?? new SentinelSensorBindings();
        foreach (var p in SentinelPolicy.Kinds)
        {
            if (SentinelPolicy.BindingOf(per, p.Kind) is null && !_cls.ContainsKey(p.Kind)) return true;
        }
        // A channel with no paired tach keeps this true, so RebindAuto retries every 10 s for as
        // long as it stays unpaired.
        return _channels.Values.Any(c => c.TachId is null);
    }

    /// <summary>Bind only what was left to Auto, and only what is still unbound.</summary>
    private void RebindAuto(IReadOnlyList<SensorMeta> catalog, long now)
    {
        _lastBindMs = now;
        var per = _sc.Sensors ?? new SentinelSensorBindings();
        foreach (var p in SentinelPolicy.Kinds)
        {
            // Kinds with an explicit binding are never re-bound automatically, even while that
            // binding is unresolved.
            if (SentinelPolicy.BindingOf(per, p.Kind) is not null) continue;   // explicit: never wander
            if (_cls.ContainsKey(p.Kind)) continue;                            // already bound
            var b = SentinelBinder.Bind(p.Kind, null, catalog);
            // A kind that still finds nothing keeps its earlier unbound entry and reason, and is
            // not logged again.
            if (b.Id is null) continue;
            SetBinding(p.Kind, b, now);
            LogBinding(p.Kind, b);
        }
        foreach (var c in _channels.Values)
            if (c.TachId is null) c.TachId = SentinelBinder.PairTach(c.Id, catalog);
        PublishIds();
    }

    private void PublishIds()
    {
        // One sensor can serve several kinds or be both bound and a tach, hence Distinct. Each
        // array is built whole and then assigned, so readers of the volatile fields always see a
        // complete array.
        var bound = _cls.Values.Select(c => c.Id).Distinct(StringComparer.Ordinal).ToArray();
        var tachs = _channels.Values.Select(c => c.TachId).Where(t => t is not null).Select(t => t!)
            .Distinct(StringComparer.Ordinal).ToArray();
        _boundIds = bound;
        _tachIds = tachs;
        _wanted = bound.Concat(tachs).Distinct(StringComparer.Ordinal).ToArray();
    }

    // ---- one tick -------------------------------------------------------------------------------

    public SentinelOutput Step(SentinelFrame frame, SentinelFacts facts)
    {
        frame ??= new SentinelFrame();
        facts ??= new SentinelFacts();
        long now = frame.NowMs, epoch = frame.EpochMs;
        // The period is at least 1 ms, even when the frame carries zero or a negative value.
        int period = Math.Max(1, frame.PeriodMs);
        var catalog = frame.Catalog ?? Array.Empty<SensorMeta>();
        var events = new List<SentinelEvent>();

        // Taking the pending config and clearing it in one atomic step means a SetConfig that
        // lands mid-Step is never lost. It is applied at the start of the next Step, and only the
        // newest object survives.
        var pending = Interlocked.Exchange(ref _pending, null);
        // A first tick with nothing pending still applies a default config, so bindings and
        // channels exist from the start. Auto re-binding runs at most once every 10 s, and only
        // while something is still unbound.
        if (pending is not null) ApplyConfig(pending, catalog, now);
        else if (!_configured) ApplyConfig(new TordeMexConfig(), catalog, now);
        else if (now - _lastBindMs >= 10_000 && NeedsRebind()) RebindAuto(catalog, now);

        // The flag is cleared as it is read, so each resume resets the classifiers and the watch
        // exactly once. The guard is told about the resume but keeps its latch.
        if (Interlocked.Exchange(ref _resumePending, 0) == 1)
        {
            foreach (var c in _cls.Values) c.ResetForResume(now);
            _watch.Reset();
            _guard.OnResume(now);
            Log.Info("Sentinel: power resume — filters, timers and the fan watch restart (10 s warm-up); the guard latch is kept.");
        }

        bool en = _sc.Enabled;

        // Ingest first, resolve the context kinds, add cross-sensor causes, then resolve the constraints.
        foreach (var c in _cls.Values)
            c.Ingest(frame.Samples.TryGetValue(c.Id, out var s) ? s : null, now, period);
        // Order matters here. Context kinds (power) must be resolved before CrossCauses reads them
        // through Usable. Constraint kinds are resolved only after CrossCauses, so the causes it
        // adds count in this same tick.
        foreach (var c in _cls.Values) if (!c.Policy.Constraint) c.Resolve(now);
        CrossCauses(now);
        foreach (var c in _cls.Values) if (c.Policy.Constraint) c.Resolve(now);

        QualityTransitions(now, epoch, events);

        // The watch compares each tach with the duty last written to its channel.
        var watchIn = new List<WatchInput>(_channels.Count);
        foreach (var ch in _channels.Values)
        {
            double? rpm = null;
            // Only a present, fresh, finite tach sample counts. Otherwise the watch gets no rpm
            // for the channel this tick.
            if (ch.TachId is not null && frame.Samples.TryGetValue(ch.TachId, out var ts) && ts.Present && ts.Fresh
                && ts.Value is { } tv && double.IsFinite(tv))
                rpm = tv;
            // A channel never written to passes null rather than zero.
            double? written = facts.LastWritten.TryGetValue(ch.Id, out var lw) ? lw : null;
            watchIn.Add(new WatchInput
            {
                Id = ch.Id, IsPump = ch.IsPump, Owned = facts.Owned.Contains(ch.Id),
                Mode = facts.LastModes.TryGetValue(ch.Id, out var m) ? m : null,
                WrittenPct = written, Calibrating = facts.Calibrating.Contains(ch.Id),
                Rpm = rpm, TachId = ch.TachId, Curve = ch.Curve, StartPct = ch.StartPct,
            });
        }
        foreach (var t in _watch.Step(watchIn, now, epoch)) events.Add(FaultEvent(t, epoch));

        // Bad constraint sensors, counted by node.
        var badCls = _cls.Values.Where(c => c.Policy.Constraint && c.CountsBad(now)).ToList();
        // Bad constraint sensors are counted by distinct node. Two bad sensors on one node count
        // as one source toward the guard's bad-source trigger.
        int badSourceCount = badCls.Select(c => c.Node).Distinct(StringComparer.Ordinal).Count();
        var gin = new GuardInput
        {
            NowMs = now, EpochMs = epoch, BadSources = badSourceCount, Actuated = !facts.BiosMode,
        };
        // Every kind with guard thresholds gets an entry; an unbound or unrequested kind reports no
        // valid reading.
        foreach (var ck in SentinelPolicy.ConstraintKinds)
        {
            if (GuardLatch.Thresholds(ck) is null) continue;
            // A bound kind that is not requested reports its id with no valid reading, the same as
            // an unbound kind reports nothing.
            gin.Temps[ck] = _cls.TryGetValue(ck, out var e) ? (e.Id, e.Requested ? e.SafeValid : null) : (null, null);
        }
        var pumpFault = _watch.Channels.Values.FirstOrDefault(x => x.IsPump && x.PumpFault);
        if (pumpFault is not null)
        {
            gin.PumpFault = true;
            // The watch entry is looked up again by reference to recover its channel key from the
            // dictionary.
            gin.PumpChannelId = _watch.Channels.First(kv => ReferenceEquals(kv.Value, pumpFault)).Key;
            gin.PumpRpm = pumpFault.Rpm;
        }

        var change = _guard.Step(gin);
        // These are the channels the guard drives: owned by the service and not being calibrated.
        // The event lists them only when actuated.
        var written_ = _channels.Values.Where(c => facts.Owned.Contains(c.Id) && !facts.Calibrating.Contains(c.Id)).ToList();
        if (change == GuardChange.On) events.Add(GuardOnEvent(gin, badCls, written_, facts, epoch));
        else if (change == GuardChange.Off) events.Add(GuardOffEvent(epoch));

        LogBlindTriggers();

        // ---- per-kind floors, with hysteresis over the latches --------------------------------
        var limits = _sc.Limits ?? new SentinelLimits();
        var fk = new Dictionary<string, KindFloor>(StringComparer.Ordinal);
        foreach (var k in SentinelPolicy.ConstraintKinds)
        {
            _cls.TryGetValue(k, out var sc);
            var raw = MarginFloor.Fraction(k, SentinelPolicy.LimitOf(limits, k), sc is not null, en,
                sc?.State ?? "unbound", sc?.CountsBad(now) ?? false, sc?.Filtered);
            fk[k] = LatchFloor(k, raw, sc, en);
        }

        // Per channel: the margin floor of the kinds it serves, only for owned fans.
        var outCh = new Dictionary<string, SentinelChannelOut>(StringComparer.Ordinal);
        foreach (var ch in _channels.Values)
        {
            double marginPct = 0; string? by = null;
            if (!ch.IsPump && facts.Owned.Contains(ch.Id))
                (marginPct, by) = MarginFloor.Channel(ch.Serves, fk, ch.MinRun);
            _watch.Channels.TryGetValue(ch.Id, out var w);
            outCh[ch.Id] = new SentinelChannelOut
            {
                Id = ch.Id, IsPump = ch.IsPump, Serves = ch.Serves.ToArray(), ServesAuto = ch.ServesAuto,
                TachId = ch.TachId, Rpm = R1(w?.Rpm), ExpectedRpm = R1(w?.ExpectedRpm), Fault = w?.Fault,
                FloorPct = marginPct, FloorBy = by,
            };
        }

        // In BIOS mode or when every channel is already at emergency duty, floors are still
        // computed per channel but raise no events and do not make the state "floor".
        bool floorApplies = !facts.BiosMode && !facts.EmergencyAll;
        FloorTransitions(fk, outCh, floorApplies, now, epoch, events);

        bool anyFloor = floorApplies && outCh.Values.Any(c => c.FloorPct > 0);
        // Precedence is guard first, then off, then floor, then watch. A guard that is on but not
        // actuated is reported as "alert", even when the sentinel is disabled.
        string state = _guard.On ? (_guard.Actuated ? "guard" : "alert")
            : !en ? "off" : anyFloor ? "floor" : "watch";
        var report = BuildReport(now, en, state, fk, limits, badSourceCount);

        return new SentinelOutput
        {
            GuardOn = _guard.On, GuardActuated = _guard.Actuated,
            Channels = outCh, Events = events, Report = report,
        };
    }

    // ---- cross-sensor causes: a joint property of claims, drawn with a direction ----------------

    /// <summary>
    /// Causes that need more than one sensor: a constraint reading that stays flat while the power
    /// feeding its part swings, and pairs of readings whose order contradicts how the parts heat.
    /// </summary>
    private void CrossCauses(long now)
    {
        // Stuck-where-active: the part does work and what it reads is flat.
        var stuck = new List<SensorClassifier>();
        foreach (var c in _cls.Values)
        {
            if (!c.Policy.Constraint || !c.Requested || !c.ValidNow || !c.FlatOverWindow) continue;
            // Only requested constraint sensors that are valid and flat over their window are
            // candidates. Among the usable power kinds, the largest settled swing over the same
            // window is taken.
            int window = c.Policy.StuckWindowS;
            double swing = 0;
            bool anyPower = false;
            foreach (var pk in c.Policy.StuckPower)
            {
                var p = Usable(pk);
                if (p is null) continue;
                anyPower = true;
                swing = Math.Max(swing, p.SettledMeanSwing(now, window));
            }
            // Only a power swing above 80 W counts as real work.
            if (!anyPower || swing <= 80) continue;
            // For example, a swing of exactly 80 W does not count; 81 W does. With no usable power
            // kind at all, the sensor is never called stuck.
            stuck.Add(c);
        }
        foreach (var c in stuck)
        {
            // Another sensor on the same node that is also stuck.
            bool sibling = stuck.Any(o => !ReferenceEquals(o, c) && o.Node == c.Node && o.Id != c.Id);
            // The node has been still for at least the whole stuck window.
            bool longHold = c.NodeStillMs >= (long)c.Policy.StuckWindowS * 1000;
            // The first argument is true only when the node has held still for the whole stuck
            // window or a sibling sensor on the same node is also stuck.
            c.AddCause(longHold || sibling, "stuck");
        }

        // Readings whose order contradicts how the parts heat: under load, Tctl below the coolant or
        // the GPU core below the case air; and the GPU hotspot below its own core at any load.
        var cpuW = Usable("cpuPower")?.Mean30(now);
        var gpuW = Usable("gpuPower")?.Mean30(now);
        // The CPU branch needs a 30 s mean above 60 W, and tctl must be more than 2 °C under the
        // coolant. For example, tctl 40 °C against coolant 43 °C flags both, while 41 °C does not.
        // Both sensors get the cause, since the code cannot tell which one is wrong.
        if (TryValid("tctl", out var tctl) && TryValid("coolant", out var coolant) && cpuW is double cw && cw > 60
            && tctl.Value is { } tV && coolant.Value is { } coV && tV < coV - 2)
        {
            tctl.AddCause(false, "cross"); coolant.AddCause(false, "cross");
        }
        // The hotspot check needs no load. The hotspot must be more than 1 °C below the core.
        if (TryValid("gpuHotspot", out var hot) && TryValid("gpuCore", out var core)
            && hot.Value is { } hV && core.Value is { } cV && hV < cV - 1)
        {
            hot.AddCause(false, "cross"); core.AddCause(false, "cross");
        }
        // The GPU core must be more than 3 °C below the case air, and only above 100 W of GPU
        // power.
        if (TryValid("gpuCore", out var gc) && TryValid("case", out var cb) && gpuW is double gw && gw > 100
            && gc.Value is { } gV && cb.Value is { } bV && gV < bV - 3)
        {
            gc.AddCause(false, "cross"); cb.AddCause(false, "cross");
        }
        // Coolant below 10 °C is a broken reading rather than a cold one.
        if (TryValid("coolant", out var co2) && co2.Value is { } cooV && cooV < 10) co2.AddCause(false, "low");
    }

    /// <summary>A requested sensor of this kind whose reading is valid now.</summary>
    private bool TryValid(string kind, out SensorClassifier c)
    {
        if (_cls.TryGetValue(kind, out var a) && a.Requested && a.ValidNow) { c = a; return true; }
        c = null!;
        return false;
    }

    /// <summary>The sensor of this kind when it is usable as context, else null.</summary>
    private SensorClassifier? Usable(string kind) => _cls.TryGetValue(kind, out var c) && c.UsableContext ? c : null;

    // ---- events from quality transitions, including the constraint implausible latch -----------

    private void QualityTransitions(long now, long epoch, List<SentinelEvent> events)
    {
        foreach (var p in SentinelPolicy.Kinds)
        {
            // A kind with no classifier drops its latch and logged state, so a later binding
            // starts from "good" and can raise a fresh implausible event.
            if (!_cls.TryGetValue(p.Kind, out var cls)) { _implausible.Remove(p.Kind); _loggedState.Remove(p.Kind); continue; }
            string state = cls.State;

            // Why it is suspect or missing, in the logs — one line per change, and never more often
            // than every 10 s per kind, so a flaky binding cannot spam the file. Nothing is logged
            // while the classifier is still warming up.
            if (!cls.InWarmup(now))
            {
                string prev = _loggedState.TryGetValue(p.Kind, out var ps) ? ps : "good";
                // This check is rate-limited to one line per kind per 10 s. A state that changes
                // and changes back inside that window is never logged. A state still different
                // after 10 s is logged on a later tick against the last logged state.
                if (state != prev && now - (_lastLogMs.TryGetValue(p.Kind, out var lt) ? lt : long.MinValue / 2) >= 10_000)
                {
                    string detail = cls.Reason ?? "";
                    if (cls.Value is { } v) detail = (detail.Length > 0 ? detail + ", " : "") + Fmt(v) + Unit(p);
                    string line = $"Sentinel: {p.Kind} {prev} → {state}" + (detail.Length > 0 ? $" ({detail})" : "");
                    if (state == "bad" || state == "missing") Log.Warn(line); else Log.Info(line);
                    _loggedState[p.Kind] = state;
                    _lastLogMs[p.Kind] = now;
                }
            }

            if (!p.Constraint) continue;
            bool was = _implausible.TryGetValue(p.Kind, out var w) && w;
            // The latch sets on CountsBad but clears only when the state is back to "good". A
            // sensor that stops counting bad while still suspect keeps the implausible event
            // active.
            bool latch = cls.CountsBad(now);
            if (latch && !was)
            {
                _implausible[p.Kind] = true;
                events.Add(new SentinelEvent { Kind = "implausible", Active = true, SensorId = cls.Id, SensorKind = p.Kind,
                    Value = R1(cls.Value), Quality = state, Reason = cls.Reason,
                    Detail = $"{p.Kind} sensor {state} ({cls.Reason ?? "?"})", AtMs = epoch });
            }
            else if (was && state == "good")
            {
                _implausible[p.Kind] = false;
                events.Add(new SentinelEvent { Kind = "implausible", Active = false, SensorId = cls.Id, SensorKind = p.Kind,
                    Value = R1(cls.Value), Quality = state, Detail = $"{p.Kind} sensor good again", AtMs = epoch });
            }
        }
    }

    // ---- event text -----------------------------------------------------------------------------

    private static SentinelEvent FaultEvent(WatchTransition t, long epoch)
    {
        string rpm = t.Rpm is { } r ? Fmt0(r) + " rpm" : "? rpm";
        string expect = t.ExpectedRpm is { } e ? Fmt0(e) + " rpm" : "unknown";
        string duty = t.DutyPct is { } d ? Fmt0(d) + " %" : "? %";
        string why = t.Kind switch
        {
            "stall" => t.Active ? $"{rpm} at {duty} for {t.ForS.ToString("0.0", CultureInfo.InvariantCulture)} s, expected {expect}" : "stall cleared",
            "pumpFault" => t.Active ? $"pump tach {rpm} for {t.ForS.ToString("0.0", CultureInfo.InvariantCulture)} s, expected {expect}" : "pump fault cleared",
            _ => t.Active ? $"{rpm} at {duty}, expected {expect}" : "back to its calibrated speed",
        };
        string label = t.Kind switch
        {
            "stall" => t.Active ? $"Sentinel: STALL on {t.ChannelId} ({why})" : $"Sentinel: stall on {t.ChannelId} cleared",
            "pumpFault" => t.Active ? $"Sentinel: PUMP FAULT on {t.ChannelId} ({why})" : $"Sentinel: pump fault on {t.ChannelId} cleared",
            _ => t.Active ? $"Sentinel: {t.ChannelId} slower than calibrated ({why})" : $"Sentinel: {t.ChannelId} back to its calibrated speed",
        };
        if (t.Active) Log.Warn($"{label}"); else Log.Info(label);
        return new SentinelEvent
        {
            Kind = t.Kind, Active = t.Active, ChannelIds = new List<string> { t.ChannelId },
            SensorId = t.TachId, Value = R1(t.Rpm), Limit = R1(t.ExpectedRpm), Detail = why, AtMs = epoch,
        };
    }

    private SentinelEvent GuardOnEvent(GuardInput gin, List<SensorClassifier> bad, List<ChannelInfo> written,
        SentinelFacts facts, long epoch)
    {
        // With no active trigger, the event falls back to a "sensors" trigger with no sensor or
        // value.
        var trig = _guard.Triggers().FirstOrDefault() ?? new GuardTriggerState("sensors", null, null, null, null);
        double? limit = trig.OnC;
        string why, logWhy;
        if (trig.Kind == "pump") why = logWhy = $"pump fault on {trig.SensorId} ({(trig.Value is { } pv ? Fmt0(pv) : "?")} rpm)";
        else if (trig.Kind == "sensors")
        {
            why = logWhy = $"{gin.BadSources} sensor sources faulty: " +
                string.Join(", ", bad.Select(b => b.Policy.Kind));
            // The limit shown for a bad-sources trip is the count 2, matching the "fewer than 2"
            // text used when it clears.
            limit = 2;
        }
        else
        {
            // A tctl reading at or above 98 °C trips at once: the limit shown is 98 and no hold time is named.
            if (trig.Kind == "tctl" && trig.Value is { } v && v >= 98) limit = 98;
            // The hold note is added only for tctl below 98 °C. A reading of 98 °C or above has
            // its limit raised to 98 and gets no note.
            string note = trig.Kind == "tctl" && limit < 98 ? " for 5 s" : "";
            why = $"{trig.Kind} {Fmt(trig.Value ?? double.NaN)} °C ≥ {FmtT(limit)} °C{note}";
            logWhy = $"{trig.Kind} {Fmt(trig.Value ?? double.NaN)} °C ≥ {FmtT(limit)}{note}";
        }
        bool actuated = !facts.BiosMode;
        int fans = written.Count(c => !c.IsPump), pumps = written.Count(c => c.IsPump);
        string npump = pumps == 1 ? "1 pump" : $"{pumps} pumps";
        string what = actuated ? $"Sentinel: GUARD ON ({logWhy}) — {fans} fan(s) at emergency duty or above, {npump} at 100 %"
            : $"Sentinel: GUARD ON ({logWhy}) — NOT actuated (fans on BIOS: {facts.BiosWhy})";
        Log.Warn(what);
        return new SentinelEvent
        {
            Kind = "guardOn", Active = true, Actuated = actuated, Detail = why, AtMs = epoch,
            ChannelIds = actuated ? written.Select(c => c.Id).ToList() : new List<string>(),
            SensorId = trig.SensorId, SensorKind = trig.Kind, Value = R1(trig.Value), Limit = limit,
        };
    }

    private SentinelEvent GuardOffEvent(long epoch)
    {
        var ep = _guard.History.FirstOrDefault();
        string kind = ep?.Kind ?? "";
        // An episode not yet closed (OffMs 0) reports 0 s. Integer division floors the result, so
        // 2999 ms reads as 2 s.
        long heldS = ep is not null && ep.OffMs > 0 ? Math.Max(0, (ep.OffMs - ep.OnMs) / 1000) : 0;
        string cleared;
        double? atC = null, offC = null;
        if (kind == "pump") cleared = "pump healthy for 30 s";
        else if (kind == "sensors") cleared = "fewer than 2 bad sensor sources for 30 s";
        else
        {
            // The valid safe value is preferred over the raw value. A kind without a classifier
            // shows "?".
            double? v = _cls.TryGetValue(kind, out var c) ? (c.SafeValid ?? c.Value) : null;
            atC = v; offC = SentinelPolicy.IsConstraint(kind) ? SentinelPolicy.Of(kind).GuardOffC : null;
            cleared = $"{kind} {Fmt(atC ?? double.NaN)} °C ≤ {FmtT(offC)}";
        }
        Log.Info($"Sentinel: GUARD OFF after {heldS} s ({cleared})");
        return new SentinelEvent
        {
            Kind = "guardOff", Active = false, Detail = $"guard off after {heldS} s ({cleared})", AtMs = epoch,
            SensorId = ep?.SensorId, SensorKind = kind.Length > 0 ? kind : null,
            Value = R1(atC), Limit = offC,
        };
    }

    // ---- floor latching -------------------------------------------------------------------------

    /// <summary>
    /// The floor hysteresis: once a kind's floor comes on it stays latched (at a token fraction) until
    /// the filtered reading is at least 1 °C below the floor's start, so a value resting at the start
    /// degree cannot chatter. Disabling the sentinel or losing the reading lets it go.
    /// </summary>
    private KindFloor LatchFloor(string kind, KindFloor raw, SensorClassifier? c, bool enabled)
    {
        // A positive raw floor latches the kind. While latched, a raw floor of zero is replaced by
        // a 1e-6 fraction, which keeps the kind counted as on in FloorTransitions. For example,
        // with a floor start of 70 °C the latch lets go only once the filtered reading is 69 °C or
        // lower.
        if (raw.F > 0) { _floorLatched.Add(kind); return raw; }
        if (!_floorLatched.Contains(kind)) return raw;
        // disabled, no usable reading, or at least 1 °C below the start value: let go.
        bool grounded = !enabled || c is null || c.Filtered is not double f || !double.IsFinite(f)
            || f <= FloorStart(kind, c) - 1.0;
        if (grounded) { _floorLatched.Remove(kind); return raw; }
        // 1e-6 is rounded away in the report (three decimals), so a held latch shows FloorF 0
        // there.
        return new KindFloor(1e-6, false);
    }

    /// <summary>
    /// A guard trigger whose sensor is gone is logged once while it holds, because it will not clear
    /// until a sensor comes back or the engine restarts.
    /// </summary>
    private void LogBlindTriggers()
    {
        var trigs = _guard.Triggers();
        foreach (var t in trigs)
        {
            if (!SentinelPolicy.IsConstraint(t.Kind)) continue;
            if (_cls.ContainsKey(t.Kind)) { _blindTriggerLogged.Remove(t.Kind); continue; }
            if (_blindTriggerLogged.Add(t.Kind))
                Log.Warn($"Sentinel: guard trigger {t.Kind} is on but {t.Kind} has no sensor any more; it stays on " +
                         "(the guard never clears blind) until a sensor bound to it reads at or below its OFF threshold, or the engine restarts");
        }
        // Entries for triggers that are no longer on are dropped, so the same kind logs again if
        // it trips blind a second time.
        _blindTriggerLogged.RemoveWhere(k => !trigs.Any(t => t.Kind == k));
    }

    /// <summary>floorActive events and a log line per switch, with channel attribution.</summary>
    private void FloorTransitions(Dictionary<string, KindFloor> fk, Dictionary<string, SentinelChannelOut> outCh,
        bool floorApplies, long now, long epoch, List<SentinelEvent> events)
    {
        foreach (var k in SentinelPolicy.ConstraintKinds)
        {
            // Pumps never count here. A kind's floor is on only if at least one non-pump channel
            // that serves it ends up with a positive floor.
            var affected = outCh.Values.Where(c => !c.IsPump && c.FloorPct > 0 && c.Serves.Contains(k)).ToList();
            bool isOn = floorApplies && fk[k].F > 0 && affected.Count > 0;
            bool was = _floorOn.TryGetValue(k, out var w) && w;
            _cls.TryGetValue(k, out var sc);
            if (isOn != was)
            {
                _floorOn[k] = isOn;
                List<string> ids;
                if (isOn) { ids = affected.Select(c => c.Id).ToList(); _floorChannels[k] = new HashSet<string>(ids, StringComparer.Ordinal); }
                else
                {
                    // the channels the floor was on that are no longer floored (all of them once floors
                    // stop applying)
                    ids = (_floorChannels.TryGetValue(k, out var prev) ? prev : new HashSet<string>(StringComparer.Ordinal))
                        .Where(id => !floorApplies || !outCh.TryGetValue(id, out var c) || c.FloorPct <= 0)
                        .OrderBy(id => id, StringComparer.Ordinal).ToList();
                    _floorChannels.Remove(k);
                }
                events.Add(new SentinelEvent
                {
                    Kind = "floorActive", Active = isOn, ChannelIds = ids,
                    SensorId = sc?.Id, SensorKind = k,
                    Value = R1(sc?.Filtered), Limit = R1(sc is null ? null : FloorStart(k, sc)),
                    Detail = isOn ? $"floor {k} on {affected.Count} channel(s)" : $"floor {k} off", AtMs = epoch,
                });
            }
            // log the transition (with which channels and why), independent of the events
            bool logged = _floorLogged.TryGetValue(k, out var lg) && lg;
            long lms = _floorLogMs.TryGetValue(k, out var l) ? l : long.MinValue / 2;
            // Logging is tracked apart from events and limited to one line per kind per 10 s. The
            // logged state can lag the event state and catches up on a later tick.
            if (isOn != logged && now - lms >= 10_000)
            {
                if (isOn)
                {
                    // FromSensor false means the floor comes from the temperature, so the value
                    // and start degree are shown. True means it comes from the sensor's quality.
                    string src = !fk[k].FromSensor
                        ? $"{Fmt(sc?.Filtered ?? double.NaN)} °C, from {Fmt(FloorStart(k, sc))} °C"
                        : $"sensor {sc?.State ?? "?"}";
                    string serves = string.Join(", ", affected.Select(c => $"{c.Id} {c.FloorPct.ToString("0.0", CultureInfo.InvariantCulture)}%"));
                    Log.Warn($"Sentinel: floor {k} ON ({src}) — {affected.Count} channel(s): {serves}");
                }
                else Log.Info($"Sentinel: floor {k} OFF");
                _floorLogged[k] = isOn; _floorLogMs[k] = now;
            }
        }
    }

    /// <summary>Where a kind's floor starts, in degrees, taking a suspect reading into account.</summary>
    private double FloorStart(string kind, SensorClassifier? c)
    {
        double limit = SentinelPolicy.LimitOf(_sc.Limits ?? new SentinelLimits(), kind);
        // A suspect reading passes true here, which can move where the floor starts.
        return SentinelPolicy.FloorEnds(kind, limit, c is not null && c.State == "suspect").Item1;
    }

    // ---- report ---------------------------------------------------------------------------------

    private SentinelReportDto BuildReport(long now, bool enabled, string state, Dictionary<string, KindFloor> fk,
        SentinelLimits limits, int badSources)
    {
        // With no provider set, the report lists no injections and marks no sensor as injected.
        var injected = (InjectedProvider?.Invoke(now) ?? new List<SentinelInjectionDto>());
        var injectedIds = new HashSet<string>(injected.Select(i => i.SensorId), StringComparer.Ordinal);
        var r = new SentinelReportDto
        {
            Version = 1, Enabled = enabled, Lab = false, State = state, BadCount = badSources, Injected = injected,
            Guard = new SentinelGuardDto
            {
                Active = _guard.On, Actuated = _guard.Actuated, SinceMs = _guard.SinceEpochMs,
                HoldLeftMs = _guard.HoldLeftMs(now),
                Triggers = _guard.Triggers().Select(t => new SentinelTriggerDto
                    { Kind = t.Kind, SensorId = t.SensorId, Value = R1(t.Value), OnC = t.OnC, OffC = t.OffC }).ToList(),
                History = _guard.History.Select(e => new SentinelEpisodeDto
                    { OnMs = e.OnMs, OffMs = e.OffMs, Kind = e.Kind, SensorId = e.SensorId, Peak = R1(e.Peak), Actuated = e.Actuated }).ToList(),
            },
        };

        foreach (var p in SentinelPolicy.Kinds)
        {
            _bindings.TryGetValue(p.Kind, out var b);
            _cls.TryGetValue(p.Kind, out var c);
            var sd = new SentinelSensorDto
            {
                Id = b?.Id, Auto = b?.Id is null ? (b?.Why != "none") : b.Auto,
                Quality = c?.State ?? "unbound", Reason = c?.Reason,
                Value = R1(c?.Value), Filtered = R1(c?.Filtered),
                FloorF = Math.Round(fk.TryGetValue(p.Kind, out var f) ? f.F : 0, 3),
                Injected = c is not null && injectedIds.Contains(c.Id),
                Warmup = c is not null && c.InWarmup(now),
            };
            if (p.Constraint)
            {
                double limit = SentinelPolicy.LimitOf(limits, p.Kind);
                var (start, full) = SentinelPolicy.FloorEnds(p.Kind, limit, c?.State == "suspect");
                sd.LimitC = R1(limit); sd.FloorStartC = R1(start); sd.FloorFullC = R1(full);
            }
            r.Sensors[p.Kind] = sd;
        }

        foreach (var kv in _watch.Channels)
        {
            var w = kv.Value;
            if (w.PumpFault) r.Faults.Add(Fault("pumpFault", kv.Key, w, w.PumpSinceEpoch));
            if (w.Stall) r.Faults.Add(Fault("stall", kv.Key, w, w.StallSinceEpoch));
            if (w.Degraded) r.Faults.Add(Fault("fanDegraded", kv.Key, w, w.DegradedSinceEpoch));
        }
        foreach (var ch in _channels.Values.Where(c => c.IsPump))
        {
            _watch.Channels.TryGetValue(ch.Id, out var w);
            // Watched is true only once the watch has seen this pump spinning.
            r.Pumps.Add(new SentinelPumpDto { ChannelId = ch.Id, TachId = ch.TachId, Watched = w?.SeenSpinning == true, Rpm = R1(w?.Rpm) });
        }
        return r;
    }

    private static SentinelFaultDto Fault(string kind, string id, ChannelWatch w, long since) => new()
    {
        Kind = kind, ChannelId = id, TachId = w.TachId, Rpm = R1(w.Rpm), ExpectedRpm = R1(w.ExpectedRpm),
        DutyPct = R1(w.DutyRef), SinceMs = since,
    };

    // ---- formatting -----------------------------------------------------------------------------

    /// <summary>One decimal, or null when the value is not usable.</summary>
    internal static double? R1(double? v) => v is { } d && double.IsFinite(d) ? Math.Round(d, 1) : null;

    /// <summary>
    /// Non-finite values print as "?", so NaN placeholders in log text never show as "NaN".
    /// </summary>
    private static string Fmt(double v) => double.IsFinite(v) ? v.ToString("0.0", CultureInfo.InvariantCulture) : "?";
    private static string Fmt0(double v) => double.IsFinite(v) ? v.ToString("0", CultureInfo.InvariantCulture) : "?";
    /// <summary>Up to one decimal, invariant.</summary>
    private static string FmtT(double? v) => v is { } d && double.IsFinite(d) ? d.ToString("0.#", CultureInfo.InvariantCulture) : "?";
    private static string Unit(KindPolicy p) => p.Constraint ? " °C" : " W";

    /// <summary>The bound sensor's quality state for a kind, or "unbound".</summary>
    public string QualityOf(string kind) => _cls.TryGetValue(kind, out var c) ? c.State : "unbound";

    public string? ReasonOf(string kind) => _cls.TryGetValue(kind, out var c) ? c.Reason : null;

    public GuardLatch Guard => _guard;
}
