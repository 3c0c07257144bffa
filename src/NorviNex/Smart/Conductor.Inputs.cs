/*
 * Applies a parked config snapshot and reads recorder rows into the filtered power and ambient
 * state. It also answers the per-tick questions later code asks about the latest row. ApplyParked
 * rebuilds the detection and sets the run mode, clears state tied to the old group topology, and
 * warms up on start or on mode escalation. ReadRows walks the recorder ring from a saved cursor
 * and passes each row to ProcessRow, which feeds the EMAs, plateaus and ambient estimator and
 * copies the row into _last. KindOk, PausedBy, FixedInputs and ActualRpm read that copy.
 * EvaluateActualNow stores _gActual, which later rows use as their conductance input.
 */
using System.Globalization;
using System.Security.Principal;

namespace NorviNex.Smart;

/// <summary>
/// The smart run mode: applies parked config snapshots, reads recorder rows into the filtered
/// power/ambient state, and evaluates the actual plant state.
/// </summary>
public sealed partial class Conductor : IDisposable
{
    // ================================================================
    //  CORE HANDLERS
    // ================================================================

    private void ApplyParked(Parked p, long nowMs, long epochNow, List<SmartEvent> events)
        {
            TordeMexConfig merged = MergeModel(p.Cfg, false);
            // MergeModel may return a different object; the snapshot is then rebuilt around it
            // with the same ownership and sequence number.
            if (!ReferenceEquals(merged, p.Cfg))
            {
                var repined = new Parked { Cfg = merged, Owned = p.Owned, ConfigSeq = p.ConfigSeq };
                // _latest is swapped only if it still points at this snapshot, so a newer parked
                // snapshot is never overwritten.
                if (ReferenceEquals(_latest, p)) _latest = repined;
                p = repined;
            }
            _learnDisc = true;
            bool firstBuild = _built == null;
            // A missing or too-new prior build counts as "off", so the first usable config after
            // one is treated as leaving off.
            string priorMode = _built == null || _built.Norm.TooNew ? "off" : _built.Norm.RunMode;
            var built = BuildFor(p);
            _rec.Configure(p.Cfg);

            _built = built;              // fresh DETECTION drives the reported identity
            SmartNormalized norm = built.Norm;
            if (norm.TooNew)
            {
                _runMode = "off";
                Log.Warn($"Smart: block version {norm.ConfigVersion} > 1 — Smart off, your curves keep driving (Q2)");
                events.Add(new SmartEvent { Kind = "warning", Reason = "tooNew", AtMs = epochNow,
                    Detail = $"smart block version {norm.ConfigVersion} > 1" });
            }
            else
            {
                _runMode = norm.RunMode;
                RoleMap map = built.Map;
                Log.Info($"Smart: config v{norm.ConfigVersion} mode {norm.Config.Mode} — " +
                    $"{map.Groups.Count} group(s) [{string.Join(", ", map.Groups.Select(g => g.Id))}], " +
                    $"{map.Groups.Count(g => g.Fixed)} fixed; tables {built.Tables.BuildMs.ToString("0.0", CultureInfo.InvariantCulture)} ms; " +
                    $"fingerprint {(map.Fingerprint.Length >= 8 ? map.Fingerprint[..8] : map.Fingerprint)}");
                if (built.Model is { } sm && !built.ModelUsable)
                {
                    // "stale" and "tooNew" map to their own reasons; any other ModelWhy is
                    // reported as modelInvalid.
                    string why = built.ModelWhy == "stale" ? "modelStale" : built.ModelWhy == "tooNew" ? "modelTooNew" : "modelInvalid";
                    Log.Warn("Smart: the saved model is not used (" + built.ModelWhy + ") — catalogue priors");
                    events.Add(new SmartEvent { Kind = "warning", Reason = why, AtMs = epochNow,
                        Detail = "smart.model unusable: " + built.ModelWhy });
                }
                else if (built.ModelUsable)
                    Log.Info($"Smart: measured model r{built.Model.Revision} ({built.Model.Confidence}) in force");
            }

            // A config push closes an open breaker, and CloseBreaker warms up on its own.
            if (_breakerOpen) CloseBreaker("config", "config push", nowMs, epochNow, events);
            if (firstBuild) Warmup(nowMs, "engine start");
            else
            {
                // The `is "trial" or "active"` pattern applies to _runMode only, so modeOut means
                // leaving off for either trial or active.
                bool modeOut = priorMode == "off"
                    && _runMode is "trial" or "active";
                // Warmup runs only on escalation (off→trial/active, trial→active); active→trial or
                // any switch to off keeps the current filters.
                if (modeOut || priorMode == "trial" && _runMode == "active")
                    Warmup(nowMs, priorMode + " → " + _runMode);
            }

            // Groups changed → old acceptance/cycle state is for a different topology.
            if (_plan == null || _plan.Knobs.Length != built.Map.Groups.Count
                || !SameGroups(_plan, built.Map))
            {
                // SameGroups compares ids in order, so the same groups in a new order also count
                // as a topology change.
                _accepted = null;
                _acceptedStates = null;
                _acceptedReasons.Clear();
                _displayed.Clear();
                _lastDecrease.Clear();
                _lastIncrease.Clear();
                foreach (LimitCycleDetector d in _cycles.Values) d.Reset();
                _beat.Reset();
                _probe.Reset();
            }

            // Groups that left the detection are pruned; Pi entries are pruned against the
            // owned set.
            var curIds = new HashSet<string>(
                built.Map.Groups.Where(g => !g.Fixed).Select(g => g.Id), StringComparer.Ordinal);
            // Cycle detectors are kept only for non-fixed groups; TryAdd leaves existing detectors
            // and their history alone.
            foreach (string k in _cycles.Keys.Where(k => !curIds.Contains(k)).ToList()) _cycles.Remove(k);
            foreach (string id in curIds) _cycles.TryAdd(id, new LimitCycleDetector());
            // Pi entries are pruned against the owned set, not the group ids.
            foreach (string k in _pi.Keys.Where(k => !built.OwnedSet.Contains(k)).ToList()) _pi.Remove(k);
        }
    private static bool SameGroups(PlanOutcome plan, RoleMap map)
        {
            // Order-sensitive: a reordering of the same ids returns false.
            if (plan.Dto.Groups.Count != map.Groups.Count) return false;
            for (int i = 0; i < map.Groups.Count; i++)
                if (plan.Dto.Groups[i].Id != map.Groups[i].Id) return false;
            return true;
        }
    private void CloseBreaker(string reason, string why, long nowMs, long epochNow, List<SmartEvent> events)
        {
            // Clearing the fault together with both timestamp lists means the next trip needs a
            // full new count of exceptions or overrides.
            _breakerOpen = false; _fault = null;
            _excTimes.Clear(); _ovrTimes.Clear();   // a fresh window must start empty
            Log.Info("Smart: circuit breaker closed (" + why + ")");
            events.Add(new SmartEvent { Kind = "recovered", Reason = reason, Detail = why, AtMs = epochNow });
            Warmup(nowMs, "breaker closed");
        }
    
    // ================================================================
    //  SENSE
    // ================================================================

    private void ReadRows(Built built, long nowMs)
        {
            RecorderRing ring = _rec.Ring;
            if (ring == null) return;
            // A new ring instance means the old cursor refers to other data, so reading restarts
            // from sequence 0.
            if (!ReferenceEquals(ring, _ring)) { _ring = ring; _cursor = 0; }
            // The batch buffer holds at most ReaderRows rows. It is reallocated only when that
            // size changes, and its RowView objects are reused across calls.
            int cap = Math.Min(ring.Capacity, ReaderRows);
            if (_rows.Length != cap)
            {
                _rows = new RowView[cap];
                for (int i = 0; i < _rows.Length; i++) _rows[i] = new RowView();
            }
            bool overrun = false;
            // Volatile.Read gives acquire semantics, so the head value is not a stale cached copy.
            long head = Volatile.Read(ref ring.Head);
            // If the reader fell more than a batch behind, it jumps to GapReinitRows rows before
            // the head and flags the jump as a gap.
            if (head - _cursor > cap) { _cursor = Math.Max(0, head - GapReinitRows); overrun = true; }

            int n = Recorder.Read(ring, _cursor, _rows, out bool gap, out long next);
            gap |= overrun;
            _cursor = next;
            int from = 0;
            // After a gap the filters restart, and only the last GapReinitRows rows of the batch
            // are replayed, rather than mixing data across the hole.
            if (gap) { ResetFilters(); from = Math.Max(0, n - GapReinitRows); }

            // Clamped to at least 1 because ProcessRow divides by hz and takes it as a modulus.
            int hz = Math.Max(1, ring.TickHz);
            int[] radCols = RadiatorColumns(built, ring);
            for (int i = from; i < n; i++) ProcessRow(_rows[i], built, hz, radCols);
        }
    /// <summary>
    /// Yields one channel index per header of each loop group, or -1 where the ring has no such
    /// channel. With no build it yields an empty array, which makes rotor duty unknown.
    /// </summary>
    private static int[] RadiatorColumns(Built built, RecorderRing ring)
        {
            if (built == null) return Array.Empty<int>();
            var cols = new List<int>();
            foreach (string id in built.Map.LoopGroups)
            {
                int g = built.Map.GroupIndex(id);
                if (g < 0) continue;
                foreach (string h in built.Map.Groups[g].Headers)
                    cols.Add(ring.ChannelIndex.TryGetValue(h, out int c) ? c : -1);
            }
            return cols.ToArray();
        }
    private static int KindIndex(string kind)
        {
            // A linear search over SentinelPolicy.Kinds; -1 means the kind is not known.
            for (int i = 0; i < SentinelPolicy.Kinds.Count; i++)
                if (SentinelPolicy.Kinds[i].Kind == kind) return i;
            return -1;
        }
    /// <summary>
    /// Only the low three bits are graded: 0x09 gives 1 and passes, 0x03 gives 3 and fails.
    /// </summary>
    private static bool QOk(byte q) => (q & 0x7) is 1 or 2;
    /// <summary>
    /// NaN and infinities become null, so callers treat them as missing.
    /// </summary>
    private static double? F(float v) => float.IsFinite(v) ? v : null;
    
    // ================================================================
    //  COMPUTE
    // ================================================================

    private void ProcessRow(RowView r, Built built, int hz, int[] radCols)
        {
            // The first row uses one tick period (hz=4 gives 0.25 s). Later rows use the measured
            // gap clamped to 0–10 s: rows 250 ms apart give 0.25, a 20 s gap gives 10.
            double dt = _lastRowNowMs == long.MinValue ? 1.0 / hz
                : Math.Clamp((r.NowMs - _lastRowNowMs) / 1000.0, 0.0, 10.0);
            _lastRowNowMs = r.NowMs;
            _lastRowEpochMs = r.EpochMs;
            _firstRowMs ??= r.NowMs;

            // Power counts only when its quality grade passes and the value is finite; otherwise
            // the row carries null.
            double? cpu = QOk(r.KindQ[KCpuPower]) ? F(r.Kind[KCpuPower]) : null;
            double? gpu = QOk(r.KindQ[KGpuPower]) ? F(r.Kind[KGpuPower]) : null;
            if (cpu != null) _cpuOkMs = r.NowMs;
            if (gpu != null) _gpuOkMs = r.NowMs;
            _cpuRaw = cpu; _gpuRaw = gpu;
            _cpuEma.Push(cpu, dt);
            _gpuEma.Push(gpu, dt);
            // Plateaus are sampled every hz rows, about once per second of ticks (hz=4 samples
            // rows 0, 4, 8), with time in seconds.
            if (_rowCount % hz == 0)
            {
                double t = r.NowMs / 1000.0;
                _cpuPlateau.Push(t, cpu);
                _gpuPlateau.Push(t, gpu);
            }
            _rowCount++;
            // This counts paused rows, not pause episodes: every row with any of these flags bumps
            // the epoch.
            if (r.Bios || r.Emergency || r.Guard) _pauseEpoch++;
            ActiveRow(r, cpu, gpu);
            CaptureLearnRow(r);

            if (built != null)
            {
                // Min duty over the loop groups' headers: any unknown column → unknown.
                double? rotMin = null;
                // With no loop-group columns rotOk starts false. Duties 40 and 55 give 40, while
                // one -1 column makes the whole minimum unknown.
                bool rotOk = radCols.Length > 0;
                foreach (int c in radCols)
                {
                    if (c < 0 || c >= r.Duty.Length || !float.IsFinite(r.Duty[c])) { rotOk = false; break; }
                    rotMin = rotMin is { } mn ? Math.Min(mn, r.Duty[c]) : r.Duty[c];
                }
                double? cool = QOk(r.KindQ[KCoolant]) ? F(r.KindFilt[KCoolant]) : null;
                // With a 100 W CPU EMA, PsiVrm 0.1 and PPumpW 5, this gives 115 W. A null EMA
                // contributes 0, leaving only the pump term.
                double ownPowerW = _cpuEma.Value.GetValueOrDefault() * (1 + built.Priors.PsiVrm) + built.Priors.PPumpW;
                // _gActual comes from the last EvaluateActualNow, so this conductance estimate
                // lags the row by up to one evaluation.
                double? gCur = built.ModelUsable && _gActual > 0
                    ? ownPowerW / _gActual : null;
                // The coolant flag is true only for grade 1, the stricter of the two grades QOk
                // accepts.
                _ambient.Push(dt, _cpuEma.Value, _gpuEma.Value ?? 0, cool, ownPowerW,
                    _gActual, rotOk ? rotMin : null, (r.KindQ[KCoolant] & 0x7) == 0x1,
                    gCur, r.EpochMs);
            }
            // _last is the single row the tick-side queries read; _haveLast guards them until the
            // first row arrives.
            CopyRow(r, _last);
            _haveLast = true;
        }
    private static void CopyRow(RowView s, RowView d)
        {
            d.EnsureLayout(s.Duty.Length, s.Mix.Length);
            d.Seq = s.Seq; d.NowMs = s.NowMs; d.EpochMs = s.EpochMs; d.Flags = s.Flags;
            Array.Copy(s.Kind, d.Kind, s.Kind.Length);
            Array.Copy(s.KindFilt, d.KindFilt, s.KindFilt.Length);
            Array.Copy(s.KindQ, d.KindQ, s.KindQ.Length);
            Array.Copy(s.Duty, d.Duty, s.Duty.Length);
            Array.Copy(s.Rpm, d.Rpm, s.Rpm.Length);
            Array.Copy(s.Mode, d.Mode, s.Mode.Length);
            Array.Copy(s.Mix, d.Mix, s.Mix.Length);
            Array.Copy(s.MixFresh, d.MixFresh, s.MixFresh.Length);
        }
    private double? KindOk(string kind)
        {
            if (!_haveLast) return null;
            int i = KindIndex(kind);
            // KindOk accepts grade 1 or 2 and returns the filtered value.
            return i >= 0 && QOk(_last.KindQ[i]) ? F(_last.KindFilt[i]) : null;
        }
    private bool KindGood(string kind)
        {
            if (!_haveLast) return false;
            int i = KindIndex(kind);
            // KindGood is stricter: the whole quality byte must equal 1, so any high bits also
            // fail it.
            return i >= 0 && _last.KindQ[i] == 1;
        }
    private (double? W, string Status) CpuPower(Built built, long nowMs, double? tctl, double? cool)
        {
            // The sensor counts as fresh if it was good within 10 s. If it has never been good, it
            // counts as fresh within 10 s of the first row, though the EMA may still be null then.
            bool fresh = _cpuOkMs is { } o ? nowMs - o <= 10000 : _firstRowMs is { } f0 && nowMs - f0 <= 10000;
            if (fresh && _cpuEma.Value is { } s) return (s, "sensor");
            if (tctl is { } t && cool is { } c)
            {
                double r = built != null ? built.Priors.RDwKPerW : 0.26;
                // Falls back to (Tctl − coolant) / R, floored at 0. For example, 70 °C and 35 °C
                // with R 0.26 give about 134.6 W; R is 0.26 when there is no build.
                return (Math.Max(0, (t - c) / r), "estimate");
            }
            return (null, "none");
        }
    private (double? W, string Status) GpuPower(long nowMs)
        => (_gpuOkMs is { } o && nowMs - o <= 10000 && _gpuEma.Value is { } s) ? (s, "sensor") : ((double?)null, "none");
    private (double Ambient, string Source) Ambient(SmartConfig smart)
        {
            // Sources are tried in order: the configured override, the idle estimate, then a
            // learned (non-prior) model value, then 24 °C.
            if (smart.AmbientOverrideC is { } o) return (o, "override");
            if (_ambient.C is { } idle) return (idle, "idle");
            Built built = _built;
            if (built is { ModelUsable: true, Model.Params: { } p } && p.TryGetValue("tAmbC", out SmartModelParam q)
                && q.Status != "prior")
            {
                double v = q.Value;
                SmartModelLearn l = built.Model.Learn;
                // For learn version 1 or lower, the learned value is raised to the highest of the
                // base value and the last seven daily values; a Daily count of 10 skips 3.
                if (l != null && l.Version <= 1)
                {
                    if (l.Base.Values.TryGetValue("tAmbC", out double b)) v = Math.Max(v, b);
                    foreach (SmartModelDaily d in l.Daily.Skip(Math.Max(0, l.Daily.Count - 7))) v = Math.Max(v, d.TAmbC);
                }
                return (v, "prior");
            }
            return (24, "prior");
        }

    // ================================================================
    //  TICK
    // ================================================================

    private string PausedBy(Built built, long nowMs)
        {
            // The first match wins, so staleness hides any flags on the old row.
            if (InputsStale(nowMs)) return "stale";       // recorder stopped/stale — Q11
            if (_haveLast)
            {
                if (_last.Bios)
                {
                    // With the BIOS flag set, a tripped watchdog means failsafe; no watchdog
                    // delegate, or one returning false, means released.
                    if (!(_opt.WatchdogTripped?.Invoke() ?? false))
                        return "released";
                    return "failsafe";
                }
                if (_last.Emergency) return "emergency";
                if (_last.Guard) return "guard";      // writes refused to us
                if (_last.Tuning) return "tuning";
            }
            // This also returns "noFans" when every group is fixed or there are no groups at all.
            if (!built.Map.Groups.Any(g => !g.Fixed)) return "noFans";
            return null;
        }
    /// <summary>
    /// Inputs are never stale before the first row arrives.
    /// </summary>
    private bool InputsStale(long nowMs) => _haveLast && nowMs - _last.NowMs > StaleRowsMs;
    /// <summary>
    /// For example, PeriodMs 1000 gives 4000 ms and PeriodMs 3000 gives 6000 ms.
    /// </summary>
    private long StaleRowsMs => Math.Max(4000, 2L * _opt.PeriodMs);
    private static IReadOnlyList<string> SensorIds(SentinelReportDto sen)
        => SentinelPolicy.Kinds
            .Select(k => sen?.Sensors != null && sen.Sensors.TryGetValue(k.Kind, out var s) ? s.Id : null).ToList();
    private Dictionary<string, FixedKnob> FixedInputs(Built built)
        {
            // Covers only headers of fixed groups. rpm is kept only when positive, and headers
            // with neither rpm nor duty are left out.
            var map = new Dictionary<string, FixedKnob>(StringComparer.Ordinal);
            RecorderRing ring = _ring;
            foreach (var g in built.Map.Groups)
                if (g.Fixed) foreach (string h in g.Headers)
                    {
                        double? rpm = null, pct = null;
                        // The channel index is bounds-checked against Duty only; the same index is
                        // then used for Rpm.
                        if (_haveLast && ring != null && ring.ChannelIndex.TryGetValue(h, out int c) && c < _last.Duty.Length)
                        {
                            if (float.IsFinite(_last.Rpm[c]) && _last.Rpm[c] > 0) rpm = _last.Rpm[c];
                            if (float.IsFinite(_last.Duty[c])) pct = _last.Duty[c];
                        }
                        if (rpm != null || pct != null) map[h] = new FixedKnob { Rpm = rpm, Pct = pct };
                    }
            return map;
        }

    /// <summary>Row-observed rpm per header, falling back to the duty-derived rpm
    /// (RoleMaps.RpmOf) — the ACTUAL-flow evaluation's input.</summary>
    private Dictionary<string, double> ActualRpm(Built built)
        {
            // A header gets its positive tach rpm, else an rpm derived from its duty, else no
            // entry.
            var map = new Dictionary<string, double>(StringComparer.Ordinal);
            RecorderRing ring = _ring;
            foreach (string h in built.Map.HeaderOrder)
                if (_haveLast && ring != null && ring.ChannelIndex.TryGetValue(h, out int c) && c < _last.Duty.Length)
                {
                    if (float.IsFinite(_last.Rpm[c]) && _last.Rpm[c] > 0) map[h] = _last.Rpm[c];
                    else if (float.IsFinite(_last.Duty[c]) && built.Map.Headers.TryGetValue(h, out RoleHeader rh))
                        map[h] = RoleMaps.RpmOf(built.Map, h, _last.Duty[c], rh.TachSpecId);
                }
            return map;
        }

    /// <summary>Evaluate the ACTUAL state through the model — the flows are cached per
    /// (map reference, actual rpm signature), so a steady tick does not recompute them.</summary>
    private PlantModel.ActualEval EvaluateActualNow(Built built, PlantState s)
        {
            var rpm = ActualRpm(built);
            var sb = new System.Text.StringBuilder();
            // The "R" format with invariant culture round-trips each value, so any change in rpm
            // yields a different signature.
            foreach (var kv in rpm) sb.Append(kv.Key).Append('=').Append(kv.Value.ToString("R", CultureInfo.InvariantCulture)).Append(';');
            string sig = sb.ToString();
            // Flows are recomputed when nothing is cached, the map instance changed, or the rpm
            // signature differs.
            if (_flows == null || !ReferenceEquals(_flowsMap, built.Map) || sig != _flowsSig)
            { _flows = PlantModel.FlowsAt(built.Map, rpm); _flowsMap = built.Map; _flowsSig = sig; }
            var ev = PlantModel.EvaluateOn(built.Map, built.Priors, _flows, s);
            // ProcessRow reads this value for the next rows' conductance and ambient input.
            _gActual = ev.E.GW;   // tracked from every actual evaluation
            return ev;
        }
}
