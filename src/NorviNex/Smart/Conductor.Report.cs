/*
 * Builds the snapshot the web surface reads, and keeps the conductor's per-row and hourly
 * bookkeeping. BuildReport copies plant state, power, limiter classes and residual statistics into
 * a fresh dto. Once a config has been built, it adds ceilings, group and channel duties, the dB(A)
 * block and the cap source, reading the last plan, the last written row and the recorder ring.
 * Hourly sums warm-up and paused time between calls and logs a trial-hour summary. ActiveRow feeds
 * the slope window and RPM history ring that ResetActiveRows clears, and BuildActiveTables
 * precomputes per-header RPM, start-duty and weak-ring minimum tables.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorviNex.Hardware;

namespace NorviNex.Smart;

/// <summary>The Smart cooling conductor. From the plant state, the role map and the config it decides each
/// component's duty ceiling and each group's duty for the chosen comfort ceiling, and builds the report the web
/// surface reads.</summary>
public sealed partial class Conductor : IDisposable
{
    /// <summary>Build the report dto from the built config (null before the first build) and the plant state.</summary>
    private SmartReportDto BuildReport(Built? built, long nowMs, long epochNow, string state, string pausedBy,
        PlantState ps, string cpuSource, string gpuSource, string ambSource, SentinelReportDto? sen)
    {
        // Starting from Initial means every block skipped by an early return keeps its initial
        // value.
        SmartReportDto rep = SmartReportDto.Initial();
        rep.State = state;
        rep.PausedBy = pausedBy;
        rep.Stats = StatsDto();
        rep.Ambient = new SmartAmbientDto { C = R1d(ps.TAmbC), Source = ambSource, AnchoredAtMs = _ambient.AnchoredAtMs };
        rep.Power = new SmartPowerDto
        {
            CpuW = R1(_cpuRaw),
            CpuFiltW = R1(cpuSource != "none" ? ps.PCpuW : (double?)null),
            CpuSource = cpuSource,
            GpuW = R1(_gpuRaw),
            GpuFiltW = R1(gpuSource != "none" ? ps.PGpuW : (double?)null),
            GpuSource = gpuSource,
        };
        rep.Limiter = new SmartLimiterDto
        {
            Cpu = _cpuCls.Value, Gpu = _gpuCls.Value,
            PptObsW = R1(_cpuPlateau.ObsW), GpuMaxObsW = R1(_gpuPlateau.ObsW),
        };
        rep.Residual = new SmartResidualDto { Seq = _resSeq, Coolant = ResNode(_resCoolant), GpuCore = ResNode(_resCore) };
        rep.Learn = LearnDto(built);
        // Before the first build the report carries only state, stats, ambient, power, limiter,
        // residual and learn data, with confidence "none".
        if (built is null)
        {
            rep.Confidence = "none";
            return rep;
        }
        rep.Quiet = QuietDto(built, epochNow);
        SmartNormalized norm = built.Norm; SmartConfig sm = norm.Config; RoleMap map = built.Map;
        rep.ConfigVersion = norm.ConfigVersion;
        // A config flagged TooNew reports mode "off" whatever mode it declares.
        rep.Mode = norm.TooNew ? "off" : sm.Mode;
        rep.Warning = norm.Warning;
        // The stored fault is surfaced only in the fallback state.
        rep.Fault = state == "fallback" ? _fault : null;
        // Only the first 8 characters are shown; a shorter fingerprint passes whole.
        rep.Fingerprint = _fingerprint.Length >= 8 ? _fingerprint[..8] : _fingerprint;
        rep.CeilingC = sm.CeilingC;
        rep.Character = sm.Character;
        rep.CpuPolicy = SmartPolicy.ResolveCpuPolicy(sm.Character, sm.CpuPolicy);
        rep.EngageBandC = sm.EngageBandC;
        bool noPlan = state == "off" || state == "tooNew";
        // Without a plan the confidence is "none". It is the model's own confidence only when the
        // model exists and is usable; an unusable model still reports "prior".
        rep.Confidence = noPlan ? "none"
            : built.ModelUsable && built.Model is not null ? built.Model.Confidence : "prior";
        rep.MapFingerprint = map.Fingerprint;
        rep.Model = built.Model is not null ? new SmartModelRuntimeDto
        {
            Revision = built.Model.Revision, Confidence = built.Model.Confidence, Source = built.Model.Source, TunedAt = built.Model.TunedAt,
            Usable = built.ModelUsable, Why = built.ModelWhy,
        } : null;
        // Once the warm-up deadline has passed, the remaining time clamps at 0 rather than going
        // negative.
        rep.WarmupLeftMs = state == "warmup" ? Math.Max(0L, _warmupUntilMs - nowMs) : 0L;
        rep.PlanSeq = PlanSeq;
        // Null when no plan has been timestamped yet.
        rep.PlanAgeMs = _planNowMs is { } pn ? nowMs - pn : null;
        rep.PlanAtMs = _planEpochMs;
        // The pattern binds to PlanAgeMs, so a plan is stale in trial or active when its age is
        // missing or over 6000 ms. For example, active at 7000 ms is stale, while warmup is never
        // stale.
        rep.Stale = (state is "trial" or "active") && rep.PlanAgeMs is null or > 6000;
        rep.BuiltAtMs = nowMs;
        rep.PlanNowMs = _planNowMs;
        rep.WarmupUntilMs = _warmupUntilMs;
        // Envelope block.
        var evIn = new CeilingInput
        {
            Smart = PlanSmart(sm), Limits = built.Cfg.Sentinel?.Limits ?? new SentinelLimits(),
            CeilingC = sm.CeilingC, Character = sm.Character,
            CpuLimiter = _cpuCls.Value, GpuLimiter = _gpuCls.Value, CpuPolicy = rep.CpuPolicy,
            State = ps, Priors = built.Priors, NoLoop = map.NoLoop,
            CpuAvailable = cpuSource != "none",
            CoolantAvailable = cpuSource != "none" || ps.CoolantNowC is not null,
            GpuAvailable = gpuSource != "none",
            HotspotBound = sen?.Sensors is not null && sen.Sensors.TryGetValue("gpuHotspot", out SentinelSensorDto? hot) && hot.Id is not null,
            MemoryBound = sen?.Sensors is not null && sen.Sensors.TryGetValue("gpuMemory", out SentinelSensorDto? mem) && mem.Id is not null,
            BandK = SmartPolicy.BandK(sm, map),
        };
        // Coolant counts as available with a CPU source or a live coolant reading. Hotspot and
        // memory count as bound only when the sentinel lists that sensor with an id.
        rep.LowBandK = evIn.BandK;
        (double? cpuMaxW, double? gpuMaxW) = PlantModel.Envelope(built.Tables, ps, evIn);
        // Both envelope limits are rounded to one decimal and stay null when the model gives none.
        rep.Envelope = new SmartEnvelopeDto { CpuMaxW = R1(cpuMaxW), GpuMaxW = R1(gpuMaxW) };
        // In off or tooNew any stored plan is ignored.
        OutputPlan? pl = noPlan ? null : _plan;
        // With no plan, ceilings are recomputed from the envelope input, so components still show
        // ceilings.
        ComponentCeiling[] cs0 = pl?.Ceilings ?? PlantModel.Ceilings(evIn);
        // sensKeys is parallel by index to SmartPolicy.ComponentKeys, and the loop reads six
        // entries of both arrays and of cs0.
        string[] sensKeys = ["tctl", "coolant", "gpuCore", "gpuHotspot", "gpuMemory", "case"];
        for (int i = 0; i < 6; i++)
        {
            string key = SmartPolicy.ComponentKeys[i];
            ComponentCeiling cc = cs0[i];
            // Plan data for a component is used only when the plan carries that component key.
            SmartComponentPlanDto? ds = pl?.Dto.Components.TryGetValue(key, out SmartComponentPlanDto? d2) == true ? d2 : null;
            double? pred = noPlan ? null : ds?.Pred;
            // Margin is the effective ceiling minus the prediction, e.g. 80 − 72.4 = 7.6, and is
            // null if either is missing. Why comes from the plan, else from the ceiling only when
            // it is inactive.
            rep.Components[key] = new SmartComponentDto
            {
                Available = cc.Available, SensorId = sen?.Sensors is not null && sen.Sensors.TryGetValue(sensKeys[i], out SentinelSensorDto? s) ? s.Id : null,
                Meas = R1(KindOk(sensKeys[i])), Pred = R1(pred), Pred60 = noPlan ? null : R1(ds?.Pred60),
                PredActual = noPlan ? null : R1(_actual is not null && cc.Available ? _actual.E.Pred(i) : (double?)null),
                Ceiling = R1(cc.Ceiling), CeilingEff = R1(cc.C), Linked = cc.Linked,
                Margin = R1(pred is { } p && cc.C is { } c ? c - p : (double?)null),
                State = ds?.State ?? "ignored", Why = ds is not null ? ds.Why : cc.Active ? null : cc.Why,
            };
        }
        // Everything below depends on a plan; without one, groups, channels and dB(A) keep their
        // initial values.
        if (noPlan)
            return rep;
        // Groups: planned and written duty per header, written values only while the last row is valid.
        RecorderRing? ring = _ring;
        // Returns the last written duty for a header through the ring's channel index. It is null
        // with no last row, no ring, an unknown header, an index past the row, or a non-finite
        // value.
        double? Written(string hid) =>
            !_haveLast || ring is null || !ring.ChannelIndex.TryGetValue(hid, out int ix) || ix >= _last.Duty.Length || !float.IsFinite(_last.Duty[ix])
                ? null : _last.Duty[ix];
        // Same lookup as Written, applied to the measured RPM of the last row.
        double? Tach(string hid) =>
            !_haveLast || ring is null || !ring.ChannelIndex.TryGetValue(hid, out int ix) || ix >= _last.Rpm.Length || !float.IsFinite(_last.Rpm[ix])
                ? null : _last.Rpm[ix];
        for (int gi = 0; gi < map.Groups.Count; gi++)
        {
            RoleGroup gr = map.Groups[gi];
            // A plan group is used only at the same index with the same id, so a plan built for
            // another role map is not applied.
            SmartGroupPlanDto? gp = pl is not null && gi < pl.Dto.Groups.Count && pl.Dto.Groups[gi].Id == gr.Id ? pl.Dto.Groups[gi] : null;
            // Reason precedence: a _displayed override, then the plan reason, then the fixed
            // reason (or "excluded") for fixed groups, else "quiet".
            var displayed = _displayed.TryGetValue(gr.Id, out var dFix) ? dFix.Item1 : gp?.Reason ?? (gr.Fixed ? gr.FixedWhy ?? "excluded" : "quiet");
            var args = new SmartReasonArgsDto();
            // Arguments are filled only when the reason names a component, a plan group exists and
            // the group is not fixed; di then indexes sensKeys and cs0.
            int di = Array.IndexOf(SmartPolicy.ComponentKeys, displayed);
            if (di >= 0 && gp is not null && !gr.Fixed)
            {
                // pl is non-null here because gp is only set when pl is; the Components indexer
                // requires that component key in the plan.
                args.Meas = R1(KindOk(sensKeys[di])); args.Target = R1(cs0[di].C); args.Pred = R1(pl!.Dto.Components[SmartPolicy.ComponentKeys[di]].Pred);
                if (gp.Args.Cap is not null)
                    args.Cap = gp.Args.Cap;
            }
            // The actual percentage reads only the group's first header.
            var g = new SmartGroupDto
            {
                Id = gr.Id, Kind = gr.Kind, Zones = gr.Zones.ToList(), Role = gr.Role, Headers = gr.Headers.ToList(),
                Fixed = gr.Fixed, FixedWhy = gr.FixedWhy, PlanPct = gp is null ? null : ((double)gp.X),
                ActualPct = gr.Headers.Count > 0 ? R1(Written(gr.Headers[0])) : null,
                FloorPct = R1d(gp?.FloorPct ?? gr.FloorPct), CapPct = R1d(gp?.CapPct ?? gr.CapPct),
                CapBy = built.Tables.CapByOf(gi),
                DbaPlan = R1(gp?.Dba), DbaActual = _actual is not null && gi < _actual.GroupDba.Length ? R1(_actual.GroupDba[gi]) : null,
                Reason = displayed, Args = args, PriceKPerDb = R1(gp?.PriceKPerDb), Duo = gp?.Duo,
            };
            foreach (string hid in gr.Headers)
            {
                // Planned duty and RPM appear only for headers the plan carries, while every
                // header gets an actual RPM entry, null without a tach.
                if (gp is not null && gp.Duties.TryGetValue(hid, out double d))
                    g.Duties[hid] = R1d(d);
                if (gp is not null && gp.Rpm.TryGetValue(hid, out double r))
                    g.Rpm[hid] = Math.Round(r);
                g.RpmActual[hid] = Tach(hid) is { } tr ? Math.Round(tr) : null;
            }
            // Ring figures are rounded: planned percentage to one decimal, RPM to whole numbers,
            // normalized flow to two decimals.
            if (g.Duo is not null)
                foreach (SmartRingDto ringDto in g.Duo.Rings)
                {
                    ringDto.PlanPct = R1(ringDto.PlanPct);
                    ringDto.Rpm = ringDto.Rpm is { } rr ? Math.Round(rr) : null;
                    ringDto.QNorm = ringDto.QNorm is { } qq ? Math.Round(qq, 2) : null;
                }
            rep.Groups.Add(g);
        }
        // Channels — every mapped header, then the pump channels not already mapped.
        var pumpSet = RoleMaps.PumpIdsOf(built.Cfg);
        // Role-map order comes first; pump ids from channels and rig pumps are appended once each,
        // with empties and repeats skipped.
        var headers = map.HeaderOrder.ToList();
        foreach (string pid in built.Cfg.Channels.Select(c => c.ChannelId)
                     .Concat(built.Cfg.Rig?.Pumps?.Select(p => p.ChannelId) ?? []))
            if (!string.IsNullOrEmpty(pid) && pumpSet.Contains(pid) && !headers.Contains(pid))
                headers.Add(pid);
        foreach (string hid in headers)
        {
            bool isPump = pumpSet.Contains(hid);
            // A header outside every group gets -1, an empty group id and no planned duty.
            int giOf = map.GroupOfHeader.TryGetValue(hid, out int gIx) ? gIx : -1;
            RoleGroup? g = giOf >= 0 ? map.Groups[giOf] : null;
            // Unlike the group block, this lookup does not check that the plan group id matches.
            SmartGroupPlanDto? gp = pl is not null && giOf >= 0 && giOf < pl.Dto.Groups.Count ? pl.Dto.Groups[giOf] : null;
            // Level is "curves" for owned headers. Reason is "pump" for pumps, else the group's
            // fixed reason, else "trial", ungrouped headers included.
            rep.Channels[hid] = new SmartChannelDto
            {
                Group = g?.Id ?? "", PlanPct = gp is not null && gp.Duties.TryGetValue(hid, out double pd) ? R1(pd) : null,
                ActualPct = R1(Written(hid)), Level = built.OwnedSet.Contains(hid) ? "curves" : "off",
                Reason = isPump ? "pump" : g?.FixedWhy ?? "trial",
            };
        }
        // DB(A) block.
        if (pl is not null)
        {
            // While quiet hours are active, their effective cap wins when lower, or stands alone
            // without a user cap; e.g. user 38 and quiet 33 give 33.
            double? userCap = Planner.UserCapDba(built.Cfg, sm);
            if (_quietActive && _quietEffCap is { } qec)
                userCap = Math.Min(userCap ?? qec, qec);
            // CapBy is "user" when the plan cap equals the user cap within 1e-9, otherwise
            // "character".
            rep.Dba = new SmartDbaDto
            {
                Plan = R1(pl.Dto.Dba), Actual = R1(_actual?.E.Dba),
                Cap = R1(pl.Dto.CapDb), CapBy = pl.Dto.CapDb is not null ? (userCap is { } uc && Math.Abs(uc - pl.Dto.CapDb.Value) < 1e-9 ? "user" : "character") : null,
            };
            rep.Cheapest = pl.Dto.Cheapest is not null ? new SmartCheapestDto
            {
                Group = pl.Dto.Cheapest.Group, StepPct = pl.Dto.Cheapest.StepPct, Component = pl.Dto.Cheapest.Component,
                DK = Math.Round(pl.Dto.Cheapest.DK, 2), DDb = Math.Round(pl.Dto.Cheapest.DDb, 2),
            } : null;
            PressureDto pr = pl.Dto.Pressure;
            rep.Pressure = new SmartPressureDto { PcPa = R1d(pr.PcPa), Balance = Math.Round(pr.Balance, 2), IntakeCfm = R1d(pr.IntakeCfm), ExhaustCfm = R1d(pr.ExhaustCfm) };
        }
        else
            rep.Dba = new SmartDbaDto { Actual = R1(_actual?.E.Dba) };
        // Runs after every block is filled, so it sees the finished report.
        DecorateActive(rep, built, state);
        // The quiet-hours cap is passed only while quiet is active, falling back to the configured
        // quiet-hours cap when there is no effective cap.
        var (capOut, capSrcOut) = Planner.CapSource(built.Cfg, sm, _quietActive ? _quietEffCap ?? sm.Noise?.QuietHours?.CapDba : null);
        rep.CapDba = R1(capOut); rep.CapSource = capSrcOut;
        return rep;
    }

    /// <summary>
    /// Null with no samples and no last value. Mean and RMS are taken over N samples to two
    /// decimals; e.g. Sum 3, SumSq 5, N 4 gives mean 0.75 and RMS 1.12.
    /// </summary>
    private static SmartResidualNodeDto? ResNode(ResStat s) => s.N == 0 && s.Last is null ? null : new SmartResidualNodeDto
    {
        R60 = R1(s.Last), N = s.N,
        Mean = s.N > 0 ? Math.Round(s.Sum / s.N, 2) : null,
        Rms = s.N > 0 ? Math.Round(Math.Sqrt(s.SumSq / s.N), 2) : null,
    };

    /// <summary>The once-an-hour trial summary while the trial lasts. Counter arithmetic only, no file I/O on the
    /// loop's work. A paused day shows as paused/warm-up counts, not as if we'd failed.</summary>
    private void Hourly(long nowMs, string state)
    {
        // long.MinValue marks the first call; a backward clock step counts as 0 ms.
        if (_prevStepMs != long.MinValue)
        {
            long dt = Math.Max(0L, nowMs - _prevStepMs);
            // The whole interval since the previous call is charged to the current call's state.
            if (state == "warmup")
                _hourWarmupMs += dt;
            if (state == "paused")
                _hourPausedMs += dt;
        }
        _prevStepMs = nowMs;
        // The first call only anchors the hour start.
        if (_hourStartMs == long.MinValue)
        {
            _hourStartMs = nowMs;
            return;
        }
        // 3600000 ms is one hour. The summary is logged only when the run mode is not off, the
        // state is not tooNew and HourlyActive is false.
        if (nowMs - _hourStartMs >= 3600000L)
        {
            // Trial-hour summary is a trial report: only while the conductor is not active.
            if (_runMode != "off" && state != "tooNew" && !HourlyActive(StatsDto()))
            {
                // Formatting uses the invariant culture; seconds are truncated, so 1999 ms logs as
                // 1 s.
                SmartStatsDto s = StatsDto();
                Log.Info($"Smart: trial hour — {_hourPlans} plans, p99 {s.P99Ms.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} ms, " +
                         $"max {_hourMaxMs.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} ms, overruns {_hourOverruns}, exceptions {_hourExceptions}, " +
                         $"warm-up {_hourWarmupMs / 1000} s, paused {_hourPausedMs / 1000} s; duties come from the curves (S2 trial)");
            }
            // Counters reset on every rollover, whether or not a line was logged.
            _hourStartMs = nowMs;
            _hourPlans = 0;
            _hourMaxMs = 0;
            _hourOverruns = 0;
            _hourExceptions = 0;
            _hourWarmupMs = 0;
            _hourPausedMs = 0;
        }
    }

    public SmartActuation Actuation => _actuation;

    private long StaleCountNow()
    {
        try
        {
            // The callback is optional; a missing or throwing callback counts as 0.
            return _opt.StaleCount?.Invoke() ?? 0L;
        }
        catch
        {
            return 0L;
        }
    }

    // ---- role/fan identity -----------------------------------------------------------------
    private static ActiveTables BuildActiveTables(TordeMexConfig cfg, RoleMap map, PlantTables t, long configSeq)
    {
        var a = new ActiveTables { ConfigSeq = configSeq };
        a.Pumps = RoleMaps.PumpIdsOf(cfg);
        // Null entries and empty ids are skipped; TryAdd keeps the first channel for a repeated
        // id.
        foreach (ChannelConfig c in cfg.Channels ?? [])
            if (c is not null && !string.IsNullOrEmpty(c.ChannelId))
                a.Channel.TryAdd(c.ChannelId, c);
        foreach (string hid in map.HeaderOrder)
        {
            // Headers listed in order but absent from Headers get no tables.
            if (!map.Headers.TryGetValue(hid, out RoleHeader? h))
                continue;
            // 101 slots let the index equal the duty percent from 0 to 100; MoveToImmutable needs
            // exactly that count.
            var rpm = ImmutableArray.CreateBuilder<double>(101);
            for (int d = 0; d <= 100; d++)
                rpm.Add(RoleMaps.RpmOf(map, hid, d, h.TachSpecId));
            a.RpmAtDuty[hid] = rpm.MoveToImmutable();
            a.Serves[hid] = SentinelBinder.Serves(cfg, hid, a.Pumps).Item1;
            // Start duty is the calibrated start when positive, else the output minimum, else 20.
            // For example, StartDuty 0 with MinStartPct 25 gives 25.
            double start = a.Channel.TryGetValue(hid, out ChannelConfig? ch) && (ch.Calibration?.StartDuty ?? 0) > 0 ? ch.Calibration!.StartDuty
                : a.Channel.TryGetValue(hid, out ChannelConfig? ch2) ? ch2.Output?.MinStartPct ?? 20 : 20;
            a.StartPct[hid] = start;
        }
        // A ring pair's table entry = the lowest WEAK-ring duty at which the pair stays coupled (QN ≥ 1.10),
        // worked forward through the geometry, in [floor,cap]. A split group or one without geometry gets no
        // table; a failing one is logged and left without.
        for (int gi = 0; gi < map.Groups.Count; gi++)
        {
            RoleGroup gr = map.Groups[gi];
            // Geometry comes from the tables by group index, falling back to the group's own Sync
            // when out of range or null.
            RingSyncPrep? sg = gi < t.DuoGeometry.Length ? t.DuoGeometry[gi] : gr.Sync;
            if (sg is null)
                sg = gr.Sync;
            // Split groups and groups without geometry get no weak-ring table.
            if (gr.Duo == "split" || sg is null)
                continue;
            try
            {
                var wmin = ImmutableArray.CreateBuilder<double>(101);
                FanSpec strongSpec = map.SpecOf(sg.StrongSpecId), weakSpec = map.SpecOf(sg.WeakSpecId);
                map.Headers.TryGetValue(sg.WeakHeader!, out RoleHeader? wh);
                // Without a weak header entry, the clamp range is 0 to 100.
                double floor = wh?.FloorPct ?? 0, cap = wh?.CapPct ?? 100;
                for (int d = 0; d <= 100; d++)
                {
                    // The strong ring's speed is normalized to its max RPM, or 0 when the max is
                    // unknown.
                    double wS = strongSpec.MaxRpm > 0 ? RoleMaps.RpmOf(map, sg.StrongHeader!, d, sg.StrongSpecId) / strongSpec.MaxRpm : 0;
                    double r = sg.RHiW;
                    // Three fixed-point passes start at RHiW and set r = 1.10·q/QfW, clamped to
                    // [RLoW, RHiW]; e.g. q 0.5 and QfW 1.1 give 0.5.
                    for (int it = 0; it < 3; it++)
                    {
                        double q = RingSync.Qop(map, sg, wS, r);
                        double rn = sg.QfW > 0 ? 1.10 * q / sg.QfW : sg.RHiW;
                        r = rn < sg.RLoW ? sg.RLoW : rn > sg.RHiW ? sg.RHiW : rn;
                    }
                    // The ring speed is converted to weak-header duty and clamped to floor and
                    // cap. A NaN passes both comparisons and is then stored as 0.
                    double duty = RoleMaps.DutyOf(map, sg.WeakHeader!, r * weakSpec.MaxRpm, sg.WeakSpecId);
                    duty = duty < floor ? floor : duty > cap ? cap : duty;
                    wmin.Add(double.IsFinite(duty) ? duty : 0);
                }
                // Entries are stored only after all 101 duties succeed, so an exception leaves
                // this pair with no table.
                a.WeakMinPctAt[sg.WeakHeader!] = wmin.MoveToImmutable();
                a.DuoStrongOf[sg.WeakHeader!] = sg.StrongHeader!;
            }
            catch (Exception ex)
            {
                Log.Warn($"Smart: Ring Sync table for {gr.Id} failed: {ex.Message} — the weak ring has no tick minimum");
            }
        }
        return a;
    }

    private void ResetMonitors(bool pairsToo)
    {
        // pairsToo decides whether the since-start pair count is cleared; the since-warmup count
        // is cleared on every call.
        _cusumCoolant.Reset();
        _cusumGpu.Reset();
        _trimCoolant.Reset();
        _trimGpu.Reset();
        _trimClampLatched = false;
        foreach (LitePi pi in _pi.Values)
            pi.Reset();
        foreach (CeilingLift l in _lift.Values)
            l.Reset();
        if (pairsToo)
            _pairsSinceStart = 0;
        _pairsSinceWarmup = 0;
    }

    /// <summary>Roll the 30 s slope window (the power EMAs and the filtered coolant/GPU-core temperatures),
    /// remember the newest guard/emergency instants, and keep a short RPM history ring.</summary>
    private void ActiveRow(RowView r, double? cpuRaw, double? gpuRaw)
    {
        // Row time is converted to seconds for the window arithmetic.
        double t = r.NowMs / 1000.0;
        _cpuSus.Push(t, cpuRaw);
        _gpuSus.Push(t, gpuRaw);
        // Filtered temperatures enter the window only when their quality check passes, else as
        // null.
        double? qCoolant = QOk(r.KindQ[KCoolant]) ? F(r.KindFilt[KCoolant]) : null;
        double? qCore = QOk(r.KindQ[KGpuCore]) ? F(r.KindFilt[KGpuCore]) : null;
        _slopeRows.Enqueue((t, _cpuEma.Value, _gpuEma.Value, qCoolant, qCore));
        // Rows older than 30.5 s are evicted from the front, which relies on row times not
        // decreasing.
        while (_slopeRows.Count > 0 && t - _slopeRows.Peek().Item1 > 30.5)
            _slopeRows.Dequeue();
        if (r.Guard)
            _lastGuardRowMs = r.NowMs;
        // Channels in mode 3 record this row's time.
        for (int i = 0; i < r.Mode.Length; i++)
            if (r.Mode[i] == 3)
                _chEmergencyRowMs[i] = r.NowMs;
        int cols = r.Rpm.Length;
        // The history is laid out as cols × 20, so a column-count change reallocates it and
        // restarts it empty.
        if (cols != _rpmCols)
        {
            _rpmCols = cols;
            _rpmHist = new float[cols * 20];
            _rpmPos = 0;
            _rpmFill = 0;
        }
        if (cols > 0)
        {
            // Each row occupies slot _rpmPos in a 20-row ring; _rpmFill counts the filled rows up
            // to 20.
            Array.Copy(r.Rpm, 0, _rpmHist!, _rpmPos * cols, cols);
            _rpmPos = (_rpmPos + 1) % 20;
            if (_rpmFill < 20)
                _rpmFill++;
        }
    }

    /// <summary>
    /// The RPM buffer and column count are kept; only position and fill restart at zero.
    /// </summary>
    private void ResetActiveRows()
    {
        _cpuSus.Reset();
        _gpuSus.Reset();
        _slopeRows.Clear();
        _rpmFill = 0;
        _rpmPos = 0;
    }
}
