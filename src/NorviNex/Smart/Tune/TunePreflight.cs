using System;
using System.Collections.Generic;
using System.Linq;

namespace NorviNex.Smart.Tune;

/// <summary>The ordered checks that must pass before a tune run starts. Each check passes, warns or
/// blocks. Pure.</summary>
public static class TunePreflight
{
    /// <summary>
    /// Kind indices are resolved once, and a kind missing from the list gives -1.
    /// </summary>
    private static readonly int KCoolant = Index("coolant");
    private static readonly int KCpuPower = Index("cpuPower");
    private static readonly int KGpuPower = Index("gpuPower");
    private static readonly int KGpuCore = Index("gpuCore");

    private static int Index(string kind)
    {
        for (int k = 0; k < SentinelPolicy.Kinds.Count; k++)
            if (SentinelPolicy.Kinds[k].Kind == kind)
                return k;
        return -1;
    }

    private static string F0(double v) =>
        v.ToString("0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>true when the report has a sensor for the kind with an id and a quality other
    /// than "unbound".</summary>
    public static bool Bound(SentinelReportDto r, string kind)
    {
        // A null report, no sensor map, or a missing kind all count as not bound.
        if (r?.Sensors != null && r.Sensors.TryGetValue(kind, out var s))
            return s.Id != null && s.Quality != "unbound";
        return false;
    }

    private static double? Now(SentinelReportDto r, string kind)
    {
        if (r?.Sensors == null || !r.Sensors.TryGetValue(kind, out var s)) return null;
        // The filtered value is preferred over the raw one. The result is null when the kind or
        // both values are missing.
        return s.Filtered ?? s.Value;
    }

    /// <summary>The idle power limits: 60 W for the CPU and 80 W for the GPU, raised to a share of
    /// the usable model's observed CPU power and fitted GPU maximum.</summary>
    public static (double Cpu, double Gpu, double? ObservedCpu, double? ObservedGpu)
        IdleLimits(SmartConfig smart, RoleMap map)
    {
        // The limits can only rise above 60 W and 80 W. Example: an observed CPU power of 142 W
        // gives 78.1 W. A GPU maximum of 200 W gives 60 W, so 80 stays.
        double? oc = null, og = null;
        var mod = SmartPolicy.ModelUsable(smart, map).Ok ? smart.Model : null;
        if (mod?.Params != null)
        {
            if (mod.Params.TryGetValue("pptObsW", out var p) && p != null && double.IsFinite(p.Value) && p.Value > 0)
                oc = p.Value;
            if (mod.Status?.Gpu == "fitted"
                && mod.Params.TryGetValue("gpuMaxW", out var g) && g != null && double.IsFinite(g.Value) && g.Value > 0)
                og = g.Value;
        }
        // 0.55 of the model CPU envelope, 0.30 of the GPU one.
        double cpu = oc is { } c ? Math.Max(60, 0.55 * c) : 60;
        // The GPU maximum counts only when the model marks the GPU as fitted.
        double gpu = og is { } g2 ? Math.Max(80, 0.30 * g2) : 80;
        return (cpu, gpu, oc, og);
    }

    /// <summary>The mean, standard deviation and range of the finite values of a kind over the
    /// last rows.</summary>
    public static (double S, double Sd, double Span) Stats(IReadOnlyList<RowView> rows, int k, int last)
    {
        // Population variance is computed as E[x²] − m², clamped at 0 against rounding. Example:
        // 10, 12 and 14 give a mean of 12, an SD of about 1.63 and a span of 4.
        double s = 0, ss = 0, mn = double.PositiveInfinity, mx = double.NegativeInfinity;
        int n = 0;
        for (int i = Math.Max(0, rows.Count - last); i < rows.Count; i++)
        {
            var v = rows[i].Kind[k];
            if (!float.IsFinite(v)) continue;
            s += v;
            ss += (double)v * v;
            n++;
            mn = Math.Min(mn, v);
            mx = Math.Max(mx, v);
        }
        // All three are NaN when no value is finite.
        if (n == 0) return (double.NaN, double.NaN, double.NaN);
        var m = s / n;
        return (m, Math.Sqrt(Math.Max(0, ss / n - m * m)), mx - mn);
    }

    /// <summary>true when the mean CPU power over the last 480 rows is at least 60 W or the GPU
    /// one at least 80 W.</summary>
    public static bool BaselineAboveAbsolute(IReadOnlyList<RowView> rows)
    {
        var cpu = Stats(rows, KCpuPower, 480);
        var gpu = Stats(rows, KGpuPower, 480);
        return cpu.S >= 60 || gpu.S >= 80;
    }

    /// <summary>true when a power series can start: no data at all, or below the hard cap, or
    /// below its softer observed limit and steady.</summary>
    public static bool IdleOk((double S, double Sd, double Span) st, double absMaxW, double maxW) =>
        !double.IsFinite(st.S) || st.S < absMaxW || (st.S < maxW && st.Sd <= 8 && st.Span <= 25);

    private static double MeanOf(IReadOnlyList<RowView> rows, int k, int last)
    {
        double s = 0; int n = 0;
        for (int i = Math.Max(0, rows.Count - last); i < rows.Count; i++)
        {
            var v = rows[i].Kind[k];
            if (!float.IsFinite(v)) continue;
            s += v;
            n++;
        }
        return n > 0 ? s / n : double.NaN;
    }

    /// <summary>
    /// Source is always "engine". A repeated arg key overwrites the earlier value.
    /// </summary>
    private static void Add(TunePreflightResult r, string id, bool ok, string level, string detail,
        params (string, object?)[] args)
    {
        var c = new TuneCheckDto { Id = id, Ok = ok, Level = level, Source = "engine", Detail = detail };
        foreach (var (k, v) in args)
            c.Args[k] = v;
        r.Checks.Add(c);
    }

    /// <summary>Runs every check in order and returns them with the role map and the schedule plan.</summary>
    public static TunePreflightResult Evaluate(TunePreflightContext c)
    {
        // A null config or report is replaced by defaults, so every check still runs.
        var cfg = c.Cfg ?? new TordeMexConfig();
        var norm = SmartPolicy.Normalize(cfg.Smart);
        var smart = norm.Config;
        var map = RoleMaps.Build(cfg, smart, c.Owned);
        var result = new TunePreflightResult { Map = map };
        var f = c.Report ?? new SentinelReportDto();
        var owned = new HashSet<string>(c.Owned, StringComparer.Ordinal);

        // The GPU load is planned only when GPU power and core temperature are bound, the rig has a
        // GPU group and the GPU helper is not reported missing.
        bool gpuGroup = map.Groups.Any(g => g.Kind == "gpu");
        bool gpuReady = Bound(f, "gpuPower") && Bound(f, "gpuCore") && gpuGroup;
        // Only an explicit false from the helper stops the GPU load; null counts as ready.
        bool gpuLoad = gpuReady && c.HelperGpuOk != false;
        var plan = TuneSchedule.Build(c.Kind, map, cfg, c.Owned,
            new TuneScheduleFacts { GpuLoad = gpuLoad });
        result.Plan = plan;
        bool quick = c.Kind == "quick";

        // 1. Engine elevated and the driver open.
        var health = c.Health;
        bool elevated = health != null && health.Elevated && health.Opened && health.ControllableCount > 0;
        Add(result, "engineElevated", elevated, "block",
            elevated ? "engine elevated, driver OK" : "the engine is not elevated or the driver is missing");

        // 2. Not already tuning.
        Add(result, "notTuning", c.ExecutorIdle, "block",
            c.ExecutorIdle ? "no test running" : "a test is already running");

        // 3. The smart block version is not newer than this engine.
        Add(result, "smartTooNew", !norm.TooNew, "block",
            norm.TooNew ? $"smart block version {norm.ConfigVersion} is too new" : "smart block readable");

        bool Excluded(string id) =>
            smart.Actuators != null && smart.Actuators.TryGetValue(id, out var x) && x != null && x.Excluded;

        // 4. A CPU loop in the rig.
        Add(result, "needsLoop", !map.NoLoop, "block",
            map.NoLoop ? "no CPU loop in the rig (S3 tests liquid-cooled CPUs only)" : "CPU loop found");

        // A radiator header is a RAD role that is not a pump.
        var radHeaders = plan.Headers.Where(x => x.Role.StartsWith("RAD", StringComparison.Ordinal)
                                                 && !map.Pumps.Contains(x.Id)).ToList();
        var scheduled = radHeaders.Where(x => x.Scheduled).ToList();
        var radSelected = radHeaders.Where(x => owned.Contains(x.Id) && !Excluded(x.Id)).ToList();
        // Radiator headers not owned. When none are missing yet none is selected, exclusion is
        // given as the reason.
        var misOwned = radHeaders.Where(x => !owned.Contains(x.Id))
                                 .Select(x => x.Id).ToArray();

        // 5. At least one radiator header owned.
        bool hasRad = radSelected.Count > 0;
        Add(result, "ownsRadiator", hasRad, "block",
            hasRad ? $"{radSelected.Count} radiator header(s) driven"
                   : misOwned.Length > 0
                       ? $"no radiator header driven ({misOwned.Length} not owned)"
                       : "no radiator header driven (excluded)",
            ("n", hasRad ? 0 : misOwned.Length), ("headers", hasRad ? Array.Empty<string>() : misOwned),
            ("why", hasRad ? null : misOwned.Length > 0 ? "notOwned" : "excluded"));

        // The radCalibrated check is added only when some radiator is driven.
        if (hasRad)
        {
            // 6. At least one radiator header scheduled; the uncalibrated ones are listed.
            var notCalLaid = radSelected.Where(x => map.Headers.TryGetValue(x.Id, out var rh) && !rh.Calibrated)
                                        .Select(x => x.Id).ToArray();
            bool calibrated = scheduled.Count > 0;
            Add(result, "radCalibrated", calibrated, "block",
                calibrated ? $"{scheduled.Count} radiator header(s) driven and calibrated"
                           : $"{notCalLaid.Length} radiator header(s) not calibrated",
                ("n", calibrated ? 0 : notCalLaid.Length), ("headers", calibrated ? Array.Empty<string>() : notCalLaid));
        }

        // 11. Coolant sensor bound.
        bool coolantBound = Bound(f, "coolant");
        Add(result, "coolantBound", coolantBound, "block",
            coolantBound ? "coolant sensor bound" : "no coolant sensor bound");

        // Mean measured power over the last rows; NaN when no value is finite.
        const int last = 120;
        // The mean is NaN when no value is finite. NaN fails the > 0 tests below, so the check
        // reports unreadable.
        double cpuPw = MeanOf(c.Rows, KCpuPower, last);
        double gpuPw = MeanOf(c.Rows, KGpuPower, last);

        // 12. CPU power bound and readable.
        bool cpuOk = Bound(f, "cpuPower") && cpuPw > 0;
        Add(result, "cpuPower", cpuOk, "block",
            cpuOk ? $"CPU power {F0(cpuPw)} W" : "the CPU power is not readable");

        // 13. CPU temperature bound.
        bool tctlOk = Bound(f, "tctl");
        Add(result, "tctlBound", tctlOk, "block",
            tctlOk ? "CPU temperature bound" : "no CPU temperature (Tctl) sensor bound");

        bool gpuPwOk = Bound(f, "gpuPower") && gpuPw > 0;
        // Missing GPU power only warns, because the GPU phases are skipped.
        Add(result, "gpuPower", gpuPwOk, "warn",
            gpuPwOk ? $"GPU power {F0(gpuPw)} W" : "GPU power not readable: the GPU phases are skipped");
        // The gpuTemp check exists only with a GPU group and readable GPU power.
        if (gpuGroup && gpuPwOk)
            Add(result, "gpuTemp", Bound(f, "gpuCore"), "warn",
                Bound(f, "gpuCore") ? "GPU temperature bound"
                                    : "no GPU core temperature sensor bound: the GPU phases are skipped");

        // 19. Fan safety.
        bool safeMode = !c.FailsafeHold && !c.WatchdogTripped && !c.Released && !c.Emergency && !c.Guard;
        // Watchdog trips report as "failsafe". The first true condition in this order names the
        // reason.
        string why = c.FailsafeHold || c.WatchdogTripped ? "failsafe" :
                     c.Released ? "released" : c.Emergency ? "emergency" : c.Guard ? "guard" : "";
        Add(result, "safetyMode", safeMode, "block",
            safeMode ? "normal control" : "fans are not under normal control (" + why + ")", ("why", why));

        // 20. No manual pin.
        Add(result, "manualPins", c.ManualPins == 0, "block",
            c.ManualPins == 0 ? "no manual setting" : $"{c.ManualPins} manual setting(s)", ("n", c.ManualPins));

        // 21. No other calibration or identification is running.
        bool busy = c.Calibrating || c.Identifying;
        Add(result, "busy", !busy, "block", busy ? "a calibration or an identification is running" : "no calibration running");

        // 28. Sensors good over the last rows: a bound constraint kind with any reading of
        // another quality blocks.
        string? badKind = null;
        // With fewer than 240 rows, the window is the whole history, so the loop start never goes
        // negative.
        int winS = Math.Min(c.Rows.Count, 240); // the last 60 s of samples at 4 Hz
        // The scan stops at the first bad kind. Only bound constraint kinds count, and quality
        // must be exactly 1.
        for (int k = 0; k < SentinelPolicy.Kinds.Count && badKind == null; k++)
        {
            var kp = SentinelPolicy.Kinds[k];
            if (!kp.Constraint || !Bound(f, kp.Kind)) continue;
            for (int i = c.Rows.Count - winS; i < c.Rows.Count; i++)
                // A bad reading in the window blocks that channel.
                if (c.Rows[i].KindQ[k] != 1) { badKind = kp.Kind; break; }
        }
        string detail;
        detail = badKind == null ? "sensors steady for 1 min" : badKind + " not reliable in the last minute";
        // The sensor id is read only when a kind failed. That kind passed Bound, so the sensor map
        // exists.
        Add(result, "sensorsGood", badKind == null, "block", detail, ("name", badKind),
            ("id", badKind != null && f.Sensors.TryGetValue(badKind, out var sb) ? sb.Id : null));

        // 29. Enough history: at least 240 rows.
        bool histOk = c.Rows.Count >= 240;
        Add(result, "history", histOk, "block",
            histOk ? "enough history" : $"{c.Rows.Count} recorder rows (240 needed)",
            ("rows", c.Rows.Count), ("wait", true));

        // 30. Pump present and tachometer-confirmed.
        var (pumpOk, pumpRpm, pumpWhy) = PumpCheck(c, cfg, map);
        Add(result, "pump", pumpOk, "block", pumpOk ? $"pump OK ({F0(pumpRpm ?? 0)} rpm)" : "pump problem: " + pumpWhy,
            ("rpm", pumpRpm), ("why", pumpWhy));

        // 26. Fan calibration present.
        var notCal = new List<string>();
        // A header counts only if it is owned, not excluded, not a pump, not GPU or radiator, not
        // scheduled, and known and uncalibrated in the map.
        foreach (var h in plan.Headers)
        {
            // Only owned, not excluded fan headers that are neither GPU, radiator nor pump count.
            if (!h.Scheduled && h.Role != "GPU" && !h.Role.StartsWith("RAD", StringComparison.Ordinal) && owned.Contains(h.Id)
                && !Excluded(h.Id) && !map.Pumps.Contains(h.Id)
                && map.Headers.TryGetValue(h.Id, out var rh) && !rh.Calibrated)
                notCal.Add(h.Id);
        }
        Add(result, "fansCalibrated", notCal.Count == 0, "block",
            notCal.Count == 0 ? "fans calibrated" : $"{notCal.Count} fan(s) not calibrated",
            ("n", notCal.Count), ("m", notCal.Count), ("headers", notCal.ToArray()));

        // 27. No recent fan fault.
        bool active = f.Faults != null && f.Faults.Count > 0;
        // 3,600,000 ms is one hour. A recent fault on any channel blocks.
        bool recent = c.LastFaultMs.Values.Any(t => c.NowMs - t < 3_600_000);
        Add(result, "fanFaults", !active && !recent, "block",
            active ? "a fan or pump fault is active" : recent ? "a fan or pump fault in the last hour" : "no fan fault in the last hour");

        // 23. Idle: CPU and GPU power over the last 480 rows below the hard cap, or below the
        // model-based limit and steady.
        var (cpuMax, gpuMax, cpuObs, gpuObs) = IdleLimits(smart, map);
        var cs = Stats(c.Rows, KCpuPower, 480);
        var gs = Stats(c.Rows, KGpuPower, 480);
        // A NaN mean passes. Below 60 W or 80 W always passes. Between that and the raised limit,
        // a run needs SD ≤ 8 and span ≤ 25. Example: 70 W with SD 5 passes, and with SD 10 it
        // fails.
        bool idleOk = IdleOk(cs, 60, cpuMax) && IdleOk(gs, 80, gpuMax);
        bool spreadOk = !(cs.Sd > 8 || cs.Span > 25 || gs.Sd > 8 || gs.Span > 25);
        // A busy PC may start anyway when the caller allows it; the check then only warns.
        bool overrideAllowed = !idleOk && c.AllowBusy;
        // "power" means at or above the raised limit. Otherwise the mean was under the limit but
        // too unsteady.
        string? why3 = idleOk ? null : cs.S >= cpuMax || gs.S >= gpuMax ? "power" : "unsteady";
        Add(result, "idle", idleOk, overrideAllowed ? "warn" : "block",
            idleOk
                ? $"PC at rest or steady (CPU {F0(cs.S)} W, limit {F0(cpuMax)} W; GPU {F0(gs.S)} W, limit {F0(gpuMax)} W)"
                : $"the PC is busy (CPU {F0(cs.S)} W +/- {F0(cs.Sd)} W, limit {F0(cpuMax)} W; GPU {F0(gs.S)} W, limit {F0(gpuMax)} W)"
                  + (overrideAllowed ? ": started anyway" : ""),
            ("cpu", double.IsFinite(cs.S) ? Math.Round(cs.S) : null), ("gpu", double.IsFinite(gs.S) ? Math.Round(gs.S) : null),
            ("wait", true), ("allowBusy", overrideAllowed),
            ("cpuMax", Math.Round(cpuMax)), ("gpuMax", Math.Round(gpuMax)),
            ("steady", spreadOk), ("why", why3));

        // 22. No external fan app driving one of the planned headers or pumps.
        var fleet = new HashSet<string>(plan.Headers.Select(x => x.Id).Concat(plan.Pumps), StringComparer.Ordinal);
        // Reports the first fighting channel that is a planned header or pump.
        string? fight = c.Fights.FirstOrDefault(fleet.Contains);
        Add(result, "fight", fight == null, "block", fight == null ? "no other fan app" : $"another app drives {fight}",
            ("name", fight));

        // 31. Coolant and GPU start temperatures.
        double? water = Now(f, "coolant");
        // A missing reading does not block; the start limits are water 40 °C and GPU 55 °C.
        bool tempsOk = !(water >= 40) && !(Now(f, "gpuCore") >= 55);
        // A null reading compares false, so it passes. Water at 40.0 °C blocks and 39.9 °C passes.
        Add(result, "startTemps", tempsOk, "block",
            tempsOk ? "cool enough to start" : $"still warm (water {F0(water ?? 0)} °C, GPU {F0(Now(f, "gpuCore") ?? 0)} °C)",
            ("c", water.HasValue ? Math.Round(water.Value, 1) : null), ("g", Now(f, "gpuCore") is { } g ? Math.Round(g, 1) : null),
            ("wait", true));

        // 32. Header current: a scheduled header capped by its header current skips the pull test.
        var capped = plan.Headers.FirstOrDefault(x => x.Scheduled && x.HeaderCapped);
        // Only the first capped scheduled header is named.
        Add(result, "headerCurrent", capped == null, "warn",
            capped == null ? "header currents OK" : $"{capped.Id} may draw more than its header allows: the pull test is skipped",
            ("name", capped?.Id));

        // 33. Quick test: a usable saved model with the observed CPU power.
        if (quick)
        {
            var (ok, why2) = SmartPolicy.ModelUsable(smart, map);
            // Quick runs additionally need the observed CPU power parameter.
            bool modelOk = ok && smart.Model.Params.ContainsKey("pptObsW");
            Add(result, "modelInForce", modelOk, "block",
                modelOk ? "saved model found" : "no usable saved model (" + (why2 ?? "none") + ")", ("why", why2));
        }

        return result;
    }

    /// <summary>Pump health: every pump of the role map has a tachometer reading that is not too
    /// slow, not stopped and not at a low written duty.</summary>
    private static (bool Ok, double? MinRpm, string? Why) PumpCheck(TunePreflightContext c, TordeMexConfig cfg, RoleMap map)
    {
        // No pump in the role map fails at once.
        if (map.Pumps.Count == 0)
            return (false, null, "noPump");
        double? min = null;
        foreach (var p in map.Pumps)
        {
            c.SenChannels.TryGetValue(p, out var tach);
            var rpm = tach?.Rpm;
            // min tracks the lowest pump RPM for the message.
            if (min == null || rpm < min) min = rpm;
            var last = c.LastWritten.TryGetValue(p, out var w) ? w : (double?)null;
            var ch = cfg.Channels.FirstOrDefault(x => x.ChannelId == p);
            // With a last written duty and a calibration curve, the expected rpm is read off the
            // curve at that duty instead of the reported one.
            var expected = tach?.ExpectedRpm;
            // Linear interpolation on the duty-sorted curve, clamped to the end points. Example:
            // (30 %, 800) and (100 %, 2400) at 65 % give 1600.
            if (last is { } d && ch?.Calibration?.RpmCurve is { Count: >= 2 } rc)
            {
                var pts = rc.OrderBy(x => x.DutyPct).ToList();
                double eRpm = pts[^1].Rpm;
                if (d <= pts[0].DutyPct) eRpm = pts[0].Rpm;
                else
                    for (int i = 0; i < pts.Count - 1; i++)
                        if (d >= pts[i].DutyPct && d <= pts[i + 1].DutyPct)
                        {
                            // The 1e-6 floor keeps two points at the same duty from dividing by
                            // zero.
                            var u = (d - pts[i].DutyPct) / Math.Max(1e-6, pts[i + 1].DutyPct - pts[i].DutyPct);
                            eRpm = pts[i].Rpm + u * (pts[i + 1].Rpm - pts[i].Rpm);
                            break;
                        }
                expected = eRpm;
            }
            // The first failing pump decides, with tests in this order: no tach, slow, stopped,
            // low duty.
            if (rpm == null) return (false, null, "noTach");
            // A reading at or below 70 % of expected fails. Example: expected 1600 fails at 1120
            // or less.
            if (expected is { } e && e > 0 && rpm <= 0.7 * e) return (false, rpm, "slow");
            // With a positive expected RPM, a stopped pump is already reported as slow, so this
            // case applies only without one.
            if (rpm <= 0) return (false, rpm, "stopped");
            // A last written duty below 60 % fails.
            if (last is { } dd && dd < 60) return (false, rpm, "lowDuty");
        }
        return (true, min, null);
    }
}

/// <summary>A load plan with its fraction.</summary>
public readonly record struct LoadSpec(LoadPlan Plan, double Frac)
{
    /// <summary>
    /// The off plan with a zero fraction.
    /// </summary>
    public static readonly LoadSpec Off = new(LoadPlan.Off, 0);
}
