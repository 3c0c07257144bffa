using System.Globalization;

namespace NorviNex.Smart.Tune;

/// <summary>
/// The abort ladder's input for one tick.
///
/// A4 is the guard. A3 stops the test on hard thermal, pump, fan, sensor,
/// lease, power or process faults. A2 ends it on invalid measurement. A1
/// adjusts a domain's load, at most twice per domain before escalating to A2.
/// </summary>
public sealed class LadderInput
{
    /// <summary>
    /// Stage time in seconds; every hold timer in the ladder is measured against it, so it must not
    /// run backwards between ticks.
    /// </summary>
    public double TS;            // the stage clock [s]
    /// <summary>
    /// Above 1000 ms this aborts the pass at A3 as tickLate.
    /// </summary>
    public long   StepGapMs;     // the gap the guard measured this tick

    // Actual temps [°C], null when off the line.
    public double? Coolant, GpuCore, Hotspot, Mem, Tctl;
    // Conditioned powers [W].
    public double? CpuW, GpuW, CpuWEma, GpuWEma;
    // The planned load for each domain on this stage.
    public LoadPlan CpuPlan, GpuPlan;
    // Whether this domain has a target to chase on this stage. Without one
    // there is nothing to be low against, and OverPower never fires.
    public bool CpuTarget, GpuTarget;
    public double CpuTargetW, GpuTargetW;

    // The observed CPU PPT and GPU max power, the base of the A1 power lines.
    public double?    PptObs, GpuMaxObs;
    // True while the CPU is chasing its target; gates the throttle abort.
    public bool CpuTargetPhase;
    // True when P0 ended on its schedule.
    public bool P0Ended;
    // P0's mean powers, read by NotIdle.
    public double P0CpuMeanW, P0GpuMeanW;
    public double? CpuPlateauMeasured;

    // Fans.
    public int                    Fans;
    public string[]               FanId;
    public double[]               FanDuty, FanStart;
    public double?[]              FanRpm, FanCalRpm;
    // Pumps, not pwm-controlled, watched for a stall.
    public int                    Pumps;
    public string[]               PumpId;
    public double?[]              PumpRpm, PumpCalRpm;

    /// <summary>The guard's Kind name of another fan controller, or null.</summary>
    public string FightOn;
    /// <summary>ms since the last tuneLease.</summary>
    public long   LeaseAgeMs;
    /// <summary>ms since the last helper status line written to the heartbeat.</summary>
    public long   HelperStatusAgeMs;
    /// <summary>The load process ended.</summary>
    public bool   HelperDead;

    // The tuneAbort observer's requested state for this tick.
    public string Requested;
    /// <summary>
    /// Nine sensor slots start as "unbound" and not bound, so no sensor abort fires until a slot is
    /// bound.
    /// </summary>
    public readonly string[] Quality = new string[9];
    public readonly bool[]   Bound   = new bool[9];
    /// <summary>
    /// NaN means the target has not been set yet, and the 15 s loadNotDetected check stays off for
    /// that domain.
    /// </summary>
    public double CpuTargetSetS = double.NaN, GpuTargetSetS = double.NaN;
    /// <summary>
    /// Any value other than "A2" makes a requested abort an A3.
    /// </summary>
    public string RequestedLevel = "A3";
    public string RequestedDetail = "";

    // The fail-safe state.
    public bool FailsafeHold, Released, Emergency, Guard;

    // NotIdle's power lines [W].
    public double NotIdleCpuW = 60, NotIdleGpuW = 80;

    /// <summary>
    /// Fans and Pumps must not exceed these sizes. The ladder's own per-fan timers are sized by its
    /// maxFans, so both sizes must agree.
    /// </summary>
    public LadderInput(int maxFans = 32, int maxPumps = 8)
    {
        FanId    = new string[maxFans]; FanDuty = new double[maxFans]; FanStart = new double[maxFans];
        FanRpm   = new double?[maxFans]; FanCalRpm = new double?[maxFans];
        PumpId   = new string[maxPumps]; PumpRpm   = new double?[maxPumps]; PumpCalRpm = new double?[maxPumps];
        for (int i = 0; i < Quality.Length; i++) Quality[i] = "unbound";
    }
}

public sealed class LadderVerdict
{
    /// <summary>"" = run the stage. Otherwise the level that hands the loop its exit.</summary>
    public string  Level   = "";
    public string  Reason  = "";
    public string  Detail  = "";
    public double? Value, Limit;

    /// <summary>Raised A1 state for this tick.</summary>
    public bool A1Cpu, A1Gpu;
    public string A1CpuReason = "", A1GpuReason = "";
    public double A1CpuValue, A1CpuLine, A1GpuValue, A1GpuLine;

    public bool Abort => Level.Length > 0;

    internal void Clear()
    {
        Level = "";
        Reason = "";
        Detail = "";
        Value = null;
        Limit = null;
        A1Cpu = A1Gpu = false;
        A1CpuReason = A1GpuReason = "";
        A1CpuValue = A1CpuLine = A1GpuValue = A1GpuLine = 0;
    }
}

public sealed class AbortLadder
{
    readonly TuneThresholdsDto _t;
    /// <summary>
    /// Rank of the current candidate, reset to 0 each tick; 0 means no abort yet.
    /// </summary>
    int _rank;                                   // 2 A2 / 3 A3 / 4 A4.
    double _overCpuSince = double.NaN, _overGpuSince = double.NaN;
    double _tctlHardSince = double.NaN, _tctlThrSince = double.NaN, _pumpZeroSince = double.NaN;
    double _pumpLowSince = double.NaN;
    double _a1CpuPowSince = double.NaN, _a1GpuPowSince = double.NaN;
    readonly double[] _fanZeroSince, _fanLowSince;
    readonly double[] _badSince = new double[9];
    readonly double[] _suspectSince = new double[9];

    // The thermal line indices of TuneThresholds::Deltas (TUNE §6.5).
    const int TCoolant = 0, THot = 1, TMem = 2, TCpuPow = 3, TGpuPow = 4;
    /// <summary>
    /// Tolerance on hold comparisons, so a hold that reaches its limit exactly is not lost to
    /// rounding in tS - since.
    /// </summary>
    const double Eps = 1e-9;

    /// <summary>A1 is at most twice.</summary>
    public int A1CountCpu { get; private set; }
    public int A1CountGpu { get; private set; }

    readonly LadderVerdict _v = new();
    // Re-arm state per line.
    readonly bool[] _armed = { true, true, true, true, true };
    readonly double[] _rearmSince = { double.NaN, double.NaN, double.NaN, double.NaN, double.NaN };

    public AbortLadder(TuneThresholdsDto thresholds, int maxFans = 32)
    {
        // A null threshold set falls back to the DTO defaults.
        _t = thresholds ?? new TuneThresholdsDto();
        // Indexed by fan slot, so LadderInput.Fans must stay below maxFans.
        _fanZeroSince = new double[maxFans]; _fanLowSince = new double[maxFans];
        Array.Fill(_fanZeroSince, double.NaN); Array.Fill(_fanLowSince, double.NaN);
        Array.Fill(_badSince, double.NaN); Array.Fill(_suspectSince, double.NaN);
    }

    /// <summary>The lines the logged schema records.</summary>
    public TuneThresholdsDto Thresholds => _t;

    /// <summary>
    /// TUNE §6.5 — from the run's own measured limits and drill gates, for
    /// the tuneStart threshold fields.
    /// </summary>
    public static TuneThresholdsDto ThresholdsOf(
        SentinelLimits limits, TuneDrillDto drill, double tjmaxC = 95)
    {
        // Clamps a drill gate into [20, def], so a drill can only lower a line, never raise it.
        // Null or non-finite gives the default.
        static double D(double? v, double def) =>
            v is double x && double.IsFinite(x) ? Math.Clamp(x, 20, def) : def;
        static double Fin(double v, double def) => double.IsFinite(v) ? v : def;
        var l = limits ?? new SentinelLimits();
        // The lowest of the cap, the measured limit and the drill gate wins. For example, a limit
        // of 52 and a drill of 60 (clamped to 55) give 52.
        double coolant = Math.Min(Math.Min(55, Fin(l.CoolantC, 55)), D(drill?.CoolantAbortC, 55));
        double core = Math.Min(Math.Min(88, Fin(l.GpuCoreC, 88)), D(drill?.GpuCoreAbortC, 88));
        double spot = Math.Min(Math.Min(100, Fin(l.GpuHotspotC, 100)), D(drill?.GpuHotspotAbortC, 100));
        double mem = Math.Min(Math.Min(100, Fin(l.GpuMemC, 100)), D(drill?.GpuMemoryAbortC, 100));
        double tctl = Fin(l.TctlC, 95);
        // With tj 95 and a Tctl limit of 90, the throttle line is 90 and the hard line is 91.
        double tj = Math.Clamp(Fin(tjmaxC, 95), 70, 105);
        return new TuneThresholdsDto
        {
            CoolantHard = coolant, GpuCoreHard = core, HotspotHard = spot, MemHard = mem,
            TctlHard = Math.Min(tj + 1, tctl + 1),
            TctlThrottle = Math.Min(tj, tctl),
            CoolantA1 = coolant - 5,
            HotspotA1 = spot - 5,
            MemA1 = mem - 5,
        };
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal mark in logged details whatever the locale.
    /// </summary>
    static string F1(double v) => v.ToString("0.0", CultureInfo.InvariantCulture);
    static string F0(double v) => v.ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// A higher rank replaces the candidate, but an equal rank keeps the first. The order of checks
    /// within a level therefore picks the reported reason.
    /// </summary>
    void Cand(int rank, string level, string reason, double? value, double? limit, string detail)
    {
        if (rank <= _rank) return;
        _rank = rank;
        _v.Level = level; _v.Reason = reason; _v.Value = value; _v.Limit = limit; _v.Detail = detail;
    }

    /// <summary>Seconds a condition has held. Resets when it clears.</summary>
    static double Held(ref double since, bool cond, double tS)
    {
        if (!cond) { since = double.NaN; return 0; }
        if (double.IsNaN(since)) since = tS;
        return tS - since;
    }

    /// <summary>
    /// A disarmed line re-arms only after its reading stays at or below the re-arm value for 20 s
    /// without a break.
    /// </summary>
    void Rearm(int trig, bool below, double tS)
    {
        if (_armed[trig]) return;
        var since = _rearmSince[trig];
        if (Held(ref since, below, tS) >= 20 - Eps) { _armed[trig] = true; since = double.NaN; }
        _rearmSince[trig] = since;
    }

    public LadderVerdict Evaluate(LadderInput i)
    {
        // The same verdict instance is returned every tick, so a caller's previous verdict is
        // overwritten here.
        _v.Clear();
        _rank = 0;
        double tS = i.TS;

        // A4 ---- the guard.
        if (i.Guard) Cand(4, "A4", "guard", null, null,
            "the Sentinel guard engaged");

        // A3 ---- hard thermal.
        if (i.Coolant is double cl && cl >= _t.CoolantHard)
            Cand(3, "A3", "coolant", cl, _t.CoolantHard, $"coolant {F1(cl)} °C ≥ {F1(_t.CoolantHard)} °C");
        if (i.GpuCore is double gc && gc >= _t.GpuCoreHard)
            Cand(3, "A3", "gpuCore", gc, _t.GpuCoreHard, $"GPU core {F1(gc)} °C ≥ {F1(_t.GpuCoreHard)} °C");
        if (i.Hotspot is double hs && hs >= _t.HotspotHard)
            Cand(3, "A3", "gpuHotspot", hs, _t.HotspotHard, $"GPU hotspot {F1(hs)} °C ≥ {F1(_t.HotspotHard)} °C");
        if (i.Mem is double ms && ms >= _t.MemHard)
            Cand(3, "A3", "gpuMemory", ms, _t.MemHard, $"GPU memory {F1(ms)} °C ≥ {F1(_t.MemHard)} °C");
        // Tctl must hold 2 s above its hard line; the other hard temperatures abort on one
        // reading.
        double holdTctl = Held(ref _tctlHardSince, i.Tctl is double t && t >= _t.TctlHard, tS);
        if (holdTctl >= 2 - Eps)
            Cand(3, "A3", "tctl", i.Tctl, _t.TctlHard, $"Tctl ≥ {F1(_t.TctlHard)} °C for {F1(holdTctl)} s");

        // Thermal throttle under target, on the conditioned power.
        bool throttle = i.CpuTargetPhase && i.CpuTarget && i.CpuTargetW > 0
            && i.Tctl is double tc && tc >= _t.TctlThrottle && i.CpuWEma is double w
                && w < 0.7 * i.CpuTargetW;
        double holdThr = Held(ref _tctlThrSince, throttle, tS);
        if (holdThr > 10 + Eps)
            Cand(3, "A3", "tctlThrottle", i.Tctl, _t.TctlThrottle,
                $"Tctl {F1(i.Tctl ?? 0)} °C for {F1(holdThr)} s at {F0(i.CpuWEma ?? 0)} W (< "
                + $"70 % of the {F0(i.CpuTargetW)} W target)");

        // Pump RPM. Zero readback held 1 s, or a measured value below
        // 50 % of cal held 2 s, stops the pass.
        bool pumpZero = false, pumpLow = false;
        // A zero reading always takes over the reported pump. A low reading fills it only if
        // nothing is set yet.
        double? worstPump = null, worstCal = null;
        for (int k = 0; k < i.Pumps; k++)
        {
            // A pump with no readback counts as neither zero nor low.
            if (i.PumpRpm[k] is not double rpm) continue;
            if (rpm <= 0)
            {
                pumpZero = true;
                worstPump = rpm;
                worstCal = i.PumpCalRpm[k];
                continue;
            }
            if (i.PumpCalRpm[k] is double cr && cr > 0 && rpm < 0.5 * cr)
            {
                pumpLow = true;
                worstPump ??= rpm;
                worstCal ??= cr;
            }
        }
        double holdPumpZero = Held(ref _pumpZeroSince, pumpZero, tS);
        // The low timer also runs on zero readings, so a zero trips at 1 s and a low-or-zero mix
        // trips at 2 s.
        double holdPump = Held(ref _pumpLowSince, pumpLow || pumpZero, tS);
        if (holdPumpZero >= 1 - Eps || holdPump >= 2 - Eps)
            Cand(3, "A3", "pump", worstPump, worstCal,
                $"pump at {F0(worstPump ?? 0)} rpm (expected {F0(worstCal ?? 0)})");

        // The one fan tach contract: a measured zero while driven at or
        // above the start duty, or a tach below half of cal, stops the pass.
        for (int k = 0; k < i.Fans; k++)
        {
            // A stopped fan counts only when it is driven above zero duty and at or above its
            // start duty.
            bool pwmAbove = i.FanRpm[k] is double zr && zr <= 0
                && i.FanDuty[k] >= i.FanStart[k] - Eps && i.FanDuty[k] > 0;
            bool fast = i.FanRpm[k] is double fr && i.FanCalRpm[k] is double cr
                && cr > 0 && fr < 0.5 * cr;
            double hz = Held(ref _fanZeroSince[k], pwmAbove, tS);
            double hf = Held(ref _fanLowSince[k], fast, tS);
            if (hz >= 3 - Eps || hf >= 5 - Eps)
                Cand(3, "A3", "fanStall", i.FanRpm[k], i.FanCalRpm[k],
                    $"{i.FanId[k]} at {F0(i.FanRpm[k] ?? 0)} rpm, duty {F0(i.FanDuty[k])} % (expected {F0(i.FanCalRpm[k] ?? 0)})");
        }

        // Any decisive temperature line with its sensor gone bad or suspect.
        string? suspect = null;
        double suspectHold = 0;
        // Only slots 0 to 6 are read here, and SentinelPolicy.Kinds must have at least seven
        // entries.
        for (int k = 0; k < 7; k++)
        {
            string q = i.Quality[k] ?? "unbound";
            bool bound = i.Bound[k];
            double holdBad = Held(ref _badSince[k], bound && (q == "bad" || q == "missing"), tS);
            double holdSuspect = Held(ref _suspectSince[k], bound && q == "suspect", tS);
            string kind = SentinelPolicy.Kinds[k].Kind;
            // Bad or missing must exceed 2 s. Suspect only needs to reach 2 s, and only the first
            // suspect slot in index order is reported, at A2.
            if (holdBad > 2 + Eps)
                Cand(3, "A3", "sensorBad", null, null, $"{kind} {q} for {F1(holdBad)} s");
            if (holdSuspect >= 2 - Eps && suspect is null)
            {
                suspect = kind;
                suspectHold = holdSuspect;
            }
        }

        // The helper's own dead-man.
        if (i.LeaseAgeMs > 3000)
            Cand(3, "A3", "leaseLapse", i.LeaseAgeMs, 3000, $"no tuneLease for {i.LeaseAgeMs} ms");
        if (i.Requested == "pipeLost")
            Cand(3, "A3", "pipeLost", null, null, "the pipe session ended during the test");
        if (i.HelperStatusAgeMs > 2000)
            Cand(3, "A3", "helperStatusLost", i.HelperStatusAgeMs, 2000,
                $"helper status {i.HelperStatusAgeMs} ms old");

        // Over-power vs target, on the conditioned power.
        bool overCpu = i.CpuTarget && i.CpuW is double c && i.CpuTargetW > 0
                       && c > 1.3 * i.CpuTargetW;
        bool overGpu = i.GpuTarget && i.GpuW is double g2 && i.GpuTargetW > 0
                       && g2 > 1.3 * i.GpuTargetW;
        double holdOverCpu = Held(ref _overCpuSince, overCpu, tS);
        double holdOverGpu = Held(ref _overGpuSince, overGpu, tS);
        if (holdOverCpu >= 3 - Eps)
            Cand(3, "A3", "overPower", i.CpuW, 1.3 * i.CpuTargetW,
                $"CPU {F0(i.CpuW ?? 0)} W > 1.30 × {F0(i.CpuTargetW)} W "
                + "for 3 s");
        if (holdOverGpu >= 3 - Eps)
            Cand(3, "A3", "overPower", i.GpuW, 1.3 * i.GpuTargetW,
                $"GPU {F0(i.GpuW ?? 0)} W > 1.30 × {F0(i.GpuTargetW)} W "
                + "for 3 s");

        if (i.FightOn != null)
            Cand(3, "A3", "fight", null, null, "another app writes " + i.FightOn);
        if (i.StepGapMs > 1000)
            Cand(3, "A3", "tickLate", i.StepGapMs, 1000, $"tick gap {i.StepGapMs} ms");
        if (i.FailsafeHold)
            Cand(3, "A3", "failsafeHold", null, null, "the fail-safe handed the fans to the BIOS");
        if (i.HelperDead)
            Cand(3, "A3", "helperExited", null, null, "the load process ended");
        // "pipeLost" has its own reason above. The fallback to Requested covers an empty
        // RequestedDetail.
        if (i.Requested is not null and not "pipeLost")
        {
            string detail = i.RequestedDetail.Length == 0 ? i.Requested : i.RequestedDetail;
            if (i.RequestedLevel == "A2")
                Cand(2, "A2", i.Requested, null, null, detail);
            else
                Cand(3, "A3", i.Requested, null, null, detail);
        }
        if (i.Released)
            Cand(2, "A2", "released", null, null, "the fans were handed to the BIOS");
        if (i.Emergency)
            Cand(2, "A2", "emergency", null, null, "full-speed boost");

        // A2 ---- measurement validity.
        if (i.CpuPlateauMeasured is double cpuObs && cpuObs < 40)
            Cand(2, "A2", "loadNotDetected", cpuObs, 40,
                $"cpu plateau {F0(cpuObs)} W < 40 W");
        if (i.CpuTarget && !double.IsNaN(i.CpuTargetSetS) && tS - i.CpuTargetSetS >= 15 - Eps
            && i.CpuWEma is double cpuW && cpuW < 0.5 * i.CpuTargetW)
            Cand(2, "A2", "loadNotDetected", cpuW, 0.5 * i.CpuTargetW,
                $"cpu {F0(cpuW)} W < half of the {F0(i.CpuTargetW)} W target");
        if (i.GpuTarget && !double.IsNaN(i.GpuTargetSetS) && tS - i.GpuTargetSetS >= 15 - Eps
            && i.GpuWEma is double gpuW && gpuW < 0.5 * i.GpuTargetW)
            Cand(2, "A2", "loadNotDetected", gpuW, 0.5 * i.GpuTargetW,
                $"gpu {F0(gpuW)} W < half of the {F0(i.GpuTargetW)} W target");
        // Uses the NotIdle lines, 60 W CPU and 80 W GPU by default.
        if (i.P0Ended && (i.P0CpuMeanW >= i.NotIdleCpuW || i.P0GpuMeanW >= i.NotIdleGpuW))
            Cand(2, "A2", "notIdle", i.P0CpuMeanW, i.NotIdleCpuW,
                $"P0 mean CPU {F0(i.P0CpuMeanW)} W, GPU {F0(i.P0GpuMeanW)} W");
        if (suspect != null)
            Cand(2, "A2", "sensorSuspect", null, null, suspect + " suspect for " + F1(suspectHold) + " s");

        // A1, on its triggers — evaluated after the abort causes so a tick
        // that both hits a line and aborts does not also adjust. Two per
        // domain, then A2.
        EvaluateA1(i, tS, Eps);

        // A third A1 on a tick with no other abort becomes adjustExhausted. If both domains
        // qualify, the CPU is named.
        if (_rank == 0 && ((_v.A1Cpu && A1CountCpu > 2)
                           || (_v.A1Gpu && A1CountGpu > 2)))
        {
            string domain = _v.A1Cpu && A1CountCpu > 2 ? "cpu" : "gpu";
            Cand(2, "A2", "adjustExhausted", null, null, "a third A1 in the " + domain + " domain");
        }

        // An abort tick never also carries an adjustment.
        if (_rank > 0) { _v.A1Cpu = false; _v.A1Gpu = false; }
        return _v;
    }

    /// <summary>
    /// At most one A1 per domain per tick, checked in this order: coolant (CPU), hotspot, memory
    /// (GPU), CPU power, GPU power. A null reading skips both its re-arm and its trigger.
    /// </summary>
    void EvaluateA1(LadderInput i, double tS, double eps)
    {
        // coolant / gpuHotspot / gpuMemory ---- no power compare.
        if (i.Coolant is double cl)
        {
            // Hysteresis of 2 °C: with CoolantA1 at 50, it fires at 50 and re-arms after 20 s at
            // 48 or below.
            Rearm(TCoolant, cl <= _t.CoolantA1 - 2, tS);
            if (_armed[TCoolant] && cl >= _t.CoolantA1 && i.CpuTarget)
            {
                _armed[TCoolant] = false;
                FireCpu("coolant", cl, _t.CoolantA1);
            }
        }
        if (i.Hotspot is double hs)
        {
            Rearm(THot, hs <= _t.HotspotA1 - 2, tS);
            if (_armed[THot] && hs >= _t.HotspotA1 && i.GpuTarget)
            {
                _armed[THot] = false;
                FireGpu("gpuHotspot", hs, _t.HotspotA1);
            }
        }
        if (i.Mem is double mm)
        {
            Rearm(TMem, mm <= _t.MemA1 - 2, tS);
            if (_armed[TMem] && mm >= _t.MemA1 && i.GpuTarget && !_v.A1Gpu)
            {
                _armed[TMem] = false;
                FireGpu("gpuMemory", mm, _t.MemA1);
            }
        }

        // cpuPower ---- CPU-owned.
        if (i.PptObs is double pObs && i.CpuW is double cw)
        {
            // With an observed PPT of 100 W, it fires above 110 W held 2 s and re-arms at 104.5 W
            // or below.
            double line = 1.1 * pObs;
            Rearm(TCpuPow, cw <= line * 0.95, tS);
            // This timer runs while disarmed too, so an excess that outlasts the re-arm fires on
            // the re-arm tick.
            double hold = Held(ref _a1CpuPowSince, cw > line, tS);
            if (_armed[TCpuPow] && hold >= 2 - eps && i.CpuTarget && !_v.A1Cpu)
            {
                _armed[TCpuPow] = false;
                FireCpu("cpuPower", cw, line);
            }
        }

        // gpuPower ---- GPU-owned.
        if (i.GpuMaxObs is double gObs && i.GpuW is double gw)
        {
            double line = 1.1 * gObs;
            Rearm(TGpuPow, gw <= line * 0.95, tS);
            double hold = Held(ref _a1GpuPowSince, gw > line, tS);
            if (_armed[TGpuPow] && hold >= 2 - eps && i.GpuTarget && !_v.A1Gpu)
            {
                _armed[TGpuPow] = false;
                FireGpu("gpuPower", gw, line);
            }
        }
    }

    void FireCpu(string reason, double value, double line)
    {
        A1CountCpu++;
        _v.A1Cpu = true; _v.A1CpuReason = reason; _v.A1CpuValue = value; _v.A1CpuLine = line;
    }

    void FireGpu(string reason, double value, double line)
    {
        A1CountGpu++;
        _v.A1Gpu = true; _v.A1GpuReason = reason; _v.A1GpuValue = value; _v.A1GpuLine = line;
    }
}
