/*
 * Runs a thermal tuning test as a locked state machine that moves Idle → Running, then to Holding
 * (hard abort), Done (soft abort) or Fitting → Done (completion). Begin checks preflight and
 * builds a Run holding the plan, abort thresholds, capture buffer and per-phase bookkeeping. Step
 * is then called once per helper frame: it advances phases, measures CPU and GPU power plateaus,
 * feeds the abort ladder and returns one reused TuneTick carrying duties, hold, terminate and
 * events. Other threads only enqueue abort requests, which the next running step drains, or read
 * snapshots under the same lock. A completed test hands off to an analysis task whose published
 * report the next Step turns into Done, while an aborted run's report is built on the next Step or
 * Report call.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorviNex.Smart.Model;
using NorviNex.Smart.Plant;
using NorviNex.Smart.Sentinel;

namespace NorviNex.Smart.Tune;

/// <summary>
/// The thermal tuning test.  The single owning worker thread drives the decision steps
/// (<see cref="Step"/> and the few lifecycle mutations) under the state lock, while the
/// pipe-handler threads read snapshots and append the rare abort requests.
/// </summary>
public sealed class TuneExecutor
{
    /// <summary>Sentinel kind indices the executor works with.</summary>
    private const int KCoolant = 0, KHot = 1, KMem = 2, KCore = 3, KVrm = 4, KTctl = 5, KCase = 6, KCpuW = 7, KGpuW = 8;

    /// <summary>
    /// Lifecycle states: Begin sets Running; EndSoft sets Done; EndHard sets Holding and
    /// StepHolding later sets Done; EndCompleted sets Fitting and PollFit sets Done. Idle holds
    /// only until the first successful Begin.
    /// </summary>
    private enum St { Idle, Running, Holding, Fitting, Done }

    /// <summary>
    /// Load state of one domain (CPU or GPU). Mode is "off", "free" (uncapped load while a plateau
    /// is measured) or "target" (a wattage below the plateau); SetDomain and Retarget are the only
    /// writers of the target fields.
    /// </summary>
    private sealed class Domain
    {
        public string Mode = "off";
        public LoadPlan Plan;
        public double? TargetW, CapW;
        /// <summary>
        /// Factor starts at 1 and is multiplied by 0.75 on each A1 reduction for the rest of the
        /// run; FreeSum and FreeN collect power samples only from 6 s after the free start.
        /// </summary>
        public double Frac, Factor = 1, FreeSum; public int FreeN;
        /// <summary>
        /// Ema is null until the first finite power sample, which seeds it; TctlSum and TctlN feed
        /// the thermal-or-power classification of the CPU plateau.
        /// </summary>
        public double TctlSum; public int TctlN; public double? Ema;
        /// <summary>
        /// NaN marks an unset time; a set FreeStartS with FreeN at 0 tells EnterPhase that a GPU
        /// free run already ended without a plateau.
        /// </summary>
        public double FreeStartS = double.NaN, TargetSetS = double.NaN;
    }

    /// <summary>A tune run; the current one is kept until the next one begins.</summary>
    private sealed class Run
    {
        /// <summary>
        /// Filled by Begin as "t-" plus the UTC start time, with "-2" appended when it equals the
        /// current run's id.
        /// </summary>
        public string Id = "";
        public string Kind = "standard";
        public bool Drill, BusyStart;
        /// <summary>
        /// Begin replaces these with the idle limits raised to at least 60 W and 80 W, or with
        /// infinity when a busy start was allowed; they reach the ladder as NotIdleCpuW and
        /// NotIdleGpuW.
        /// </summary>
        public double NotIdleCpuW = 60, NotIdleGpuW = 80;
        public TuneBeginRequestDto Req = new();
        public TuneHelperInfoDto Helper = new();
        public TordeMexConfig Cfg = new();
        public SmartConfig Smart = new();
        public RoleMap Map = new();
        public SmartPriors Base = new();
        public TuneSchedulePlan Plan = new();
        public SmartModel ModelInForce;
        public string Fingerprint = "", ConfigHash = "";
        public TuneThresholdsDto Thr = new();
        public AbortLadder Ladder;
        public LadderInput LIn;
        public TuneCapture Cap;
        /// <summary>
        /// StartNowMs and PrevStepMs stay -1 until the first running step; Lease skips its stall
        /// check while PrevStepMs is negative.
        /// </summary>
        public long StartNowMs = -1, PrevStepMs = -1, BeginNowMs, BeginEpochMs, StartEpochMs;
        /// <summary>
        /// Index into Plan.Phases; -1 before the first EnterPhase, so readers guard against values
        /// outside the list.
        /// </summary>
        public int Phase = -1;
        public double PhaseStartS, PhaseDurS;
        public long LoadSeq;
        public double? PptObs, GpuMax;
        public string CpuClass;
        public bool GpuLoaded;
        public double P0Cpu, P0Gpu; public int P0N;
        /// <summary>
        /// Per-phase arrays, all sized to the phase count by Begin; a NaN in PhaseBegan marks a
        /// phase that never ran, which BuildReport uses to drop it.
        /// </summary>
        public double[] PhaseBegan = Array.Empty<double>(), PhaseEnded = Array.Empty<double>();
        public bool[] PhaseA1 = Array.Empty<bool>(), PhaseFloor = Array.Empty<bool>();
        public Dictionary<string, double>[] PhaseFans = Array.Empty<Dictionary<string, double>>();
        public (string Plan, double? Target, double? Cap)[] PhaseCpu = Array.Empty<(string, double?, double?)>();
        public (string Plan, double? Target, double? Cap)[] PhaseGpu = Array.Empty<(string, double?, double?)>();
        public double[] PhaseCpuSum = Array.Empty<double>(), PhaseGpuSum = Array.Empty<double>();
        public int[] PhaseCpuN = Array.Empty<int>(), PhaseGpuN = Array.Empty<int>();
        public readonly Domain Cpu = new(), Gpu = new();
        public double TjmaxC = 95;
        /// <summary>
        /// Sums and counts per sentinel kind over the P1 or Q0 phase, the in-run baseline that
        /// Baseline prefers.
        /// </summary>
        public readonly double[] BaseSum = new double[9];
        public readonly int[] BaseN = new int[9];
        /// <summary>
        /// Mean of each kind over the last 120 pre-Begin rows, used as baseline when the run
        /// collected none.
        /// </summary>
        public readonly double?[] PreBaseline = new double?[9];
        /// <summary>
        /// Time Tctl first reached Tjmax−2 in the current P3/R3 phase, NaN while below; EnterPhase
        /// resets it.
        /// </summary>
        public double P3TctlHighSince = double.NaN;
        public long LeaseRecvMs, HelperAgeAtLease;
        public int LeaseMs = 3000;
        public bool HelperAlive = true;
        /// <summary>
        /// Current phase duties; StepRunning compares this reference with FansB to switch to the
        /// bottom step only once.
        /// </summary>
        public Dictionary<string, double> Duties;
        public Dictionary<string, double> PrevDuties = new(StringComparer.Ordinal);
        public Task<PlanJobResult> PlanJob;
        public PlanJobResult PlanSync;
        /// <summary>
        /// Index of the phase the plan job was scheduled for, so the job starts once per phase and
        /// TakePlan only accepts a result meant for that phase.
        /// </summary>
        public int PlanJobPhase = -1;
        public string VerifyPlan = "priors";
        public bool VerifyPrelim;
        public Dictionary<string, double> VerifyDuties = new(StringComparer.Ordinal);
        public readonly Dictionary<string, TuneLearnedDto> Learned = new(StringComparer.Ordinal);
        public Task<AnalysisResult> LiveJob;
        public string LiveJobPhase = "";
        public string Outcome = "";
        public TuneAbortDto Abort;
        public double HoldStartS = double.NaN, CooledSince = double.NaN;
        public long HoldSinceEpochMs, EndedEpochMs, EndedNowMs;
        public double EndS;
        public TuneReportDto Report;
        public bool ReportPending;
        public AnalysisResult Analysis;
        public QuickCheckResult QuickRes;
        public Task FitTask;
        public TunePowerEvent Power = new();
        public TuneProgressEvent Progress = new();
        public long LastProgressSec = -1;
        public bool FloorNow;
        /// <summary>
        /// Step times in ms for the p99 log; steps past the 6400th are not recorded.
        /// </summary>
        public readonly double[] StepMs = new double[6400];
        public int StepCount;
        public readonly List<int> FanIdx = new();
        public readonly List<string> FanIds = new(), PumpIds = new();
        public readonly List<double> FanStart = new();
        public readonly HashSet<string> Participants = new(StringComparer.Ordinal);
        public readonly HashSet<string> RadHeaders = new(StringComparer.Ordinal);
        public readonly Dictionary<string, string> SensorIds = new(StringComparer.Ordinal);
        /// <summary>
        /// Passed to every TuneModel.Prepare call, from the plan job, the live fits and the final
        /// analysis.
        /// </summary>
        public readonly Dictionary<long, PlantModel.ActualFlows> FlowCache = new();
    }

    /// <summary>
    /// Result of a fan plan job; Duties stays null on a fallback, and Plan names the source as
    /// "fallback", "model" or "priors".
    /// </summary>
    public sealed class PlanJobResult
    {
        public Dictionary<string, double> Duties;
        public bool Prelim;
        public SmartModel PrelimModel;
        public string Plan = "fallback";
    }

    /// <summary>
    /// Begin sets either Ok or Error; Preflight carries the checks only when Error is "preflight".
    /// </summary>
    public sealed class BeginOutcome
    {
        public TuneBeginResultDto Ok;
        public string Error;
        public List<TuneCheckDto> Preflight;
    }

    /// <summary>
    /// The current run, kept after it ends so Lease, Report and Runtime can answer until the next
    /// Begin replaces it.
    /// </summary>
    private TuneExecutor.Run _run;
    private TordeMexConfig _cfg;
    private St _st;
    private bool _fitDone;              // the fit task finished, awaiting the worker step
    /// <summary>
    /// Set by FaultStep outside the lock; the next running step ends the run with A3, and only a
    /// successful Begin clears it.
    /// </summary>
    private volatile bool _faulted;
    private readonly object _gate = new();
    private readonly TuneExecutorOptions _opt;
    private readonly TuneTick _tick = new();
    /// <summary>
    /// Queued (level, reason, detail) abort requests from other threads; only StepRunning drains
    /// them and Begin discards leftovers.
    /// </summary>
    private readonly ConcurrentQueue<(string, string, string)> _requests = new();
    /// <summary>
    /// Channel id → frame time of the last active stall, fanDegraded or pumpFault event, read by
    /// preflight through LastFaultMs.
    /// </summary>
    private readonly Dictionary<string, long> _lastFaultMs = new(StringComparer.Ordinal);
    private IReadOnlyList<string> _owned = Array.Empty<string>();
    private readonly List<TuneEvent> _pendingEvents = new();
    /// <summary>
    /// Last-run summary copied out by Runtime; NoteLast and PollFit keep it current.
    /// </summary>
    private readonly TuneLastDto _last = new();

    public TuneExecutor(TuneExecutorOptions options = null) { _opt = options ?? new TuneExecutorOptions(); }

    /// <summary>
    /// True while a test drives or holds the fans; Fitting and Done do not block edits.
    /// </summary>
    public bool BlocksEdits
    {
        get { lock (_gate) return _st is St.Running or St.Holding; }
    }
    public bool Running { get { lock (_gate) return _st == St.Running; } }
    public string State { get { lock (_gate) return StateName(_st); } }

    /// <summary>(helper pid, grace ends unix ms) of the active run, for the watchdog.</summary>
    public (int Pid, long GraceEndMs)? LastHelper
    { get { lock (_gate) return _run == null ? null : (_run.Helper.Pid, _run.BeginEpochMs - 120000); } }

    /// <summary>
    /// Idle and any other value map to "idle".
    /// </summary>
    private static string StateName(St s) => s switch { St.Running => "running", St.Holding => "holding", St.Fitting => "fitting", St.Done => "done", _ => "idle" };

    /// <summary>
    /// Returns a copy so callers can read it after the lock is released.
    /// </summary>
    public IReadOnlyDictionary<string, long> LastFaultMs { get { lock (_gate) return new Dictionary<string, long>(_lastFaultMs, StringComparer.Ordinal); } }

    /// <summary>The worker noticed a configuration change (does not touch a running run).</summary>
    public void OnConfig(TordeMexConfig cfg, IReadOnlyList<string> owned)
    {
        Run r;
        // The config and a copy of the owned list are always stored; only a running run is checked
        // further.
        lock (_gate) { _cfg = cfg; _owned = owned?.ToList() ?? new List<string>(); r = _st == St.Running ? _run : null; }
        if (r == null) return;
        // A changed RoleMap fingerprint stops a run (A2, configChanged).
        string fp;
        // Any exception yields an empty fingerprint, which counts as a change against a non-empty
        // run fingerprint.
        try { fp = RoleMaps.Build(cfg, SmartPolicy.Normalize(cfg?.Smart).Config, owned ?? Array.Empty<string>(), null).Fingerprint; }
        catch { fp = ""; }
        // Only queued; the next running step passes it to the ladder, which decides the stop.
        if (fp != r.Fingerprint) _requests.Enqueue(("A2", "configChanged", "the rig changed (RoleMap fingerprint)"));
    }

    /// <summary>A watchdog soft request of the active run.</summary>
    public (bool Ok, string Level, string Error) RequestAbort(string tuneId, string reason, string detail)
    {
        // Accepts only the run with this id in Running or Holding; during Holding nothing drains
        // the queue, so the request just waits there.
        lock (_gate)
            if (_run == null || _run.Id != tuneId || _st is not (St.Running or St.Holding)) return (false, null, "noSuchTune");
        // TunePolicy maps the free-text reason to an abort level and a normalised reason.
        var (level, why) = TunePolicy.LevelOfRequest(reason);
        _requests.Enqueue((level, why, detail ?? ""));
        return (true, level, null);
    }

    public void OnPipeLost()
    {
        // A lost pipe only matters while the test is running; it asks for an A3 stop with a fan
        // hold.
        lock (_gate) if (_st != St.Running) return;
        _requests.Enqueue(("A3", "pipeLost", "the pipe session ended during the test"));
    }

    public void OnSuspend()
    {
        // Sleep asks for an A2 stop, which ends the run without a fan hold.
        lock (_gate) if (_st != St.Running) return;
        _requests.Enqueue(("A2", "suspend", "the PC is going to sleep"));
    }

    /// <summary>Clean shutdown: a running test is asked to stop.</summary>
    public (int Pid, long GraceEndMs)? OnEngineStopping()
    {
        // Returns the helper pid and the Begin epoch minus 120000 ms for both Running and Holding,
        // but only a running test gets a stop request.
        lock (_gate)
        {
            if (_run == null || _st is not (St.Running or St.Holding)) return null;
            if (_st == St.Running) _requests.Enqueue(("A2", "engineStopping", "the engine is stopping"));
            // during Holding the fans are already at 100 %
            return (_run.Helper.Pid, _run.BeginEpochMs - 120000);
        }
    }

    /// <summary>
    /// Lease validation and a check of the control loop at the tick boundary.  A lease during a
    /// running test after the loop has not stepped for more than 1.5 s → "loopStalled" and an
    /// A3 stop.  <paramref name="error"/> receives the reason.
    /// </summary>
    public TuneLeaseResultDto Lease(string tuneId, TuneLeaseHelperDto helper, long nowMs)
        => Lease(tuneId, helper, nowMs, out _);

    /// <summary>
    /// Returns null with error "noSuchTune" for an unknown id or an Idle executor, and null with
    /// "loopStalled" when the loop is stalled.
    /// </summary>
    public TuneLeaseResultDto Lease(string tuneId, TuneLeaseHelperDto helper, long nowMs, out string error)
    {
        error = null;
        Run r;
        lock (_gate)
        {
            r = _run;
            if (r == null || r.Id != tuneId || _st == St.Idle)
            {
                error = "noSuchTune"; return null;
            }
            // Example: last step at 10000 ms, lease at 11600 ms gives a 1600 ms gap, above 1500,
            // so an A3 tickLate stop is queued and no lease is granted.
            if (_st == St.Running && r.PrevStepMs >= 0 && nowMs - r.PrevStepMs > 1500)
            {
                _requests.Enqueue(("A3", "tickLate", $"the control loop has not stepped the test for {nowMs - r.PrevStepMs} ms"));
                error = "loopStalled"; return null;
            }
            if (_st is St.Running or St.Holding)
            {
                // Only a live test records the lease; the helper's status age falls back to the
                // time since Begin, floored at 0, and these values reach the ladder as lease and
                // helper ages.
                r.LeaseRecvMs = nowMs;
                r.HelperAgeAtLease = Math.Max(0L, helper?.StatusAgeMs ?? (nowMs - r.BeginNowMs));
                r.HelperAlive = helper?.Alive ?? true;
            }
            // Seconds since the first running step; 0 before the test has stepped.
            var rem = r.StartNowMs < 0 ? 0.0 : (nowMs - r.StartNowMs) / 1000.0;
            // The lease is extended by the run's LeaseMs from now; "idle" is reported as "done",
            // and the remaining time is only non-zero while running.
            return new TuneLeaseResultDto
            {
                LeaseUntilMs = nowMs + r.LeaseMs,
                State = StateName(_st) == "idle" ? "done" : StateName(_st),
                Phase = r.Phase >= 0 && r.Phase < r.Plan.Phases.Count ? r.Plan.Phases[r.Phase].Id : "",
                PhaseIndex = Math.Max(0, r.Phase), TS = Math.Round(Math.Max(0, rem), 1),
                RemainingS = _st == St.Running ? Math.Round(Math.Max(0, r.Plan.TotalS - rem), 1) : 0.0,
            };
        }
    }

    /// <summary>
    /// The executor counts as idle only in Idle or Done and when the caller also reports idle; all
    /// other context is forwarded unchanged.
    /// </summary>
    public TunePreflightResult Preflight(TunePreflightContext ctx)
    {
        bool idle;
        lock (_gate) idle = _st is St.Idle or St.Done;
        return TunePreflight.Evaluate(new()
        {
            Kind = ctx.Kind, Cfg = ctx.Cfg, Owned = ctx.Owned, Report = ctx.Report, SenChannels = ctx.SenChannels, Health = ctx.Health,
            ExecutorIdle = idle && ctx.ExecutorIdle, FailsafeHold = ctx.FailsafeHold, WatchdogTripped = ctx.WatchdogTripped,
            Released = ctx.Released, Emergency = ctx.Emergency, Guard = ctx.Guard, ManualPins = ctx.ManualPins,
            Calibrating = ctx.Calibrating, Identifying = ctx.Identifying, Rows = ctx.Rows, Ring = ctx.Ring,
            LastWritten = ctx.LastWritten, Fights = ctx.Fights, LastFaultMs = LastFaultMs, NowMs = ctx.NowMs,
            HelperGpuOk = ctx.HelperGpuOk, AllowBusy = ctx.AllowBusy,
        });
    }

    /// <summary>
    /// Lower-case hex SHA-256 of the UTF-8 bytes.
    /// </summary>
    private static string Sha256(string s)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

    /// <summary>
    /// The Begin decision: precondition and preflight, the run with its thresholds, capture
    /// and learned parameters.  Success moves the executor to <c>running</c>.
    /// </summary>
    public BeginOutcome Begin(TuneBeginRequestDto req, TunePreflightContext ctx, long nowMs, long epochMs)
    {
        // A null request becomes an empty one so the helper check below returns "noHelper".
        req ??= new();
        // Early busy check; the lock is released during setup, so the same check is repeated
        // before the run is committed.
        lock (_gate) if (_st is St.Running or St.Holding or St.Fitting) return new() { Error = "busy" };
        if (req.Helper == null || req.Helper.Pid <= 0) return new() { Error = "noHelper" };

        var kind = TunePolicy.KindOf(req.Kind);
        var cfg = ctx.Cfg ?? new TordeMexConfig();
        // ExecutorIdle is passed as true because the busy case already returned above.
        var pre = TunePreflight.Evaluate(new()
        {
            Kind = kind, Cfg = cfg, Owned = ctx.Owned, Report = ctx.Report, SenChannels = ctx.SenChannels, Health = ctx.Health,
            ExecutorIdle = true, FailsafeHold = ctx.FailsafeHold, WatchdogTripped = ctx.WatchdogTripped,
            Released = ctx.Released, Emergency = ctx.Emergency, Guard = ctx.Guard, ManualPins = ctx.ManualPins,
            Calibrating = ctx.Calibrating, Identifying = ctx.Identifying, Rows = ctx.Rows, Ring = ctx.Ring,
            LastWritten = ctx.LastWritten, Fights = ctx.Fights, LastFaultMs = LastFaultMs, NowMs = ctx.NowMs,
            HelperGpuOk = req.Helper.GpuOk, AllowBusy = req.AllowBusy,
        });
        if (!pre.Ready) return new() { Error = "preflight", Preflight = pre.Checks };

        var map = pre.Map;
        var plan = pre.Plan;
        var smart = SmartPolicy.Normalize(cfg.Smart).Config;
        var run = new Run
        {
            Kind = kind, Req = req, Helper = req.Helper, Cfg = cfg, Smart = smart, Map = map, Plan = plan,
            Fingerprint = map.Fingerprint, Base = PlantModel.Priors(cfg, map),
            BeginNowMs = nowMs, BeginEpochMs = epochMs, LeaseRecvMs = nowMs,
            LeaseMs = Math.Clamp(req.LeaseMs <= 0 ? 3000 : req.LeaseMs, 1000, 10000),
            Drill = req.Drill != null,
            BusyStart = TunePreflight.BaselineAboveAbsolute(ctx.Rows),
            TjmaxC = smart.Components?.Cpu?.TjmaxC ?? 95,
        };
        // The stored model is kept only when SmartPolicy deems it usable for this RoleMap; quick
        // runs and plan jobs rely on it.
        run.ModelInForce = SmartPolicy.ModelUsable(smart, map).Usable ? smart.Model : null;
        var (iCpuLim, iGpuLim, _, _) = TunePreflight.IdleLimits(smart, map);
        // A busy start is one the caller allowed while the idle check failed; the not-idle limits
        // are then infinite.
        bool fromBusy = req.AllowBusy && pre.Checks.Any(x => x.Id == "idle" && !x.Ok);
        // Example: an idle CPU limit of 45 W gives 60 W, one of 75 W stays 75 W.
        run.NotIdleCpuW = fromBusy ? double.PositiveInfinity : Math.Max(60, iCpuLim);
        run.NotIdleGpuW = fromBusy ? double.PositiveInfinity : Math.Max(80, iGpuLim);
        // Hash of the serialized config for the report; a serialization failure leaves it empty.
        try { run.ConfigHash = Sha256(JsonSerializer.Serialize(cfg, Json.Options)); } catch { run.ConfigHash = ""; }
        // run id (collision-checked)
        run.Id = "t-" + DateTimeOffset.FromUnixTimeMilliseconds(epochMs).UtcDateTime
            .ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        // Two runs begun within the same second would share an id; only the current run is
        // compared.
        lock (_gate) if (_run != null && _run.Id == run.Id) run.Id += "-2";
        run.Thr = AbortLadder.ThresholdsOf(cfg.Sentinel?.Limits, req.Drill, run.TjmaxC);
        // Capture columns cover every plan header and pump, without duplicates, up to 32; the
        // buffer holds 6400 rows.
        var capIds = plan.Headers.Select(h => h.Id).Concat(plan.Pumps).Distinct().Take(32).ToList();
        run.Cap = new(capIds, 64 * 100);
        foreach (var h in plan.Headers)
        {
            run.Participants.Add(h.Id);
            if (h.Role.StartsWith("RAD", StringComparison.Ordinal)) run.RadHeaders.Add(h.Id);
            // Only scheduled headers that got a capture column become ladder fans, with their
            // start duty kept alongside.
            if (h.Scheduled && run.Cap.HeaderIndex(h.Id) >= 0)
            {
                run.FanIds.Add(h.Id); run.FanIdx.Add(run.Cap.HeaderIndex(h.Id)); run.FanStart.Add(h.StartDuty);
            }
        }
        foreach (var p in plan.Pumps) { run.Participants.Add(p); run.PumpIds.Add(p); }
        // Ladder and its input are sized to at least one fan and one pump, even on a rig with
        // none.
        run.Ladder = new AbortLadder(run.Thr, Math.Max(1, run.FanIds.Count));
        run.LIn = new LadderInput(Math.Max(1, run.FanIds.Count), Math.Max(1, run.PumpIds.Count));
        var np = plan.Phases.Count;
        run.PhaseBegan = Enumerable.Repeat(double.NaN, np).ToArray();
        run.PhaseEnded = Enumerable.Repeat(double.NaN, np).ToArray();
        run.PhaseA1 = new bool[np]; run.PhaseFloor = new bool[np];
        run.PhaseFans = new Dictionary<string, double>[np];
        run.PhaseCpu = new (string, double?, double?)[np]; run.PhaseGpu = new (string, double?, double?)[np];
        run.PhaseCpuSum = new double[np]; run.PhaseGpuSum = new double[np];
        run.PhaseCpuN = new int[np]; run.PhaseGpuN = new int[np];
        // For each of the nine kinds, the mean of finite values over the last up to 120 rows;
        // example: with 50 rows all 50 are used, and a kind with no finite value gets null.
        for (int i = 0; i < 9; i++)
        {
            double sum = 0; int n = 0;
            for (int r = Math.Max(0, ctx.Rows.Count - 120); r < ctx.Rows.Count; r++)
            { var v = ctx.Rows[r].Kind[i]; if (float.IsFinite(v)) { sum += v; n++; } }
            run.PreBaseline[i] = n > 0 ? sum / n : null;
        }
        // A quick run uses the plateaus of the model in force; the GPU counts as loaded only when
        // that model fitted the GPU and the plan loads it.
        if (kind == "quick" && run.ModelInForce != null)
        {
            run.PptObs = run.ModelInForce.Params.TryGetValue("pptObsW", out var pp) ? pp.Value : null;
            // An older or CPU-only model does not count as a measured GPU ceiling (gpu not fitted → prior).
            run.GpuMax = run.ModelInForce.Status.Gpu == "fitted" && run.ModelInForce.Params.TryGetValue("gpuMaxW", out var gm) ? gm.Value : null;
            run.GpuLoaded = run.GpuMax != null && plan.GpuLoad;
        }
        foreach (var id in new[] { "tAmb", "rDw", "cW", "gHi", "ppt", "gLo", "kappaPull", "rG", "dHot", "dMem", "gamma", "gpuMax" })
        {
            // Example: a plan without GPU load marks rG, dHot, dMem, gamma and gpuMax as prior;
            // kappaPull is prior when the kind's P4 is skipped, gamma also when the plan has no
            // feed.
            bool skipped = (id == "kappaPull" && plan.Phases.Any(p => p.Id == TunePolicy.ExtractPhase(kind, "P4") && p.Skipped))
                || (!plan.GpuLoad && id is "rG" or "dHot" or "dMem" or "gamma" or "gpuMax");
            bool prior = skipped || (id == "gamma" && !plan.HasFeed);
            run.Learned[id] = new TuneLearnedDto { P = id, Status = prior ? "prior" : "pending" };
        }
        // Start offsets of each phase; skipped phases are reported with a zero duration.
        var starts = TuneSchedule.Starts(plan);
        var result = new TuneBeginResultDto
        {
            TuneId = run.Id, StartedAtMs = epochMs, TotalS = plan.TotalS, Thresholds = run.Thr, Drill = run.Drill,
            Phases = plan.Phases.Select((p, i) => new TunePhasePlanDto { Id = p.Id, StartS = starts[i], DurS = p.Skipped ? 0 : p.DurS, Skipped = p.Skipped, SkipWhy = p.SkipWhy }).ToList(),
        };
        // Commit point: stale requests from a previous run are dropped and the fault flag cleared
        // before the state becomes Running.
        lock (_gate)
        {
            if (_st is St.Running or St.Holding or St.Fitting) return new() { Error = "busy" };
            while (_requests.TryDequeue(out _)) { }
            _faulted = false;
            _run = run; _st = St.Running;
        }
        Log.Info($"Tune: begin {run.Id} kind {kind} helper pid {req.Helper.Pid} ({req.Helper.Isa}, {req.Helper.Workers} workers, gpu {(req.Helper.GpuOk ? req.Helper.GpuName ?? "?" : "none")}) drill {run.Drill.ToString().ToLowerInvariant()}");
        return new() { Ok = result };
    }

    /// <summary>
    /// Null when the kind is missing, has no value or holds a non-finite one.
    /// </summary>
    private static double? Raw(SentinelReportDto r, int k)
        => r.Sensors.TryGetValue(SentinelPolicy.Kinds[k].Kind, out var s) && s.Value is { } v && double.IsFinite(v) ? v : null;
    /// <summary>
    /// "unbound" when the kind is missing or reports no quality.
    /// </summary>
    private static string Q(SentinelReportDto r, int k)
        => r.Sensors.TryGetValue(SentinelPolicy.Kinds[k].Kind, out var s) ? s.Quality ?? "unbound" : "unbound";

    /// <summary>
    /// One decision step (once per helper frame, for a test in progress or the hold).
    /// </summary>
    public TuneTick Step(TuneFacts f)
    {
        // Test hook that fails the step before any state changes, so the caller's fault path runs.
        if (_opt.ThrowForTests?.Invoke(f.NowMs) ?? false) throw new InvalidOperationException("executor fault (test)");
        long swT0 = System.Diagnostics.Stopwatch.GetTimestamp();
        lock (_gate)
        {
            // The same TuneTick object is reset and returned every step, so the caller has to
            // apply it before calling Step again.
            _tick.Reset();
            if (_pendingEvents.Count > 0) { _tick._events.AddRange(_pendingEvents); _pendingEvents.Clear(); }
            var r = _run;
            // A run that ended has its report built on the next step.
            if (r != null && r.ReportPending) BuildPendingReport(r);
            if (r == null || _st is St.Idle or St.Done) return _tick;
            // Fault channels are noted only while a run is active.
            NoteFaults(f);
            if (_st == St.Fitting) { PollFit(r); return _tick; }
            if (_st == St.Holding) { StepHolding(r, f); return _tick; }
            // Only running steps are timed; holding and fitting steps return earlier.
            StepRunning(r, f);
            if (r.StepCount < r.StepMs.Length)
                r.StepMs[r.StepCount++] = System.Diagnostics.Stopwatch.GetElapsedTime(swT0).TotalMilliseconds;
            return _tick;
        }
    }

    /// <summary>
    /// The controlled fault step: when the normal step threw, an active run goes to A3 hold
    /// (fans 100 %), an already active hold is kept.  The worker applies the tick.
    /// </summary>
    public TuneTick FaultStep(TuneFacts f, Exception ex)
    {
        // Set before taking the lock so a running step sees it even if this call waits.
        _faulted = true;
        lock (_gate)
        {
            // A tick that already carries a terminate request from the failed step is kept as it
            // is rather than reset.
            if (_tick.Terminate == null) _tick.Reset();
            var r = _run;
            if (r == null || _st is not (St.Running or St.Holding)) return _tick;
            // A running test is ended as an A3 hold with the helper terminated; an existing hold
            // is just re-asserted with hold on and no duties.
            if (_st == St.Running)
            {
                var rem = r.StartNowMs < 0 ? 0.0 : (f.NowMs - r.StartNowMs) / 1000.0;
                EndHard(r, f, rem, "A3", "executorFault", $"executor exception: {ex.GetType().Name}", null, null);
            }
            else
            {
                _tick.Active = true; _tick.Hold = true;
                _tick.UseDuties(null);
            }
            return _tick;
        }
    }

    /// <summary>Builds a pending report: a report that failed is replaced by one without the trace.</summary>
    private void BuildPendingReport(Run run)
    {
        // Cleared first so a report that throws is not retried on every step.
        run.ReportPending = false;
        try
        {
            if (_opt.ThrowInReportForTests) throw new InvalidOperationException("report fault (test)");
            FinishReport(run, null);
        }
        catch (Exception e)
        {
            Log.Warn($"Tune: report of {run.Id} failed ({e.GetType().Name}: {e.Message}); a report without the trace is kept");
            try
            {
                // The fallback report carries identity, timing, outcome and abort only: no phases,
                // trace or fit.
                Publish(run, new TuneReportDto
                {
                    TuneId = run.Id, Kind = run.Kind, Drill = run.Drill, AllowBusy = run.BusyStart,
                    StartedAtMs = run.StartEpochMs > 0 ? run.StartEpochMs : run.BeginEpochMs,
                    EndedAtMs = run.EndedEpochMs, DurationS = Math.Round(run.EndS, 1),
                    EngineVersion = _opt.EngineVersion, Outcome = run.Outcome, Abort = run.Abort,
                    Fingerprint = run.Fingerprint, ConfigHash = run.ConfigHash, Thresholds = run.Thr,
                });
            }
            catch (Exception e2)
            {
                Log.Warn("Tune: fallback report of " + run.Id + " failed: " + e2.Message);
            }
        }
    }

    private void NoteFaults(TuneFacts f)
    {
        // The channels with an active stall or fault event, for the last-fault preflight.
        var events = f.Sen.Events;
        // Only active stall, fanDegraded and pumpFault events update the fault times, for each
        // channel they name.
        for (int i = 0; i < events.Count; i++)
        {
            var e = events[i];
            if (!e.Active) continue;
            if (e.Kind is "stall" or "fanDegraded" or "pumpFault")
                for (int j = 0; j < e.ChannelIds.Count; j++) _lastFaultMs[e.ChannelIds[j]] = f.NowMs;
        }
    }

    /// <summary>
    /// Events are tagged with the current run id, or an empty one without a run.
    /// </summary>
    private void Emit(TuneEvent e) { e.TuneId = _run?.Id ?? ""; _tick._events.Add(e); }

    /// <summary>
    /// Targets and caps are rounded to 0.1 W; a missing or non-finite value stays null.
    /// </summary>
    private TuneLoadDomainDto Dom(Domain d)
        => new() { Mode = d.Mode, TargetW = R1(d.TargetW), CapW = R1(d.CapW) };

    private static double? R1(double? v) => v is { } x && double.IsFinite(x) ? Math.Round(x, 1) : null;

    private static string F1(double v) => v.ToString("0.0", CultureInfo.InvariantCulture);

    private void EmitLoad(Run r, string why)
    {
        // The sequence number rises with every load event so listeners can order them.
        r.LoadSeq++;
        Emit(new TuneLoadEvent { Seq = r.LoadSeq, Cpu = Dom(r.Cpu), Gpu = Dom(r.Gpu), Why = why });
        Log.Info($"Tune: load cpu {r.Cpu.Mode} {F1(r.Cpu.TargetW ?? 0)} W, gpu {r.Gpu.Mode} {F1(r.Gpu.TargetW ?? 0)} W ({why})"
            + (why == "plateau" ? $" plateau {F1(r.PptObs ?? 0)} W / gpu {F1(r.GpuMax ?? 0)} W" : ""));
    }

    /// <summary>Sets a domain from a load spec and a measured plateau; true when the domain changed.</summary>
    private static bool SetDomain(Domain d, LoadSpec spec, double? plateau, double tS)
    {
        // The previous values are kept to report whether mode, target or cap changed.
        var oldMode = d.Mode; var oldT = d.TargetW; var oldC = d.CapW;
        d.Plan = spec.Plan;
        d.Frac = spec.Frac;
        if (spec.Plan == LoadPlan.Off) { d.Mode = "off"; d.TargetW = null; d.CapW = null; d.TargetSetS = double.NaN; }
        else if (plateau != null)
        {
            var w = plateau.Value;
            // The target is capped at 95 % of the measured plateau.
            d.Mode = "target";
            // Example: Frac 0.8, plateau 100 W, Factor 1 gives min(80, 95) = 80 W; Frac 1.0 would
            // give 100 W but is capped at 95 W.
            d.TargetW = Math.Min(spec.Frac * w * d.Factor, 0.95 * w);
            d.CapW = 0.95 * w;
            d.TargetSetS = tS;
        }
        else if (spec.Plan == LoadPlan.FreeThenTarget)
        {
            d.Mode = "free"; d.TargetW = null; d.CapW = null;
            // A free run restarts its sample window and sums from this time; the plateau itself is
            // decided in StepRunning.
            d.FreeStartS = tS; d.FreeSum = 0; d.FreeN = 0; d.TctlSum = 0; d.TctlN = 0; d.TargetSetS = double.NaN;
        }
        else { d.Mode = "off"; d.TargetW = null; d.CapW = null; d.TargetSetS = double.NaN; }
        // Nullable comparisons, so switching between null and a number counts as a change.
        return oldMode != d.Mode || oldT != d.TargetW || oldC != d.CapW;
    }

    private void EnterPhase(Run r, int idx, double tS)
    {
        // Closes the previous phase at the entry time of the new one.
        if (r.Phase >= 0 && r.Phase < r.PhaseEnded.Length) r.PhaseEnded[r.Phase] = tS;
        // Keeps the outgoing duties for a phase that holds the previous fans.
        if (r.Duties != null) r.PrevDuties = r.Duties;
        r.Phase = idx;
        if (idx >= r.Plan.Phases.Count) return;
        var p = r.Plan.Phases[idx];
        r.PhaseStartS = tS; r.PhaseDurS = p.DurS; r.PhaseBegan[idx] = tS;
        r.P3TctlHighSince = double.NaN;
        // Duties come from the previous phase, from a finished plan job (falling back to the
        // phase's own fans) or from the phase's own fans.
        if (p.HoldPrevS != null) r.Duties = r.PrevDuties;
        else if (p.FansFromPlan) r.Duties = TakePlan(r, idx) ?? p.Fans;     // a fallback or failed plan keeps the start duties
        else r.Duties = p.Fans;
        r.PhaseFans[idx] = r.Duties;
        bool domChanged = SetDomain(r.Cpu, p.Cpu, r.PptObs, tS);
        var gSpec = p.Gpu;
        // A GPU free run that already yielded no plateau is not repeated: the GPU domain stays off.
        if (gSpec.Plan == LoadPlan.FreeThenTarget && r.GpuMax == null && !r.GpuLoaded && r.Kind != "quick"
            && r.Gpu.FreeN == 0 && !double.IsNaN(r.Gpu.FreeStartS)) gSpec = LoadSpec.Off;
        // A GPU target uses the measured maximum only when the GPU is loaded; otherwise a
        // free-then-target spec starts a free run.
        domChanged |= SetDomain(r.Gpu, gSpec, r.GpuLoaded ? r.GpuMax : null, tS);
        r.PhaseCpu[idx] = (r.Cpu.Mode, r.Cpu.TargetW, r.Cpu.CapW);
        r.PhaseGpu[idx] = (r.Gpu.Mode, r.Gpu.TargetW, r.Gpu.CapW);
        var fl = new Dictionary<string, double>(r.Duties, StringComparer.Ordinal);
        double untilS = tS + p.DurS;
        Emit(new TunePhaseEvent { Phase = p.Id, PhaseIndex = idx, PhaseCount = r.Plan.Phases.Count, StartS = Math.Round(tS, 1), UntilS = Math.Round(untilS, 1), Fans = fl });
        // A load event is only emitted when a domain changed, except for the first phase, which
        // always announces the load.
        if (domChanged || idx == 0) EmitLoad(r, "phase");
        var flSb = new StringBuilder();
        foreach (var kv in r.Duties) flSb.Append(flSb.Length > 0 ? ", " : "").Append(kv.Key).Append('=').Append(kv.Value.ToString("0", CultureInfo.InvariantCulture)).Append('%');
        Log.Info($"Tune: phase {p.Id} at {F1(tS)} s for {F1(p.DurS)} s (fans {flSb})" + (p.Skipped ? " skipped: " + p.SkipWhy : ""));
        // learned params of this phase go to "measuring"
        foreach (var id in LearnedOf(r.Kind, p.Id)) if (r.Learned.TryGetValue(id, out var lp) && lp.Status == "pending") lp.Status = "measuring";
    }

    /// <summary>
    /// The learned parameters of a phase, only when the phase is the one the plan kind
    /// assigns to its role.
    /// </summary>
    private static string[] LearnedOf(string kind, string phase)
    {
        // Example: when ExtractPhase gives a different id for the role than this phase, the phase
        // learns nothing, so only the kind's own phase for each role marks parameters.
        var role = TunePolicy.RoleOf(phase);
        return TunePolicy.ExtractPhase(kind, role) != phase ? Array.Empty<string>() : LearnedOf(role);
    }

    private static string[] LearnedOf(string phase) => phase switch
    {
        "P1" => new[] { "tAmb" },
        "P2" => new[] { "rDw", "cW", "gHi", "ppt" },
        "P3" => new[] { "gLo" },
        "P4" => new[] { "kappaPull" },
        "P5" => new[] { "rG", "dHot", "dMem", "gamma", "gpuMax" },
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// Returns the first non-skipped index from i, or the phase count when none is left.
    /// </summary>
    private static int NextRunnable(Run r, int i)
    { while (i < r.Plan.Phases.Count && r.Plan.Phases[i].Skipped) i++; return i; }

    private void StepRunning(Run r, TuneFacts f)
    {
        long sampleMs = f.NowMs;
        var report = f.Sen.Report ?? new SentinelReportDto();
        // The first running step fixes the test's zero time and enters the first runnable phase at
        // 0 s.
        if (r.StartNowMs < 0) { r.StartNowMs = sampleMs; r.StartEpochMs = f.EpochMs; r.PrevStepMs = sampleMs;
            if (r.LeaseRecvMs < sampleMs - 3000) r.LeaseRecvMs = sampleMs;  // a lease older than 3 s counts from the first step
            EnterPhase(r, NextRunnable(r, 0), 0); }
        // Gap since the previous step, passed to the ladder as StepGapMs.
        var dt = sampleMs - r.PrevStepMs; r.PrevStepMs = sampleMs;
        var tS = (sampleMs - r.StartNowMs) / 1000.0;

        // A fault flagged by FaultStep ends the run here as an A3 hold before any measurement.
        if (_faulted) { EndHard(r, f, tS, "A3", "executorFault", "the executor faulted", null, null); return; }

        // power EMA + plateau measurement
        var rawCpu = Raw(report, KCpuW);
        var rawGpu = Raw(report, KGpuW);
        var tctlRaw = Raw(report, KTctl);
        var cool = Raw(report, KCoolant);
        // Exponential smoothing with a 2 s time constant; example: a 1000 ms period gives 1 −
        // e^−0.5 ≈ 0.39 of the gap closed per step; the first sample seeds the average.
        double kEma = 1 - Math.Exp(-Math.Max(1, f.PeriodMs) / 1000.0 / 2.0);
        if (rawCpu is { } wc) r.Cpu.Ema = (r.Cpu.Ema ?? wc) + kEma * (wc - (r.Cpu.Ema ?? wc));
        if (rawGpu is { } wg) r.Gpu.Ema = (r.Gpu.Ema ?? wg) + kEma * (wg - (r.Gpu.Ema ?? wg));
        var ph = r.Phase < r.Plan.Phases.Count ? r.Plan.Phases[r.Phase] : null;
        var role = TunePolicy.RoleOf(ph?.Id ?? "");
        // Missing samples add 0 but still count, so P0 means include them as zeros.
        if (role is "P0" or "Q0") { r.P0Cpu += rawCpu ?? 0; r.P0Gpu += rawGpu ?? 0; r.P0N++; }
        // Baseline sums over P1 or Q0, per kind, finite values only.
        if (role is "P1" or "Q0") for (int k = 0; k < 9; k++) { var v = Raw(report, k); if (v != null) { r.BaseSum[k] += v.Value; r.BaseN[k]++; } }
        // Per-phase power sums, guarded against a phase index past the arrays.
        if (r.Phase < r.PhaseCpuSum.Length)
        {
            if (rawCpu is { } pc) { r.PhaseCpuSum[r.Phase] += pc; r.PhaseCpuN[r.Phase]++; }
            if (rawGpu is { } pg) { r.PhaseGpuSum[r.Phase] += pg; r.PhaseGpuN[r.Phase]++; }
        }

        double? plateauMeasured = null;
        bool p0End = false;
        // CPU plateau: samples from 6 s into the free run, decision at 10 s. A mean of at least 40
        // W becomes PptObs and the domain moves to target; below that the domain stays free and
        // each later step passes the running mean to the ladder.
        if (r.Cpu.Mode == "free")
        {
            double fs = tS - r.Cpu.FreeStartS;
            if (fs >= 6 && rawCpu != null) { r.Cpu.FreeSum += rawCpu.Value; r.Cpu.FreeN++; }
            if (fs >= 6 && tctlRaw != null) { r.Cpu.TctlSum += tctlRaw.Value; r.Cpu.TctlN++; }
            if (fs >= 10 - 1e-9)
            {
                double mean = r.Cpu.FreeN > 0 ? r.Cpu.FreeSum / r.Cpu.FreeN : 0;
                plateauMeasured = mean;
                if (mean >= 40)
                {
                    r.PptObs = mean;
                    // Example: with Tjmax 95 °C a mean Tctl of 93 °C or more classes the plateau
                    // as thermal, otherwise as power.
                    bool thermal = r.Cpu.TctlN > 0 && (r.Cpu.TctlSum / r.Cpu.TctlN) >= r.TjmaxC - 2;
                    r.CpuClass = thermal ? "thermal" : "power";
                    SetDomain(r.Cpu, new LoadSpec(LoadPlan.Target, r.Cpu.Frac), mean, tS);
                    // The phase record is overwritten with the target that replaced the free mode.
                    if (r.Phase < r.PhaseCpu.Length) r.PhaseCpu[r.Phase] = (r.Cpu.Mode, r.Cpu.TargetW, r.Cpu.CapW);
                    if (r.Learned.TryGetValue("ppt", out var lp)) { lp.Value = Math.Round(mean, 1); lp.Status = "done"; }
                    EmitLoad(r, "plateau");
                }
            }
        }
        // GPU plateau, same 6 s/10 s window; 60 W or more becomes GpuMax and a target, less turns
        // the GPU off for this phase.
        if (r.Gpu.Mode == "free")
        {
            double fs = tS - r.Gpu.FreeStartS;
            if (fs >= 6 && rawGpu != null) { r.Gpu.FreeSum += rawGpu.Value; r.Gpu.FreeN++; }
            if (fs >= 10 - 1e-9)
            {
                double mean = r.Gpu.FreeN > 0 ? r.Gpu.FreeSum / r.Gpu.FreeN : 0;
                if (mean >= 60)
                {
                    r.GpuMax = mean; r.GpuLoaded = true;
                    SetDomain(r.Gpu, new LoadSpec(LoadPlan.Target, r.Gpu.Frac), mean, tS);
                    if (r.Learned.TryGetValue("gpuMax", out var lp)) { lp.Value = Math.Round(mean, 1); lp.Status = "done"; }
                }
                else
                {
                    // Resetting FreeN to 0 while FreeStartS stays set is what makes EnterPhase
                    // skip later GPU free runs.
                    r.GpuLoaded = false; r.Gpu.FreeN = 0;
                    SetDomain(r.Gpu, LoadSpec.Off, null, tS);
                    Log.Warn($"Tune: gpuLoadLow — GPU plateau {F1(mean)} W < {F1(60)} W: the GPU phases continue CPU-only, GPU on priors");
                    foreach (var id in new[] { "rG", "dHot", "dMem", "gamma", "gpuMax" }) if (r.Learned.TryGetValue(id, out var lp)) lp.Status = "prior";
                }
                if (r.Phase < r.PhaseGpu.Length) r.PhaseGpu[r.Phase] = (r.Gpu.Mode, r.Gpu.TargetW, r.Gpu.CapW);
                EmitLoad(r, "plateau");
            }
        }

        // Phase end by plan duration; P3/R3 end early on a hot coolant or a sustained Tctl near Tjmax.
        if (ph != null)
        {
            // A phase ends once its planned duration has passed; P3/R3 may end earlier only after
            // 30 s in the phase.
            double inP = tS - r.PhaseStartS;
            bool end = inP >= r.PhaseDurS - 1e-9;
            if (!end && ph.Id is "P3" or "R3" && inP >= 30)
            {
                // ends early when the Tctl stays at Tjmax−2 or above for 20 s
                if (tctlRaw != null && tctlRaw.Value >= r.TjmaxC - 2)
                { if (double.IsNaN(r.P3TctlHighSince)) r.P3TctlHighSince = tS; }
                else r.P3TctlHighSince = double.NaN;
                // A coolant reading of 50 °C or more ends the phase at once.
                if (cool != null && cool.Value >= 50)
                    end = true;
                // Example: Tjmax 95 °C, Tctl at 93 °C or more from 40 s into the phase ends it at
                // 60 s; a reading below 93 °C in between restarts the 20 s.
                if (!double.IsNaN(r.P3TctlHighSince) && tS - r.P3TctlHighSince >= 20)
                    end = true;
                if (end) Log.Info($"Tune: {ph.Id} ends early at {F1(tS)} s (coolant {F1(cool ?? 0)} °C, Tctl {F1(tctlRaw ?? 0)} °C)");
            }
            if (end)
            {
                // A finished P0/Q0 role is flagged for the ladder on this step only.
                role = TunePolicy.RoleOf(ph.Id);
                if (role is "P0" or "Q0") p0End = true;
                int nextI = NextRunnable(r, r.Phase + 1);
                // After the last runnable phase the test completes and this step does no ladder
                // check.
                if (nextI >= r.Plan.Phases.Count) { EndCompleted(r, f, tS); return; }
                // The live fit is started for the phase just ended, before the next phase begins.
                StartLiveFit(r, ph.Id);
                EnterPhase(r, nextI, tS);
                // Later code in this step works on the newly entered phase.
                ph = r.Plan.Phases[r.Phase];
            }
            else if (ph.FansB != null)
            {
                // The bottom-fan step: from FansBAtS (by default half of the phase duration)
                // the phase's FansB duties apply.
                double inPhase = inP;
                // Example: a 120 s phase without FansBAtS switches to FansB at 60 s; the reference
                // check emits the event only once.
                if (inPhase >= (ph.FansBAtS ?? (ph.DurS / 2)) && !ReferenceEquals(r.Duties, ph.FansB))
                {
                    r.Duties = ph.FansB;
                    Emit(new TunePhaseEvent { Phase = ph.Id, PhaseIndex = r.Phase, PhaseCount = r.Plan.Phases.Count, StartS = Math.Round(tS, 1), UntilS = Math.Round(r.PhaseStartS + ph.DurS, 1), Fans = new Dictionary<string, double>(ph.FansB, StringComparer.Ordinal) });
                    Log.Info($"Tune: phase {ph.Id} bottom step at {F1(tS)} s");
                }
            }
            // Checked every step; the job starts once in the last 15 s of the phase before a
            // planned one.
            MaybeStartPlanJob(r, tS, report);
        }

        // LadderInput
        var li = r.LIn;
        li.TS = tS; li.StepGapMs = dt;
        li.Coolant = cool; li.GpuCore = Raw(report, KCore); li.Hotspot = Raw(report, KHot); li.Mem = Raw(report, KMem); li.Tctl = tctlRaw;
        // Every kind gets its quality; a kind is bound unless its quality is "unbound".
        for (int k = 0; k < 9; k++) { var q = Q(report, k); li.Quality[k] = q; li.Bound[k] = q != "unbound"; }
        li.CpuW = rawCpu; li.GpuW = rawGpu;
        li.CpuWEma = r.Cpu.Ema; li.GpuWEma = r.Gpu.Ema;
        li.CpuPlan = r.Cpu.Plan; li.GpuPlan = r.Gpu.Plan;
        li.CpuTarget = r.Cpu.Mode == "target"; li.GpuTarget = r.Gpu.Mode == "target";
        li.CpuTargetW = r.Cpu.TargetW ?? 0; li.GpuTargetW = r.Gpu.TargetW ?? 0;
        li.CpuTargetSetS = r.Cpu.TargetSetS; li.GpuTargetSetS = r.Gpu.TargetSetS;
        // The GPU maximum is passed only while the GPU is loaded.
        li.PptObs = r.PptObs; li.GpuMaxObs = r.GpuLoaded ? r.GpuMax : null;
        li.CpuTargetPhase = ph?.CpuTargetPhase ?? false;
        // Quick runs never report a P0 end to the ladder.
        li.P0Ended = p0End && r.Kind != "quick";
        li.P0CpuMeanW = r.P0N > 0 ? r.P0Cpu / r.P0N : 0;
        li.P0GpuMeanW = r.P0N > 0 ? r.P0Gpu / r.P0N : 0;
        li.NotIdleCpuW = r.NotIdleCpuW; li.NotIdleGpuW = r.NotIdleGpuW;
        li.CpuPlateauMeasured = plateauMeasured;
        int fi = 0;
        // Fans are filled up to the ladder's capacity; a fan with no written duty shows duty 0 and
        // no calibrated RPM, as does an uncalibrated header.
        for (int i = 0; i < r.FanIds.Count && i < li.FanId.Length; i++)
        {
            var id = r.FanIds[i];
            var written = f.LastWritten.TryGetValue(id, out var ld) ? ld : double.NaN;
            li.FanId[fi] = id; li.FanDuty[fi] = double.IsNaN(written) ? 0 : written; li.FanStart[fi] = r.FanStart[i];
            li.FanRpm[fi] = f.Sen.Channels.TryGetValue(id, out var ch) ? ch.Rpm : null;
            li.FanCalRpm[fi] = double.IsNaN(written) || !r.Map.Headers.TryGetValue(id, out var hh) || !hh.Calibrated ? null : RoleMaps.RpmOf(r.Map, id, written, hh.TachSpecId);
            fi++;
        }
        li.Fans = fi;
        int pi = 0;
        for (int i = 0; i < r.PumpIds.Count && i < li.PumpId.Length; i++)
        {
            var id = r.PumpIds[i]; li.PumpId[pi] = id;
            f.Sen.Channels.TryGetValue(id, out var ch);
            // A pump's RPM counts only when its channel has a tach; the expected RPM comes from
            // the channel.
            li.PumpRpm[pi] = ch?.TachId != null ? ch.Rpm : null;
            li.PumpCalRpm[pi] = ch?.ExpectedRpm;
            pi++;
        }
        li.Pumps = pi;
        string fightOn = null;
        // The first participant found in a fight is reported.
        foreach (var id in r.Participants) if (f.Fights.Contains(id)) { fightOn = id; break; }
        li.FightOn = fightOn;
        // Age of the last lease relative to this frame.
        li.LeaseAgeMs = sampleMs - r.LeaseRecvMs;
        li.HelperStatusAgeMs = r.HelperAgeAtLease;
        li.HelperDead = !r.HelperAlive;
        li.FailsafeHold = f.FailsafeHold;
        // Released is not reported during an all-channel emergency, which is reported as Emergency
        // instead.
        li.Released = f.Released && !f.EmergencyAll;
        li.Emergency = f.EmergencyAll;
        li.Guard = f.Sen.GuardActuated;
        li.Requested = null; li.RequestedLevel = "A3"; li.RequestedDetail = "";
        // Every queued request is drained; the first is kept unless a later A3 comes while the
        // kept one is not A3. Example: (A2 suspend), (A3 pipeLost), (A2 configChanged) gives A3
        // pipeLost.
        if (_requests.TryDequeue(out var pendingReq))
        {
            while (_requests.TryDequeue(out var more)) if (more.Item1 == "A3" && pendingReq.Item1 != "A3") pendingReq = more;
            li.Requested = pendingReq.Item2; li.RequestedLevel = pendingReq.Item1; li.RequestedDetail = pendingReq.Item3;
        }

        var verdict = r.Ladder.Evaluate(li);
        if (verdict.Abort)
        {
            // A2 ends without a fan hold; every other abort level ends in a hard hold.
            if (verdict.Level == "A2") EndSoft(r, f, tS, verdict.Reason, verdict.Detail, verdict.Value, verdict.Limit);
            else EndHard(r, f, tS, verdict.Level, verdict.Reason, verdict.Detail, verdict.Value, verdict.Limit);
            return;
        }
        // A1 lowers the offending domain: example, Frac 0.9 of a 100 W plateau gives 90 W, then
        // 67.5 W after one A1 and about 50.6 W after two.
        if (verdict.A1Cpu || verdict.A1Gpu)
        {
            if (verdict.A1Cpu)
            {
                r.Cpu.Factor *= 0.75; Retarget(r.Cpu, r.PptObs, tS);
                Log.Info($"Tune: A1 {verdict.A1CpuReason} {F1(verdict.A1CpuValue)} ≥ {F1(verdict.A1CpuLine)} → cpu target ×{r.Cpu.Factor.ToString("0.###", CultureInfo.InvariantCulture)}");
            }
            if (verdict.A1Gpu)
            {
                r.Gpu.Factor *= 0.75; Retarget(r.Gpu, r.GpuMax, tS);
                Log.Info($"Tune: A1 {verdict.A1GpuReason} {F1(verdict.A1GpuValue)} ≥ {F1(verdict.A1GpuLine)} → gpu target ×{r.Gpu.Factor.ToString("0.###", CultureInfo.InvariantCulture)}");
            }
            // The phase is marked for the report and for the capture flags.
            if (r.Phase < r.PhaseA1.Length) r.PhaseA1[r.Phase] = true;
            EmitLoad(r, "adjust");
        }

        _tick.Active = true;
        // After HoldPrevS seconds in the phase, null is passed instead of the phase duties.
        bool holdPrev = ph?.HoldPrevS is { } hp && tS - r.PhaseStartS >= hp - 1e-9;
        _tick.UseDuties(holdPrev ? null : r.Duties);
        // The power event is one reused object, emitted only while a domain is loaded.
        if (r.Cpu.Mode != "off" || r.Gpu.Mode != "off")
        {
            r.Power.TuneId = r.Id; r.Power.CpuW = R1(rawCpu); r.Power.GpuW = R1(rawGpu); r.Power.AtMs = f.EpochMs;
            _tick._events.Add(r.Power);
        }
        // Progress goes out once per whole second of test time.
        var sec = (long)Math.Floor(tS);
        if (sec != r.LastProgressSec)
        {
            r.LastProgressSec = sec;
            _tick._events.Add(FillProgress(r, report, f, tS, "running"));
        }
    }

    /// <summary>The larger of the risk so far and the value's fraction of the line.</summary>
    private static double Risk(double risk, double? v, double line)
    {
        // A missing value or a non-positive line leaves the risk unchanged; example: 45 against a
        // line of 60 gives 0.75.
        if (v is not { } x || line <= 0) return risk;
        return Math.Max(risk, x / line);
    }

    private static void Retarget(Domain d, double? plateau, double tS)
    {
        // Only a domain in target mode with a known plateau is retargeted; the set time restarts
        // with it.
        if (d.Mode != "target" || plateau is not { } w) return;
        d.TargetW = Math.Min(d.Frac * w * d.Factor, 0.95 * w);
        d.TargetSetS = tS;
    }

    private TuneProgressEvent FillProgress(Run r, SentinelReportDto rep, TuneFacts f, double tS, string state)
    {
        // The progress event is one reused object refilled on each call.
        var p = r.Progress;
        p.TuneId = r.Id; p.State = state;
        // Past the last phase the last phase's id and index are shown.
        p.Phase = r.Phase < r.Plan.Phases.Count ? r.Plan.Phases[r.Phase].Id : r.Plan.Phases[^1].Id;
        p.PhaseIndex = Math.Min(r.Phase, r.Plan.Phases.Count - 1);
        p.TS = Math.Round(tS, 1); p.TotalS = r.Plan.TotalS;
        for (int i = 0; i < LiveKeys.Length; i++) p.Live[LiveKeys[i]] = R1(Raw(rep, LiveKinds[i]));
        var th = r.Thr;
        p.Lines["coolant"] = th.CoolantHard; p.Lines["gpuCore"] = th.GpuCoreHard; p.Lines["gpuHotspot"] = th.HotspotHard; p.Lines["gpuMemory"] = th.MemHard; p.Lines["tctl"] = th.TctlHard;
        p.Lines["coolantA1"] = th.CoolantA1; p.Lines["gpuHotspotA1"] = th.HotspotA1; p.Lines["gpuMemoryA1"] = th.MemA1;
        p.Commanded.Clear();
        foreach (var id in r.Participants)
        {
            // Reads the current tick, so it has to run after the step set duties and hold; under
            // hold every participant shows 100.
            if (_tick.Hold) { p.Commanded[id] = 100; continue; }
            var s = _tick.Sched(id);
            if (s != null) p.Commanded[id] = s.Value;
        }
        foreach (var id in r.Participants)
            p.Rpm[id] = f.Sen.Channels.TryGetValue(id, out var ch) && ch.Rpm is { } rv ? Math.Round(rv) : (double?)null;
        p.Learned.Clear();
        foreach (var l in r.Learned.Values) p.Learned.Add(l);
        p.Flags.A1.Cpu = r.Ladder.A1CountCpu; p.Flags.A1.Gpu = r.Ladder.A1CountGpu; p.Flags.Floor = r.FloorNow;
        // abortRisk: the largest fraction of a hard line reached (1.0 = at the line)
        double risk = 0;
        // Example: coolant 45 °C against a hard line of 50 °C gives 0.9; the result is clamped to
        // 0–1.
        risk = Risk(risk, Raw(rep, KCoolant), th.CoolantHard);
        risk = Risk(risk, Raw(rep, KCore), th.GpuCoreHard);
        risk = Risk(risk, Raw(rep, KHot), th.HotspotHard);
        risk = Risk(risk, Raw(rep, KMem), th.MemHard);
        risk = Risk(risk, Raw(rep, KTctl), th.TctlHard);
        p.AbortRisk = Math.Round(Math.Clamp(risk, 0, 1), 3);
        return p;
    }

    /// <summary>Starts the fan plan job for the next phase whose fans come from a plan.</summary>
    private void MaybeStartPlanJob(Run r, double tS, SentinelReportDto rep)
    {
        // the job belongs to the phase that precedes the one with FansFromPlan; it starts
        // in the last 15 s of that preceding phase
        int nextI = NextRunnable(r, r.Phase + 1);
        // No job when the current phase itself takes planned fans; otherwise the target is the
        // next runnable phase.
        int planI = r.Plan.Phases[r.Phase].FansFromPlan ? -1 : nextI;
        // The next phase has to take planned fans and must not already have a job.
        if (planI < 0 || planI >= r.Plan.Phases.Count || !r.Plan.Phases[planI].FansFromPlan || r.PlanJobPhase == planI) return;
        // Example: a phase from 100 s lasting 120 s starts the job at 205 s or later.
        if (tS < (r.PhaseStartS + r.PhaseDurS) - 15 - 1e-9) return;
        r.PlanJobPhase = planI;
        var cap = r.Cap.Count;
        bool prelim = r.Kind != "quick";
        var tp = r.Plan.Phases[planI];
        // Expected loads of the target phase, by the same formula as SetDomain; 0 W when the
        // domain is off or no plateau is known.
        double pc = tp.Cpu.Plan != LoadPlan.Off && r.PptObs is { } po ? Math.Min(tp.Cpu.Frac * po * r.Cpu.Factor, 0.95 * po) : 0;
        double pg = tp.Gpu.Plan != LoadPlan.Off && r.GpuLoaded && r.GpuMax is { } gm ? Math.Min(tp.Gpu.Frac * gm * r.Gpu.Factor, 0.95 * gm) : 0;
        // Filtered coolant and GPU-core readings seed the planner's starting temperatures.
        double? cool = rep.Sensors.TryGetValue("coolant", out var cs) ? cs.Filtered : null;
        double? core = rep.Sensors.TryGetValue("gpuCore", out var gs) ? gs.Filtered : null;
        StartPlanJob(r, cap, prelim, pc, pg, cool, core);
    }

    /// <summary>
    /// capN fixes how many capture rows the job may read, so later rows do not change its input.
    /// </summary>
    private void StartPlanJob(Run r, int capN, bool prelimFit, double cpuW, double gpuW, double? coolNow, double? coreNow)
    {
        // capN is the capture row count at schedule time.
        Func<PlanJobResult> job = () => PlanJob(r, capN, prelimFit, cpuW, gpuW, coolNow, coreNow);
        // With SyncFits the job runs inline and its result waits in PlanSync.
        if (_opt.SyncFits) { r.PlanSync = SafeJob(job); return; }
        // Otherwise it runs as a long-running task at below-normal priority; failure to lower the
        // priority is ignored.
        r.PlanJob = Task.Factory.StartNew(() =>
        {
            try { Thread.CurrentThread.Priority = ThreadPriority.BelowNormal; } catch { }
            return SafeJob(job);
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    private static PlanJobResult SafeJob(Func<PlanJobResult> job)
    {
        // Any exception yields a fallback result whose Duties are null.
        try { return job(); }
        catch (Exception e) { Log.Warn("Tune: plan job failed: " + e.Message); return new PlanJobResult { Plan = "fallback" }; }
    }

    private Dictionary<string, double> TakePlan(Run r, int idx)
    {
        PlanJobResult pj = null;
        // A result is used only when scheduled for this phase and finished; an unfinished job is
        // dropped and its fields cleared.
        if (r.PlanJobPhase == idx)
        {
            if (r.PlanSync != null) pj = r.PlanSync;
            else if (r.PlanJob is { IsCompleted: true }) pj = r.PlanJob.Result;
        }
        r.PlanSync = null; r.PlanJob = null;
        // Only the P6 role records which plan and duties it verified.
        bool verify = TunePolicy.RoleOf(r.Plan.Phases[idx].Id) == "P6";
        // No duties: the phase falls back to its own fans, and a verify phase records "fallback".
        if (pj?.Duties == null)
        {
            if (verify) { r.VerifyPlan = "fallback"; r.VerifyPrelim = pj?.Prelim ?? false; }
            Log.Warn("Tune: plan for " + r.Plan.Phases[idx].Id + " not ready or failed: fallback duties");
            var dFallback = r.Plan.Phases[idx].Fans;
            if (verify) r.VerifyDuties = new(dFallback, StringComparer.Ordinal);
            return null;
        }
        if (verify) { r.VerifyPlan = pj.Plan; r.VerifyPrelim = pj.Prelim; r.VerifyDuties = new(pj.Duties, StringComparer.Ordinal); }
        return pj.Duties;
    }

    private PlanJobResult PlanJob(Run r, int capRows, bool prelimFit, double cpuW, double gpuW, double? coolNow, double? coreNow)
    {
        var pj = new PlanJobResult();
        // Ambient defaults to 24 °C when no model in force has tAmbC.
        double tAmb = r.ModelInForce?.Params.TryGetValue("tAmbC", out var ta) == true ? ta.Value : 24;
        SmartModel model = r.ModelInForce;
        // The preliminary fit uses a 3000 ms deadline and 20 iterations, stages only.
        if (prelimFit)
        {
            var pd = TuneModel.Prepare(r.Cap, r.Map, r.Plan, r.FlowCache);
            var ain = MakeAnalysisInput(r, pd, 3000, 20, true);
            var sw = Stopwatch.StartNew();
            AnalysisResult st = null;
            try { st = Acceptance.Stages(ain, sw); } catch (Exception e) { Log.Warn("Tune: preliminary fit failed: " + e.Message); }
            // A successful preliminary fit becomes the plan model and supplies the ambient; a
            // failed one leaves the plan to priors alone.
            if (st?.A != null)
            {
                var ar = new AnalysisResult
                {
                    A = st.A, R = st.R, B = st.B, Theta = st.Theta,
                    CpuAccepted = true, GpuAccepted = st.B != null && st.GpuFitted, GpuFitted = st.GpuFitted, Accepted = true,
                };
                model = Acceptance.BuildModel(ain, ar);
                tAmb = st.Theta.Tamb;
                pj.Prelim = true; pj.PrelimModel = model;
                // The preliminary values appear early in the live view.
                lock (_gate) UpdateLearned(r, st, pd);
            }
            else model = null;
        }
        var priors = PlantModel.PriorsWith(r.Base, model);
        var tables = PlantTables.Build(r.Map, priors);
        var fixedMap = new Dictionary<string, FixedKnob>(StringComparer.Ordinal);
        // Unscheduled headers are fixed at their RPM in the last row captured before scheduling; a
        // non-finite or zero RPM is left out.
        foreach (var h in r.Plan.Headers)
        {
            if (h.Scheduled) continue;
            int ci = r.Cap.HeaderIndex(h.Id);
            if (ci < 0 || capRows <= 0) continue;
            double rpm = r.Cap.RpmOf(capRows - 1, ci);
            if (double.IsFinite(rpm) && rpm > 0) fixedMap[h.Id] = new FixedKnob { Rpm = rpm };
        }
        // An "unknown" CPU classification falls back to the class measured at the plateau.
        string limCpu = LimitClassifier.Raw(cpuW, null, r.PptObs, r.TjmaxC, false);
        var pin = Planner.ScenarioToInput(tables, r.Cfg, r.Smart, new SmartPlanScenario
        {
            PCpuW = cpuW, PGpuW = gpuW, TAmbC = tAmb, CoolantNowC = coolNow, GpuCoreNowC = coreNow,
            Fixed = fixedMap, Limiter = new SmartScenarioLimiter { Cpu = limCpu == "unknown" && r.CpuClass != null ? r.CpuClass : limCpu, Gpu = "unknown" },
        }, 200, null);
        var outc = Planner.Solve(tables, pin);
        // A planner overrun gives a fallback result without duties.
        if (outc.Overrun) { pj.Plan = "fallback"; return pj; }
        var dut = new Dictionary<string, double>(StringComparer.Ordinal);
        // Only scheduled headers are kept, clamped to their schedule limits and rounded to 0.01 %.
        foreach (var g in outc.Dto.Groups) foreach (var kv in g.Duties)
        { var th = r.Plan.Header(kv.Key); if (th != null && th.Scheduled) dut[kv.Key] = Math.Round(TuneSchedule.Clamp(th, kv.Value), 2); }
        // Scheduled headers the planner left out take the plan's fallback duty, where one exists.
        foreach (var h in r.Plan.Headers) if (h.Scheduled && !dut.ContainsKey(h.Id) && r.Plan.PlanFallback.TryGetValue(h.Id, out var fb)) dut[h.Id] = fb;
        pj.Duties = dut;
        // "model" means a preliminary or in-force model was used, "priors" that none was.
        pj.Plan = model != null ? "model" : "priors";
        return pj;
    }

    /// <summary>
    /// Deadlines are multiplied by the test scale factor, which is never taken below 1.
    /// </summary>
    private AnalysisInput MakeAnalysisInput(Run r, FitData d, double deadlineMs, int maxIter, bool stagesOnly)
        => new()
        {
            Data = d, Plan = r.Plan, Map = r.Map, Cfg = r.Cfg, Smart = r.Smart, Base = r.Base,
            RoomTempC = r.Req.RoomTempC, HardwareChanged = r.Req.HardwareChanged, AllowBusy = r.BusyStart, Drill = r.Drill,
            ModelInForce = r.ModelInForce, PptObsW = r.PptObs, GpuMaxW = r.GpuLoaded ? r.GpuMax : null, GpuLoaded = r.GpuLoaded,
            Fingerprint = r.Fingerprint, TuneId = r.Id, TunedAtMs = r.StartEpochMs,
            DeadlineMs = deadlineMs * Math.Max(1, _opt.FitDeadlineScaleForTests), MaxIter = maxIter, StagesOnly = stagesOnly, FlowCache = r.FlowCache,
        };

    /// <summary>The bounded live identification after P2/P3/P4/P5 (one job at a time).</summary>
    private void StartLiveFit(Run r, string endedPhase)
    {
        // quick has no live fits; only a phase of the kind's own plan starts one
        var role = TunePolicy.RoleOf(endedPhase);
        // Quick runs never start one; the ended phase must be the kind's own P2–P5.
        if (r.Kind == "quick" || TunePolicy.ExtractPhase(r.Kind, role) != endedPhase
            || role is not ("P2" or "P3" or "P4" or "P5")) return;
        var prev = r.LiveJob;
        // At most one live fit runs; a phase ending while one is unfinished gets none.
        if (prev != null && !prev.IsCompleted) return;
        r.LiveJobPhase = endedPhase;
        Func<AnalysisResult> job = () =>
        {
            try
            {
                var pd = TuneModel.Prepare(r.Cap, r.Map, r.Plan, r.FlowCache);
                // The live fit uses a 2000 ms deadline and 20 iterations, stages only.
                var res = Acceptance.Stages(MakeAnalysisInput(r, pd, 2000, 20, true), Stopwatch.StartNew());
                lock (_gate) UpdateLearned(r, res, pd);
                return res;
            }
            catch (Exception e) { Log.Warn("Tune: live fit after " + endedPhase + " failed: " + e.Message); return null; }
        };
        if (_opt.SyncFits) { job(); return; }
        r.LiveJob = Task.Factory.StartNew(() =>
        {
            try { Thread.CurrentThread.Priority = ThreadPriority.BelowNormal; } catch { }
            return job();
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>
    /// The local functions below check whether the fit data saw a phase run and fetch that phase's
    /// flows.
    /// </summary>
    private static void UpdateLearned(Run r, AnalysisResult st, FitData d)
    {
        var th = st.Theta;
        if (st.A != null)
        {
            // tAmb is shown once identified; the other coefficients only after their own phase ran.
            Set("tAmb", th.Tamb, null, "done");
            if (Done("P2"))
            {
                if (st.R != null) Set("rDw", th.Rdw, st.R.Half95("rDw"), "done");
                Set("cW", th.Cw, st.A.Half95("cW"));
                var fr = Flows("P2"); if (fr != null) Set("gHi", th.G(fr.QRad), st.A.Half95("uaRef"));
            }
            if (Done("P3")) { var fr = Flows("P3"); if (fr != null) Set("gLo", th.G(fr.QRad), st.A.Half95("uaRef")); }
            if (Done("P4") && st.A.IndexOf("rho4") >= 0)
            {
                var f4 = Flows("P4"); var f2 = Flows("P2");
                // κ_pull = 1 − G(ρ4·q_P4)/G(q_P2)
                if (f4 != null && f2 != null) Set("kappaPull", 1 - th.G(th.Rho4 * f4.QRad) / th.G(f2.QRad), st.A.Half95("rho4"));
            }
        }
        if (st.B != null && Done("P5"))
        {
            if (st.B.IndexOf("rG") >= 0) Set("rG", th.Rg(d.GpuTestRpm), st.B.Half95("rG"));
            if (st.B.IndexOf("dHot") >= 0) Set("dHot", th.DHot, null);
            if (st.B.IndexOf("dMem") >= 0) Set("dMem", th.DMem, null);
            // gamma is marked "low" rather than "done".
            if (st.B.IndexOf("gamma") >= 0) Set("gamma", th.Gamma, null, "low");
        }
        bool Done(string id) { int i = Identifier.Ph(d, id); return i >= 0 && d.Ran(i); }
        PlantModel.ActualFlows Flows(string id) { int i = Identifier.Ph(d, id); return i >= 0 && d.PhaseFlows.TryGetValue(i, out var f) ? f : null; }
        void Set(string key, double? value, double? rel95, string done = "done")
        {
            if (!r.Learned.TryGetValue(key, out var lp) || value is not { } v || !double.IsFinite(v)) return;
            // A parameter on priors keeps that status and gets no value.
            if (lp.Status == "prior") return;   // a parameter on priors stays so
            // Example: 0.0123456 is stored as 0.0123 and 37.26 as 37.3; the 95 % half-width is
            // rounded to 3 decimals.
            lp.Value = Math.Round(v, Math.Abs(v) < 1 ? 4 : 1);
            lp.Rel95 = rel95 is { } x && double.IsFinite(x) ? Math.Round(x, 3) : null;
            lp.Status = done;
        }
    }

    /// <summary>
    /// The helper is terminated by pid, with the Begin epoch minus 120000 ms, the given delay and
    /// the reason.
    /// </summary>
    private TerminateRequest Term(Run r, int delayMs, string why)
        => new(r.Helper.Pid, r.BeginEpochMs - 120000, delayMs, why);

    private void EndCommon(Run r, TuneFacts f, double tS, string outcome)
    {
        r.Outcome = outcome; r.EndS = tS; r.EndedEpochMs = f.EpochMs; r.EndedNowMs = f.NowMs;
        // Closes the current phase unless it already has an end time.
        if (r.Phase >= 0 && r.Phase < r.PhaseEnded.Length && double.IsNaN(r.PhaseEnded[r.Phase])) r.PhaseEnded[r.Phase] = tS;
        // Both domains go off and one "end" load event is emitted.
        SetDomain(r.Cpu, LoadSpec.Off, null, tS);
        SetDomain(r.Gpu, LoadSpec.Off, null, tS);
        EmitLoad(r, "end");
        double p99 = P99(r.StepMs, r.StepCount);
        Log.Info($"Tune: step p99 {p99.ToString("0.000", CultureInfo.InvariantCulture)} ms over the test ({r.StepCount} steps)");
    }

    private static double P99(double[] x, int n)
    {
        if (n <= 0) return 0;
        var s = new double[n]; Array.Copy(x, s, n); Array.Sort(s);
        // Nearest rank: example, 200 steps give index 197, the 198th smallest time; 50 steps give
        // the maximum.
        return s[Math.Min(n - 1, (int)Math.Ceiling(0.99 * n) - 1)];
    }

    private void EndSoft(Run r, TuneFacts f, double tS, string reason, string detail, double? value, double? limit)
    {
        EndCommon(r, f, tS, "aborted");
        string where = r.Phase < r.Plan.Phases.Count ? r.Plan.Phases[r.Phase].Id : "";
        r.Abort = new TuneAbortDto { Level = "A2", Reason = reason, Detail = detail, Value = R1(value), Limit = R1(limit), Phase = where, AtS = Math.Round(tS, 1) };
        // A soft end goes straight to Done; fans return to normal control and the helper is
        // terminated after 1500 ms.
        _st = St.Done;
        _tick.Active = false; _tick.UseDuties(null);
        _tick.Terminate = Term(r, 1500, reason);
        Emit(new TuneEndedEvent { Outcome = "aborted", Level = "A2", Reason = reason, Detail = detail, Value = R1(value), Limit = R1(limit), Phase = where, AtS = Math.Round(tS, 1), HoldFans = false, HoldMaxS = 0 });
        Log.Info($"Tune: A2 {reason} {F1(value ?? 0)} {F1(limit ?? 0)} at {F1(tS)} s in {where} → BREEZE resumes ({detail})");
        // The report is not built here; the next Step or Report call does it.
        r.ReportPending = true;             // the report is built on the worker thread
        NoteLast(r, null);
    }

    private void EndHard(Run r, TuneFacts f, double tS, string level, string reason, string detail, double? value, double? limit)
    {
        EndCommon(r, f, tS, "aborted");
        string where = r.Phase < r.Plan.Phases.Count ? r.Plan.Phases[r.Phase].Id : "";
        r.Abort = new TuneAbortDto { Level = level, Reason = reason, Detail = detail, Value = R1(value), Limit = R1(limit), Phase = where, AtS = Math.Round(tS, 1) };
        // A hard end holds the fans; StepHolding releases after cooling or after 300 s, matching
        // HoldMaxS.
        _st = St.Holding; r.HoldStartS = tS; r.CooledSince = double.NaN; r.HoldSinceEpochMs = f.EpochMs;
        _tick.Active = true; _tick.Hold = true; _tick.Reason = reason; _tick.UseDuties(null);
        // The helper is terminated without delay.
        _tick.Terminate = Term(r, 0, reason);
        Emit(new TuneEndedEvent { Outcome = "aborted", Level = level, Reason = reason, Detail = detail, Value = R1(value), Limit = R1(limit), Phase = where, AtS = Math.Round(tS, 1), HoldFans = true, HoldMaxS = 300 });
        Emit(new TuneHoldEvent { Active = true, Why = reason, HeldS = 0 });
        Log.Warn($"Tune: {level} {reason} {F1(value ?? 0)} {F1(limit ?? 0)} at {F1(tS)} s in {where} → fans 100 % ({detail})");
        r.ReportPending = true;
        NoteLast(r, null);
    }

    private void EndCompleted(Run r, TuneFacts f, double tS)
    {
        EndCommon(r, f, tS, "completed");
        // Fitting lasts until the analysis publishes its report and PollFit sees the flag.
        _st = St.Fitting;
        _tick.Active = false; _tick.UseDuties(null);
        _tick.Terminate = Term(r, 1500, "tuneEnded");
        Emit(new TuneEndedEvent { Outcome = "completed", Detail = "the test completed", Phase = r.Plan.Phases[^1].Id, AtS = Math.Round(tS, 1) });
        Log.Info($"Tune: completed at {F1(tS)} s; analysing");
        Action fit = () => RunAnalysis(r);
        // With SyncFits the analysis runs inline and is polled at once, so the state goes to Done
        // in this step.
        if (_opt.SyncFits) { fit(); PollFit(r); return; }
        r.FitTask = Task.Factory.StartNew(() =>
        {
            try { Thread.CurrentThread.Priority = ThreadPriority.BelowNormal; } catch { }
            fit();
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>The post-test analysis and report build (an off-thread task; the result is published under the state lock).</summary>
    private void RunAnalysis(Run r)
    {
        var identSw = Stopwatch.StartNew();
        AnalysisResult res = null; QuickCheckResult qc = null; BeforeAfterResult ba = null;
        TuneReportDto rep;
        FitData d;
        try
        {
            d = TuneModel.Prepare(r.Cap, r.Map, r.Plan, r.FlowCache);
            // A quick run only checks the model in force; without one there is no result.
            if (r.Kind == "quick")
                qc = r.ModelInForce != null ? QuickCheck.Run(d, r.ModelInForce, r.Base, r.Drill) : null;
            else
            {
                // Full analysis with a 30000 ms deadline for precise runs, 20000 ms otherwise, and
                // 50 iterations.
                var ain = MakeAnalysisInput(r, d, r.Kind == "precise" ? 30000 : 20000, 50, false);
                res = _opt.AnalyzeForTests != null ? _opt.AnalyzeForTests(ain) : Acceptance.Analyze(ain);
                // Before/after scenarios are computed only for an accepted model; a failure there
                // leaves them empty.
                if (res.Accepted && res.Model != null)
                {
                    Dictionary<string, string> sensorIds;
                    // Sensor ids are copied under the lock because Capture writes them on the
                    // worker thread.
                    lock (_gate) sensorIds = new(r.SensorIds, StringComparer.Ordinal);
                    try { ba = BeforeAfter.Compute(new BeforeAfterInput { A = ain, R = res, Fitted = PlantModel.PriorsWith(r.Base, res.Model), SensorIds = sensorIds, CpuClass = r.CpuClass, TjmaxC = r.TjmaxC }); }
                    catch (Exception e) { Log.Warn("Tune: Before / After failed: " + e.Message); }
                }
                var s1 = res.Fit.CpuLoop.Status; var s2 = res.Fit.Gpu.Status;
                Log.Info($"Tune: fit cpuLoop {s1} ({res.A?.Iterations ?? 0} it, coolant RMS {F1(res.Fit.CpuLoop.Rms.GetValueOrDefault("coolant"))} K) [{string.Join(",", res.Fit.CpuLoop.Checks.Where(c => !c.Ok).Select(c => c.Id))}]");
                Log.Info($"Tune: fit gpu {s2} ({res.B?.Iterations ?? 0} it) [{string.Join(",", res.Fit.Gpu.Checks.Where(c => !c.Ok).Select(c => c.Id))}]");
                Log.Info($"Tune: result {(res.Accepted ? "accepted" : "rejected")} confidence {res.Confidence} verify coolant {F1(res.Verify.CoolantSsErrK ?? 0)} K gpu {F1(res.Verify.GpuCoreSsErrK ?? 0)} K; identification {identSw.ElapsedMilliseconds} ms");
            }
        }
        catch (Exception e) { Log.Warn("Tune: analysis failed: " + e.Message); }
        r.Analysis = res; r.QuickRes = qc;
        try { rep = BuildReport(r, ba); }
        catch (Exception e) { Log.Warn("Tune: report failed: " + e.Message); rep = new TuneReportDto { TuneId = r.Id, Kind = r.Kind, Outcome = r.Outcome }; }
        // With neither result the report is rejected with "timeout", added once.
        if (res == null && qc == null) { rep.Accepted = false; rep.Model = null; if (!rep.RejectReasons.Contains("timeout")) rep.RejectReasons.Add("timeout"); }
        // Publishing and the done flag are set together under the lock for PollFit.
        lock (_gate) { Publish(r, rep); r.FitTask = null; _fitDone = true; }
    }

    private void PollFit(Run r)
    {
        // Only the worker step consumes the flag, so the Done state and the result event come from
        // Step.
        if (!_fitDone) return;
        _fitDone = false;
        _st = St.Done;
        var rep = r.Report;
        var ev = new TuneResultEvent { Accepted = rep.Accepted, Confidence = rep.Confidence, RejectReasons = rep.RejectReasons.ToList(), Headline = rep.Headline };
        ev.TuneId = r.Id;
        _tick._events.Add(ev);
        // The last-run summary takes the report's acceptance.
        _last.Accepted = rep.Accepted;
    }

    private void StepHolding(Run r, TuneFacts f)
    {
        // Hold time counts on the test clock from the first running step.
        var tS = (f.NowMs - r.StartNowMs) / 1000.0;
        // Cooled: every bound constraint of good quality within baseline + 5 K for 30 s, after at least 60 s of hold
        bool coolOk = true;
        // Only the first seven kinds, the temperatures, are checked; unbound ones are skipped, any
        // other quality than "good" blocks cooling, and a reading above baseline + 5 K does too.
        for (int k = 0; k < 7 && coolOk; k++)
        {
            string q = Q(f.Sen.Report ?? new SentinelReportDto(), k);
            if (q == "unbound") continue;
            if (q != "good") { coolOk = false; break; }
            double? b = Baseline(r, k);
            if (b != null && Raw(f.Sen.Report ?? new SentinelReportDto(), k) is { } v && v > b.Value + 5) coolOk = false;
        }
        if (!coolOk) r.CooledSince = double.NaN;
        else if (double.IsNaN(r.CooledSince)) r.CooledSince = tS;
        double held = tS - r.HoldStartS;
        string releaseWhy = null;
        // Example: hold from 100 s, cooled from 120 s: at 150 s cooled 30 s but held only 50 s;
        // release at 160 s. Without cooling release comes at 300 s.
        if (!double.IsNaN(r.CooledSince) && tS - r.CooledSince >= 30 - 1e-9 && held >= 60 - 1e-9) releaseWhy = "cooled";
        else if (held >= 300 - 1e-9) releaseWhy = "maxTime";
        if (releaseWhy != null)
        {
            _st = St.Done;
            // The held time is written into both the run's abort and the report's abort.
            if (r.Report?.Abort != null) r.Report.Abort.HeldS = Math.Round(held, 1);
            if (r.Abort != null) r.Abort.HeldS = Math.Round(held, 1);
            // On release the tick keeps its reset state with no hold.
            Emit(new TuneHoldEvent { Active = false, Why = releaseWhy, HeldS = Math.Round(held) });
            Log.Info($"Tune: hold released ({releaseWhy}) after {F1(held)} s");
        }
        else
        {
            _tick.Active = true; _tick.Hold = true; _tick.Reason = r.Abort?.Reason ?? "";
            var sec = (long)Math.Floor(tS);
            if (sec != r.LastProgressSec) { r.LastProgressSec = sec; _tick._events.Add(FillProgress(r, f.Sen.Report ?? new SentinelReportDto(), f, tS, "holding")); }
        }
    }

    /// <summary>
    /// The in-run P1/Q0 mean, otherwise the pre-Begin mean, otherwise null.
    /// </summary>
    private static double? Baseline(Run r, int k)
        => r.BaseN[k] > 0 ? r.BaseSum[k] / r.BaseN[k] : r.PreBaseline[k];

    /// <summary>Worker thread, before an owned write: one capture row.</summary>
    public void Capture(long frameNowMs, long frameEpochMs, byte recFlags, SentinelReportDto report,
        IReadOnlyDictionary<string, double> written, IReadOnlyDictionary<string, ChannelStatusDto> status,
        IReadOnlyDictionary<string, SentinelChannelOut> senChannels)
    {
        lock (_gate)
        {
            var r = _run;
            // Rows are captured only while a test runs or holds.
            if (r == null || _st is not (St.Running or St.Holding)) return;
            // Sensor ids are recorded once, from the first report that has sensors.
            if (r.SensorIds.Count == 0 && report?.Sensors != null) foreach (var kv in report.Sensors) r.SensorIds[kv.Key] = kv.Value.Id;
            byte flags = 0;
            bool anyFloor = false, radFloor = false;
            // A participant with a floor above 0 % counts as floored; radiator headers set their
            // own flag too.
            foreach (var id in r.Participants)
                if (status.TryGetValue(id, out var c) && !(c.FloorPct <= 0))
                { anyFloor = true; if (r.RadHeaders.Contains(id)) radFloor = true; }
            r.FloorNow = anyFloor;
            // Flag bits: 1 floor, 2 A1 in this phase, 4 holding, 8 from the frame's own bit 4, 16
            // a suspect constraint sensor, 32 duties commanded, 64 radiator floor.
            if (anyFloor) { flags |= 1; if (r.Phase >= 0 && r.Phase < r.PhaseFloor.Length) r.PhaseFloor[r.Phase] = true; }
            if (radFloor) flags |= 64;
            if (r.Phase >= 0 && r.Phase < r.PhaseA1.Length && r.PhaseA1[r.Phase]) flags |= 2;
            if (_st == St.Holding) flags |= 4;
            if ((recFlags & 4) != 0) flags |= 8;
            if (report?.Sensors != null) foreach (var kv in report.Sensors)
                if (kv.Value.Quality == "suspect" && SentinelPolicy.IsConstraint(kv.Key)) { flags |= 16; break; }
            // Uses the duties of the last tick, the ones being written this frame.
            if (_st == St.Running && _tick.Duties.Count > 0) flags |= 32;
            // The phase fits a byte: -1 before the first step becomes 0, and values are capped at
            // 254.
            byte phase = (byte)Math.Clamp(r.Phase, 0, 254);
            // Targets are recorded only for domains that are not off.
            r.Cap.Write(frameNowMs, frameEpochMs, phase, flags, r.Cpu.Mode == "off" ? null : r.Cpu.TargetW, r.Gpu.Mode == "off" ? null : r.Gpu.TargetW, report, written, senChannels);
        }
    }

    /// <summary>Builds and publishes the report.</summary>
    private void FinishReport(Run r, BeforeAfterResult ba) => Publish(r, BuildReport(r, ba));

    /// <summary>Publishes a report and updates the last-run status (state lock held).</summary>
    private void Publish(Run r, TuneReportDto rep)
    {
        r.Report = rep;
        NoteLast(r, rep);
    }

    private void NoteLast(Run r, TuneReportDto rep)
    {
        _last.TuneId = r.Id; _last.Outcome = r.Outcome; _last.Level = r.Abort?.Level; _last.Reason = r.Abort?.Reason;
        _last.EndedAtMs = r.EndedEpochMs;
        // Acceptance is known only for a completed run with an analysis or quick result and a
        // report; otherwise it is null.
        _last.Accepted = rep != null && r.Outcome == "completed" && r.Report != null && (r.Analysis != null || r.QuickRes != null) ? rep.Accepted : (bool?)null;
    }

    private TuneReportDto BuildReport(Run r, BeforeAfterResult ba)
    {
        var res = r.Analysis; var qc = r.QuickRes;
        var rep = new TuneReportDto
        {
            TuneId = r.Id, Kind = r.Kind, Drill = r.Drill, AllowBusy = r.BusyStart,
            StartedAtMs = r.StartEpochMs > 0 ? r.StartEpochMs : r.BeginEpochMs,
            EndedAtMs = r.EndedEpochMs, DurationS = Math.Round(r.EndS, 1),
            EngineVersion = _opt.EngineVersion, Outcome = r.Outcome, Abort = r.Abort,
            Fingerprint = r.Fingerprint, ConfigHash = r.ConfigHash, Thresholds = r.Thr,
            Plateau = new TunePlateauDto { CpuW = R1(r.PptObs), GpuW = R1(r.GpuLoaded ? r.GpuMax : null), CpuClass = r.CpuClass },
        };
        // rig cards
        foreach (var g in r.Map.Groups)
            rep.Rig.Groups.Add(new TuneRigGroupDto { Id = g.Id, Kind = g.Kind, Role = g.Role, Headers = g.Headers.ToList(), Duo = g.Duo });
        rep.Rig.Pumps = r.Plan.Pumps.ToList();
        foreach (var kv in r.SensorIds) rep.Rig.Sensors[kv.Key] = kv.Value;
        // Names follow the kind indices 0–8.
        string[] baseNames = { "coolant", "gpuHotspot", "gpuMemory", "gpuCore", "vrm", "tctl", "case", "cpuW", "gpuW" };
        for (int k = 0; k < 9; k++) rep.Baseline[baseNames[k]] = R1(Baseline(r, k));
        // phases
        for (int i = 0; i < r.Plan.Phases.Count; i++)
        {
            var p = r.Plan.Phases[i]; bool ran = !double.IsNaN(r.PhaseBegan[i]);
            // Phases that neither ran nor were skipped are left out.
            if (!ran && !p.Skipped) continue;
            var pr = new TuneReportPhaseDto
            {
                Id = p.Id, StartS = ran ? Math.Round(r.PhaseBegan[i], 1) : 0, EndS = ran ? Math.Round(double.IsNaN(r.PhaseEnded[i]) ? r.EndS : r.PhaseEnded[i], 1) : 0,
                Skipped = p.Skipped, SkipWhy = p.SkipWhy,
                Cpu = new TunePhaseLoadDto { Mode = r.PhaseCpu[i].Plan ?? "off", TargetW = R1(r.PhaseCpu[i].Target), CapW = R1(r.PhaseCpu[i].Cap), MeanW = r.PhaseCpuN[i] > 0 ? R1(r.PhaseCpuSum[i] / r.PhaseCpuN[i]) : null },
                Gpu = new TunePhaseLoadDto { Mode = r.PhaseGpu[i].Plan ?? "off", TargetW = R1(r.PhaseGpu[i].Target), CapW = R1(r.PhaseGpu[i].Cap), MeanW = r.PhaseGpuN[i] > 0 ? R1(r.PhaseGpuSum[i] / r.PhaseGpuN[i]) : null },
            };
            if (r.PhaseA1[i]) pr.Flags.Add("a1"); if (r.PhaseFloor[i]) pr.Flags.Add("floor");
            // The phase where a hard abort happened is flagged as held.
            if (r.Abort != null && r.Abort.Phase == p.Id && r.Abort.Level != "A2") pr.Flags.Add("hold");
            if (r.PhaseFans[i] != null) foreach (var kv in r.PhaseFans[i]) pr.Fans[kv.Key] = Math.Round(kv.Value, 1);
            rep.Phases.Add(pr);
        }
        // trace
        rep.Trace = Trace(r, res?.PCoolant ?? qc?.PCoolant, res?.PTctl, res?.PCore ?? qc?.PCore);
        // result
        if (r.Kind == "quick")
        {
            if (qc != null)
            {
                rep.Quick = qc.Dto; rep.Model = qc.Model;
                // A quick result is accepted only with a model and outside a drill; confidence
                // comes from the model in force.
                rep.Accepted = qc.Model != null && !r.Drill; rep.Confidence = r.ModelInForce?.Confidence ?? "none";
                if (r.Drill) rep.RejectReasons.Add("drill");
                if (qc.Dto.Outcome == "needsFull") rep.RejectReasons.Add("needsFull");
            }
        }
        else if (res != null)
        {
            rep.Fit = res.Fit; rep.Model = res.Model;
            rep.Accepted = res.Accepted && !r.Drill;
            if (rep.Model != null) rep.Model.Accepted = rep.Accepted;
            // Unaccepted results report confidence "none"; drills add a "drill" reason once.
            rep.Confidence = rep.Accepted ? res.Confidence : "none";
            rep.RejectReasons = res.RejectReasons.ToList();
            if (r.Drill && !rep.RejectReasons.Contains("drill")) rep.RejectReasons.Add("drill");
            rep.Verify = res.Verify;
            rep.Verify.Plan = r.VerifyPlan; rep.Verify.Prelim = r.VerifyPrelim;
            foreach (var kv in r.VerifyDuties) rep.Verify.Duties[kv.Key] = Math.Round(kv.Value, 1);
            rep.Replay = res.Replay; rep.RdwLinearity = res.RdwLinearity;
            if (ba != null) { rep.Scenarios = ba.Scenarios; rep.Headline = ba.Headline; rep.Learned = ba.Learned; }
        }
        // An aborted run never carries a model or acceptance, whatever the analysis said.
        if (r.Outcome == "aborted") { rep.Accepted = false; rep.Model = null; rep.Confidence = "none"; }
        return rep;
    }

    private static TuneTraceDto Trace(Run r, double[] pCool, double[] pTctl, double[] pCore)
    {
        var cap = r.Cap;
        // Rows are grouped in buckets of four captured rows.
        var tr = new TuneTraceDto { Hz = 1, T0Ms = r.StartEpochMs };
        tr.Cols.Add("t"); tr.Cols.Add("phase");
        foreach (var (name, _) in TraceKinds) tr.Cols.Add(name);
        tr.Cols.Add("cpuTargetW"); tr.Cols.Add("gpuTargetW");
        foreach (var id in cap.Headers) tr.Cols.Add("d:" + id);
        foreach (var id in cap.Headers) tr.Cols.Add("r:" + id);
        tr.Cols.Add("p:coolant"); tr.Cols.Add("p:tctl"); tr.Cols.Add("p:gpuCore"); tr.Cols.Add("flags");
        int n = cap.Count;
        // Example: ten rows give buckets 0–3, 4–7 and 8–9.
        for (int i0 = 0; i0 < n; i0 += 4)
        {
            int i1 = Math.Min(n, i0 + 4), last = i1 - 1;
            var vals = new double?[tr.Cols.Count];
            int c = 0;
            // Time is taken from the bucket's first row; phase, targets, duties and RPMs from its
            // last row.
            vals[c++] = Math.Round((cap.RowNowMs(i0) - r.StartNowMs) / 1000.0, 1);
            vals[c++] = cap.RowPhase(last);
            foreach (var (_, k) in TraceKinds)
            {
                // Sensor values are means of the finite values in the bucket, null when none.
                double s = 0; int m = 0;
                for (int j = i0; j < i1; j++) { double v = cap.Value(j, k); if (double.IsFinite(v)) { s += v; m++; } }
                vals[c++] = m > 0 ? Math.Round(s / m, 2) : null;
            }
            vals[c++] = cap.RowCpuTarget(last) is { } a ? Math.Round(a, 1) : null;
            vals[c++] = cap.RowGpuTarget(last) is { } b ? Math.Round(b, 1) : null;
            for (int i = 0; i < cap.Headers.Count; i++) { double v = cap.DutyOf(last, i); vals[c++] = double.IsNaN(v) ? null : Math.Round(v, 1); }
            for (int i = 0; i < cap.Headers.Count; i++) { double v = cap.RpmOf(last, i); vals[c++] = double.IsFinite(v) ? Math.Round(v) : null; }
            vals[c++] = Avg(pCool, i0, i1); vals[c++] = Avg(pTctl, i0, i1); vals[c++] = Avg(pCore, i0, i1);
            int fl = 0;
            // Flags of all rows in the bucket are OR-ed.
            for (int j = i0; j < i1; j++) fl |= cap.RowFlags(j);
            vals[c++] = fl;
            tr.Rows.Add(vals);
        }
        return tr;
    }

    internal static double? Avg(double[] x, int a, int b)
    {
        // A null series yields null; indices past its end are ignored.
        if (x == null) return null;
        double s = 0; int n = 0;
        for (int i = a; i < b && i < x.Length; i++) if (double.IsFinite(x[i])) { s += x[i]; n++; }
        return n > 0 ? Math.Round(s / n, 2) : null;
    }

    /// <summary>
    /// Trace column names with their kind indices; the column order follows this list.
    /// </summary>
    private static readonly (string, int)[] TraceKinds = {
        ("coolant", KCoolant), ("tctl", KTctl), ("gpuCore", KCore), ("gpuHotspot", KHot),
        ("gpuMemory", KMem), ("case", KCase), ("vrm", KVrm), ("cpuW", KCpuW), ("gpuW", KGpuW) };

    /// <summary>Pipe GetTune (no tuneId): the report of the current or last run.</summary>
    public (TuneReportDto, string) Report(string tuneId)
    {
        lock (_gate)
        {
            var r = _run;
            // An empty id means the current run; another id than the current one is unknown.
            if (r == null || (!string.IsNullOrEmpty(tuneId) && tuneId != r.Id)) return (null, "noSuchTune");
            // An aborted run's pending report is built here if no step did so yet.
            if (_st != St.Running && _st != St.Fitting && r.ReportPending) BuildPendingReport(r);
            // No report while running or fitting, or when none exists yet.
            if (_st == St.Running || _st == St.Fitting || r.Report == null) return (null, "notReady");
            return (r.Report, null);
        }
    }

    public TuneRuntimeDto Runtime(long nowMs)
    {
        lock (_gate)
        {
            var rt = new TuneRuntimeDto { State = StateName(_st) };
            var r = _run;
            // The last-run summary is copied so callers do not share the live object.
            rt.Last = new TuneLastDto { TuneId = _last.TuneId, Outcome = _last.Outcome, Level = _last.Level, Reason = _last.Reason, EndedAtMs = _last.EndedAtMs, Accepted = _last.Accepted };
            if (r == null) return rt;
            rt.TuneId = r.Id; rt.Kind = r.Kind;
            rt.PhaseCount = r.Plan.Phases.Count; rt.TotalS = r.Plan.TotalS;
            // The phase index is clamped into the list, so -1 before start shows the first phase.
            int ci = Math.Clamp(r.Phase, 0, r.Plan.Phases.Count - 1);
            rt.Phase = r.Plan.Phases[ci].Id; rt.PhaseIndex = ci;
            // Running shows live test time; otherwise the time the run ended, or 0 before it
            // started.
            double ts = r.StartNowMs < 0 ? 0 : _st == St.Running ? (nowMs - r.StartNowMs) / 1000.0 : r.EndS;
            rt.TS = Math.Round(Math.Max(0, ts), 1);
            rt.LeaseAgeMs = _st == St.Running ? Math.Max(0L, nowMs - r.LeaseRecvMs) : (long?)null;
            if (_st == St.Holding)
            {
                double since = (nowMs - r.StartNowMs) / 1000.0 - r.HoldStartS;
                // Example: held 120 s gives 180 s left of the 300 s maximum.
                rt.Hold = new TuneHoldStateDto { Active = true, SinceMs = r.HoldSinceEpochMs, MaxLeftS = Math.Round(Math.Max(0, 300 - since)), Reason = r.Abort?.Reason ?? "" };
            }
            return rt;
        }
    }

    private static readonly string[] LineKeys = { "coolant", "gpuCore", "gpuHotspot", "gpuMemory", "tctl", "coolantA1", "gpuHotspotA1", "gpuMemoryA1" };
    /// <summary>
    /// LiveKeys and LiveKinds pair by index for the progress values.
    /// </summary>
    private static readonly string[] LiveKeys = { "coolant", "tctl", "gpuCore", "gpuHotspot", "gpuMemory", "case", "cpuW", "gpuW" };
    private static readonly int[] LiveKinds = { KCoolant, KTctl, KCore, KHot, KMem, KCase, KCpuW, KGpuW };
}
