/*
 * Chooses an integer duty percentage for each regulated group by minimising a cost made of
 * modelled dB(A) plus smoothed penalties for components whose Ss and T60 predictions pass their
 * ceilings; a separate pressure term only decides between plans whose component terms tie. MakeCtx
 * builds one shared Ctx per call, holding the ceilings, the active and unreachable components, the
 * integer group bounds, the start plan and the noise cap. Every scored plan goes through Cost,
 * which counts evaluations and latches the deadline. Solve runs greedy ascent, a loudest-first
 * descent, unit-step refinement, then coarse-to-fine exchange moves and a second refinement,
 * crediting each raised group to the component that drove it. Outputs turns the final knobs into
 * plan DTOs, component states and per-group prices, and the remaining static methods derive noise
 * caps and build inputs from scenario clauses.
 */
using System.Diagnostics;
using System.Linq;

namespace NorviNex.Smart;

/// <summary>Greedy-exchange-refine.</summary>
public static class Planner
{
    /// <summary>
    /// Knob step in percent points for greedy ascent, descent and the price probe in Outputs; the
    /// move is clamped to the group's bounds, so it can be shorter near a cap or floor.
    /// </summary>
    public const int StepPct = 5;
    /// <summary>
    /// Upper bound on greedy ascent iterations; each iteration commits at most one raise.
    /// </summary>
    public const int GreedyMaxSteps = 60;
    /// <summary>
    /// Maximum sweeps of RefineAll; a sweep that moves nothing ends it early.
    /// </summary>
    public const int RefineSweeps = 20;
    /// <summary>
    /// Cap on committed exchange moves; switching to a finer exchange step after a failed search
    /// does not count as a move.
    /// </summary>
    public const int ExchangeMaxMoves = 40;
    /// <summary>
    /// A greedy raise must cut the effective cost by more than this to be taken, while refinement
    /// and exchange only need a drop of 1e-9.
    /// </summary>
    public const double MinGain = 0.05;
    /// <summary>
    /// Weight for a component that even the best reference plan in MakeCtx cannot bring under its
    /// ceiling, so its over-ceiling terms count a quarter as much.
    /// </summary>
    public const double UnreachableF = 0.25;

    /// <summary>
    /// One scored plan: J is noise plus component terms, T is the component-term sum alone, and P
    /// is the pressure term, which stays outside J and only matters when T ties.
    /// </summary>
    private readonly record struct Ev(double J, Evaluation E, double T, double P);

    /// <summary>
    /// Smooth form of max(x, 0): zero at or below -b, x itself at or above b, and the parabola
    /// (x+b)²/(4b) in between, which meets both ends with matching slope. Example with b=2: x=0
    /// gives 4/8=0.5, and x=2 gives 2. With b=0 the parabola branch is never reached.
    /// </summary>
    public static double Hinge(double x, double b) =>
        x <= -b ? 0 : x >= b ? x : ((x + b) * (x + b)) / (4 * b);

    private static int ClampI(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;

    /// <summary>
    /// Mutable state for one solve or evaluation, built by MakeCtx and read by Cost, Terms and
    /// Outputs. The arrays of length 6 are indexed like SmartPolicy.ComponentKeys, while Lo, Hi, U0
    /// and InD are indexed by group.
    /// </summary>
    private sealed class Ctx
    {
        public PlantTables T = null!;
        public PlanInput I = null!;
        public ComponentCeiling[] Ceil = null!;
        public bool[] Active = new bool[6];
        public double[] C = new double[6];
        public double[] W = new double[6];
        /// <summary>
        /// 1 for reachable components and UnreachableF for unreachable ones.
        /// </summary>
        public double[] F = new double[6];
        public bool[] Unreachable = new bool[6];
        /// <summary>
        /// Lowest max(Ss, T60) per component across the reference plans evaluated in MakeCtx.
        /// </summary>
        public double[] Best = new double[6];
        /// <summary>
        /// Lambda and Mu come from the character policy and scale the ceiling terms and the
        /// rise-over-ambient term; B is the hinge half-width.
        /// </summary>
        public double Lambda, Mu, B;
        /// <summary>
        /// Noise cap in dB(A); infinity means uncapped and is reported as null.
        /// </summary>
        public double CapDb = double.PositiveInfinity;
        public bool PressureOn;
        /// <summary>
        /// Pressure balance band; these defaults remain when pressure is disabled, but PressureTerm
        /// then returns 0.
        /// </summary>
        public double PLo = 0.05, PHi = 0.2;
        public int[] Lo = null!, Hi = null!, U0 = null!;
        public bool[] InD = null!;
        /// <summary>
        /// Regulated groups in map order; the solver only moves these, and InD marks the same set.
        /// </summary>
        public List<int> D = new();
        /// <summary>
        /// Counts Cost calls only; the direct PlantModel.Evaluate calls in MakeCtx and in the
        /// Outputs price probe are not counted.
        /// </summary>
        public int Evals;
        public bool Overrun;
        public Evaluation EMax = new();
        public readonly Stopwatch Sw = Stopwatch.StartNew();
        /// <summary>
        /// Milliseconds measured by Sw, which starts when the Ctx is constructed.
        /// </summary>
        public double Deadline = double.PositiveInfinity;

        /// <summary>
        /// Latches Overrun once the deadline passes, so every later check stays true. The loops
        /// test Overrun between evaluations and keep the best plan found so far.
        /// </summary>
        public bool Expired()
        {
            if (Overrun) return true;
            if (Sw.Elapsed.TotalMilliseconds > Deadline) Overrun = true;
            return Overrun;
        }
    }

    /// <summary>
    /// Writes each component's cost into outTerms and returns their sum. An active component costs
    /// Lambda·W·F times the hinged excess of Ss and of T60 over its ceiling, plus Mu·W times the Ss
    /// rise over ambient in tenths; an inactive one costs 0. Example: Lambda=1, W=1, F=1, B=2,
    /// Ss=C, T60=C-3, Mu=0 gives 0.5+0=0.5.
    /// </summary>
    private static double Terms(Ctx c, Evaluation e, double[] outTerms)
    {
        double s = 0;
        for (int k = 0; k < 6; k++)
        {
            if (!c.Active[k]) { outTerms[k] = 0; continue; }
            double pred = c.Lambda * c.W[k] * c.F[k] * (Hinge(e.Ss[k] - c.C[k], c.B) + Hinge(e.T60[k] - c.C[k], c.B))
                          + c.Mu * c.W[k] * (e.Ss[k] - c.I.State.TAmbC) / 10.0;
            outTerms[k] = pred;
            s += pred;
        }
        return s;
    }

    /// <summary>
    /// Quadratic penalty on how far Balance lies outside [lo, hi], measured in steps of 0.1. It is
    /// 0 when off or when QOut is not positive, NaN included. Example: lo 0.05, hi 0.2 and Balance
    /// 0 give d=0.5 and a penalty of 0.125.
    /// </summary>
    public static double PressureTerm(bool on, double lo, double hi, Evaluation e)
    {
        if (!on || !(e.QOut > 0)) return 0;
        double b = e.Balance;
        double d = b < lo ? (lo - b) / 0.1 : b > hi ? (b - hi) / 0.1 : 0;
        return 0.5 * d * d;
    }

    // The move test compares J when the component terms differ, and J+P when they tie.
    private static double Eff(in Ev a, in Ev b) => !(System.Math.Abs(a.T - b.T) <= 1e-12) ? a.J : a.J + a.P;

    /// <summary>
    /// Public form of the same rule with a strictness margin of 1e-12: A beats B on J alone when
    /// the term sums differ, and on J+P when they tie.
    /// </summary>
    public static bool Better(double jA, double tA, double pA, double jB, double tB, double pB) =>
        !(System.Math.Abs(tA - tB) <= 1e-12) ? jA < jB - 1e-12 : (jA + pA) < (jB + pB) - 1e-12;

    /// <summary>
    /// Scores plan u with J = modelled dB(A) + component terms, and carries the pressure term
    /// alongside. It evaluates even past the deadline; Expired only sets Overrun for the callers to
    /// check. scratch is overwritten on each call.
    /// </summary>
    private static Ev Cost(Ctx c, int[] u, double[] scratch)
    {
        c.I.OnEvalForTests?.Invoke();
        c.Evals++;
        c.Expired();
        var e = new Evaluation();
        PlantModel.Evaluate(c.T, u, c.I.State, e);
        double term = Terms(c, e, scratch);
        return new Ev(e.Dba + term, e, term, PressureTerm(c.PressureOn, c.PLo, c.PHi, e));
    }

    /// <summary>
    /// Table-only noise of a plan: sums each group's Np at its knob and converts the sum to dB,
    /// returning 0 for a zero sum. Example: two groups at Np 1000 each give 10·log10(2000) ≈ 33.0.
    /// It bypasses Cost, so it is neither counted nor deadline-checked.
    /// </summary>
    private static double NoiseDba(PlantTables t, int[] u)
    {
        double s = 0;
        for (int g = 0; g < u.Length; g++) s += t.Np[g][u[g]];
        return s > 0 ? 10.0 * System.Math.Log10(s) : 0;
    }

    /// <summary>Fixed group duty. Has rpm? -> DutyOf(map, header, rpm, tachSpecId(header)). Else first non-null header by declared order -> duty = pct. Else 50. Result rounded+clamped.</summary>
    public static int FixedKnobOf(PlantTables t, RoleGroup g, IReadOnlyDictionary<string, FixedKnob>? fixedIn)
    {
        double? v = null;
        foreach (string h in g.Headers)
        {
            // Headers with no entry or a null entry are passed over. A header whose entry has
            // neither a finite rpm nor a finite pct is passed over too, and the search moves on to
            // the next header.
            if (fixedIn == null || !fixedIn.TryGetValue(h, out FixedKnob? kb) || kb == null) continue;
            if (kb.Rpm is { } rpmV && double.IsFinite(rpmV))
            {
                // A header missing from the map's header table falls back to an empty tach spec
                // id.
                string tachSpecId = t.Map.Headers.TryGetValue(h, out RoleHeader? hh) ? hh.TachSpecId : "";
                v = RoleMaps.DutyOf(t.Map, h, rpmV, tachSpecId);
                break;
            }
            if (kb.Pct is { } pctV && double.IsFinite(pctV)) { v = pctV; break; }
        }
        // Example: pct 42.5 rounds half up to 43, an rpm mapped to 104.2 clamps to 100, and no
        // usable header gives 50.
        return ClampI((int)SmartPolicy.RoundHalfUp(v ?? 50), 0, 100);
    }

    /// <summary>
    /// Builds the Ctx shared by Solve, EvaluateAt and CostAt. start gives initial knobs by group id
    /// for regulated groups, clamped to their bounds; unnamed groups start at their floor, and
    /// fixed groups always take FixedKnobOf.
    /// </summary>
    private static Ctx MakeCtx(PlantTables t, PlanInput input, IReadOnlyDictionary<string, int>? start)
    {
        RoleMap map = t.Map;
        SmartCharacterPolicy ch = SmartPolicy.CharacterOf(input.Character);
        SmartConfig smart = input.Smart ?? new SmartConfig();
        var c = new Ctx { T = t, I = input, Lambda = ch.Lambda, Mu = ch.Mu, B = smart.EngageBandC };

        var pr = smart.Pressure;
        // Pressure is enabled only when it is configured, enabled, and both band ends are finite.
        if (pr != null && pr.Enabled && double.IsFinite(pr.Lo) && double.IsFinite(pr.Hi))
        {
            c.PressureOn = true; c.PLo = pr.Lo; c.PHi = pr.Hi;
        }
        // With no deadline, Expired never trips.
        if (input.DeadlineMs is { } dl) c.Deadline = dl;

        c.Ceil = PlantModel.Ceilings(new CeilingInput
        {
            Smart = smart, Limits = input.Limits ?? new SentinelLimits(), CeilingC = input.CeilingC,
            BandK = input.BandK ?? SmartPolicy.BandK(smart, map), Character = ch.Id,
            CpuLimiter = input.CpuLimiter, GpuLimiter = input.GpuLimiter, CpuPolicy = input.CpuPolicy,
            State = input.State, Priors = t.Priors, NoLoop = map.NoLoop,
            CpuAvailable = input.CpuAvailable, CoolantAvailable = input.CoolantAvailable,
            GpuAvailable = input.GpuAvailable, HotspotBound = input.HotspotBound, MemoryBound = input.MemoryBound,
        });
        for (int k = 0; k < 6; k++)
        {
            // A component counts only when its ceiling is active and has a value; otherwise its C
            // falls back to 0.
            c.Active[k] = c.Ceil[k].Active && c.Ceil[k].C != null;
            c.C[k] = c.Ceil[k].C ?? 0;
            c.W[k] = c.Ceil[k].Weight;
        }

        int G = map.Groups.Count;
        c.Lo = new int[G]; c.Hi = new int[G]; c.U0 = new int[G]; c.InD = new bool[G];
        for (int g = 0; g < G; g++)
        {
            RoleGroup grp = map.Groups[g];
            // Integer bounds: the floor rounds up and the cap rounds down, with 1e-9 slack so
            // 30.0000000001 and 79.9999999999 land on 30 and 80. Example: floor 30.4 and cap 79.6
            // give 31..79. A floor above the cap collapses onto the cap.
            int lo = ClampI((int)System.Math.Ceiling(grp.FloorPct - 1e-9), 0, 100);
            int hi = ClampI((int)Math.Floor(grp.CapPct + 1e-9), 0, 100);
            if (lo > hi) lo = hi;
            c.Lo[g] = lo; c.Hi[g] = hi;
            // Fixed groups keep bounds for reporting but stay out of D, so no move touches them.
            if (grp.Fixed) { c.U0[g] = FixedKnobOf(t, grp, input.Fixed); continue; }
            c.InD[g] = true;
            c.D.Add(g);
            c.U0[g] = start != null && start.TryGetValue(grp.Id, out int u) ? ClampI(u, lo, hi) : lo;
        }

        // Reachability is judged against the best plan: every regulated group at its cap, then the intake air and the GPU
        // groups dropped back to their floors. A component that still overshoots is unreachable and weighted down.
        var allCap = new int[G];
        // Fixed groups stay at their fixed duty in every reference plan.
        for (int g = 0; g < G; g++) allCap[g] = c.InD[g] ? c.Hi[g] : c.U0[g];
        PlantModel.Evaluate(t, allCap, input.State, c.EMax);
        for (int k = 0; k < 6; k++) c.Best[k] = System.Math.Max(c.EMax.Ss[k], c.EMax.T60[k]);
        int[] floorV = (int[])allCap.Clone();
        // Pass 0 drops intake air groups to their floors and pass 1 also drops GPU groups, so the
        // second plan keeps the first change. A pass that moves nothing skips its evaluation, and
        // Best keeps the per-component minimum over all evaluated plans.
        for (int pass = 0; pass < 2; pass++)
        {
            bool moved = false;
            foreach (int g in c.D)
            {
                RoleGroup gg = map.Groups[g];
                if ((pass == 0 ? gg.Kind == "air" && gg.Role == "intake" : gg.Kind == "gpu")
                    && floorV[g] != c.Lo[g]) { floorV[g] = c.Lo[g]; moved = true; }
            }
            if (moved)
            {
                var fv = new Evaluation();
                PlantModel.Evaluate(t, floorV, input.State, fv);
                for (int k = 0; k < 6; k++) c.Best[k] = System.Math.Min(c.Best[k], System.Math.Max(fv.Ss[k], fv.T60[k]));
            }
        }
        bool any = false;
        for (int k = 0; k < 6; k++)
        {
            // Only active components can be unreachable, judged with a tolerance of 1e-9.
            c.Unreachable[k] = c.Active[k] && c.Best[k] > c.C[k] + 1e-9;
            c.F[k] = c.Unreachable[k] ? UnreachableF : 1;
            any |= c.Unreachable[k];
        }

        double? umax = input.CapDba;
        // The character's noise cap applies only when some component is unreachable. Example: an
        // input cap of 40, an unreachable component and a character cap of 45 give 40; with no
        // input cap and nothing unreachable the cap stays infinite.
        c.CapDb = System.Math.Min(umax ?? double.PositiveInfinity, any ? ch.NoiseCapDba : double.PositiveInfinity);
        return c;
    }

    /// <summary>
    /// Pair-exchange raise sizes, from coarse to fine; the exchange moves to the next size only
    /// after a whole search finds no improving move.
    /// </summary>
    private static readonly int[] ExchangeSteps = new[] { 20, 5, 1 };

    /// <summary>
    /// Starts from input.WarmStart or the floors and runs every phase, each stopping once the
    /// deadline latches. reason, asc and Ra record per group the component credited with its last
    /// raise, whether it was ever raised, and that decision's margin; Ra stays infinite for groups
    /// never raised.
    /// </summary>
    public static PlanOutcome Solve(PlantTables t, PlanInput input)
    {
        var c = MakeCtx(t, input, input.WarmStart);
        int G = t.Map.Groups.Count;
        int[] u = (int[])c.U0.Clone(), lo = c.Lo, hi = c.Hi;
        var D = c.D;
        var scratch = new double[6];
        var reason = new string[G];
        var asc = new bool[G];
        var Ra = new double[G];
        for (int g = 0; g < G; g++) { reason[g] = "quiet"; Ra[g] = double.PositiveInfinity; }

        // A candidate passes if it is under the noise cap or no louder than the current plan, so
        // above the cap only moves that add no noise are allowed.
        bool Acceptable(Evaluation v, Evaluation uE) => v.Dba <= c.CapDb + 1e-9 || v.Dba <= uE.Dba + 1e-12;

        Ev cur = Cost(c, u, scratch);

        for (int step = 0; step < GreedyMaxSteps && !c.Overrun; step++)
        {
            // bestGain starts at MinGain, so a raise must beat it; bestAsc is only a placeholder
            // until bestG is set.
            int bestG = -1; double bestGain = MinGain; int[]? bestU = null; Ev bestAsc = new Ev(0, new Evaluation(), 0, 0);
            foreach (int g in D)
            {
                if (c.Overrun) break;
                if (u[g] >= hi[g]) continue;
                // The raise is clamped at the cap, so the last step can be shorter than StepPct.
                int[] v = (int[])u.Clone(); v[g] = System.Math.Min(u[g] + StepPct, hi[g]);
                Ev cand = Cost(c, v, scratch);
                if (!Acceptable(cand.E, cur.E)) continue;
                // Gain is the cost drop from cur to cand under the tie-aware rule; the strict
                // comparison keeps the earliest group in D when gains are equal.
                double gain = Eff(in cur, in cand) - Eff(in cand, in cur);
                if (gain > bestGain + 1e-12) { bestG = g; bestGain = gain; bestU = v; bestAsc = cand; }
            }
            if (bestG < 0 || bestU == null) break;
            // The binder is whichever component the move reduced most. The second largest improvement is the
            // margin: how close the decision was.
            var preT = new double[6]; var postT = new double[6];
            Terms(c, cur.E, preT); Terms(c, bestAsc.E, postT);
            int star = -1; double mx = double.NegativeInfinity;
            // Only a strictly larger drop replaces the maximum, so ties keep the lower component
            // index.
            for (int k = 0; k < 6; k++) { double dk = preT[k] - postT[k]; if (dk > mx) { mx = dk; star = k; } }
            reason[bestG] = ReasonOf(in cur, in bestAsc, mx, star);
            double second = double.NegativeInfinity;
            for (int k = 0; k < 6; k++) if (k != star) second = System.Math.Max(second, preT[k] - postT[k]);
            // Example: drops of 3, 1 and 0 give star 0 and a margin of 3-1=2; an inactive
            // component always contributes a drop of 0.
            Ra[bestG] = mx - second;
            // asc is never cleared, so a group that descent, refinement or exchange later lowers
            // keeps the reason from its last raise.
            asc[bestG] = true;
            (u, cur) = (bestU, bestAsc);
        }

        if (!c.Overrun)
        {
            // Descend each group, loudest first, for as long as the cost does not get worse.
            foreach (int g in D.OrderByDescending(g => t.Np[g][u[g]]).ThenBy(g => g).ToList())
            {
                if (c.Overrun) break;
                // Each group steps down by StepPct toward its floor while the cost rises by no
                // more than 1e-12, so cost-neutral drops are taken and no noise test applies. The
                // order is fixed once, from each group's noise at the start of the phase, with
                // ties broken by index.
                while (u[g] > lo[g] && !c.Overrun)
                {
                    int[] v = (int[])u.Clone(); v[g] = System.Math.Max(u[g] - StepPct, lo[g]);
                    Ev cand = Cost(c, v, scratch);
                    if (!(Eff(in cand, in cur) <= Eff(in cur, in cand) + 1e-12)) break;
                    (u, cur) = (v, cand);
                }
            }
        }

        // Refinement 1 pass
        RefineAll();

        // Exchange: single groups jumping to their cap or floor, and pair trades that raise one group and trim another.
        if (!c.Overrun && D.Count >= 1)
        {
            // exStep starts at 20, and moves counts committed exchanges.
            int exStep = ExchangeSteps[0], stepIdx = 0, moves = 0;
            bool anyExchanged = false;
            while (moves < ExchangeMaxMoves && !c.Overrun)
            {
                int[]? bestExU = null;
                Ev bestExA = new Ev(0, new Evaluation(), 0, 0);
                int bestExG = -1;
                foreach (int g in D)
                {
                    if (c.Overrun) break;
                    // Each group tries a jump straight to its cap and one straight to its floor; a
                    // bound equal to the current knob is skipped.
                    foreach (int dir in new[] { hi[g], lo[g] })
                    {
                        if (dir == u[g]) continue;
                        int[] v = (int[])u.Clone(); v[g] = dir;
                        Ev cand = Cost(c, v, scratch);
                        if (!Acceptable(cand.E, cur.E)) continue;
                        if (!(Eff(in cand, in cur) < Eff(in cur, in cand) - 1e-9)) continue;
                        // Only a raise credits a group; a jump to the floor leaves bestExG at -1,
                        // so no reason is rewritten. Single jumps and pair trades compete for one
                        // best move per round under the tie-aware cost.
                        if (bestExU == null || Eff(in cand, in bestExA) < Eff(in bestExA, in cand)) { bestExU = v; bestExA = cand; bestExG = dir > u[g] ? g : -1; }
                    }
                }
                // pair exchange: a raised by the current exchange step, then b lowered by the smallest amount that brings
                // the noise under the cap or back to the current level
                foreach (int a in D)
                {
                    if (c.Overrun) break;
                    if (u[a] + exStep > hi[a]) continue;
                    foreach (int b in D)
                    {
                        // b must differ from a and have room to go down.
                        if (b == a || u[b] <= lo[b]) continue;
                        if (c.Overrun) break;
                        int[] v = (int[])u.Clone(); v[a] = u[a] + exStep;
                        int btrim = 0;
                        // Finds the smallest trim of b, one point at a time, whose table noise
                        // fits under the cap or is no louder than the current plan, so at least
                        // one point is always trimmed. If b reaches its floor without passing, the
                        // pair is dropped.
                        for (int krr = 1; u[b] - krr >= lo[b]; krr++)
                        {
                            v[b] = u[b] - krr;
                            double db = NoiseDba(t, v);
                            if (db <= c.CapDb + 1e-9 || db <= cur.E.Dba + 1e-12) { btrim = krr; break; }
                        }
                        if (btrim == 0) continue;
                        // The trimmed pair is then fully evaluated, and it must still pass the
                        // noise test and cut the cost by more than 1e-9.
                        Ev cand = Cost(c, v, scratch);
                        if (!Acceptable(cand.E, cur.E)) continue;
                        if (!(Eff(in cand, in cur) < Eff(in cur, in cand) - 1e-9)) continue;
                        // A pair trade is credited to the raised group a.
                        if (bestExU == null || Eff(in cand, in bestExA) < Eff(in bestExA, in cand)) { bestExU = v; bestExA = cand; bestExG = a; }
                    }
                }
                if (bestExU != null)
                {
                    // A move that raises a group REWRITES reason and reasonMargin for that group: it does not add a
                    // second attribution and does not append to the old.
                    if (bestExG >= 0)
                    {
                        var pre = new double[6]; var post = new double[6];
                        Terms(c, cur.E, pre); Terms(c, bestExA.E, post);
                        int star = -1; double mx = double.NegativeInfinity;
                        for (int k = 0; k < 6; k++) { double dk = pre[k] - post[k]; if (dk > mx) { mx = dk; star = k; } }
                        reason[bestExG] = ReasonOf(in cur, in bestExA, mx, star);
                        double second = double.NegativeInfinity;
                        for (int k = 0; k < 6; k++) if (k != star) second = System.Math.Max(second, pre[k] - post[k]);
                        Ra[bestExG] = mx - second;
                        asc[bestExG] = true;
                    }
                    (u, cur) = (bestExU, bestExA);
                    moves++;
                    anyExchanged = true;
                }
                else
                {
                    // With no improving move at this size the next finer size is tried, and after
                    // size 1 the exchange ends; a success keeps the current size.
                    if (stepIdx + 1 >= ExchangeSteps.Length) break;
                    exStep = ExchangeSteps[++stepIdx];
                }
            }
            // The exchange ran after the refinement pass, so a changed plan is refined again.
            if (anyExchanged) RefineAll();
        }

        // Groups never raised report quiet, whatever was stored for them.
        for (int k = 0; k < G; k++) if (!asc[k]) reason[k] = "quiet";

        var outcome = Outputs(c, u, reason);
        // The margin of each attributed decision.
        outcome.ReasonMargins = Ra;
        return outcome;

        // Unit-step hill climb on the regulated groups. Each group first climbs by 1 while every
        // step passes the noise test and lowers the cost by more than 1e-9, and it tries
        // descending only if it did not climb. A sweep with no move, the sweep limit or the
        // deadline ends it, and reasons are never changed here.
        void RefineAll()
        {
            for (int sweep = 0; sweep < RefineSweeps && !c.Overrun; sweep++)
            {
                bool moved = false;
                foreach (int g in D)
                {
                    if (c.Overrun) break;
                    for (int dir = 0; dir < 2; dir++)
                    {
                        int step = dir == 0 ? 1 : -1;
                        bool any = false;
                        while (!c.Overrun)
                        {
                            int nv = u[g] + step;
                            if (nv < lo[g] || nv > hi[g]) break;
                            int[] v = (int[])u.Clone(); v[g] = nv;
                            Ev cand = Cost(c, v, scratch);
                            // Only upward steps need the noise test; downward steps are judged on
                            // cost alone.
                            if (step > 0 && !Acceptable(cand.E, cur.E)) break;
                            if (!(Eff(in cand, in cur) < Eff(in cur, in cand) - 1e-9)) break;
                            (u, cur) = (v, cand); any = true; moved = true;
                        }
                        // A group that moved up skips the downward try for this sweep.
                        if (any) break;
                    }
                }
                if (!moved) break;
            }
        }
    }

    /// <summary>
    /// Names why a raise was made. It returns pressure when the component terms did not change but
    /// the pressure term fell by more than 1e-12, otherwise the component with the largest term
    /// drop if that drop is positive, else lean.
    /// </summary>
    private static string ReasonOf(in Ev cur, in Ev best, double mx, int kStar)
    {
        double dp = cur.P - best.P;
        if (System.Math.Abs(cur.T - best.T) <= 1e-12 && dp > 1e-12) return "pressure";
        return mx > 1e-12 && kStar >= 0 ? SmartPolicy.ComponentKeys[kStar] : "lean";
    }

    /// <summary>Evaluate the plan held at the given knobs, without solving.</summary>
    public static PlanOutcome EvaluateAt(PlantTables t, PlanInput input, IReadOnlyDictionary<string, int> knobs, IReadOnlyDictionary<string, string>? reasonsById)
    {
        // knobs act as the start plan, so regulated groups are clamped to their bounds or set to
        // their floor when absent, and fixed groups ignore them. Only reasons supplied per id are
        // kept, and Outputs then marks regulated groups with a non-quiet reason as ascended.
        Ctx c = MakeCtx(t, input, knobs);
        int G = t.Map.Groups.Count;
        var reason = new string[G];
        for (int g = 0; g < G; g++) reason[g] = reasonsById != null && reasonsById.TryGetValue(t.Map.Groups[g].Id, out string? r) ? r : "quiet";
        return Outputs(c, (int[])c.U0.Clone(), reason);
    }

    public static double CostAt(PlantTables t, PlanInput input, IReadOnlyDictionary<string, int> knobs)
    {
        // Returns J of the start plan, built the same way as in EvaluateAt; the pressure term is
        // not part of J.
        Ctx c = MakeCtx(t, input, knobs);
        return Cost(c, c.U0, new double[6]).J;
    }

    /// <summary>
    /// Turns knobs u into the plan DTO and the PlanOutcome. It re-scores u through Cost, so Evals
    /// includes this final evaluation, and it runs one uncounted model evaluation for each group
    /// eligible for the price probe.
    /// </summary>
    private static PlanOutcome Outputs(Ctx c, int[] u, string[] reason)
    {
        // A component's prediction is the larger of its Ss and T60 values.
        static double Pred(Evaluation ev, int k) => System.Math.Max(ev.Ss[k], ev.T60[k]);

        PlantTables t = c.T;
        RoleMap map = t.Map;
        int G = map.Groups.Count;
        var terms = new double[6];
        Ev final = Cost(c, u, terms);
        Evaluation e = final.E;

        var components = new Dictionary<string, SmartComponentPlanDto>();
        var states = new string[6];
        for (int k = 0; k < 6; k++)
        {
            ComponentCeiling cc = c.Ceil[k];
            double pred = Pred(e, k);
            string state;
            // An inactive component is ignored, and one that MakeCtx marked unreachable comes
            // next. Otherwise it is held at or below its ceiling, price within 1 above it, and
            // beyond that priceCapped when a reference plan did better, else unreachable. Example:
            // with ceiling 80, a prediction of 80.6 is price, and 82 with Best 79 is priceCapped.
            if (!c.Active[k]) state = "ignored";
            else if (c.Unreachable[k]) state = "unreachable";
            else if (pred <= c.C[k]) state = "held";
            else if (pred <= c.C[k] + 1) state = "price";
            else state = c.Best[k] < pred ? "priceCapped" : "unreachable";
            states[k] = state;
            components[SmartPolicy.ComponentKeys[k]] = new SmartComponentPlanDto
            {
                Available = cc.Available,
                Pred = cc.Available ? pred : null,
                Pred60 = cc.Available ? e.T60[k] : null,
                CeilingEff = cc.C,
                State = state,
                Why = c.Active[k] ? null : cc.Why,
            };
        }

        // The binder is the active component closest to its ceiling or furthest over it, so the
        // difference can be negative. It stays -1 when nothing is active, which turns off prices.
        int binder = -1;
        double worst = double.NegativeInfinity;
        for (int k = 0; k < 6; k++)
        {
            // Inactive components play no part in deciding which component binds.
            if (!c.Active[k]) continue;
            double v = Pred(e, k) - c.C[k];
            if (v > worst) { worst = v; binder = k; }
        }

        var groups = new List<SmartGroupPlanDto>(G);
        SmartCheapestDto? cheapest = null;
        double bestGain = double.NegativeInfinity;
        var reasonOut = new string[G];
        for (int g = 0; g < G; g++)
        {
            RoleGroup grp = map.Groups[g];
            int x = u[g];
            var duties = new Dictionary<string, double>();
            var rpm = new Dictionary<string, double>();
            for (int h = 0; h < grp.Headers.Count; h++)
            {
                duties[grp.Headers[h]] = t.Duties[g][h][x];
                rpm[grp.Headers[h]] = t.Rpm[g][h][x];
            }
            double np = t.Np[g][x];
            // Fixed groups report their fixed reason, or excluded, instead of any solver reason.
            string r = grp.Fixed ? grp.FixedWhy ?? "excluded" : reason[g];
            var args = new SmartReasonArgsDto();
            int ki = System.Array.IndexOf(SmartPolicy.ComponentKeys, r);
            // Arguments are filled only when the reason is a component key: the measured value
            // when input.Meas has that index, the ceiling, the prediction, and the cap source when
            // the group sits at its cap.
            if (!grp.Fixed && ki >= 0)
            {
                args.Meas = c.I.Meas is { } m && ki < m.Length ? m[ki] : null;
                args.Target = c.C[ki];
                args.Pred = Pred(e, ki);
                if (x >= c.Hi[g] && t.CapByOf(g) != null) args.Cap = t.CapByOf(g);
            }
            double? price = null;
            // Price probe: raise the group by up to StepPct and measure the binder's change per dB
            // of added noise. Example: a raise that lowers the binder by 1.2 for 0.4 dB gives a
            // price of 3.0. Without a noise rise above 1e-6 dB the price is null, and the group
            // with the highest price becomes Cheapest.
            if (!grp.Fixed && c.InD[g] && x < c.Hi[g] && binder >= 0)
            {
                int[] v = (int[])u.Clone(); v[g] = System.Math.Min(x + StepPct, c.Hi[g]);
                var ev = new Evaluation(); PlantModel.Evaluate(t, v, c.I.State, ev);
                double dK = Pred(ev, binder) - Pred(e, binder);
                double dDb = ev.Dba - e.Dba;
                price = dDb > 1e-6 ? -dK / dDb : null;
                if (price is { } pp && pp > bestGain)
                {
                    bestGain = pp;
                    cheapest = new SmartCheapestDto { Group = grp.Id, StepPct = v[g] - x, Component = SmartPolicy.ComponentKeys[binder], DK = dK, DDb = dDb };
                }
            }

            // An empty reason reads as quiet.
            if (r.Length == 0) r = "quiet";
            reasonOut[g] = r;
            groups.Add(new SmartGroupPlanDto
            {
                Id = grp.Id, Kind = grp.Kind, X = x, Duties = duties, Rpm = rpm,
                Dba = np > 0 ? 10.0 * System.Math.Log10(np) : 0,
                FloorPct = grp.Fixed ? grp.FloorPct : c.Lo[g], CapPct = grp.Fixed ? grp.CapPct : c.Hi[g],
                CapBy = t.CapByOf(g), Fixed = grp.Fixed, FixedWhy = grp.FixedWhy,
                Duo = RingSync.DuoAt(map, grp, x, t.Duo[g]?[x], g < t.DuoGeometry.Length ? t.DuoGeometry[g] : null),
                Reason = r, Args = args, PriceKPerDb = price,
            });
        }

        // CapDb is reported as null when the plan is uncapped.
        var plan = new SmartPlanDto
        {
            Groups = groups,
            Components = components,
            Dba = e.Dba,
            CapDb = double.IsFinite(c.CapDb) ? c.CapDb : null,
            Pressure = new SmartPressureDto { PcPa = e.PcPa, Balance = e.Balance, IntakeCfm = e.QIn, ExhaustCfm = e.QOut },
            Cheapest = cheapest,
            Evals = c.Evals,
            Overrun = c.Overrun,
        };
        var ascended = new bool[G];
        // Ascended means a non-quiet reason on a regulated group, so in EvaluateAt it follows the
        // supplied reasons.
        for (int g = 0; g < G; g++) ascended[g] = reasonOut[g] != "quiet" && !map.Groups[g].Fixed;
        return new PlanOutcome
        {
            Dto = plan,
            Knobs = (int[])u.Clone(), Lo = (int[])c.Lo.Clone(), Hi = (int[])c.Hi.Clone(),
            J = final.J, Reasons = reasonOut, Ascended = ascended,
            States = states, Ceilings = c.Ceil, Eval = e,
            SolveMs = c.Sw.Elapsed.TotalMilliseconds, TermsSum = final.T, PressureDb = final.P,
        };
    }

    /// <summary>The stricter of the smart noise cap and the enabled noise budget; null when neither is finite.</summary>
    public static double? UserCapDba(TordeMexConfig cfg, SmartConfig? smart)
    {
        // A missing smart cap counts as infinity, and the budget applies only when enabled and
        // finite. Example: a smart cap of 38 and a budget of 35 give 35.
        double best = smart?.Noise?.CapDba ?? double.PositiveInfinity;
        NoiseBudgetConfig? nb = cfg?.NoiseBudget;
        if (nb != null && nb.Enabled && double.IsFinite(nb.TargetDba)) best = System.Math.Min(best, nb.TargetDba);
        return double.IsFinite(best) ? best : (double?)null;
    }

    /// <summary>Same, tightened by the quiet-hours cap while quiet hours are active.</summary>
    public static double? UserCapDba(TordeMexConfig cfg, SmartConfig? smart, bool quietActive)
    {
        double? u = UserCapDba(cfg, smart);
        // Outside quiet hours, or with a non-finite quiet cap, the result is unchanged; otherwise
        // the quiet cap is used alone when there is no other cap.
        if (!quietActive) return u;
        double q = smart?.Noise?.QuietHours?.CapDba ?? double.NaN;
        if (!double.IsFinite(q)) return u;
        return u is { } x ? System.Math.Min(x, q) : q;
    }

    /// <summary>The effective dB(A) ceiling and its source.</summary>
    public static (double? Cap, string? Source) CapSource(TordeMexConfig cfg, SmartConfig? smart, double? quietCap)
    {
        // The own cap counts only when finite; the quiet cap arrives already resolved by the
        // caller.
        double? ownCap = smart?.Noise?.CapDba is double cap && double.IsFinite(cap) ? cap : null;
        NoiseBudgetConfig? nb = cfg?.NoiseBudget;
        double? budget = nb != null && nb.Enabled && double.IsFinite(nb.TargetDba) ? nb.TargetDba : null;
        // The lowest cap wins; on a tie the earlier source (quiet hours, then budget, then user) keeps it.
        double? best = null;
        string? src = null;
        // A later source replaces the current one only with a strict drop beyond 1e-12. Example:
        // quiet 35, budget 35 and user 40 give (35, quiet).
        void Try(double? v, string s) { if (v is double d && (best is not double b || d < b - 1e-12)) { best = d; src = s; } }
        Try(quietCap, "quiet");
        Try(budget, "budget");
        Try(ownCap, "user");
        return (best, src);
    }

    /// <summary>The noise of the floor plan (fixed groups at their fixed duty, every other group at its floor) against the
    /// quiet cap: the cap itself when the floor plan fits under it, else the floor plan's own level with Regulating set.</summary>
    public static (double Dba, bool Regulating) EffectiveQuietCap(PlantTables t, PlanInput input, double quietCapDba)
    {
        RoleMap map = t.Map;
        var floorPlan = new int[map.Groups.Count];
        for (int g = 0; g < floorPlan.Length; g++)
        {
            RoleGroup grp = map.Groups[g];
            // Same integer bounds as MakeCtx; taking the smaller of lo and hi matches its collapse
            // of a floor above the cap.
            int lo = ClampI((int)System.Math.Ceiling(grp.FloorPct - 1e-9), 0, 100);
            int hi = ClampI((int)System.Math.Floor(grp.CapPct + 1e-9), 0, 100);
            floorPlan[g] = grp.Fixed ? FixedKnobOf(t, grp, input.Fixed) : System.Math.Min(lo, hi);
        }
        double db = NoiseDba(t, floorPlan);
        // Within the tolerance the floor plan meets the quiet cap.
        return !(db > quietCapDba + 1e-9) ? (quietCapDba, false) : (db, true);
    }

    private static double? ScenarioCap(PlantTables t, TordeMexConfig cfg, SmartConfig smart, SmartPlanScenario s, IReadOnlyDictionary<string, FixedKnob>? fixedIn)
    {
        double? u = UserCapDba(cfg, smart);
        if (s.Quiet != true) return u;
        double? q = smart.Noise?.QuietHours?.CapDba;
        if (q is not { } qd || !double.IsFinite(qd)) return u;
        // The quiet cap first goes through EffectiveQuietCap with only the scenario's fixed knobs,
        // so a quiet cap below the floor plan's own noise is replaced by that noise.
        double eq = EffectiveQuietCap(t, new PlanInput { Fixed = fixedIn }, qd).Dba;
        // the quieter of the user cap and the effective quiet cap wins
        return u is { } x ? System.Math.Min(x, eq) : eq;
    }

    /// <summary>Build a PlanInput from a smart-scenario case clause.</summary>
    public static PlanInput ScenarioToInput(PlantTables t, TordeMexConfig cfg, SmartConfig smart, SmartPlanScenario s, double? deadlineMs = null, double? bandK = null)
    {
        // A scenario character is used only when it is a known id; otherwise the configured
        // character applies.
        string ch = s.Character is { } cid && System.Array.IndexOf(SmartPolicy.CharacterIds, cid) >= 0 ? cid : smart.Character;
        SentinelSensorBindings sensB = cfg.Sentinel?.Sensors ?? new SentinelSensorBindings();
        var fixedIn = new Dictionary<string, FixedKnob>();
        // Null fixed entries are dropped.
        if (s.Fixed != null) foreach (var kv in s.Fixed) if (kv.Value != null) fixedIn[kv.Key] = kv.Value;
        // Non-finite trims become 0. The CPU is available when its power is finite and the GPU
        // when its power is positive. WarmStart is null, so Solve starts from the floors.
        return new PlanInput
        {
            State = new PlantState { PCpuW = s.PCpuW, PGpuW = s.PGpuW, TAmbC = s.TAmbC, CoolantNowC = s.CoolantNowC, GpuCoreNowC = s.GpuCoreNowC, TrimCoolantK = s.TrimCoolantK is { } a && double.IsFinite(a) ? a : 0, TrimGpuK = s.TrimGpuK is { } g && double.IsFinite(g) ? g : 0, PCpuT60W = s.PCpuT60W, PGpuT60W = s.PGpuT60W },
            Smart = smart,
            Limits = cfg.Sentinel?.Limits ?? new SentinelLimits(),
            CeilingC = s.CeilingC ?? smart.CeilingC,
            Character = ch,
            CpuPolicy = SmartPolicy.ResolveCpuPolicy(ch, smart.CpuPolicy),
            CpuLimiter = s.Limiter?.Cpu ?? "unknown",
            GpuLimiter = s.Limiter?.Gpu ?? "unknown",
            CapDba = ScenarioCap(t, cfg, smart, s, fixedIn),
            Fixed = fixedIn,
            WarmStart = null,
            DeadlineMs = deadlineMs,
            CpuAvailable = double.IsFinite(s.PCpuW),
            GpuAvailable = s.PGpuW > 0,
            HotspotBound = sensB.GpuHotspot != "",
            MemoryBound = sensB.GpuMemory != "",
            BandK = bandK,
        };
    }
}
