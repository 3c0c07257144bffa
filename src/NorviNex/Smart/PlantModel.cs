using System;
using System.Collections.Generic;

namespace NorviNex.Smart;

// <summary>
// The explicit thermo-hydraulic plant model (plant-model.md §1–4): radiator
// conductance, the loop's pressure/flow operating point, the thermal steady
// states, the component ceilings and the binding power envelope.
// </summary>
public static class PlantModel
{
    // plant-model.md §8: the upper power bound of the envelope bisection.
    public const double EnvelopeMaxW = 2000;
    /// <summary>
    /// 16 halvings of 2000 W resolve the envelope to about 0.03 W.
    /// </summary>
    public const int EnvelopeHalvings = 16;
    /// <summary>
    /// Unrecognised FPI or depth strings use a factor of 1.0.
    /// </summary>
    private static double UaFpi(string f) => f == "sparse" ? 0.8 : f == "dense" ? 1.15 : 1.0;
    private static double UaDepth(string d) => d == "slim" ? 0.8 : d == "thick" ? 1.25 : 1.0;

    // <summary>
    // Evaluation-time physical constants (plant-model.md §6.1 & §6.3) —
    // computable without any bench measurement:
    //  * uaRef: 45 W/K per 360 mm of radiator × FPI factor × depth factor.
    //  * qRef: 150 CFM × (size / 360).
    // </summary>
    public static SmartPriors Priors(TordeMexConfig cfg, RoleMap map)
    {
        double ua = 0, q = 0;
        foreach (var did in map.LoopGroups)
        {
            var gi = map.GroupIndex(did);
            if (gi < 0) continue;
            Radiator? rad = null;
            // Only the first radiator found in a group counts.
            foreach (var sec in map.Groups[gi].Sections)
                if (sec.Radiator != null) { rad = sec.Radiator; break; }
            if (rad == null) continue;
            double size = rad.Size > 0 ? rad.Size : 360;
            // Example: a 240 mm dense, thick radiator gives 45·(2/3)·1.15·1.25 ≈ 43.1 W/K and 100
            // CFM. A non-positive size counts as 360 mm.
            ua += 45 * (size / 360) * UaFpi(rad.Fpi) * UaDepth(rad.Depth);
            q += 150 * (size / 360);
        }
        return new SmartPriors { UaRefWPerK = ua, QRefCfm = q };
    }

    // <summary>
    // Apply a learned/hand model over the priors (plant-model.md §11.3): only
    // fitted/low/measured values override — assumed/range/missing keep the
    // prior. Null/empty model → copy of the base (trust none, priors carry the
    // curve).
    // </summary>
    public static SmartPriors PriorsWith(SmartPriors? basePriors, SmartModel? model)
    {
        double? V(string key)
        {
            if (model?.Params == null || !model.Params.TryGetValue(key, out var p) || p == null) return null;
            // Only these statuses override a prior. A trusted but non-finite value is still
            // dropped.
            bool tr = p.Status == "fitted" || p.Status == "low" || p.Status == "measured";
            return tr && double.IsFinite(p.Value) ? p.Value : null;
        }
        var b = basePriors ?? new SmartPriors();
        // A null model returns a copy, so callers may mutate the result without touching
        // basePriors.
        if (model == null) return Copy(b);
        // A missing or non-finite bias becomes 0 K.
        double bc = model.Bias?.Coolant ?? 0;
        double bg = model.Bias?.Gpu ?? 0;
        return new SmartPriors
        {
            TAmbC = V("tAmbC") ?? b.TAmbC,
            CWJPerK = V("cW") ?? b.CWJPerK,
            UaRefWPerK = V("uaRef") ?? b.UaRefWPerK,
            QRefCfm = b.QRefCfm,
            M = V("m") ?? b.M,
            KappaQ = b.KappaQ,
            RDwKPerW = V("rDw") ?? b.RDwKPerW,
            PsiVrm = b.PsiVrm,
            PPumpW = b.PPumpW,
            GNatWPerK = b.GNatWPerK,
            CGJPerK = V("cG") ?? b.CGJPerK,
            RG0KPerW = V("rG0") ?? b.RG0KPerW,
            RGcKPerW = V("rGc") ?? b.RGcKPerW,
            GpuRpmMin = b.GpuRpmMin,
            DHotK = V("dHot") ?? b.DHotK,
            DMemK = V("dMem") ?? b.DMemK,
            GpuRefW = b.GpuRefW,
            Gamma = V("gamma") ?? b.Gamma,
            GpuDrawCfm = b.GpuDrawCfm,
            PBoardW = b.PBoardW,
            AirWPerKCfm = b.AirWPerKCfm,
            AlphaCase = V("alpha") ?? b.AlphaCase,
            // The pull coefficient κ: the learned value overrides the prior
            // when present.
            KappaPull = V("kappaPull") ?? b.KappaPull,
            KappaPullMeasured = (V("kappaPull").HasValue) || b.KappaPullMeasured,
            BiasCoolantK = double.IsFinite(bc) ? bc : 0,
            BiasGpuK = double.IsFinite(bg) ? bg : 0,
        };
    }

    /// <summary>
    /// Every SmartPriors field has to be listed here and in PriorsWith. Any field left out falls
    /// back to its default in the new object.
    /// </summary>
    public static SmartPriors Copy(SmartPriors b) => new()
    {
        TAmbC = b.TAmbC, CWJPerK = b.CWJPerK, UaRefWPerK = b.UaRefWPerK, QRefCfm = b.QRefCfm, M = b.M,
        KappaQ = b.KappaQ, RDwKPerW = b.RDwKPerW, PsiVrm = b.PsiVrm, PPumpW = b.PPumpW,
        GNatWPerK = b.GNatWPerK, CGJPerK = b.CGJPerK, RG0KPerW = b.RG0KPerW, RGcKPerW = b.RGcKPerW,
        GpuRpmMin = b.GpuRpmMin, DHotK = b.DHotK, DMemK = b.DMemK, GpuRefW = b.GpuRefW,
        Gamma = b.Gamma, GpuDrawCfm = b.GpuDrawCfm, PBoardW = b.PBoardW, AirWPerKCfm = b.AirWPerKCfm,
        AlphaCase = b.AlphaCase, KappaPull = b.KappaPull, BiasCoolantK = b.BiasCoolantK,
        BiasGpuK = b.BiasGpuK, KappaPullMeasured = b.KappaPullMeasured,
    };

    // Loop heat balance: all CPU package power, plus the CPU VRM dissipation
    // and the pump power.
    public static double LoopPowerW(SmartPriors p, double pCpuW) => (1 + p.PsiVrm) * pCpuW + p.PPumpW;
    /// <summary>
    /// plant-model.md §4.3: LoopPowerW with the coupled pump power (from the
    /// network solution) instead of the prior's scalar.
    /// </summary>
    public static double LoopPowerW(SmartPriors p, double pCpuW, double pPumpW) => (1 + p.PsiVrm) * pCpuW + pPumpW;

    public static double GOfQ(double uaRef, double m, double q, double qRef, double cAirPerCfm)
    {
        // The negated comparisons also send NaN inputs to the zero result.
        if (!(q > 0) || !(qRef > 0) || !(cAirPerCfm > 0)) return 0;
        double cq = cAirPerCfm * q;
        double ua = uaRef * Math.Pow(q / qRef, m);
        // G = C·(1 − e^(−UA/C)) is never more than the air capacity C or the UA. For example, C =
        // 100 and UA = 100 give 100·(1 − e^−1) ≈ 63.2 W/K.
        return cq * (1 - Math.Exp(-ua / cq));
    }

    // Effective sink conductance for the loop radiator: the fan-limited
    // radiator branch, never below the natural-convection floor.
    public static double Conductance(SmartPriors p, double qRad)
    {
        double g;
        if (qRad > 0 && p.QRefCfm > 0)
        {
            double cq = p.AirWPerKCfm * p.KappaQ * qRad;
            double ua = p.UaRefWPerK * Math.Pow(qRad / p.QRefCfm, p.M);
            g = cq * (1 - Math.Exp(-ua / cq));
        }
        else g = p.GNatWPerK;
        // A NaN g fails the comparison, so it also falls back to the natural-convection floor.
        return g > p.GNatWPerK ? g : p.GNatWPerK;
    }

    private static double SignOf(double p) => p > 0 ? 1 : (p < 0 ? -1 : 0);

    /// <summary>
    /// Pressure balance: Σ intake-side flows − Σ outlet-side flows −
    /// c_leak·sign(p)·√|p|.
    /// </summary>
    private static double Balance(PlantTables t, int[] u, double p)
    {
        double s = 0;
        int i;
        for (i = 0; i < u.Length; i++) s += PlantTables.Lookup(t.QIn[i], u[i], p);
        for (i = 0; i < u.Length; i++) s -= PlantTables.Lookup(t.QOut[i], u[i], p);
        // The leak term keeps the sign of p. For example, p = 4 with CLeak = 2 subtracts 4.
        return s - t.Map.CLeak * SignOf(p) * Math.Sqrt(Math.Abs(p));
    }

    // <summary>
    // Operating point (plant-model.md §3.1) over the profile tables: the
    // chamber pressure is bisected until the flow balance closes — per
    // candidate a constant number of lookups, no allocation. Fills the
    // preallocated Evaluation scratch.
    // </summary>
    public static void Evaluate(PlantTables t, int[] u, PlantState s, Evaluation e)
    {
        double p;
        // The bisection below assumes Balance falls as chamber pressure rises. If it is already
        // non-positive at −16 or non-negative at +16, the pressure is pinned at that end of the
        // range instead of being solved.
        if (Balance(t, u, -16) <= 0) p = -16;
        else if (Balance(t, u, 16) >= 0) p = 16;
        else
        {
            double lo = -16, hi = 16, mid = 0;
            // 48 halvings of the 32-wide bracket leave an interval of about 32/2^48 ≈ 1.1e-13,
            // well under the snap threshold below.
            for (int i = 0; i < 48; i++)
            {
                mid = (lo + hi) / 2;
                if (Balance(t, u, mid) > 0) lo = mid; else hi = mid;
            }
            p = mid;
        }
        // This snaps bisection residue to exactly zero, so a balanced chamber reports 0 rather
        // than a tiny signed pressure.
        if (Math.Abs(p) < 1e-9) p = 0;

        double qin = 0, qout = 0, qrad = 0, qfeed = 0, npSum = 0;
        for (int i = 0; i < u.Length; i++)
        {
            qin += PlantTables.Lookup(t.QIn[i], u[i], p);
            qout += PlantTables.Lookup(t.QOut[i], u[i], p);
            if (t.InLoop[i]) qrad += PlantTables.Lookup(t.QRad[i], u[i], p);
            qfeed += PlantTables.Lookup(t.QFeed[i], u[i], p);
            npSum += t.Np[i][u[i]];               // additive group-noise model
        }
        // Without a GPU group, 1500 rpm makes the GPU draw equal GpuDrawCfm.
        double gpu = t.GpuGroup >= 0 ? t.NGroup[t.GpuGroup][u[t.GpuGroup]] : 1500;
        Thermal(t.Map, t.Priors, RadIntakeOf(t.Map), s, p, qin, qout, qrad, qfeed, npSum, gpu, e);
    }

    // <summary>
    // plant-model.md §4: steady state from the solved loop state plus the
    // transient elements. Fills e. Shared by Evaluate and EvaluateOn.
    // </summary>
    public static void Thermal(
        RoleMap map, SmartPriors pr, bool radIntake, PlantState s,
        double p, double qin, double qout, double qrad, double qfeed,
        double npSum, double gpuRpm, Evaluation e)
    {
        double flowBase = Math.Max(qin, qout);
        e.PcPa = p;
        e.QIn = qin;
        e.QOut = qout;
        e.QRad = qrad;
        e.QFeed = qfeed;
        // The 1e-6 floor avoids 0/0 when neither side moves air.
        e.Balance = (qin - qout) / Math.Max(Math.Max(qin, qout), 1e-6);
        // Noise powers add linearly, so npSum = 1e4 gives 40 dB. A zero or negative sum reports 0
        // dB.
        e.Dba = npSum > 0 ? 10 * Math.Log10(npSum) : 0;

        double tAmb = s.TAmbC;
        double pCpu = s.PCpuW, pGpu = s.PGpuW;
        double trimC = double.IsFinite(s.TrimCoolantK) ? s.TrimCoolantK : 0;
        double trimG = double.IsFinite(s.TrimGpuK) ? s.TrimGpuK : 0;

        // Achieved-DC retention: the 60 s powers, where finite, drive the
        // 60 s predictions.
        double? pCpuDc = s.PCpuT60W is { } c && double.IsFinite(c) ? c : null;
        double? pGpuDc = s.PGpuT60W is { } gp && double.IsFinite(gp) ? gp : null;

        double pLoad = (1 + pr.PsiVrm) * pCpu + pr.PPumpW;   // heat into coolant
        double g = Conductance(pr, qrad);                    // W/K
        e.GW = g;

        // Case-air: cases take CPU heat when it isn't captive.
        double pCase = pGpu + pr.PBoardW + (radIntake ? pLoad : 0);
        // The 10 CFM floor keeps the case rise bounded when both flows are near zero.
        double tCase = tAmb + pr.AlphaCase * pCase / (pr.AirWPerKCfm * Math.Max(flowBase, 10));
        e.TCaseC = tCase;
        // Radiator inlet air: ambient for an intake radiator, case air otherwise.
        double tWater = radIntake ? tAmb : tCase;

        double ssWater = tWater + pLoad / g + pr.BiasCoolantK + trimC;
        double tauWater = pr.CWJPerK / g;
        e.TauWS = tauWater;
        // Achieved-DC retention: the coolant steady state at the 60 s CPU power.
        double pLoadDc = (1 + pr.PsiVrm) * (pCpuDc ?? pCpu) + pr.PPumpW;
        // Without a finite 60 s CPU power, the 60 s target is the ordinary steady state.
        double ssWaterDc = pCpuDc.HasValue ? tWater + pLoadDc / g + pr.BiasCoolantK + trimC : ssWater;
        // First-order relaxation from the current coolant reading over 60 s. With tau = 120 s,
        // 60.7 % of the gap to the 60 s steady state remains.
        double waterNow = s.CoolantNowC is { } wn ? ssWaterDc + (wn - ssWaterDc) * Math.Exp(-60 / tauWater) : ssWaterDc;

        // CPU package: without a loop a fixed rise over the case air; with one
        // the die-to-water rise over the coolant.
        double s0, t0;
        if (map.NoLoop)
        {
            // With no loop, the fixed 0.25 K/W rise gives 25 K over case air at 100 W.
            s0 = tCase + 0.25 * pCpu;
            t0 = tCase + 0.25 * (pCpuDc ?? pCpu);
        }
        else
        {
            double tau = pr.RDwKPerW * pCpu;
            double tauDc = pr.RDwKPerW * (pCpuDc ?? pCpu);
            s0 = ssWater + tau;
            t0 = waterNow + tauDc;
        }

        // GPU airflow from the GPU-like group; speed-weighted intake temp.
        double rpm = Math.Max(gpuRpm, pr.GpuRpmMin);
        // At 1400 rpm the second term equals RGcKPerW. Faster fans shrink it as rpm^−0.7.
        double rg = pr.RG0KPerW + pr.RGcKPerW * Math.Pow(rpm / 1400, -0.7);
        double flowGpuCfm = pr.GpuDrawCfm * rpm / 1500;
        // mix is the share of the GPU's draw supplied by fed intake air, capped at 1. For example,
        // gamma·qfeed = 30 and a draw of 60 CFM give 0.5, which puts the inlet halfway between
        // ambient and case air.
        double heatRatio = flowGpuCfm > 0 ? pr.Gamma * qfeed / flowGpuCfm : 0;
        double mix = heatRatio < 1 ? heatRatio : 1;
        double tGInlet = tAmb + (1 - mix) * (tCase - tAmb);
        e.TGinC = tGInlet;
        e.RgKPerW = rg;

        double ssGpu = tGInlet + rg * pGpu + pr.BiasGpuK + trimG;
        double tauGpu = pr.CGJPerK * rg;
        double ssGpuDc = pGpuDc.HasValue ? tGInlet + rg * pGpuDc.Value + pr.BiasGpuK + trimG : ssGpu;
        double gpuNow = s.GpuCoreNowC is { } gn ? ssGpuDc + (gn - ssGpuDc) * Math.Exp(-60 / tauGpu) : ssGpuDc;

        // Hot-spot/memory above core share the same air coupling (coefficients
        // measured at the GPU_REF_W reference power).
        double dHot = pr.DHotK * pGpu / pr.GpuRefW;
        double dMem = pr.DMemK * pGpu / pr.GpuRefW;
        double dHotDc = pGpuDc.HasValue ? pr.DHotK * pGpuDc.Value / pr.GpuRefW : dHot;
        double dMemDc = pGpuDc.HasValue ? pr.DMemK * pGpuDc.Value / pr.GpuRefW : dMem;

        // Channel order: CPU package, coolant, GPU core, hot-spot, memory,
        // case-air.
        e.Ss[0] = s0;             e.T60[0] = t0;
        e.Ss[1] = ssWater;        e.T60[1] = waterNow;
        e.Ss[2] = ssGpu;          e.T60[2] = gpuNow;
        e.Ss[3] = ssGpu + dHot;   e.T60[3] = gpuNow + dHotDc;
        e.Ss[4] = ssGpu + dMem;   e.T60[4] = gpuNow + dMemDc;
        // Case air has no transient term, so its 60 s value equals its steady state.
        e.Ss[5] = tCase;          e.T60[5] = tCase;
    }

    // <summary>
    // Is the radiator fed cold intake air (plant-model.md §6.4)? True when the
    // first loop group's role is "intake".
    // </summary>
    public static bool RadIntakeOf(RoleMap map)
    {
        if (map.LoopGroups.Count == 0) return false;
        var gi = map.GroupIndex(map.LoopGroups[0]);
        return gi >= 0 && map.Groups[gi].Role == "intake";
    }

    /// <summary>
    /// plant-model.md §4.3: the flow state at measured RPMs. `rpmByHeader`
    /// maps a header name to its TACH RPM; missing or invalid → 0.
    /// </summary>
    public static ActualFlows FlowsAt(RoleMap map, IReadOnlyDictionary<string, double> rpmByHeader)
    {
        double Awg(string header)
        {
            double v;
            // A null dictionary, missing header, NaN or non-positive reading all count as 0 rpm.
            return rpmByHeader is not null
                && rpmByHeader.TryGetValue(header, out v) && double.IsFinite(v) && v > 0
                ? v : 0;
        }
        // Effective RPM: TACH reading scaled from the tach spec's max_rpm to the model's.
        double Awh(string header, string specId)
        {
            double w = Awg(header);
            // The tach spec is the header's own TachSpecId when the header is registered,
            // otherwise the rotor's spec. For example, reading 1000 with tach max 2000 and model
            // max 3000 gives 1500.
            var tachSpec = map.SpecOf(map.Headers.TryGetValue(header, out var rh) ? rh.TachSpecId : specId);
            var modelSpec = map.SpecOf(specId);
            return tachSpec.MaxRpm > 0 ? w * modelSpec.MaxRpm / tachSpec.MaxRpm : w;
        }
        double Awf(RoleRing r) => Awh(r.Header, r.SpecId);

        var secs = new List<NetSection>();
        var info = new List<(bool loop, bool bottom, int netIdx, double szQ)>();
        double openI = 0, openX = 0;
        foreach (var g in map.Groups)
        {
            bool loop = map.LoopGroups.Contains(g.Id);
            foreach (var sec in g.Sections)
            {
                // Read-only sections are left out of both the network and the flow totals.
                if (sec.ReadOnly) continue;
                var fans = new List<(FanTerm t, bool avail)>(sec.Rotors.Count);
                foreach (var rot in sec.Rotors)
                    fans.Add(PlantTables.RotorTerm(map, rot.SpecId, rot.Qf, Awh(rot.Header, rot.SpecId)));
                var avail = new List<FanTerm>();
                foreach (var f in fans) if (f.avail) avail.Add(f.t);
                int ni = -1;
                double szQ = 0;
                // Sections with no available fan are not solved. Their free flow Σ Qf·R is added
                // to the open intake or exhaust term and also counts as their own flow.
                if (avail.Count > 0)
                {
                    ni = secs.Count;
                    secs.Add(new NetSection(sec.ZoneId + "#" + sec.SlotIndex, sec.Intake, avail, sec.Paths));
                }
                else
                {
                    foreach (var f in fans) szQ += f.t.Qf > 0 ? f.t.Qf * f.t.R : 0;
                    if (sec.Intake) openI += szQ; else openX += szQ;
                }
                // info holds one entry for every non-read-only section, in order. netIdx is −1 for
                // unsolved sections.
                info.Add((loop && sec.Radiator != null, sec.Intake && sec.ZoneId == "bottom", ni, szQ));
            }
        }
        var nr = Physics.SolveNetwork(secs, map.CLeak, openI, openX);
        double qRad = 0, qFeed = 0;
        foreach (var inf in info)
        {
            double cfm = inf.netIdx >= 0 ? nr.Sections[inf.netIdx].Q : inf.szQ;
            if (inf.loop) qRad += cfm;
            if (inf.bottom) qFeed += cfm;
        }
        var dba = new double[map.Groups.Count];
        double np = 0;
        for (int gi = 0; gi < map.Groups.Count; gi++)
        {
            double sum = PlantTables.GroupNoisePower(map, map.Groups[gi], Awf);
            dba[gi] = sum > 0 ? 10 * Math.Log10(sum) : 0;
            np += sum;
        }
        double nGpu = 1500;
        // Only the first group whose Kind is "gpu" is used. If it has no headers it reports 0 rpm,
        // not the 1500 default; Thermal later lifts this to GpuRpmMin.
        var gpu = map.Groups.Find(g => g.Kind == "gpu");
        if (gpu != null)
        {
            double sum = 0;
            foreach (var h in gpu.Headers) sum += Awg(h);
            nGpu = gpu.Headers.Count > 0 ? sum / gpu.Headers.Count : 0;
        }

        return new ActualFlows
        {
            PcPa = nr.PcPa, QIn = nr.IntakeCfm, QOut = nr.ExhaustCfm,
            QRad = qRad, QFeed = qFeed, NpSum = np, NGpu = nGpu, GroupDba = dba,
        };
    }

    /// <summary>
    /// A measured flow state scored against the plant: the thermal
    /// evaluation plus the per-group noise.
    /// </summary>
    public sealed class ActualEval
    {
        public Evaluation E { get; } = new();
        public double[] GroupDba { get; init; } = Array.Empty<double>();
    }

    /// <summary>
    /// The measured-flow half of EvaluateActual: one network solve
    /// (plant-model.md §6.4), reusable across evaluations of the same sample.
    /// </summary>
    public sealed class ActualFlows
    {
        public double PcPa, QIn, QOut, QRad, QFeed, NpSum, NGpu;
        public double[] GroupDba = Array.Empty<double>();
    }

    /// <summary>Score one measured flow state on a profile.</summary>
    public static ActualEval EvaluateOn(RoleMap map, SmartPriors pr, ActualFlows f, PlantState s)
    {
        // GroupDba is shared with the flows object, not copied.
        var res = new ActualEval { GroupDba = f.GroupDba };
        Thermal(map, pr, RadIntakeOf(map), s, f.PcPa, f.QIn, f.QOut, f.QRad, f.QFeed, f.NpSum, f.NGpu, res.E);
        return res;
    }

    /// <summary>
    /// plant-model.md §4.3: the flow state at a record's measured RPMs, then
    /// the thermal model.
    /// </summary>
    public static ActualEval EvaluateActual(
        RoleMap map, SmartPriors pr, IReadOnlyDictionary<string, double> rpmByHeader, PlantState s)
        => EvaluateOn(map, pr, FlowsAt(map, rpmByHeader), s);

    // ---- component ceilings (plant-model.md §6) ----

    /// <summary>
    /// The clamp start for a sentinel kind, taken from
    /// SentinelPolicy.FloorEnds — the shared decision rule.
    /// </summary>
    public static double FloorStart(SentinelLimits limits, string kind)
    {
        // A null limits object uses a default SentinelLimits. Only the first end of the pair is
        // the clamp start.
        return SentinelPolicy.FloorEnds(kind,
            SentinelPolicy.LimitOf(limits ?? new SentinelLimits(), kind), false).Item1;
    }

    /// <summary>
    /// Component limiters (plant-model.md §6.2–6.5) → per-component temperature
    /// ceilings in channel order.
    /// </summary>
    public static ComponentCeiling[] Ceilings(CeilingInput i)
    {
        var smart = i.Smart ?? new SmartConfig();
        var comps = smart.Components ?? new SmartComponents();
        var cpu = comps.Cpu ?? new SmartCpuComponent();
        var gpu = comps.Gpu ?? new SmartGpuComponent();
        var liquid = comps.Coolant ?? new SmartCoolantComponent();
        var caseC = comps.Case ?? new SmartCaseComponent();
        var lim = i.Limits ?? new SentinelLimits();
        double Fs(string kind) => FloorStart(lim, kind);

        // A non-finite band becomes 5 K, and finite bands are clamped to 0–5 K.
        double band = double.IsFinite(i.BandK) ? Math.Clamp(i.BandK, 0, 5) : 5;
        double thermalG = i.CeilingC;
        double tCeil = thermalG - band;
        double ambC = i.State.TAmbC;
        var istCharacter = SmartPolicy.CharacterOf(i.Character);

        // Silent character with the power limiter uses a fixed 92 °C. Otherwise a null component
        // CeilingC makes the lifted subtraction null and falls back to tCeil. Both paths stay 2 K
        // under Tjmax and under the sentinel floor start.
        var tctlCeil = i.CpuLimiter == "power" && istCharacter.Id == "silent"
            ? Math.Min(Math.Min(92, cpu.TjmaxC - 2), Fs("tctl"))
            : Math.Min(Math.Min((cpu.CeilingC - band) ?? tCeil, cpu.TjmaxC - 2), Fs("tctl"));

        bool cpuPowerOK = double.IsFinite(i.State.PCpuW) && i.CpuAvailable;
        bool cpuActive = !i.NoLoop && cpuPowerOK;
        string? cpuReason = i.NoLoop ? "noLoop" : (!cpuPowerOK ? "noPower" : null);
        // A light or thermal limiter sets a reason. That makes the third constructor argument
        // false while the fourth stays true.
        if (cpuActive)
        {
            if (i.CpuLimiter == "light") cpuReason = "light";
            else if (i.CpuLimiter == "thermal")
                cpuReason = i.CpuPolicy == "clocks" ? "thermalClocks" : "thermalQuiet";
        }
        var cpuCeiling = new ComponentCeiling(
            tctlCeil, cpu.Weight,
            cpuActive && cpuReason is null, cpuActive, cpuReason,
            cpu.CeilingC == null, cpu.CeilingC ?? thermalG);

        // Coolant: the target leaves room for the CPU die-to-water rise, clamped
        // between ambient + 4 °C and the soft max (plant-model.md §6.2).
        double coolantSoftMax = Math.Min(liquid.SoftMaxC, Fs("coolant") - 2);
        double coolantFloor = ambC + 4;
        double coolantTarget = tCeil - i.Priors.RDwKPerW * i.State.PCpuW - 3;
        // If the floor exceeds the soft max, the soft max wins. Example: a 25 °C ambient gives a
        // floor of 29. With tCeil 85, RDw 0.1 and 150 W, the target is 67; a soft max of 45 then
        // gives 45.
        double coolantCeil = coolantFloor > coolantSoftMax
            ? coolantSoftMax
            : coolantTarget < coolantFloor ? coolantFloor
            : coolantTarget > coolantSoftMax ? coolantSoftMax
            : coolantTarget;
        // Thermal limiting with the clocks policy pins the coolant at ambient + 4 °C, or the soft
        // max if that is lower.
        if (i.CpuLimiter == "thermal" && i.CpuPolicy == "clocks")
            coolantCeil = Math.Min(ambC + 4, coolantSoftMax);
        bool coolantActive = !i.NoLoop && i.CoolantAvailable;
        var coolantCeiling = new ComponentCeiling(
            coolantCeil, liquid.Weight,
            coolantActive, coolantActive,
            i.NoLoop ? "noLoop" : (!i.CoolantAvailable ? "noPower" : null),
            true, thermalG);

        // GPU core: the band under its limit, hard ceiling 83 °C
        // (temperature-policy.md §3.2).
        double gpuBase = (gpu.CeilingC - band) ?? tCeil;
        double gpuCore = Math.Min(Math.Min(gpuBase, 83), Fs("gpuCore") - 2);
        var gpuCeiling = new ComponentCeiling(
            gpuCore, gpu.Weight,
            i.GpuAvailable, i.GpuAvailable,
            i.GpuAvailable ? null : "noSensor",
            gpu.CeilingC == null, gpu.CeilingC ?? thermalG);

        // Hot-spot/memory: +12/+16 °C, hard 92; inactive without a bound
        // sensor (plant-model.md §6.4.2).
        bool hsActive = i.GpuAvailable && i.HotspotBound;
        bool memActive = i.GpuAvailable && i.MemoryBound;
        var gpuHSCeiling = new ComponentCeiling(
            Math.Min(Math.Min(gpuBase + 12, 92), Fs("gpuHotspot") - 2), gpu.Weight, hsActive, hsActive,
            hsActive ? null : "noSensor", gpu.CeilingC == null, (gpu.CeilingC ?? thermalG) + 12);
        var gpuMemCeiling = new ComponentCeiling(
            Math.Min(Math.Min(gpuBase + 16, 92), Fs("gpuMemory") - 2), gpu.Weight, memActive, memActive,
            memActive ? null : "noSensor", gpu.CeilingC == null, (gpu.CeilingC ?? thermalG) + 16);

        // Case-air (GPU inlet): explicit delta override or the character's
        // delta above ambient, kept below the sentinel floor
        // (plant-model.md §6.4.3).
        double? caseMax = caseC.MaxDeltaC;
        double caseDelta = caseMax ?? istCharacter.CaseDeltaK;
        // The case ceiling is also kept 2 K under the case sentinel floor.
        double caseCeil = Math.Min(ambC + caseDelta, Fs("case") - 2);
        var caseCeiling = new ComponentCeiling(
            caseCeil, caseC.Weight, true, true, null,
            caseMax == null, caseCeil);

        // This order must match Thermal's channel order (CPU package, coolant, GPU core, hot-spot,
        // memory, case-air). Envelope indexes both arrays by position.
        return new[] { cpuCeiling, coolantCeiling, gpuCeiling, gpuHSCeiling, gpuMemCeiling, caseCeiling };
    }

    // ---- binding power envelope (plant-model.md §8) ----

    // Is v within `c`? A ceiling without a value never binds. Component
    // temperatures rise with power, so feasible powers are downward-closed —
    // bisection finds the top of the set.
    internal static bool Within(double v, ComponentCeiling c) => c.C is not { } x || v <= x;

    /// <summary>
    /// Per-plant binding power maxima (plant-model.md §8): the highest CPU
    /// (resp. GPU) power whose steady state at the groups' capped speeds stays
    /// within this plant's own activation ceilings, found by bisection up to
    /// EnvelopeMaxW; null where the channel does not exist.
    /// </summary>
    public static (double? cpuMaxPct, double? gpuMaxPct) Envelope(PlantTables t, PlantState s, CeilingInput ci)
    {
        var map = t.Map;
        var u = new int[map.Groups.Count];
        // The 1e-9 keeps a cap such as 49.9999999999 at 50 instead of flooring it to 49.
        for (int i = 0; i < u.Length; i++) u[i] = (int)System.Math.Floor(map.Groups[i].CapPct + 1e-9);
        // One Evaluation is reused across every bisection step of both channels.
        var e = new Evaluation();

        // Each candidate power is checked against the ceilings derived for
        // its own state.
        double? cpu = null;
        if (!map.NoLoop)
            cpu = Bisect(p =>
            {
                // The candidate state carries only powers and ambient, and the checks read only
                // the steady states.
                var stTmp = new PlantState { PCpuW = p, PGpuW = s.PGpuW, TAmbC = s.TAmbC };
                Evaluate(t, u, stTmp, e);
                var cs = Ceilings(new CeilingInput
                {
                    Smart = ci.Smart, Limits = ci.Limits, CeilingC = ci.CeilingC,
                    Character = ci.Character, CpuLimiter = "none", GpuLimiter = "none",
                    CpuPolicy = ci.CpuPolicy,
                    State = stTmp, Priors = ci.Priors,
                    NoLoop = map.NoLoop, CpuAvailable = true, CoolantAvailable = true, GpuAvailable = true,
                    HotspotBound = ci.HotspotBound, MemoryBound = ci.MemoryBound, BandK = ci.BandK,
                });
                // CPU power is bounded only by the CPU package and coolant channels.
                return Within(e.Ss[0], cs[0]) && Within(e.Ss[1], cs[1]);
            });

        double? gpu = null;
        if (t.GpuGroup >= 0)
            gpu = Bisect(p =>
            {
                var stTmp = new PlantState { PCpuW = s.PCpuW, PGpuW = p, TAmbC = s.TAmbC };
                Evaluate(t, u, stTmp, e);
                var cs = Ceilings(new CeilingInput
                {
                    Smart = ci.Smart, Limits = ci.Limits, CeilingC = ci.CeilingC,
                    Character = ci.Character, CpuLimiter = "none", GpuLimiter = "none",
                    CpuPolicy = ci.CpuPolicy,
                    State = stTmp, Priors = ci.Priors,
                    NoLoop = map.NoLoop, CpuAvailable = true, CoolantAvailable = true, GpuAvailable = true,
                    HotspotBound = ci.HotspotBound, MemoryBound = ci.MemoryBound, BandK = ci.BandK,
                });
                bool ok = Within(e.Ss[2], cs[2]);
                // Hot-spot and memory bind only when their ceiling is active, which means a bound
                // sensor.
                if (cs[3].Active) ok = ok && Within(e.Ss[3], cs[3]);
                if (cs[4].Active) ok = ok && Within(e.Ss[4], cs[4]);
                return ok;
            });

        return (cpu, gpu);
    }

    private static double Bisect(Func<double, bool> ok)
    {
        // If even 0 W fails, the result is 0. If EnvelopeMaxW passes, that value is returned
        // without bisecting.
        if (!ok(0)) return 0;
        if (ok(EnvelopeMaxW)) return EnvelopeMaxW;
        double lo = 0, hi = EnvelopeMaxW;
        for (int i = 0; i < EnvelopeHalvings; i++)
        {
            double m = (lo + hi) / 2;
            if (ok(m)) lo = m; else hi = m;
        }
        // lo is always a power that passed the check.
        return lo;
    }
}

/// <summary>Inputs to PlantModel.Ceilings — mechanism + state contract (plant-model.md §6.1).</summary>
public sealed class CeilingInput
{
    public SmartConfig? Smart { get; init; }
    public SentinelLimits Limits { get; init; } = new();
    public double CeilingC { get; init; }
    public string Character { get; init; } = "";
    public string CpuLimiter { get; init; } = "none";
    public string GpuLimiter { get; init; } = "none";
    public string CpuPolicy { get; init; } = "";
    public PlantState State { get; init; } = new();
    public SmartPriors Priors { get; init; } = new();
    public bool NoLoop { get; init; }
    public bool CpuAvailable { get; init; }
    public bool CoolantAvailable { get; init; }
    public bool GpuAvailable { get; init; }
    public bool HotspotBound { get; init; }
    public bool MemoryBound { get; init; }
    public double BandK { get; init; }
}
