using System.Diagnostics;
using System.Linq;

namespace NorviNex.Smart;

/// <summary>
/// Per role-group tables indexed by duty knob and pressure node — section flows,
/// noise power and per-header duty/rpm — so a recompute is array lookups, never
/// the fan curve or the plant solver.
/// </summary>
public sealed class PlantTables
{
    /// <summary>The fixed pressure-node set (static pressure, Pa), index 0/1/2.</summary>
    public static readonly double[] PressureNodes = { -4.0, 0.0, 4.0 };

    /// <summary>The number of duty knob positions (0..100).</summary>
    public const int Knobs = 101;

    public RoleMap Map { get; init; } = new();
    public SmartPriors Priors { get; init; } = new();

    /// <summary>Per group, at [knob·3 + node]: the summed intake, exhaust, radiator and bottom-intake flows.</summary>
    public double[][] QIn { get; init; } = Array.Empty<double[]>();
    public double[][] QOut { get; init; } = Array.Empty<double[]>();
    public double[][] QRad { get; init; } = Array.Empty<double[]>();
    public double[][] QFeed { get; init; } = Array.Empty<double[]>();

    /// <summary>Per group, per knob: the weighted linear noise power Σ w·10^(dB/10).</summary>
    public double[][] Np { get; init; } = Array.Empty<double[]>();

    /// <summary>Per group, per knob: the representative rpm (mean header rpm for gpu groups, else the first header's).</summary>
    public double[][] NGroup { get; init; } = Array.Empty<double[]>();

    /// <summary>Per group, per member header, the duty the group eval solves with.</summary>
    public double[][][] Duties { get; init; } = Array.Empty<double[][]>();

    /// <summary>Per group, per member header, the rpm of the header's ring (0 when none).</summary>
    public double[][][] Rpm { get; init; } = Array.Empty<double[][]>();

    /// <summary>Per group (null unless split duty): the ring-sync point per knob.</summary>
    public RingSyncPoint[][] Duo { get; init; } = Array.Empty<RingSyncPoint[]>();

    /// <summary>True for groups in the map's loop set.</summary>
    public bool[] InLoop { get; init; } = Array.Empty<bool>();

    /// <summary>The first gpu-kind group index, −1 if none.</summary>
    public int GpuGroup { get; init; } = -1;

    /// <summary>Per group, the ring-sync preparation the duo points were built from
    /// (lifted when the priors lift the cap), null when the group has no split duty.</summary>
    public RingSyncPrep[] DuoGeometry { get; init; } = Array.Empty<RingSyncPrep>();

    /// <summary>Per group, the parameter the cap binds by; a lifted duo group takes its
    /// strong header's.</summary>
    public string?[] CapBy { get; init; } = Array.Empty<string?>();

    public double BuildMs { get; init; }

    /// <summary>The cap parameter for a group index: the built one, else the map's.</summary>
    public string? CapByOf(int g) =>
        (uint)g < (uint)CapBy.Length ? CapBy[g]
        : (uint)g < (uint)Map.Groups.Count ? Map.Groups[g].CapBy : null;

    /// <summary>Interpolates a [knob·3 + node] table at pressure p, floored at 0.</summary>
    public static double Lookup(double[] tab, int x, double p)
    {
        int i = x * 3;
        double lo = tab[i], mid = tab[i + 1], hi = tab[i + 2];
        // Linear between the nodes −4, 0 and 4 Pa, extrapolating past them. With lo=10, mid=20 and
        // p=−2 the value is 15. With mid=20, hi=16 and p=6 it is 20−4·1.5=14.
        double v = p < 0.0 ? lo + (mid - lo) * ((p + 4.0) / 4.0) : mid + (hi - mid) * (p / 4.0);
        return v > 0.0 ? v : 0.0;
    }

    /// <summary>A ring's sound level at rpm (dB, floored at 16); null when it doesn't run or its spec is unknown.</summary>
    public static double? RingLevelDb(RoleMap map, RoleRing ring, double rpm)
    {
        var spec = map.SpecOf(ring.SpecId);
        // Written as !(rpm > 0.0) so a NaN rpm also counts as not running.
        if (!(rpm > 0.0) || spec.MaxRpm <= 0 || ring.Rotors <= 0) return null;
        // Sound scales with 50·log10 of the rpm ratio and adds 10·log10 of the rotor count. Half
        // max rpm gives −15.05 dB, and two rotors give +3.01 dB.
        double db = spec.MaxNoiseDba + 50.0 * Math.Log10(rpm / spec.MaxRpm)
                    + 10.0 * Math.Log10((double)ring.Rotors) + ring.DObs;
        return db > 16.0 ? db : 16.0;
    }

    /// <summary>The weighted linear noise power of a group's rings.</summary>
    public static double GroupNoisePower(RoleMap map, RoleGroup g, Func<RoleRing, double> ringRpm)
    {
        // Sums w·10^(dB/10) over the running rings. Two equal-weight rings at 40 dB give 2·10^4.
        double power = 0.0;
        foreach (var ring in g.Rings)
        {
            if (RingLevelDb(map, ring, ringRpm(ring)) is { } db)
                power += ring.Weight * Math.Pow(10.0, db / 10.0);
        }
        return power;
    }

    /// <summary>A rotor's fan term at rpm and whether its curve is known.</summary>
    public static (FanTerm, bool) RotorTerm(RoleMap map, string specId, double qf, double rpm)
    {
        var spec = map.SpecOf(specId);
        double p0 = spec.MaxStaticPressure;
        double maxRpm = spec.MaxRpm;
        double ratio = maxRpm > 0.0 ? rpm / maxRpm : 0.0;
        // NaN and negative ratios become 0; the ratio is capped at 1.25 times max rpm.
        if (!(ratio > 0.0)) ratio = 0.0;
        else if (ratio > 1.25) ratio = 1.25;
        bool known = p0 > 0.0 && qf > 0.0 && double.IsFinite(p0) && double.IsFinite(qf);
        return (new FanTerm(p0, qf, ratio), known);
    }

    private static string RingKey(string zoneId, string side, string header) => zoneId + "|" + side + "|" + header;

    /// <summary>
    /// Zero or negative flow gives no drop, which keeps Math.Pow off negative bases.
    /// </summary>
    private static double PathDp(double q, in PathTerm p) => q > 0 ? p.K * Math.Pow(q, p.N) : 0.0;

    // Net pressure at flow q: the fans' head minus the path drops and the back pressure.
    private static double Residual(double q, List<FanTerm> fans, IReadOnlyList<PathTerm> paths, double back)
    {
        double p = 0.0;
        for (int i = 0; i < fans.Count; i++) p += Physics.FanDp(q, fans[i]);
        for (int i = 0; i < paths.Count; i++) p -= PathDp(q, paths[i]);
        return p - back;
    }

    /// <summary>
    /// Uses the same 0..1.25 range as RotorTerm.
    /// </summary>
    private static double RatioOf(in FanTerm f) => Math.Clamp(f.R > 0 ? f.R : 0.0, 0.0, 1.25);
    private static bool KnownFan(in FanTerm f) => f.P0 > 0 && f.Qf > 0 && double.IsFinite(f.P0) && double.IsFinite(f.Qf);

    /// <summary>The section flow where the fans' head balances the paths and back
    /// pressure, by bracketing and bisection; 0 when the fans can't overcome the back pressure.</summary>
    public static double SolveQ(List<FanTerm> fans, IReadOnlyList<PathTerm> paths, double backMmH2O)
    {
        // A residual that is not positive at zero flow means the fans can't beat the back
        // pressure, and that includes a NaN residual.
        if (fans.Count == 0 || !(Residual(0.0, fans, paths, backMmH2O) > 0.0)) return 0.0;

        // The upper bracket starts at 1 and is at least each known fan's free flow scaled by its
        // ratio. The ratio is floored at 0.05, so a stopped fan still widens the bracket.
        double hi = 1.0;
        for (int i = 0; i < fans.Count; i++)
        {
            var fan = fans[i];
            if (KnownFan(fan)) hi = Math.Max(hi, fan.Qf * Math.Max(RatioOf(fan), 0.05));
        }
        // Doubles until the residual stops being positive, at most 40 times.
        for (int n = 0; Residual(hi, fans, paths, backMmH2O) > 0.0 && n < 40; n++) hi *= 2.0;

        double lo = 0.0;
        // Bisection keeps the residual positive at lo and not positive at hi. 64 halvings exhaust
        // double precision.
        for (int it = 0; it < 64; it++)
        {
            double mid = 0.5 * (lo + hi);
            if (Residual(mid, fans, paths, backMmH2O) > 0.0) lo = mid;
            else hi = mid;
        }
        double q = 0.5 * (lo + hi);
        // Flows under 1e-6 count as no flow.
        return q < 1e-6 ? 0.0 : q;
    }

    /// <summary>Builds the tables for a role map: per group and knob, the header duties and
    /// ring rpm, the section flows at each pressure node and the noise power.</summary>
    public static PlantTables Build(RoleMap map, SmartPriors priors)
    {
        var clock = Stopwatch.StartNew();
        int groupCount = map.Groups.Count;
        var qIn = new double[groupCount][];
        var qOut = new double[groupCount][];
        var qRad = new double[groupCount][];
        var qFeed = new double[groupCount][];
        var np = new double[groupCount][];
        var nGroup = new double[groupCount][];
        var duties = new double[groupCount][][];
        var rpm = new double[groupCount][][];
        var duo = new RingSyncPoint[groupCount][];
        var geometry = new RingSyncPrep[groupCount];
        var capBy = new string?[groupCount];
        var inLoop = new bool[groupCount];
        int gpuGroup = -1;
        // Sections of one knob sharing a shape share their solved flows.
        var flowMemo = new List<(bool Intake, bool Live, double LightFlow, List<FanTerm> Fans, IReadOnlyList<PathTerm> Paths, double[] Flows)>();

        for (int gi = 0; gi < groupCount; gi++)
        {
            var group = map.Groups[gi];
            inLoop[gi] = map.LoopGroups.Contains(group.Id);
            if (gpuGroup < 0 && group.Kind == "gpu") gpuGroup = gi;

            int headerCount = group.Headers.Count;
            qIn[gi] = new double[Knobs * 3];
            qOut[gi] = new double[Knobs * 3];
            qRad[gi] = new double[Knobs * 3];
            qFeed[gi] = new double[Knobs * 3];
            np[gi] = new double[Knobs];
            nGroup[gi] = new double[Knobs];
            duties[gi] = new double[headerCount][];
            rpm[gi] = new double[headerCount][];
            for (int h = 0; h < headerCount; h++)
            {
                duties[gi][h] = new double[Knobs];
                rpm[gi][h] = new double[Knobs];
            }

            RingSyncPrep? sync = group.Duo == "split" ? group.Sync : null;
            capBy[gi] = group.CapBy;
            // Lifting replaces the sync prep for the whole build. A lifted group whose cap binds
            // by "duo" takes the strong header's cap parameter, or null when that header is not in
            // the map.
            if (sync != null && RingSync.LiftsCap(priors))
            {
                sync = RingSync.Lifted(sync);
                if (group.CapBy == "duo")
                    capBy[gi] = map.Headers.TryGetValue(sync.StrongHeader, out var strong) ? strong.CapBy : null;
            }
            geometry[gi] = sync;
            var points = sync != null ? new RingSyncPoint[Knobs] : null;

            int ringCount = group.Rings.Count;
            var ringRpm = new double[ringCount];
            var ringIndex = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int ri = 0; ri < ringCount; ri++)
                ringIndex.TryAdd(RingKey(group.Rings[ri].ZoneId, group.Rings[ri].Side, group.Rings[ri].Header), ri);

            var ringHeader = new int[ringCount];
            for (int ri = 0; ri < ringCount; ri++)
                ringHeader[ri] = group.Headers.IndexOf(group.Rings[ri].Header);

            var headerRing = new int[headerCount];
            for (int h = 0; h < headerCount; h++)
            {
                // A header's rpm comes from its first ring. It is 0 when no ring sits on the
                // header.
                headerRing[h] = -1;
                for (int ri = 0; ri < ringCount; ri++)
                {
                    if (group.Rings[ri].Header == group.Headers[h]) { headerRing[h] = ri; break; }
                }
            }

            var rotorRing = new int[group.Sections.Count][];
            for (int si = 0; si < group.Sections.Count; si++)
            {
                var section = group.Sections[si];
                rotorRing[si] = new int[section.Rotors.Count];
                for (int r = 0; r < section.Rotors.Count; r++)
                    rotorRing[si][r] = ringIndex.TryGetValue(RingKey(section.ZoneId, section.Rotors[r].Side, section.Rotors[r].Header), out int ri) ? ri : -1;
            }

            for (int knob = 0; knob < Knobs; knob++)
            {
                RingSyncPoint? point = null;
                if (sync != null)
                {
                    point = RingSync.At(map, sync, knob);
                    points![knob] = point;
                }

                for (int h = 0; h < headerCount; h++)
                {
                    string header = group.Headers[h];
                    // Under split duty the strong and weak headers take the sync point's duties.
                    // Every other header runs at the knob itself.
                    duties[gi][h][knob] = point != null && header == point.StrongHeader ? point.DutyS
                        : point != null && header == point.WeakHeader ? point.DutyW : knob;
                }

                for (int ri = 0; ri < ringCount; ri++)
                {
                    var ring = group.Rings[ri];
                    // Synced rings take their rpm from the point's ratio times the spec's max rpm,
                    // bypassing the header's duty-to-rpm mapping.
                    if (point != null && sync != null && (ring.Header == sync.StrongHeader || ring.Header == sync.WeakHeader))
                        ringRpm[ri] = (ring.Header == sync.StrongHeader ? point.RS : point.RW) * map.SpecOf(ring.SpecId).MaxRpm;
                    else
                        ringRpm[ri] = RoleMaps.RpmOf(map, ring.Header, duties[gi][ringHeader[ri]][knob], ring.SpecId);
                }

                for (int h = 0; h < headerCount; h++)
                    rpm[gi][h][knob] = headerRing[h] >= 0 ? ringRpm[headerRing[h]] : 0.0;

                // The memo holds only within one knob, since the ring rpm, and with it the fan
                // terms, change per knob.
                flowMemo.Clear();
                for (int si = 0; si < group.Sections.Count; si++)
                {
                    var section = group.Sections[si];
                    // Read-only sections add no flow to any table.
                    if (section.ReadOnly) continue;

                    var fans = new List<FanTerm>(section.Rotors.Count);
                    var terms = new (FanTerm, bool)[section.Rotors.Count];
                    bool live = false;
                    for (int r = 0; r < section.Rotors.Count; r++)
                    {
                        var rotor = section.Rotors[r];
                        int ri = rotorRing[si][r];
                        var term = RotorTerm(map, rotor.SpecId, rotor.Qf, ri >= 0 ? ringRpm[ri] : 0.0);
                        terms[r] = term;
                        if (term.Item2)
                        {
                            live = true;
                            fans.Add(term.Item1);
                        }
                    }

                    // Without a known curve the section passes its rotors' scaled free flow.
                    double lightFlow = 0.0;
                    // The fallback flow applies only when no rotor of the section has a known
                    // curve. Otherwise the unknown rotors are left out of the solve.
                    if (!live)
                    {
                        foreach (var (fan, _) in terms)
                            lightFlow += fan.Qf > 0 ? fan.Qf * fan.R : 0.0;
                    }

                    double[]? flows = null;
                    foreach (var entry in flowMemo)
                    {
                        // Sections match only on the same direction, liveness, fallback flow, fan
                        // terms and paths, so a shared result is the same solve.
                        if (entry.Intake == section.Intake && entry.Live == live && entry.LightFlow.Equals(lightFlow)
                            && entry.Fans.SequenceEqual(fans) && entry.Paths.SequenceEqual(section.Paths))
                        {
                            flows = entry.Flows;
                            break;
                        }
                    }
                    if (flows == null)
                    {
                        flows = new double[3];
                        for (int n = 0; n < 3; n++)
                        {
                            // Converts Pa to mmH2O, where 1 mmH2O is 9.80665 Pa. Positive case
                            // pressure opposes an intake and aids an exhaust, so 4 Pa gives +0.408
                            // for an intake and −0.408 for an exhaust.
                            double back = (section.Intake ? PressureNodes[n] : -PressureNodes[n]) / 9.80665;
                            flows[n] = live ? SolveQ(fans, section.Paths, back) : lightFlow;
                        }
                        flowMemo.Add((section.Intake, live, lightFlow, fans, section.Paths, flows));
                    }

                    for (int n = 0; n < 3; n++)
                    {
                        double flow = flows[n];
                        int at = knob * 3 + n;
                        if (section.Intake) qIn[gi][at] += flow;
                        else qOut[gi][at] += flow;
                        // A radiator section counts in qRad as well as in qIn or qOut, and a
                        // bottom intake also counts in qFeed. The tables overlap and are not
                        // additive.
                        if (section.Radiator != null) qRad[gi][at] += flow;
                        if (section.Intake && section.ZoneId == "bottom") qFeed[gi][at] += flow;
                    }
                }

                double power = 0.0;
                for (int ri = 0; ri < ringCount; ri++)
                {
                    if (RingLevelDb(map, group.Rings[ri], ringRpm[ri]) is { } db)
                        power += group.Rings[ri].Weight * Math.Pow(10.0, db / 10.0);
                }
                np[gi][knob] = power;

                if (group.Kind == "gpu")
                {
                    double sum = 0.0;
                    for (int h = 0; h < headerCount; h++) sum += rpm[gi][h][knob];
                    // The mean counts ringless headers as 0 rpm, and it is 0 when the group has no
                    // headers.
                    nGroup[gi][knob] = headerCount > 0 ? sum / headerCount : 0.0;
                }
                else
                {
                    // Non-gpu groups report the first header's rpm.
                    nGroup[gi][knob] = headerCount > 0 ? rpm[gi][0][knob] : 0.0;
                }
            }
            duo[gi] = points;
        }

        return new PlantTables
        {
            Map = map,
            Priors = priors,
            QIn = qIn,
            QOut = qOut,
            QRad = qRad,
            QFeed = qFeed,
            Np = np,
            NGroup = nGroup,
            Duties = duties,
            Rpm = rpm,
            Duo = duo,
            InLoop = inLoop,
            GpuGroup = gpuGroup,
            BuildMs = clock.Elapsed.TotalMilliseconds,
            DuoGeometry = geometry,
            CapBy = capBy,
        };
    }
}
