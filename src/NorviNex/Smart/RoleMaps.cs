/*
 * Builds the RoleMap from the rig configuration. Active zones are ranked, and each fan slot
 * becomes a section, with a second pull rotor on push-pull radiators. Rotors merge into rings
 * keyed by zone, side and header, and headers are sorted into pump, GPU, radiator and air groups.
 * Each header gets a floor, a cap from its current budget, and a monotone calibration curve.
 * Groups then get sections, role, fixed flags, the CPU loop and duo sync prep, and last a
 * fingerprint. RpmOf and DutyOf convert between duty and rpm with that curve, scaled to the ring's
 * spec, or with a linear min–max model; RingSync relies on both.
 */
using System.Text.Json;

namespace NorviNex.Smart;

public static class RoleMaps
{
    private static int ZoneRank(string id)
    {
        // Zones missing from ZoneOrder rank after every listed zone.
        int i = Array.IndexOf(SmartPolicy.ZoneOrder, id);
        return i >= 0 ? i : SmartPolicy.ZoneOrder.Length;
    }

    public static List<RigZone> ActiveZones(RigConfig rig)
    {
        var raw = rig?.Zones ?? new List<RigZone>();
        // Drops null, disabled and fanless zones. The secondary sort on the original index keeps
        // config order among zones of equal rank.
        return raw.Select((z, i) => (z, i))
                  .Where(t => t.z != null && t.z.Enabled && t.z.FanCount > 0)
                  .OrderBy(t => ZoneRank(t.z.Id)).ThenBy(t => t.i).Select(t => t.z).ToList();
    }

    public static bool IsReadOnlyZone(string id) => id == "gpu1" || id == "gpu2";

    public static HashSet<string> PumpIdsOf(TordeMexConfig cfg) => SentinelBinder.PumpIds(cfg ?? new TordeMexConfig());

    // Монотонная огибающая: rpm_h(d) = макс. RPM при duty ≤ d.
    private static (double[] d, double[] r)? MonotoneCurve(CalibrationData cal)
    {
        var pts = cal?.RpmCurve;
        // With fewer than two points there is no curve, and the header counts as uncalibrated.
        if (pts == null || pts.Count < 2) return null;
        // Null points are dropped, and the rest are sorted by duty. The original index breaks
        // ties, so equal duties keep their input order.
        var valid = pts.Where(p => p != null)
                       .Select((p, i) => ((double)p.DutyPct, (double)p.Rpm, i))
                       .OrderBy(t => t.Item1).ThenBy(t => t.i).ToList();
        if (valid.Count < 2) return null;
        double[] d = new double[valid.Count], r = new double[valid.Count];
        double running = double.NegativeInfinity;
        for (int k = 0; k < valid.Count; k++)
        {
            // Running maximum: points (30,800), (50,700), (70,1200) become rpm 800, 800, 1200. The
            // curve never falls as duty rises, and CurveDutyAt depends on that.
            running = valid[k].Item2 > running ? valid[k].Item2 : running;
            d[k] = valid[k].Item1; r[k] = running;
        }
        return (d, r);
    }

    // Строит карту ролей по rig-конфигурации: секции, кольца, заголовки и группы.
    // `owned` копируется: мутация исходной коллекции не меняет готовый map.
    public static RoleMap Build(TordeMexConfig cfg, SmartConfig smart, IEnumerable<string> owned,
                                IReadOnlyList<string> sensorIds = null)
    {
        cfg ??= new TordeMexConfig();
        smart ??= new SmartConfig();
        RigConfig rig = cfg.Rig ?? new RigConfig();
        var ownedSet = new HashSet<string>(owned ?? Array.Empty<string>(), StringComparer.Ordinal);

        HashSet<string> pumpIds = PumpIdsOf(cfg);

        var map = new RoleMap { Character = SmartPolicy.CharacterOf(smart.Character).Id };
        // False не прибавляет prior
        CaseGlassSpec glass = rig.Case?.Glass ?? new CaseGlassSpec();
        // A panel counts unless it is explicitly false, so null counts as known. For example,
        // window true, tray null, front false and top false give 2.
        int glassKnown = (glass.Window != false ? 1 : 0) + (glass.Tray != false ? 1 : 0) + (glass.Front != false ? 1 : 0) + (glass.Top != false ? 1 : 0);
        map.CLeak = Physics.LeakPrior(glassKnown);

        var own = new Dictionary<string, FanSpec>(StringComparer.Ordinal);
        // The first spec with a given id wins, and later duplicates are ignored.
        foreach (var sp in rig.FanSpecs ?? new List<FanSpec>())
            if (sp != null && sp.Id != null && !own.ContainsKey(sp.Id)) own[sp.Id] = sp;
        // Registers the chosen spec in map.Specs and returns its id. An unknown or null id falls
        // back to the generic GPU spec in read-only zones and the generic case spec elsewhere, so
        // the returned id always resolves in map.Specs.
        string Adopt(string id, bool readOnly)
        {
            if (own.TryGetValue(id ?? "", out FanSpec sp))
            { map.Specs[sp.Id] = sp; return sp.Id; }
            FanSpec def = readOnly ? SmartPolicy.GenericGpuSpec : SmartPolicy.GenericCaseSpec;
            map.Specs[def.Id] = def;
            return def.Id;
        }

        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        var zoneOf = new Dictionary<string, RigZone>(StringComparer.Ordinal);
        var duoOf = new Dictionary<string, (string def, string pull)>(StringComparer.Ordinal);

        foreach (RigZone z in ActiveZones(rig))
        {
            bool ro = IsReadOnlyZone(z.Id);
            Radiator rad = z.Content?.Type == "radiator" ? z.Content.Radiator : null;
            if (rad != null) zoneOf[z.Id] = z;
            bool duo = rad != null && rad.Config == "push-pull";
            // The pull header falls back to the zone default when none is set. If the two end up
            // equal, the group's Duo becomes "single" further down.
            string duoPull = duo ? (string.IsNullOrEmpty(z.PullChannelId) ? z.DefaultChannelId ?? "" : z.PullChannelId) : "";
            string duoPullSpec = duo ? Adopt(string.IsNullOrEmpty(z.PullSpecId) ? z.DefaultSpecId ?? "" : z.PullSpecId, ro) : "";
            if (duo) duoOf[z.Id] = (z.DefaultChannelId ?? "", duoPull);

            foreach (FanSlot s in z.Slots ?? new List<FanSlot>())
            {
                if (s == null) continue;
                string h = string.IsNullOrEmpty(s.ChannelId) ? z.DefaultChannelId ?? "" : s.ChannelId;
                string specId = Adopt(string.IsNullOrEmpty(s.SpecId) ? z.DefaultSpecId ?? "" : s.SpecId, ro);
                bool intake = s.Role == "intake";

                var sp = map.Specs[specId];
                // The push rotor uses a finite CfmOverride if present, else the spec's MaxCfm. The
                // pull rotor always uses its spec's MaxCfm.
                var rot = new List<RoleRotor> { new RoleRotor { Side = "push", Header = h, SpecId = specId, Spec = sp,
                    Qf = s.CfmOverride is double cfm && double.IsFinite(cfm) ? cfm : sp.MaxCfm } };
                // Keeps Rotors[0] as push and Rotors[1] as pull, which RingSync reads by index.
                if (duo) rot.Add(new RoleRotor { Side = "pull", Header = duoPull, SpecId = duoPullSpec,
                    Spec = map.Specs[duoPullSpec], Qf = map.Specs[duoPullSpec].MaxCfm });

                var paths = new List<PathTerm>();
                // A radiator's path term comes before the obstruction term.
                if (rad != null) paths.Add(Physics.RadPath(rad.Fpi, rad.Depth, z.FanSize));
                paths.Add(Physics.ObstructionPath(intake, z.FanSize));
                var section = new RoleSection { ZoneId = z.Id, SlotIndex = s.Index, Intake = intake,
                    ReadOnly = ro, Radiator = rad, Rotors = rot, FanSizeMm = z.FanSize, Paths = paths };
                map.Sections.Add(section);

                foreach (RoleRotor o in rot)
                {
                    // HeaderOrder records first appearance. Empty headers are left out of it but
                    // still get rings.
                    if (o.Header.Length > 0 && !map.HeaderOrder.Contains(o.Header)) map.HeaderOrder.Add(o.Header);
                    // One ring per zone, side and header, with Rotors counted across slots. A
                    // 3-slot push-pull zone with one push header and one pull header gives two
                    // rings of Rotors = 3 each.
                    string key = z.Id + "|" + o.Side + "|" + o.Header;
                    if (!seen.TryGetValue(key, out int ri))
                    {
                        ri = map.Rings.Count;
                        seen[key] = ri;
                        map.Rings.Add(new RoleRing { ZoneId = z.Id, Side = o.Side, Header = o.Header,
                            SpecId = o.SpecId, Spec = o.Spec, Intake = intake, Radiator = rad != null });
                    }
                    map.Rings[ri].Rotors++;
                }
            }
        }

        // направление кольца — по большинству его секций, не по последней
        foreach (RoleRing r in map.Rings)
        {
            int intN = 0, totN = 0;
            foreach (RoleSection z in map.Sections) if (z.ZoneId == r.ZoneId)
                foreach (RoleRotor o in z.Rotors) if (o.Side == r.Side && o.Header == r.Header)
                { totN++; if (z.Intake) intN++; }
            // A tie counts as intake: 2 intake rotors out of 4 give an intake ring.
            r.Intake = intN * 2 >= totN;
            r.DObs = SmartPolicy.ObstructionDb(IsReadOnlyZone(r.ZoneId), r.Radiator, r.Intake);
            // вес кольца: заданный для актуатора, иначе вес зоны
            r.Weight = smart.Actuators != null && smart.Actuators.TryGetValue(r.Header, out SmartActuatorOverride ao)
                       ? (ao?.ListenWeight ?? SmartPolicy.ZoneWeight(r.ZoneId, glass)) : SmartPolicy.ZoneWeight(r.ZoneId, glass);
        }

        var groupOf = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string h in map.HeaderOrder)
        {
            // Pump ids take precedence. A header used by a read-only section, or whose id contains
            // "/gpu-", joins the single "gpu" group.
            if (pumpIds.Contains(h)) map.Pumps.Add(h);
            else if (map.Sections.Any(z => z.ReadOnly && z.Rotors.Any(r => r.Header == h)) ||
                     h.Contains("/gpu-", StringComparison.Ordinal)) groupOf[h] = "gpu";
            else
            {
                // заголовок радиаторной секции идёт в группу радиатора, иначе — своя воздушная группа
                RoleSection rs = map.Sections.FirstOrDefault(z => z.Radiator != null && z.Rotors.Any(r => r.Header == h));
                // The first radiator section driven by the header decides its radiator group.
                groupOf[h] = rs != null ? "rad:" + rs.ZoneId : "air:" + h;
            }
        }
        // Configured pump channels and rig pumps are added even when no fan slot uses them,
        // without duplicates.
        foreach (ChannelConfig c in cfg.Channels ?? new List<ChannelConfig>())
        {
            if (c == null || string.IsNullOrEmpty(c.ChannelId)) continue;
            if (!string.Equals(c.Kind, "pump", StringComparison.OrdinalIgnoreCase)) continue;
            if (!map.Pumps.Contains(c.ChannelId)) map.Pumps.Add(c.ChannelId);
        }
        foreach (Pump pm in rig.Pumps ?? new List<Pump>())
            if (pm != null && !string.IsNullOrEmpty(pm.ChannelId) && !map.Pumps.Contains(pm.ChannelId))
                map.Pumps.Add(pm.ChannelId);

        // порядок групп: радиаторы по ZoneOrder, затем воздушные по порядку заголовков, затем gpu
        var zoneList = new List<string>();
        var present = new HashSet<string>(groupOf.Values, StringComparer.Ordinal);
        // Radiator groups follow ActiveZones order, and only zones that actually received a header
        // are included.
        foreach (RigZone z in ActiveZones(rig))
            if (zoneOf.ContainsKey(z.Id) && present.Contains("rad:" + z.Id) && !zoneList.Contains("rad:" + z.Id))
                zoneList.Add("rad:" + z.Id);
        foreach (string h in map.HeaderOrder)
            if (groupOf.TryGetValue(h, out string gid) && gid.StartsWith("air:", StringComparison.Ordinal) && !zoneList.Contains(gid))
                zoneList.Add(gid);
        if (present.Contains("gpu")) zoneList.Add("gpu");

        SmartCharacterPolicy ch = SmartPolicy.CharacterOf(smart.Character);

        var chById = new Dictionary<string, ChannelConfig>(StringComparer.Ordinal);
        // The first channel config per id wins.
        foreach (ChannelConfig c in cfg.Channels ?? new List<ChannelConfig>())
            if (c != null && !string.IsNullOrEmpty(c.ChannelId)) chById.TryAdd(c.ChannelId, c);
        CaseSpec cs = rig.Case ?? new CaseSpec();

        foreach (string h in map.HeaderOrder)
        {
            // Pump headers have no group, so they get no RoleHeader entry.
            if (!groupOf.TryGetValue(h, out string g)) continue;
            bool owns = ownedSet.Contains(h);
            // A channel's own config is used only for owned headers. Other headers take their
            // calibration from cfg.Calibrations.
            ChannelConfig c = owns && chById.TryGetValue(h, out ChannelConfig cc) ? cc : null;
            CalibrationData cal = c != null ? c.Calibration
                               : cfg.Calibrations != null && cfg.Calibrations.TryGetValue(h, out CalibrationData cd) ? cd : null;
            (double[] d, double[] r)? mono = MonotoneCurve(cal);
            double start = cal?.StartDuty ?? 0;
            // The floor is the larger of the start duty and the channel's MinStartPct, which
            // defaults to 20.
            double floor = c != null ? Math.Max(c.Output?.MinStartPct ?? 20, start) : Math.Max(20, start);
            // GPU headers are lifted further, to at least 30 and the calibration's MinDuty.
            if (g == "gpu") floor = Math.Max(Math.Max(floor, (double)(cal?.MinDuty ?? 0)), 30);
            double minRun = Math.Max(floor, ch.FloorMinPct);

            // The first ring on the header supplies the spec its tach curve is measured against.
            RoleRing ring = map.Rings.FirstOrDefault(r => r.Header == h);
            string spec = ring != null ? ring.SpecId : SmartPolicy.GenericCaseSpec.Id;

            // суммарный ток вентиляторов на заголовке против его допустимого тока
            double sum = 0, fanMax = 0, cap = 100;
            if (g != "gpu")
            {
                foreach (RoleRing o in map.Rings)
                {
                    if (o.Header != h) continue;
                    FanSpec sp = o.Spec;
                    double cur = sp.CurrentA is double ca && double.IsFinite(ca) ? ca : 0;
                    // Current is counted per frame: a ring of 6 rotors on a spec with 3 rotors per
                    // frame at 0.2 A adds 6/3 × 0.2 = 0.4 A. A spec without a finite current adds
                    // 0.
                    sum += o.Rotors / RotorsPerFrame(sp) * cur;
                }
                // A per-header rating overrides the case-wide fan header rating.
                fanMax = cs.HeaderMaxA != null && cs.HeaderMaxA.TryGetValue(h, out double mx) && double.IsFinite(mx)
                    ? mx : cs.FanHeaderMaxA;
                SmartHeaderConfirmation conf = smart.HeaderConfirmations != null && smart.HeaderConfirmations.TryGetValue(h, out SmartHeaderConfirmation hc) ? hc : null;
                if (sum > fanMax + 1e-6)
                {
                    // An overload is waived only when the confirmed MaxCurrentA covers the whole
                    // sum. Otherwise the header is capped at 85%.
                    bool waived = conf != null && conf.MaxCurrentA + 1e-6 >= sum;
                    if (!waived) cap = 85;
                }
            }
            double max = c != null ? (c.Output?.MaxPct ?? 100) : 100;
            double ovMax = smart.Actuators != null && smart.Actuators.TryGetValue(h, out SmartActuatorOverride ao) && ao != null ? ao.MaxPct : 100;
            max = Math.Min(max, ovMax);
            double ceil = Math.Min(max, cap);
            // Names the tighter limit, with a tie going to "header". For example, max 90 and cap
            // 85 give ceil 85 and "header", while max 80 and cap 85 give "maxPct".
            string capBy = ceil >= 100 ? null : cap <= max ? "header" : "maxPct";

            // MinRun keeps the floor before the character minimum. FloorPct is clamped to the
            // ceiling, so minRun 40 under ceil 30 gives FloorPct 30.
            map.Headers[h] = new RoleHeader { Id = h, Owned = owns, Calibrated = mono.HasValue,
                CurveDuty = mono.HasValue ? mono.Value.d : Array.Empty<double>(),
                CurveRpm = mono.HasValue ? mono.Value.r : Array.Empty<double>(),
                MinRun = floor, FloorPct = minRun > ceil ? ceil : minRun, CapPct = ceil, CapBy = capBy,
                CurrentA = sum, RatingA = fanMax, TachSpecId = spec };
        }

        foreach (var zid in zoneList)
        {
            string kind = zid == "gpu" ? "gpu" : zid.StartsWith("rad:", StringComparison.Ordinal) ? "radiator" : "air";
            var headers = map.HeaderOrder.Where(h => groupOf.TryGetValue(h, out string g) && g == zid).ToList();
            // A group's rings are the rings whose header belongs to it.
            map.Groups.Add(new RoleGroup { Id = zid, Kind = kind, Headers = headers,
                Rings = map.Rings.Where(r => headers.Contains(r.Header)).ToList() });
        }

        for (int gi = 0; gi < map.Groups.Count; gi++) foreach (string h in map.Groups[gi].Headers) map.GroupOfHeader[h] = gi;
        foreach (RoleSection z in map.Sections)
        {
            // Empty headers and pump headers have no group and are filtered out. A section whose
            // rotors all fall out is attached to no group.
            var gs = z.Rotors.Select(r => groupOf.TryGetValue(r.Header, out string g) ? g : null).Where(s => s != null).Select(s => s).ToList();
            if (gs.Count == 0) continue;
            // A section goes to the radiator group of any of its rotors, otherwise to its first
            // rotor's group.
            string anchor = gs.FirstOrDefault(g => g.StartsWith("rad:", StringComparison.Ordinal)) ?? gs[0];
            RoleGroup owner = map.Groups[map.GroupIndex(anchor)];
            owner.Sections.Add(z);
            if (!owner.Zones.Contains(z.ZoneId)) owner.Zones.Add(z.ZoneId);
        }
        foreach (RoleGroup a in map.Groups)
        {
            int intN = a.Sections.Count(s => s.Intake), extN = a.Sections.Count - intN;
            // GPU groups are always intake. Other groups follow the intake/exhaust majority, and a
            // tie is "mixed".
            a.Role = a.Kind == "gpu" ? "intake" : intN > extN ? "intake" : extN > intN ? "exhaust" : "mixed";
            // A group feeds the GPU when any of its intake sections sits in the "bottom" zone.
            a.FeedsGpu = a.Sections.Any(z => z.Intake && z.ZoneId == "bottom");
            if (a.Kind == "radiator")
            {
                // подстрока после "rad:"
                string z = a.Id[4..];
                // 'single'|'split'; null — не push-pull
                a.LoopId = zoneOf.TryGetValue(z, out RigZone rz) ? (rz.Content?.Radiator?.LoopId ?? "") : "";
                // "split" needs two distinct, non-empty headers; anything else in a push-pull zone
                // is "single".
                a.Duo = duoOf.TryGetValue(z, out (string def, string pull) p)
                        ? (p.def != p.pull && p.pull != "" && p.def != "" ? "split" : "single") : null;
            }
            // исключённый или не принадлежащий владельцу заголовок фиксирует группу
            if (a.Headers.Any(h => smart.Actuators != null && smart.Actuators.TryGetValue(h, out SmartActuatorOverride ao) && ao != null && ao.Excluded))
                { a.Fixed = true; a.FixedWhy = "excluded"; }
            else if (a.Headers.Any(h => !ownedSet.Contains(h)))
                { a.Fixed = true; a.FixedWhy = "notOwned"; }
        }
        RoleGroup radGroup = map.Groups.FirstOrDefault(g => g.Kind == "radiator");
        // Takes the first pump's loop, else the first loop's id, else the first radiator group's
        // loop, and "" if none exist.
        string CpuGroup() => FirstNonEmpty(rig.Pumps?.FirstOrDefault()?.LoopId, rig.Loops?.FirstOrDefault()?.Id, radGroup?.LoopId);
        map.CpuLoopId = CpuGroup();
        // Only radiator groups on the CPU loop are listed; an empty list makes NoLoop true.
        foreach (RoleGroup g in map.Groups)
            if (g.Kind == "radiator" && map.CpuLoopId != "" && g.LoopId == map.CpuLoopId) map.LoopGroups.Add(g.Id);

        // раздельный push-pull: общая синхронизация колец вместо пола/потолка по заголовкам
        foreach (RoleGroup g in map.Groups)
        {
            // A split duo drops the header floor and cap because RingSync clamps each ring itself.
            // CapBy reads "duo" only when Prepare lowered the strong cap.
            if (g.Duo == "split")
            {
                // Prepare reads map.Headers for floors, caps and curves, so it must run after
                // every RoleHeader is built.
                RingSyncPrep pr = RingSync.Prepare(map, g);
                g.Sync = pr;
                g.FloorPct = 0; g.CapPct = 100;
                g.CapBy = pr != null && pr.RCap < pr.RHiS - 1e-6 ? "duo"
                        : pr != null && map.Headers.TryGetValue(pr.StrongHeader, out RoleHeader sh) ? sh.CapBy : null;
                continue;
            }
            // Combines headers by the highest floor and the lowest cap, clamps the floor to the
            // cap, and takes CapBy from the header that set the cap.
            double fl = 0, cp = 100; string cb = null;
            foreach (string h in g.Headers)
                if (map.Headers.TryGetValue(h, out RoleHeader rh))
                {
                    if (rh.FloorPct > fl) fl = rh.FloorPct;
                    if (rh.CapPct < cp) { cp = rh.CapPct; cb = rh.CapBy; }
                }
            g.FloorPct = fl > cp ? cp : fl; g.CapPct = cp; g.CapBy = cp < 100 ? cb : null;
        }

        // Each group becomes [id, kind, headers, zones, notOwned, duo]. Fixed reasons set later,
        // such as noControl, are not part of this body or the fingerprint.
        map.GroupsJson = JsonSerializer.Serialize(map.Groups.Select(g => new object[] { g.Id, g.Kind,
            g.Headers, g.Zones, g.FixedWhy == "notOwned", g.Duo }));
        // Without explicit sensor ids, each sentinel kind contributes its bound sensor, or "" when
        // unbound, in SentinelPolicy order.
        var ids = sensorIds ?? SentinelPolicy.Kinds.Select(k => SentinelPolicy.BindingOf(cfg.Sentinel?.Sensors ?? new SentinelSensorBindings(), k.Kind) ?? "").ToList();
        map.Fingerprint = RoleMap.FingerprintOf(map.GroupsJson, ids);

        // GPU-группа без настоящей регулировки фиксируется
        foreach (RoleGroup g in map.Groups)
            if (g.Kind == "gpu" && !g.Fixed &&
                g.Headers.Any(h => !map.Headers.TryGetValue(h, out RoleHeader rh) || !HasRealControl(rh)))
                { g.Fixed = true; g.FixedWhy = "noControl"; }

        return map;
    }

    // Настоящая регулировка: пик кривой ≥ 1.3× и ≥ 300 RPM выше первой точки от 300 RPM
    public static bool HasRealControl(RoleHeader h)
    {
        // Requires a calibrated curve of at least three points.
        if (h == null || !h.Calibrated || h.CurveRpm == null || h.CurveRpm.Length < 3) return false;
        double? platform = null;
        // The platform is the first curve rpm of at least 300.
        foreach (double v in h.CurveRpm) if (v >= 300) { platform = v; break; }
        if (platform is not double p) return false;
        double peak = h.CurveRpm[^1];
        // The last point is the curve's maximum because the curve is monotone. Platform 800 and
        // peak 1200 pass, since 1200 ≥ 1040 and 1200 − 800 = 400 ≥ 300.
        return peak >= 1.3 * p && peak - p >= 300;
    }

    private static string FirstNonEmpty(params string[] v)
    {
        foreach (string s in v) if (!string.IsNullOrEmpty(s)) return s;
        return "";
    }

    // роторов на раму, в пределах 1..3
    private static double RotorsPerFrame(FanSpec sp) =>
        Math.Min(3, Math.Max(1, sp.Rotors is int rt ? SmartPolicy.RoundHalfUp(rt) : 1));

    // кусочно-линейно: домен d, выход r
    private static double CurveRpmAt(double[] d, double[] r, double duty)
    {
        // Duties outside the measured range clamp to the end rpm values.
        int n = d.Length;
        if (duty <= d[0]) return r[0];
        if (duty >= d[n - 1]) return r[n - 1];
        for (int k = 0; k < n - 1; k++)
            if (duty >= d[k] && duty <= d[k + 1])
            {
                // Math.Max guards a zero-width step between two equal duties. For d {20,60}, r
                // {600,1400} and duty 40: frac 0.5 gives 1000 rpm.
                double frac = (duty - d[k]) / Math.Max(d[k + 1] - d[k], 1e-6);
                return r[k] + frac * (r[k + 1] - r[k]);
            }
        return r[n - 1];
    }

    private static double CurveDutyAt(double[] d, double[] r, double rpm)
    {
        int n = d.Length;
        // Inverse of CurveRpmAt. An rpm below the first point returns the first duty, and one
        // above the last returns the last duty.
        if (rpm <= r[0]) return d[0];
        // первый охватывающий отрезок; на плато — его ранний duty
        for (int k = 0; k < n - 1; k++)
            if (rpm >= r[k] && rpm <= r[k + 1])
            {
                double span = r[k + 1] - r[k];
                // On a flat step the earliest duty is used. For d {30,50,70}, r {800,800,1200},
                // rpm 1000 falls in the last segment and gives 50 + 0.5 × 20 = 60.
                if (span <= 1e-9) return d[k];
                return d[k] + (rpm - r[k]) / span * (d[k + 1] - d[k]);
            }
        return d[n - 1];
    }

    private static double Clamp(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);

    public static double RpmOf(RoleMap map, string header, double dutyPct, string ringSpecId)
    {
        FanSpec own = map.SpecOf(ringSpecId);
        double duty = Clamp(dutyPct, 0, 100);
        if (map.Headers.TryGetValue(header, out RoleHeader rh) && rh.Calibrated)
        {
            // кривая снята по тахо-спеке: масштаб к спеке кольца
            FanSpec tach = map.SpecOf(rh.TachSpecId);
            // Rescales the curve to the ring's spec: tach max 2000, ring max 1500 and curve 1600
            // give 1200. A tach spec with no max leaves the scale at 1.
            double scale = tach.MaxRpm > 0 ? (double)own.MaxRpm / tach.MaxRpm : 1;
            double curve = CurveRpmAt(rh.CurveDuty, rh.CurveRpm, duty) * scale;
            return curve > 0 ? curve : 0;
        }
        double span = own.MaxRpm - own.MinRpm;
        // Uncalibrated duty is linear between MinRpm and MaxRpm: min 400, max 2000 and duty 50
        // give 1200.
        double rpm = own.MinRpm + (duty / 100d) * (span > 0 ? span : 0);
        return rpm > 0 ? rpm : 0;
    }

    public static double DutyOf(RoleMap map, string header, double rpm, string ringSpecId)
    {
        FanSpec own = map.SpecOf(ringSpecId);
        double duty;
        if (map.Headers.TryGetValue(header, out RoleHeader rh) && rh.Calibrated)
        {
            FanSpec tach = map.SpecOf(rh.TachSpecId);
            // The inverse scale maps the ring's rpm into the tach curve's frame before the lookup.
            double scale = own.MaxRpm > 0 ? (double)tach.MaxRpm / own.MaxRpm : 1;
            duty = CurveDutyAt(rh.CurveDuty, rh.CurveRpm, rpm * scale);
        }
        else
        {
            double span = own.MaxRpm - own.MinRpm;
            // Linear inverse: min 400, max 2000 and rpm 1200 give 50. An rpm below MinRpm clamps
            // to 0 at the return.
            duty = span > 0 ? (rpm - own.MinRpm) / span * 100d : 0;
        }
        return Clamp(duty, 0, 100);
    }
}
