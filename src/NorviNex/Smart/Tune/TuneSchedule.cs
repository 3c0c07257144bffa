namespace NorviNex.Smart.Tune;

/// <summary>One commandable fan channel of the schedule. Unscheduled headers are left out of every
/// phase's fan set.</summary>
public sealed class TuneHeader
{
    /// <summary>The fan channel id this header commands.</summary>
    public string Id { get; init; } = "";
    /// <summary>The role group this header belongs to.</summary>
    public string GroupId { get; init; } = "";
    /// <summary>Display role: RAD (single-header circuit), RADpush/RADpull (the two headers of a split
    /// radiator), IN, EX, FEED (intake that also feeds the GPU), GPU.</summary>
    public string Role { get; init; } = "";
    /// <summary>Scheduled = owned, calibrated, not excluded and not a pump channel.</summary>
    public bool Scheduled { get; init; }
    /// <summary>Spin-at-all duty (calibration start), floor for every duty sent on this channel.</summary>
    public double StartDuty { get; init; }
    /// <summary>
    /// The channel's Output.MaxPct (default 100), lowered to 85 for a header whose current exceeds its
    /// rating: every duty the schedule sends on this channel is at most CapPct.
    /// </summary>
    public double CapPct { get; init; } = 100d;
    /// <summary>The header's current exceeds its rating without a confirmation covering it.</summary>
    public bool HeaderCapped { get; init; }
}

/// <summary>
/// One phase of the schedule: its duration, the commanded fan set and the CPU/GPU load.
/// </summary>
public sealed class TunePhaseSpec
{
    /// <summary>Phase id, e.g. "P2" (quick: "Q2", precise: "R2").</summary>
    public string Id { get; init; } = "";
    public int Index { get; init; }
    public double PlannedDurS { get; init; }
    /// <summary>
    /// May differ from PlannedDurS: a skipped phase gets 0 and a later phase absorbs that time.
    /// </summary>
    public double DurS { get; internal set; }
    public bool Skipped { get; init; }
    public string SkipWhy { get; init; }
    /// <summary>Header channel id → commanded % (the fan set of this phase).</summary>
    public Dictionary<string, double> Fans { get; init; } = new(StringComparer.Ordinal);
    public Dictionary<string, double> FansB { get; init; }
    /// <summary>The elapsed second from which <see cref="FansB"/> applies, when set.</summary>
    public double? FansBAtS { get; init; }
    /// <summary>True when the phase commands a CPU load.</summary>
    public bool CpuTargetPhase => Cpu.Plan != LoadPlan.Off;
    public bool FansFromPlan { get; init; }
    public double? HoldPrevS { get; init; }
    /// <summary>The phase's CPU/GPU load; Off when the phase applies none.</summary>
    public LoadSpec Cpu { get; init; } = LoadSpec.Off;
    public LoadSpec Gpu { get; init; } = LoadSpec.Off;
}

/// <summary>
/// Passing null facts to Build means no GPU load in any phase.
/// </summary>
public sealed class TuneScheduleFacts
{
    public bool GpuLoad { get; init; }
}

/// <summary>The schedule's full plan (standard/quick/precise): headers, pumps and per-phase
/// fan/CPU/GPU content.</summary>
public sealed class TuneSchedulePlan
{
    public string Kind { get; init; } = "standard";
    public bool GpuLoad { get; init; }
    public bool HasFeed { get; init; }
    public List<TunePhaseSpec> Phases { get; } = [];
    // Every header of the role map rides this list (id, group, role, gates, floor, max-pin);
    // unscheduled headers are absent from every phase's fan set.
    public List<TuneHeader> Headers { get; } = [];
    /// <summary>The role map's pump channels.</summary>
    public List<string> Pumps { get; } = [];
    /// <summary>The radiator group id, null when the map has none.</summary>
    public string RadGroup { get; init; }
    /// <summary>True when the radiator splits into distinct push and pull headers.</summary>
    public bool Split { get; init; }
    public string PushHeader { get; init; }
    public string PullHeader { get; init; }
    /// <summary>The fallback per-header fan set of the plan.</summary>
    public Dictionary<string, double> PlanFallback { get; init; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Sums DurS, not PlannedDurS, so time moved from a skipped phase is counted once, in the phase
    /// that absorbed it.
    /// </summary>
    public double TotalS => Phases.Sum(p => p.Skipped ? 0 : p.DurS);
    /// <summary>The commanded headers of this schedule (Scheduled == true).</summary>
    public IEnumerable<TuneHeader> Scheduled => Headers.Where(h => h.Scheduled);
    /// <summary>
    /// Ordinal match on the first header with this id; null when the id is unknown.
    /// </summary>
    public TuneHeader Header(string id) => Headers.FirstOrDefault(h => h.Id == id);
}

/// <summary>Pure phase-plan construction, no clock, no IO — driven by the TunePolicy phase rows,
/// the RoleMap and the config.</summary>
public static class TuneSchedule
{
    /// <summary>
    /// A header is capped when its current exceeds its rating and no header confirmation allows at
    /// least that current.
    /// </summary>
    public static bool HeaderCurrentCapped(RoleHeader hd, SmartConfig smart)
    {
        // The 1e-6 tolerance keeps a current equal to the rating, up to float noise, from counting
        // as over it.
        if (hd.CurrentA <= hd.RatingA + 1e-6)
            return false;
        // A null confirmation table and a missing entry both count as no confirmation.
        var hc = smart.HeaderConfirmations is not null
                 && smart.HeaderConfirmations.TryGetValue(hd.Id, out var found) ? found : null;
        // A confirmation allowing exactly the measured current still covers it; only a lower
        // allowance leaves the header capped.
        return hc is null || hc.MaxCurrentA + 1e-6 < hd.CurrentA;
    }

    /// <summary><c>Sent = min(duty, CapPct)</c>, floored at the channel start duty.</summary>
    public static double Clamp(TuneHeader h, double d)
    {
        // The floor is applied before the cap, so the cap wins. With StartDuty 25 and CapPct 85:
        // 10 → 25, 95 → 85; with StartDuty 90 and CapPct 85 every duty → 85.
        var x = Math.Max(d, h.StartDuty);
        return x < 0 ? 0 : x > h.CapPct ? h.CapPct : x;
    }

    /// <summary>
    /// Group kind outranks role, so an exhaust radiator is RAD; an intake that doesn't feed the GPU
    /// and any other group fall back to IN.
    /// </summary>
    private static string RoleOf(RoleGroup g) =>
        g.Kind == "radiator" ? "RAD"
        : g.Kind == "gpu" ? "GPU"
        : g.Role == "exhaust" ? "EX"
        : g.Role == "intake" && g.FeedsGpu ? "FEED"
        : "IN";

    /// <summary>
    /// Builds the <see cref="TuneSchedulePlan"/> for a kind from the RoleMap (roles from the group),
    /// ChannelConfig gates and the load facts. Every duty is clamped to the header's start duty and
    /// cap.
    /// </summary>
    public static TuneSchedulePlan Build(string kind, RoleMap map, TordeMexConfig cfg,
        IReadOnlyCollection<string> owned, TuneScheduleFacts facts)
    {
        cfg ??= new TordeMexConfig();
        var smart = SmartPolicy.Normalize(cfg.Smart).Config;
        // A null owned list schedules no header at all.
        var ownedSet = new HashSet<string>(owned ?? [], StringComparer.Ordinal);
        var chMap = new Dictionary<string, ChannelConfig>(StringComparer.Ordinal);
        // Null or empty channel ids are ignored; with duplicate ids the first config wins.
        foreach (var c in cfg.Channels ?? [])
            if (c is not null && !string.IsNullOrEmpty(c.ChannelId)) chMap.TryAdd(c.ChannelId, c);

        var pumpIds = new HashSet<string>(map.Pumps, StringComparer.Ordinal);

        // The radiator circuit: the first loop group, else the first radiator group. Its duo section
        // names the push and pull headers; the circuit is split only when both exist and differ.
        var radId = map.LoopGroups.Count > 0 ? map.LoopGroups[0]
                     : map.Groups.FirstOrDefault(g => g.Kind == "radiator")?.Id;
        var rad = radId is null ? null : map.Groups[map.GroupIndex(radId)];
        string pushH = null, pullH = null;
        if (rad?.Duo is not null)
        {
            var duo = RingSync.DuoSection(rad);
            if (duo is not null) { pushH = duo.Rotors[0].Header; pullH = duo.Rotors[1].Header; }
        }

        // Split needs Duo exactly "split" and two distinct headers; any other Duo value leaves the
        // circuit unsplit.
        var split = rad?.Duo == "split" && pushH is not null && pullH is not null && pushH != pullH;
        var headers = new List<TuneHeader>();
        foreach (var gr in map.Groups)
        {
            var role = RoleOf(gr);
            foreach (var h in gr.Headers)
            {
                // A header listed in several groups keeps the group and role of its first group in
                // map order.
                if (headers.Any(x => x.Id == h))
                    continue;
                map.Headers.TryGetValue(h, out var hd);
                // An excluded actuator stays in Headers with its floor and cap but is never
                // scheduled.
                var emergencyOnly = smart.Actuators is not null
                                     && smart.Actuators.TryGetValue(h, out var actOv)
                                     && actOv is not null
                                     && actOv.Excluded;
                var sched = hd is not null && ownedSet.Contains(h) && hd.Calibrated
                             && !emergencyOnly
                             && !pumpIds.Contains(h);
                chMap.TryGetValue(h, out var cc);
                // Floor: the calibrated start duty when positive, else the header's MinRun, else 0
                // for a header missing from the map.
                double start = cc?.Calibration?.StartDuty is int sd && sd > 0 ? sd
                             : hd?.MinRun ?? 0;
                // An absent or non-finite MaxPct means 100; any other value is clamped into
                // 0..100.
                var max = cc?.Output?.MaxPct is double mp && double.IsFinite(mp)
                    ? Math.Clamp(mp, 0, 100)
                    : 100;
                var rated = hd is not null && HeaderCurrentCapped(hd, smart);
                var hrole = role;
                // Only headers of the radiator circuit itself get push/pull roles; a third header
                // there, or one in another radiator group, stays RAD.
                if (role == "RAD" && split && gr.Id == radId)
                    hrole = h == pushH ? "RADpush" : h == pullH ? "RADpull" : "RAD";
                headers.Add(new TuneHeader
                {
                    Id = h, GroupId = gr.Id, Role = hrole, Scheduled = sched,
                    StartDuty = start, CapPct = Math.Min(max, rated ? 85 : 100), HeaderCapped = rated,
                });
            }
        }

        // A FEED header that isn't scheduled doesn't count, so no forced-feed fan sets are built
        // for it.
        var hasFeed = headers.Any(h => h.Role == "FEED" && h.Scheduled);
        var gpuLoad = facts?.GpuLoad ?? false;
        var plan = new TuneSchedulePlan
        {
            Kind = TunePolicy.KindOf(kind), GpuLoad = gpuLoad, HasFeed = hasFeed,
            Split = split, RadGroup = radId, PushHeader = pushH, PullHeader = pullH,
        };

        plan.Headers.AddRange(headers);
        // Pumps are copied without duplicates, in map order.
        foreach (var p in map.Pumps)
            if (!plan.Pumps.Contains(p))
                plan.Pumps.Add(p);

        // A split radiator with a sync commands push and pull at their synced duties for 100%.
        (double, double)? syncDeep = null;
        if (split && rad?.Sync is not null)
        {
            var p = RingSync.At(map, rad.Sync, 100);
            // The strong header of the sync gets DutyS and the other gets DutyW; if neither push
            // nor pull is the strong header both get DutyW.
            var fp = p.StrongHeader == pushH ? p.DutyS : p.DutyW;
            var fl = p.StrongHeader == pullH ? p.DutyS : p.DutyW;
            syncDeep = (fp, fl);
        }
        const double fullS = 100, mid = 50, deep = 60, tail = 50, quickTail = 40;
        // Unscheduled headers are left out; each duty is clamped to the header's floor and cap,
        // then rounded to two decimals. Without split percentages push and pull take the radiator
        // percentage.
        Dictionary<string, double> PhaseFans(double radPct, (double, double)? splitPct, double feed, double inPct, double ex, double gpu)
        {
            var d = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var h in headers)
            {
                if (!h.Scheduled)
                    continue;
                var pct = h.Role switch
                {
                    "RAD" => radPct,
                    "RADpush" => splitPct?.Item1 ?? radPct,
                    "RADpull" => splitPct?.Item2 ?? radPct,
                    "FEED" => feed,
                    "IN" => inPct,
                    "EX" => ex,
                    "GPU" => gpu,
                    _ => radPct,
                };
                d[h.Id] = Math.Round(Clamp(h, pct), 2);
            }
            return d;
        }

        // Fallback set: radiator 70, feed/intake/exhaust 60, GPU headers 50.
        var fans = PhaseFans(70, null, deep, deep, deep, tail);
        foreach (var kv in fans)
            plan.PlanFallback[kv.Key] = kv.Value;
        var gpuOn = gpuLoad ? new LoadSpec(LoadPlan.FreeThenTarget, 0.8) : LoadSpec.Off;
        var gpu = gpuLoad ? new LoadSpec(LoadPlan.Target, 0.8) : LoadSpec.Off;
        // Quick indexes rows 0–3 and standard rows 0–7; fewer rows make the indexing throw.
        var rows = TunePolicy.PhasesOf(plan.Kind);

        if (plan.Kind == "quick")
        {
            plan.Phases.Add(new TunePhaseSpec { Id = "Q0", Index = 0, PlannedDurS = rows[0].DurS, DurS = rows[0].DurS,
                Fans = PhaseFans(mid, null, mid, mid, mid, 40) });
            plan.Phases.Add(new TunePhaseSpec { Id = "Q1", Index = 1, PlannedDurS = rows[1].DurS, DurS = rows[1].DurS,
                Fans = new Dictionary<string, double>(fans, StringComparer.Ordinal), FansFromPlan = true,
                Cpu = new LoadSpec(LoadPlan.Target, 0.9) });
            plan.Phases.Add(new TunePhaseSpec { Id = "Q2", Index = 2, PlannedDurS = rows[2].DurS, DurS = rows[2].DurS,
                Fans = new Dictionary<string, double>(fans, StringComparer.Ordinal), FansFromPlan = true,
                Cpu = new LoadSpec(LoadPlan.Target, 0.6), Gpu = gpu });
            plan.Phases.Add(new TunePhaseSpec { Id = "Q3", Index = 3, PlannedDurS = rows[3].DurS, DurS = rows[3].DurS,
                Fans = new Dictionary<string, double>(fans, StringComparer.Ordinal), HoldPrevS = 20 });
            return plan;
        }

        if (plan.Kind == "precise")
        {
            BuildPrecise(plan, headers, map, PhaseFans, syncDeep, split, rad, pushH, hasFeed, gpuLoad);
            return plan;
        }

        var p0 = PhaseFans(mid, null, mid, mid, mid, quickTail);
        plan.Phases.Add(new TunePhaseSpec { Id = "P0", Index = 0, PlannedDurS = rows[0].DurS, DurS = rows[0].DurS,
            Fans = p0 });
        plan.Phases.Add(new TunePhaseSpec { Id = "P1", Index = 1, PlannedDurS = rows[1].DurS, DurS = rows[1].DurS,
            Fans = new Dictionary<string, double>(p0, StringComparer.Ordinal) });
        plan.Phases.Add(new TunePhaseSpec
        {
            Id = "P2", Index = 2, PlannedDurS = rows[2].DurS, DurS = rows[2].DurS,
            Fans = PhaseFans(fullS, syncDeep ?? (100, 100), deep, deep, deep, quickTail),
            Cpu = new LoadSpec(LoadPlan.FreeThenTarget, 0.9),
        });
        plan.Phases.Add(new TunePhaseSpec { Id = "P3", Index = 3, PlannedDurS = rows[3].DurS, DurS = rows[3].DurS,
            Fans = PhaseFans(40, (40, 40), deep, deep, deep, quickTail),
            Cpu = new LoadSpec(LoadPlan.Target, 0.9) });

        // P4 is skipped when the circuit is not split or the push header's current exceeds its rating;
        // its duration then moves to P5.
        string p4Skip = null;
        // noDuo covers a radiator without a Duo section and no radiator at all; sameHeader covers
        // every other unsplit case, including a Duo value other than "split".
        if (!split)
            p4Skip = rad?.Duo is null ? "noDuo" : "sameHeader";
        else
        {
            var push = headers.FirstOrDefault(h => h.Id == pushH);
            if (push is { HeaderCapped: true })
                p4Skip = "headerCurrent";
        }
        var s4 = rows[4].DurS;
        plan.Phases.Add(new TunePhaseSpec
        {
            Id = "P4", Index = 4, PlannedDurS = s4, DurS = p4Skip is null ? s4 : 0,
            Skipped = p4Skip is not null, SkipWhy = p4Skip,
            Fans = PhaseFans(fullS, (fullS, 30), deep, deep, deep, quickTail),
            Cpu = new LoadSpec(LoadPlan.Target, 0.9),
        });
        // P5 absorbs P4's time, so the total is unchanged: e.g. P4 120 s skipped and P5 180 s give
        // P5 300 s.
        var s5 = rows[5].DurS + (p4Skip is null ? 0 : s4);
        // The two P5 fan sets differ only in the feed header: 100 in mirror, 30 in forcedFeed.
        var mirror = PhaseFans(70, (70, 70), fullS, deep, deep, tail);
        var forcedFeed = hasFeed ? PhaseFans(70, (70, 70), 30, deep, deep, tail) : null;
        plan.Phases.Add(new TunePhaseSpec
        {
            Id = "P5", Index = 5, PlannedDurS = rows[5].DurS, DurS = s5,
            Fans = mirror, FansB = forcedFeed,
            Cpu = new LoadSpec(LoadPlan.Target, 0.6), Gpu = gpuOn,
        });
        plan.Phases.Add(new TunePhaseSpec
        {
            Id = "P6", Index = 6, PlannedDurS = rows[6].DurS, DurS = rows[6].DurS,
            Fans = new Dictionary<string, double>(forcedFeed ?? mirror, StringComparer.Ordinal), FansFromPlan = true,
            Cpu = new LoadSpec(LoadPlan.Target, 0.6),
            Gpu = gpu,
        });
        plan.Phases.Add(new TunePhaseSpec
        {
            Id = "P7", Index = 7, PlannedDurS = rows[7].DurS, DurS = rows[7].DurS,
            Fans = new Dictionary<string, double>(forcedFeed ?? mirror, StringComparer.Ordinal), HoldPrevS = 30,
        });
        return plan;
    }

    /// <summary>
    /// Precise: the R0–R13 campaign, durations from the precise phase rows.
    /// </summary>
    private static void BuildPrecise(TuneSchedulePlan plan, List<TuneHeader> headers, RoleMap map,
        Func<double, (double, double)?, double, double, double, double, Dictionary<string, double>> fans,
        (double, double)? sync100, bool split, RoleGroup rad, string pushH, bool hasFeed, bool gpuLoad)
    {
        var rows = TunePolicy.PrecisePhases;
        // An id missing from the precise rows makes First throw.
        double Dur(string id) => rows.First(x => x.Id == id).DurS;
        const double full = 100, mid = 50, deep = 60, tail = 50, quickTail = 40;
        var gpuOn = gpuLoad ? new LoadSpec(LoadPlan.FreeThenTarget, 0.8) : LoadSpec.Off;
        var gpu75 = gpuLoad ? new LoadSpec(LoadPlan.Target, 0.8) : LoadSpec.Off;
        var mixed = new LoadSpec(LoadPlan.Target, 0.9);
        var cpu60 = new LoadSpec(LoadPlan.Target, 0.6);
        // Indexes follow insertion order, so they stay 0..13 even when R5–R7 are skipped.
        int i = 0;
        var p0 = fans(mid, null, mid, mid, mid, quickTail);
        plan.Phases.Add(new TunePhaseSpec { Id = "R0", Index = i++, PlannedDurS = Dur("R0"), DurS = Dur("R0"), Fans = p0 });
        plan.Phases.Add(new TunePhaseSpec { Id = "R1", Index = i++, PlannedDurS = Dur("R1"), DurS = Dur("R1"),
            Fans = new Dictionary<string, double>(p0, StringComparer.Ordinal) });
        plan.Phases.Add(new TunePhaseSpec { Id = "R2", Index = i++, PlannedDurS = Dur("R2"), DurS = Dur("R2"),
            Fans = fans(full, sync100 ?? (100, 100), deep, deep, deep, quickTail),
            Cpu = new LoadSpec(LoadPlan.FreeThenTarget, 0.9) });
        plan.Phases.Add(new TunePhaseSpec { Id = "R3", Index = i++, PlannedDurS = Dur("R3"), DurS = Dur("R3"),
            Fans = fans(40, (40, 40), deep, deep, deep, quickTail), Cpu = mixed });
        plan.Phases.Add(new TunePhaseSpec { Id = "R4", Index = i++, PlannedDurS = Dur("R4"), DurS = Dur("R4"),
            Fans = fans(50, (50, 50), deep, deep, deep, quickTail), Cpu = mixed });

        string skip35 = null;
        if (!split)
            skip35 = rad?.Duo is null ? "noDuo" : "sameHeader";
        else
        {
            var p = headers.FirstOrDefault(h => h.Id == pushH);
            if (p is { HeaderCapped: true })
                skip35 = "headerCurrent";
        }
        double addS = 0;
        // R5–R7 are skipped together for the same reasons as standard P4; their combined time goes
        // to R9, not R8.
        foreach (var (id, a, b) in new[] { ("R5", 100d, 30d), ("R6", 100d, 0d), ("R7", 0d, 100d) })
        {
            var canon = Dur(id);
            if (skip35 is not null)
                addS += canon;
            plan.Phases.Add(new TunePhaseSpec
            {
                Id = id, Index = i++, PlannedDurS = canon, DurS = skip35 is null ? canon : 0,
                Skipped = skip35 is not null, SkipWhy = skip35,
                Fans = fans(full, (a, b), deep, deep, deep, quickTail), Cpu = mixed,
            });
        }
        plan.Phases.Add(new TunePhaseSpec { Id = "R8", Index = i++, PlannedDurS = Dur("R8"), DurS = Dur("R8"),
            Fans = fans(70, (70, 70), deep, deep, deep, quickTail),
            Cpu = new LoadSpec(LoadPlan.Target, 0.5) });
        var mirror = fans(70, (70, 70), full, deep, deep, tail);
        var forcedFeed = hasFeed ? fans(70, (70, 70), 30, deep, deep, tail) : null;
        plan.Phases.Add(new TunePhaseSpec { Id = "R9", Index = i++, PlannedDurS = Dur("R9"), DurS = Dur("R9") + addS,
            Fans = mirror, FansB = forcedFeed, Cpu = cpu60, Gpu = gpuOn });
        var p10base = new Dictionary<string, double>(forcedFeed ?? mirror, StringComparer.Ordinal);
        var p10 = new Dictionary<string, double>(p10base, StringComparer.Ordinal);
        // R10 raises only the scheduled GPU headers to 75, clamped, from its 30th second on.
        foreach (var h in headers.Where(h => h.Scheduled && h.Role == "GPU"))
            p10[h.Id] = Math.Round(Clamp(h, 75), 2);
        plan.Phases.Add(new TunePhaseSpec { Id = "R10", Index = i++, PlannedDurS = Dur("R10"), DurS = Dur("R10"),
            Fans = p10base, FansB = p10, FansBAtS = 30, Cpu = cpu60, Gpu = gpu75 });

        // R11: the top exhaust headers run at 100, then at 40 from the 30th second.
        var topEx = new HashSet<string>(StringComparer.Ordinal);
        foreach (var g in map.Groups)
            if (g.Role == "exhaust" && g.Kind != "radiator" && g.Zones.Contains("top"))
                foreach (var h in g.Headers)
                    topEx.Add(h);
        // Both R11 sets start from p10, so GPU headers hold 75 throughout R11.
        var s11 = new Dictionary<string, double>(p10, StringComparer.Ordinal);
        var e11 = new Dictionary<string, double>(p10, StringComparer.Ordinal);
        foreach (var h in headers.Where(h => h.Scheduled && topEx.Contains(h.Id)))
        {
            s11[h.Id] = Math.Round(Clamp(h, 100), 2);
            e11[h.Id] = Math.Round(Clamp(h, 40), 2);
        }
        plan.Phases.Add(new TunePhaseSpec
        {
            Id = "R11", Index = i++, PlannedDurS = Dur("R11"), DurS = Dur("R11"),
            Fans = s11, FansB = topEx.Count > 0 ? e11 : null, FansBAtS = 30,
            Cpu = cpu60, Gpu = gpu75,
        });
        plan.Phases.Add(new TunePhaseSpec { Id = "R12", Index = i++, PlannedDurS = Dur("R12"), DurS = Dur("R12"),
            Fans = new Dictionary<string, double>(forcedFeed ?? mirror, StringComparer.Ordinal), FansFromPlan = true,
            Cpu = cpu60, Gpu = gpu75 });
        plan.Phases.Add(new TunePhaseSpec { Id = "R13", Index = i++, PlannedDurS = Dur("R13"), DurS = Dur("R13"),
            Fans = new Dictionary<string, double>(forcedFeed ?? mirror, StringComparer.Ordinal), HoldPrevS = 30 });
    }

    /// <summary>Start offsets (elapsed seconds) of the phases; skipped phases take no time.</summary>
    public static double[] Starts(TuneSchedulePlan plan)
    {
        var starts = new double[plan.Phases.Count];
        double elapsed = 0;
        for (var i = 0; i < starts.Length; i++)
        {
            // A skipped phase starts where the next one does: durations 60, skipped, 90 give
            // starts 0, 60, 60.
            starts[i] = elapsed;
            if (!plan.Phases[i].Skipped)
                elapsed += plan.Phases[i].DurS;
        }
        return starts;
    }
}
