using System;
using System.Collections.Generic;
using System.Linq;
using NorviNex.Config;
using NorviNex.Smart;

namespace NorviNex.Smart.Tune;

// The Review panel's Before/After table and the learned strip, both computed from the fitted
// plant (never a live probe):
//   * Before = the enabled scheduled channels' curves replayed against the plant until the
//     temperatures settle (a damped fixed point); unscheduled headers stay at their recorded RPM.
//   * After  = the Smart plan's duties for the scheduled headers in the same scenario; a scheduled
//     header that no planned group drives keeps its curve duty.
// `approx` flags a scenario whose curve mix used the case-temperature stand-in for a sensor id
// the model does not predict.
public static class BeforeAfter {
    /// <summary>
    /// A NaN or infinite result is shown as 0.
    /// </summary>
    private static double R1(double v) =>
        double.IsFinite(v) ? System.Math.Round(v, 1) : 0;

    private static PlantModel.ActualEval Eval(AnalysisInput a, SmartPriors pr,
        IReadOnlyDictionary<string, double> rpm, double pCpu, double pGpu, double tAmb) =>
        PlantModel.EvaluateActual(a.Map, pr, rpm,
            new PlantState { PCpuW = pCpu, PGpuW = pGpu, TAmbC = tAmb });

    // Maps a sensor id to the modelled state its role is bound to; vrm sits a fixed +0.1 C/W
    // above the case stand-in. An unbound id falls back to the case temperature and sets `approx`.
    private static double SourceTemp(string sensorId,
        IReadOnlyDictionary<string, string> ids, Evaluation e, double pCpu, ref bool approx)
    {
        // If two roles are bound to the same id, whichever the dictionary enumerates first decides
        // the temperature.
        foreach (var kv in ids)
        {
            if (string.IsNullOrEmpty(kv.Value) || !string.Equals(kv.Value, sensorId, StringComparison.Ordinal))
                continue;
            switch (kv.Key)
            {
                case "coolant": return e.Ss[(int)S.Cool];
                case "tctl": return e.Ss[(int)S.Tctl];
                case "gpuCore": return e.Ss[(int)S.Core];
                case "gpuHotspot": return e.Ss[(int)S.Hot];
                case "gpuMemory": return e.Ss[(int)S.Mem];
                case "case": return e.Ss[(int)S.Case];
                // Example: at 100 W CPU this is 10 °C above the case temperature.
                case "vrm": return e.TCaseC + 0.1 * pCpu;
            }
        }
        approx = true;
        return e.TCaseC;
    }

    // A virtual sensor is evaluated over its leaf sources' modelled temperatures; any leaf
    // that needed the stand-in marks the result approximate. An unresolvable virtual sensor
    // falls back to the case temperature.
    private static double ModelSourceTemp(string sensorId, IReadOnlyDictionary<string, string> ids,
        Evaluation e, double pCpu, LogicalSet? logical, ref bool approx)
    {
        if (logical == null || !LogicalSet.IsLogicalId(sensorId))
            return SourceTemp(sensorId, ids, e, pCpu, ref approx);
        bool leafApprox = false;
        double? v = logical.EvaluateModel(sensorId, id =>
        {
            bool a = false;
            double t = SourceTemp(id, ids, e, pCpu, ref a);
            if (a) leafApprox = true;
            return t;
        });
        if (v is { } ok)
        {
            if (leafApprox) approx = true;
            return ok;
        }
        approx = true;
        return e.TCaseC;
    }

    // A channel whose mix can't be computed falls back to its dropout duty; otherwise
    // ComputeMix -> LookupCurve -> Quantize -> the stop / minimum-start clamp.
    public static double CurveDuty(ChannelConfig ch, IReadOnlyDictionary<string, string> ids,
        Evaluation e, double pCpu, ref bool approx, LogicalSet? logical = null)
    {
        var sources = ch.Mix?.Sources ?? new List<MixSource>();
        var readings = new List<SensorReading>(sources.Count);
        foreach (var s in sources)
            readings.Add(new SensorReading(ModelSourceTemp(s?.SensorId ?? "", ids, e, pCpu, logical, ref approx), true));
        if (!Breeze.ComputeMix(ch, readings, out var mixTemp))
            return ch.DropoutFallbackPct;
        var raw = Breeze.LookupCurve(ch.Curve, mixTemp);
        var o = ch.Output;
        var q = Breeze.Quantize(raw, o.Steps, o.MaxPct);
        // The stop threshold wins over minimum start. Example: stop 20 % and q 15 % gives 0; q 25
        // % with minimum start 30 % gives 30 %.
        if (o.StopPct > 0 && q < o.StopPct) return 0;
        return Breeze.Clamp(System.Math.Max(q, o.MinStartPct), 0, o.MaxPct);
    }

    private static Dictionary<string, double> RpmFrom(RoleMap map, IReadOnlyDictionary<string, double> duties,
        IReadOnlyDictionary<string, double> fixedRpm)
    {
        // A copy, so fixedRpm is never modified. Duties overwrite fixed entries, and a duty for an
        // id the map has no header for is dropped.
        var rpm = new Dictionary<string, double>(fixedRpm, StringComparer.Ordinal);
        foreach (var kv in duties)
            if (map.Headers.TryGetValue(kv.Key, out var h))
                rpm[kv.Key] = RoleMaps.RpmOf(map, kv.Key, kv.Value, h.TachSpecId);
        return rpm;
    }

    private static TuneScenarioSideDto Side(PlantModel.ActualEval a, IReadOnlyDictionary<string, double> duties)
    {
        // Ss is read by position 0..3 as CPU, coolant, GPU core and GPU hotspot.
        var s = new TuneScenarioSideDto
        {
            Dba = R1(a.E.Dba), Cpu = R1(a.E.Ss[0]), Coolant = R1(a.E.Ss[1]),
            GpuCore = R1(a.E.Ss[2]), GpuHotspot = R1(a.E.Ss[3]),
        };
        foreach (var kv in duties)
            s.Duties[kv.Key] = R1(kv.Value);
        return s;
    }

    /// <summary>
    /// Keys outside the four side kinds give null, which Headline treats as no value.
    /// </summary>
    private static double? Get(TuneScenarioSideDto s, string k) => k switch
    {
        "cpu" => s.Cpu, "coolant" => s.Coolant, "gpuCore" => s.GpuCore, "gpuHotspot" => s.GpuHotspot, _ => null,
    };

    public static BeforeAfterResult Compute(BeforeAfterInput inp)
    {
        var a = inp.A; var r = inp.R; var d = a.Data; var map = a.Map; var cfg = a.Cfg; var sc = a.Smart;
        var pr = inp.Fitted;
        var o = new BeforeAfterResult();
        // One evaluator shared by every curve replay of this pass.
        var logical = LogicalSet.Compile(cfg.VirtualSensors);

        // Every scenario runs at the fitted ambient, not a measured one.
        double amb = r.Theta.Tamb;
        double pFull = a.PptObsW ?? 0;            // the CPU power observed under full load
        double gpuMax = a.GpuMaxW ?? 0;
        // The scheduled Smart headers.
        var owned = a.Plan.Headers.Where(h => h.Scheduled).Select(h => h.Id).ToHashSet(StringComparer.Ordinal);

        Dictionary<string, double> PhaseRpm(string ph)
        {
            // A missing phase gives an empty map, so nothing is held fixed.
            int i = Identifier.Ph(d, ph);
            return i >= 0 && d.PhaseRpm.TryGetValue(i, out var m)
                ? m : new Dictionary<string, double>(StringComparer.Ordinal);
        }
        Dictionary<string, double> PhaseDuty(string ph)
        {
            int i = Identifier.Ph(d, ph);
            return i >= 0 && d.PhaseDuty.TryGetValue(i, out var m)
                ? m : new Dictionary<string, double>(StringComparer.Ordinal);
        }

        var p1 = PhaseRpm("P1");
        var p5 = PhaseRpm("P5");
        var pt = PlantTables.Build(map, pr);
        var scens = new[]
        {
            ("idle", 45.0, 30.0),
            ("gaming", 110.0, gpuMax > 0 ? Math.Min(380.0, gpuMax) : 0.0),
            ("full", pFull, gpuMax),
        };
        foreach (var (id, pCpu, pGpu) in scens)
        {
            // Idle replays against the P1 recording and both loaded scenarios against P5.
            var beforeD = id == "idle" ? p1 : p5;
            // Headers outside the schedule stay at their recorded RPM on both sides.
            var fixedRpm = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var kv in beforeD)
                if (!owned.Contains(kv.Key)) fixedRpm[kv.Key] = kv.Value;

            bool approx = false;
            var channels = cfg.Channels.Where(c => owned.Contains(c.ChannelId) && c.Enabled).ToList();
            // Seed the replay from the scheduled headers' recorded P1 duties.
            var seedDuty = PhaseDuty("P1").Where(kv => owned.Contains(kv.Key))
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
            Evaluation seed = Eval(a, pr, RpmFrom(map, seedDuty, fixedRpm), pCpu, pGpu, amb).E;
            var bd = new double[6];
            // Only the first six states are carried; both Ss arrays must hold at least six
            // entries, or Array.Copy throws.
            Array.Copy(seed.Ss, bd, bd.Length);
            double bm = seed.TCaseC;

            // The curve sources depend on the very duties the curves produce: a damped
            // iteration (half old state, half new) over a fixed 30 passes.
            var curve = new Dictionary<string, double>(StringComparer.Ordinal);
            var ev = new Evaluation();
            double dlt = 0;
            for (int it = 0; it < 30; it++)
            {
                Array.Copy(bd, ev.Ss, bd.Length); ev.TCaseC = bm;
                curve.Clear();
                foreach (var ch in channels) curve[ch.ChannelId] = CurveDuty(ch, inp.SensorIds, ev, pCpu, ref approx, logical);
                var k = Eval(a, pr, RpmFrom(map, curve, fixedRpm), pCpu, pGpu, amb).E;
                dlt = 0;
                for (int j = 0; j < bd.Length; j++)
                {
                    // Each pass moves the state only halfway toward the plant's answer, so two
                    // channels feeding each other's sources cannot flip between extremes. After 30
                    // passes the remaining step is about 2^-30 of a steady offset.
                    double nx = 0.5 * bd[j] + 0.5 * k.Ss[j];
                    dlt = Math.Max(dlt, Math.Abs(nx - bd[j]));
                    bd[j] = nx;
                }
                bm = 0.5 * bm + 0.5 * k.TCaseC;
            }
            // The loop never stops early. LastChangeK keeps the largest final-pass step over all
            // scenarios, so a large value marks a replay that was still moving.
            o.LastChangeK = Math.Max(o.LastChangeK, dlt);
            // The reported Before temperatures come from the plant evaluated at the final curve
            // duties, not from the damped state those duties were computed from.
            var beforeSide = Side(Eval(a, pr, RpmFrom(map, curve, fixedRpm), pCpu, pGpu, amb), curve);

            // Only `full` uses the class decided from the run; the other scenarios classify from
            // their own CPU power.
            var cpuLimiter = id == "full" ? inp.CpuClass ?? "unknown"
                : LimitClassifier.Raw(pCpu, null, a.PptObsW, inp.TjmaxC, false);

            // The planner sees the unscheduled headers as fixed knobs at their recorded RPM.
            var knobs = new Dictionary<string, FixedKnob>(StringComparer.Ordinal);
            foreach (var kv in fixedRpm)
                knobs[kv.Key] = new FixedKnob { Rpm = kv.Value };
            var planIn = Planner.ScenarioToInput(pt, cfg, sc, new SmartPlanScenario
            {
                PCpuW = pCpu, PGpuW = pGpu, TAmbC = amb, Fixed = knobs,
                Limiter = new SmartScenarioLimiter { Cpu = cpuLimiter, Gpu = "unknown" },
            }, 1000.0, SmartPolicy.BandOfConfidence(r.Confidence));
            var plan = Planner.Solve(pt, planIn);

            // The after side: a scheduled header's after-duty comes from its group's plan;
            // one no planned group drives keeps its curve duty.
            var afterD = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var g in plan.Dto.Groups)
            {
                // Fixed groups are skipped; their headers fall back to their curve duty.
                if (g.Fixed) continue;
                foreach (var kv in g.Duties)
                    if (owned.Contains(kv.Key)) afterD[kv.Key] = kv.Value;
            }
            // A scheduled header that is neither in an unfixed plan group nor an enabled channel
            // gets no entry. Since fixedRpm excludes scheduled headers, it then has no RPM on
            // either side.
            foreach (var hid in owned)
                if (!afterD.ContainsKey(hid) && curve.TryGetValue(hid, out var cv))
                    afterD[hid] = cv;
            var dKE = Eval(a, pr, RpmFrom(map, afterD, fixedRpm), pCpu, pGpu, amb);
            var tune = new TuneScenarioDto
            {
                Id = id, CpuW = R1(pCpu), GpuW = R1(pGpu), TAmbC = R1(amb), Approx = approx,
                Before = beforeSide,
                After = Side(dKE, afterD),
            };
            if (id == "gaming") o.GamingPlan = plan.Dto;
            // `full` also reports the P6 tail (last 80 samples): the model's prediction at the
            // measured powers and RPM next to the measured means.
            if (id == "full")
            {
                int pFull6 = Identifier.Ph(d, "P6");
                if (pFull6 >= 0 && d.Ran(pFull6))
                {
                    // fs is the phase end and fe the window start, so the window is [fe, fs) with
                    // at most 80 samples. Example: start 100, end 400 gives [320, 400); start 350
                    // gives the shorter [350, 400).
                    int fs = d.PhaseEnd[pFull6], fe = Math.Max(d.PhaseStart[pFull6], fs - 80);
                    double mCpu = Avg(d.PCpu, fe, fs), mGpu = Avg(d.PGpu, fe, fs);
                    var mDuty = PhaseDuty("P6");
                    var mRpm = PhaseRpm("P6");
                    // The prediction uses the recorded P6 RPM and the measured mean powers; the P6
                    // duties are carried only for display.
                    var mKE = Eval(a, pr, mRpm, mCpu, mGpu, amb);
                    tune.Predicted = Side(mKE, mDuty);
                    tune.Measured = new TuneScenarioSideDto
                    {
                        Dba = R1(mKE.E.Dba), Cpu = Rn(FitData.Mean(d.Tctl, fe, fs)),
                        Coolant = Rn(FitData.Mean(d.Coolant, fe, fs)), GpuCore = Rn(FitData.Mean(d.Core, fe, fs)),
                        GpuHotspot = Rn(FitData.Mean(d.Hot, fe, fs)),
                    };
                    foreach (var kv in mDuty) tune.Measured.Duties[kv.Key] = R1(kv.Value);
                }
            }
            o.Scenarios.Add(tune);
        }
        o.Headline = Headline(inp, o.Scenarios);
        Learned(inp, o);
        return o;
    }

    private static double Avg(double[] x, int a, int b)
    {
        double s = 0; int n = 0;
        // Also bounded by the array length; an empty range yields 0 rather than NaN.
        for (int i = a; i < b && i < x.Length; i++) { s += x[i]; n++; }
        return n > 0 ? s / n : 0;
    }
    /// <summary>
    /// Unlike R1, a non-finite value becomes null instead of 0.
    /// </summary>
    private static double? Rn(double v) => double.IsFinite(v) ? Math.Round(v, 1) : null;

    private static Dictionary<string, double?> CeilingsOf(BeforeAfterInput inp, TuneScenarioDto s)
    {
        var a = inp.A;
        var ceil = PlantModel.Ceilings(new CeilingInput
        {
            Smart = a.Smart, Limits = a.Cfg.Sentinel?.Limits ?? new SentinelLimits(), CeilingC = a.Smart.CeilingC,
            Character = a.Smart.Character, CpuLimiter = "none", GpuLimiter = "none",
            CpuPolicy = SmartPolicy.ResolveCpuPolicy(a.Smart.Character, a.Smart.CpuPolicy),
            State = new PlantState { PCpuW = s.CpuW, PGpuW = s.GpuW, TAmbC = s.TAmbC },
            Priors = inp.Fitted, NoLoop = a.Map.NoLoop,
            BandK = SmartPolicy.BandOfConfidence(inp.R.Confidence),
        });
        return new Dictionary<string, double?>
        {
            ["cpu"] = ceil[(int)S.Tctl].C, ["coolant"] = ceil[(int)S.Cool].C,
            ["gpuCore"] = ceil[(int)S.Core].C, ["gpuHotspot"] = ceil[(int)S.Hot].C,
        };
    }

    // One precedence order: a scenario at least 0.5 dB quieter with no component more than
    // 0.5 °C above both its before value and its ceiling -> the largest dB reduction; else one
    // at least 2 °C cooler without getting louder -> the largest °C drop; else `full` being over
    // a ceiling before and within 0.5 °C of every ceiling after -> `holds`; otherwise `optimal`.
    public static TuneHeadlineDto Headline(BeforeAfterInput inp, IReadOnlyList<TuneScenarioDto> scenarios)
    {
        TuneScenarioDto? best = null; double bestDb = 0;
        foreach (var s in scenarios)
        {
            if (s.Before.Dba is not { } b0 || s.After.Dba is not { } b1 || b1 > b0 - 0.5) continue;
            var ceil = CeilingsOf(inp, s);
            bool ok = true;
            foreach (var k in SideKinds)
                if (Get(s.After, k) is { } v && v > Math.Max(Get(s.Before, k) ?? double.NegativeInfinity,
                        ceil[k] ?? double.NegativeInfinity) + 0.5) { ok = false; break; }
            // Strict comparison means a tie keeps the earlier scenario. Starting bestDb at 0 means
            // the winner must also be quieter by some positive amount.
            if (ok && b0 - b1 > bestDb) { bestDb = b0 - b1; best = s; }
        }
        if (best != null)
            return new TuneHeadlineDto { Code = "quieter", Scenario = best.Id, DDb = Math.Round(bestDb, 1) };

        string? coolS = null, coolComp = null; double coolBest = 0;
        foreach (var s in scenarios)
        {
            if (s.Before.Dba is not { } b0 || s.After.Dba is not { } b1 || b1 - b0 > 0.5) continue;
            foreach (var k in SideKinds)
                if (Get(s.Before, k) is { } tB && Get(s.After, k) is { } tA && tB - tA >= 2.0 && tB - tA > coolBest)
                { coolBest = tB - tA; coolS = s.Id; coolComp = k; }
        }
        if (coolS != null)
            return new TuneHeadlineDto
                { Code = "cooler", Scenario = coolS, Component = coolComp, DK = Math.Round(coolBest, 1) };

        var full = scenarios.FirstOrDefault(s => s.Id == "full");
        if (full != null)
        {
            var ceilFull = CeilingsOf(inp, full);
            // True when any component was already strictly above its ceiling before tuning; 1e-9
            // only absorbs rounding.
            bool amb = SideKinds.Any(k => Get(full.Before, k) is { } v && ceilFull[k] is { } c && v > c + 1e-9);
            bool clean = SideKinds.All(k => Get(full.After, k) is not { } v
                || ceilFull[k] is not { } c || v <= c + 0.5);
            if (amb && clean)
                return new TuneHeadlineDto { Code = "holds", Scenario = "full", CeilingC = inp.A.Smart.CeilingC,
                    DDb = (full.After.Dba ?? 0) - (full.Before.Dba ?? 0) is var dd
                        ? Math.Round(dd, 1) : null };
        }

        return new TuneHeadlineDto { Code = "optimal" };
    }

    private static void Add(BeforeAfterResult o, string code, params (string Key, object Value)[] args)
    {
        var item = new TuneLearnedCodeDto { Code = code };
        // A repeated key overwrites the earlier value.
        foreach (var (key, value) in args)
            item.Args[key] = value;
        o.Learned.Add(item);
    }

    public static void Learned(BeforeAfterInput inp, BeforeAfterResult o)
    {
        var a = inp.A; var r = inp.R; var d = a.Data; var plan = a.Plan;
        // Radiator conductance at the high and low radiator duties.
        if (double.IsFinite(r.GHi) && double.IsFinite(r.GLo))
            Add(o, "radG", ("gHi", Math.Round(r.GHi, 1)), ("gLo", Math.Round(r.GLo, 1)),
                ("pctHi", Math.Round(RadDuty(d, plan, "P2"))), ("pctLo", Math.Round(RadDuty(d, plan, "P3"))));
        // How far the die sits above the water at the observed CPU power.
        if (a.PptObsW is { } pobs)
            Add(o, "dieAboveWater", ("dK", Math.Round(r.Theta.Rdw * pobs, 1)), ("w", Math.Round(pobs)));
        // The gaming plan's cheapest GPU lever, when it is a GPU-feeding intake air group.
        var chc = o.GamingPlan?.Cheapest;
        if (chc != null && chc.Component.StartsWith("gpu", StringComparison.Ordinal))
        {
            // The first group with a matching id decides.
            var chg = a.Map.Groups.FirstOrDefault(x => x.Id == chc.Group);
            if (chg is { Kind: "air", FeedsGpu: true, Role: "intake" })
                Add(o, "cheapestGpu", ("group", chc.Group), ("dK", Math.Round(chc.DK, 1)), ("dDb", Math.Round(chc.DDb, 1)));
        }
        // Pull-fan effect, chosen by sign: `pullHelps` / `pullIdle` / `pullBrakes`.
        if (r.KappaPullFitted)
        {
            double kp = r.KappaPull;
            // Thresholds are ±0.1. Example: 0.25 reports pullHelps with 25 %, and -0.05 reports
            // pullIdle.
            if (kp > 0.1) Add(o, "pullHelps", ("pct", Math.Round(kp * 100)));
            else if (kp >= -0.1) Add(o, "pullIdle", ("pct", PullIdlePct(a, r)));
            else Add(o, "pullBrakes");
        }
        // CPU limit class — only when it was decided at `full`.
        if (inp.CpuClass == "thermal") Add(o, "cpuThermal", ("w", Math.Round(a.PptObsW ?? 0)));
        else if (inp.CpuClass == "power") Add(o, "cpuPower", ("w", Math.Round(a.PptObsW ?? 0)));
        // Reported whenever a GPU maximum was observed.
        if (a.GpuMaxW is { } gpuWv) Add(o, "gpuLimited", ("w", Math.Round(gpuWv)));
        // The ambient the coefficients were fitted at.
        Add(o, "ambient", ("c", Math.Round(r.Theta.Tamb, 1)));
        // Die-to-water resistance departing from linear by more than 15 %.
        if (r.RdwLinearity is { } lin && (lin.Ratio < 0.85 || lin.Ratio > 1.15))
            Add(o, "rdwNonLinear", ("pct", Math.Round((lin.Ratio - 1) * 100)));
        // Skipped phases.
        foreach (var sp in plan.Phases.Where(p => p.Skipped))
            Add(o, "skipped", ("phase", sp.Id), ("why", sp.SkipWhy));
        // P5b is reported missing only when the GPU was loaded but there is no feed.
        if (!a.GpuLoaded) Add(o, "skipped", ("phase", "P5"), ("why", "noGpu"));
        else if (!plan.HasFeed) Add(o, "skipped", ("phase", "P5b"), ("why", "noFeed"));
    }

    // Mean duty of the radiator group's headers in a phase; NaN when there is none.
    private static double RadDuty(FitData d, TuneSchedulePlan plan, string ph)
    {
        int i = Identifier.Ph(d, ph);
        if (i < 0 || !d.PhaseDuty.TryGetValue(i, out var duty)) return double.NaN;
        var vals = plan.Headers.Where(h => h.GroupId == plan.RadGroup && duty.ContainsKey(h.Id))
            .Select(h => duty[h.Id]).ToList();
        // NaN passes through Math.Round unchanged into the radG arguments.
        return vals.Count > 0 ? vals.Average() : double.NaN;
    }

    // The lowest push/pull duty (30..100 % in steps of 10) at which dropping the pull fan back
    // to 30 % costs less than 5 % of radiator conductance; 100 when there is none.
    private static double PullIdlePct(AnalysisInput a, AnalysisResult r)
    {
        var map = a.Map; var plan = a.Plan;
        // Without both a push and a pull header mapped, the answer is 100.
        if (plan.PushHeader == null || plan.PullHeader == null
            || !map.Headers.TryGetValue(plan.PushHeader, out var hPush)
            || !map.Headers.TryGetValue(plan.PullHeader, out var hPull)) return 100;
        int p5 = Identifier.Ph(a.Data, "P5");
        // Candidates are built on the P5 RPM, with only push and pull forced.
        var baseRpm = p5 >= 0 && a.Data.PhaseRpm.TryGetValue(p5, out var b5)
            ? b5 : new Dictionary<string, double>(StringComparer.Ordinal);
        for (int pushPct = 30; pushPct <= 100; pushPct += 10)
        {
            var forced = new Dictionary<string, double>(baseRpm, StringComparer.Ordinal)
            {
                [plan.PushHeader] = RoleMaps.RpmOf(map, plan.PushHeader, pushPct, hPush.TachSpecId),
                [plan.PullHeader] = RoleMaps.RpmOf(map, plan.PullHeader, pushPct, hPull.TachSpecId),
            };
            // Identical to the forced case except that the pull fan drops to 30 %.
            var idle = new Dictionary<string, double>(forced, StringComparer.Ordinal)
                { [plan.PullHeader] = RoleMaps.RpmOf(map, plan.PullHeader, 30, hPull.TachSpecId) };
            double qForced = r.Theta.G(a.Flows(forced).QRad);
            double qIdle = r.Theta.G(a.Flows(idle).QRad);
            // Example: a conductance of 10 forced and 9.6 idle is a 4 % loss, so this duty is
            // returned. The qForced > 0 check keeps the division defined.
            if (qForced > 0 && (qForced - qIdle) / qForced < 0.05) return pushPct;
        }
        return 100;
    }

    /// <summary>
    /// This order breaks ties in the cooler search.
    /// </summary>
    private static readonly string[] SideKinds = { "cpu", "coolant", "gpuCore", "gpuHotspot" };
}
