/*
 * Runs the Smart fan tier as a repeated step: each `Step` call, from the `Start` timer or from the
 * caller in manual mode, runs `StepBody` under `_gate`. `StepBody` first adopts any config parked
 * by `SetConfig` and honours pending resume and reset requests. It then reads recorder rows and
 * sensor values, picks a state (off, tooNew, fallback, paused, warmup, trial or active), and
 * solves and actuates only in warmup, trial or active. It then runs learning and publishes a fresh
 * `_report`. Events and model emissions gathered during the step are delivered only after the lock
 * is released. Exceptions and time-box overruns are counted, and enough of them open a breaker
 * that forces the fallback state.
 */
using System.Diagnostics;
using System.Linq;

namespace NorviNex.Smart;

/// <summary>
/// The Smart–Fan Conductor: the engine's single shepherd for the Smart tier.
/// The pipeline runs off the control thread on a self-paced PeriodicTimer started by Start()
/// (unless the options ask for manual stepping). SetConfig parks a candidate that the step
/// adopts at its next checkpoint; it applies no fan write. Each step runs under the worker lock;
/// exceptions and overruns feed a fault breaker that moves the tier to fallback.
/// </summary>
public sealed partial class Conductor : IDisposable
{
    /// <summary>
    /// `Warmup` sets `_warmupUntilMs` to now plus this span; any solving step before that moment
    /// reports "warmup" instead of trial or active.
    /// </summary>
    public const int WarmupMs = 90_000;
    /// <summary>
    /// On leaving a pause that lasted longer than this, a fresh warm-up starts; for example, a 12 s
    /// pause restarts warm-up and an 8 s pause does not.
    /// </summary>
    public const int PauseWarmupAfterMs = 10_000;
    public const int StalePlanMs = 6_000;
    public const int DwellDownMs = 20_000;
    public const int ReasonHoldMs = 10_000;
    /// <summary>
    /// 600 000 ms is ten minutes, the span named in the overrun breaker message.
    /// </summary>
    public const int BreakerWindowMs = 600_000;
    public const int BreakerExceptions = 3;
    /// <summary>
    /// When `_ovrTimes` holds at least this many entries after pruning, the step opens the breaker
    /// and clears the actuation.
    /// </summary>
    public const int BreakerOverruns = 5;
    public const int ResidualHorizonMs = 60_000;
    public const int ResidualTolMs = 3_000;
    public const int ResidualFifo = 64;
    public const int StatsWindowMs = 600_000;
    public const int StatsMax = 300;
    public const int HourMs = 3_600_000;
    public const int GapReinitRows = 480;
    public const int PowerBadMs = 10_000;
    public const int ReaderRows = 544;
    public const double HysteresisJ = 0.30;
    public const int HysteresisPct = 3;

    private readonly Recorder _rec;
    private readonly Func<SentinelReportDto?> _sentinel;
    private readonly ConductorOptions _opt;
    /// <summary>
    /// `Step` holds it for the whole step body, so two steps never interleave, whether timer-driven
    /// or manual.
    /// </summary>
    private readonly object _gate = new();       // worker state lock
    /// <summary>
    /// Guards only the `_task`/`_cts` handoff, so `Start` and `Stop` never wait on a running step.
    /// </summary>
    private readonly object _life = new();       // Start/Stop

    // config handoff: parked is taken under the lock (Interlocked.Exchange)
    private Parked? _parked;
    /// <summary>
    /// Set before `ApplyParked` and cleared only after it returns, so a build that throws leaves
    /// the candidate here for the next step to retry when nothing newer was parked.
    /// </summary>
    private Parked? _retry;                       // a park held back by a failed build, retried next step
    /// <summary>
    /// Written by `SetConfig` before any step adopts it, so `ConfigInForce` and `PlanScenario` can
    /// see a config that the worker has not built yet.
    /// </summary>
    private volatile Parked? _latest;             // last config handed to SetConfig
    /// <summary>
    /// Volatile because `PlanScenario` reads it from caller threads outside `_gate`.
    /// </summary>
    private volatile Built? _built;
    /// <summary>
    /// Set to 1 from any thread and swapped back to 0 by `StepBody`, so several calls between two
    /// steps collapse into one handling.
    /// </summary>
    private int _resumePending, _resetPending;

    // cycle inputs
    private RecorderRing? _ring;
    private long _cursor;
    private RowView[] _rows = Array.Empty<RowView>();
    private readonly RowView _last = new();
    private bool _haveLast;
    private long _lastRowEpochMs;
    /// <summary>
    /// Used by `EpochAt` only once `_haveLast` is true, so the sentinel value never enters the
    /// arithmetic.
    /// </summary>
    private long _lastRowNowMs = long.MinValue;
    private long _rowCount;
    private double _gActual;

    // sensor-validity floor epochs
    private long? _cpuOkMs, _gpuOkMs, _firstRowMs;

    // filter / estimator state
    private readonly AsymEma _cpuEma = new(40, 80), _gpuEma = new(20, 60);
    private readonly PlateauTracker _cpuPlateau = new(60), _gpuPlateau = new(80);
    private readonly LimitClassifier _cpuCls = new(), _gpuCls = new();
    private readonly AmbientEstimator _ambient = new();
    private double? _cpuRaw, _gpuRaw;

    // state machine
    private string _state = "off", _prevState = "off", _runMode = "off";
    private string _fingerprint = "";
    private string? _pausedBy;
    private long _warmupUntilMs;
    private long? _pausedSinceMs;
    private long _pauseEpoch;
    private long _stepIndex;
    private readonly Queue<long> _excTimes = new(), _ovrTimes = new();
    private bool _breakerOpen;
    private SmartFaultDto? _fault;
    private int _suppressedExc;
    private long _lastExcLogMs = long.MinValue / 2;
    private Dictionary<string, int>? _accepted;
    private Dictionary<string, string> _acceptedReasons = new(StringComparer.Ordinal);

    // plan cache + residuals + statistics
    private string[]? _acceptedStates;
    private PlanOutcome? _plan;
    private readonly Dictionary<string, long> _lastDecrease = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string state, long sinceMs)> _displayed = new(StringComparer.Ordinal);
    private readonly Queue<ResEntry> _residualQ = new();
    private long _resSeq;
    private readonly ResStat _resCoolant = new(), _resCore = new();
    private long _plans;
    private readonly Queue<(long startMs, double buildMs)> _solves = new();
    private long _hourStartMs = long.MinValue, _hourPlans, _hourWarmupMs, _hourPausedMs;
    private int _hourOverruns, _hourExceptions;
    private double _hourMaxMs;
    private long _prevStepMs = long.MinValue;
    private CancellationTokenSource? _cts;
    private Task? _task;
    private long _planSeq;
    /// <summary>
    /// Replaced by a new reference at the end of each step, so readers of `Report` get a whole
    /// snapshot rather than a half-updated one.
    /// </summary>
    private volatile SmartReportDto _report = SmartReportDto.Initial();
    private long? _planNowMs;
    private long _planEpochMs;
    private string[]? _prevStates;
    private string _flowsSig = "";
    /// <summary>
    /// Volatile so readers outside the lock see the latest value; it is cleared to `None` when the
    /// overrun breaker opens and on every step outside the solving states.
    /// </summary>
    private volatile SmartActuation _actuation = SmartActuation.None;
    private bool _stepPlannerOverrun;
    private double _stepBuildMs;
    private double _stepLearnMs;
    /// <summary>
    /// Invoked after `_gate` is released, each call in its own try/catch, so a throwing handler
    /// only logs a warning.
    /// </summary>
    public Action<SmartEvent>? OnEvent;
    public Action<long>? FaultForTests;
    private PlantModel.ActualFlows? _flows;
    private RoleMap? _flowsMap;
    private readonly CusumNode _cusumCoolant = new(0.5, 8), _cusumGpu = new(1, 12);
    private readonly BiasTrim _trimCoolant = new(), _trimGpu = new();
    private readonly Dictionary<string, LitePi> _pi = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CeilingLift> _lift = new(StringComparer.Ordinal);
    private readonly Dictionary<string, LimitCycleDetector> _cycles = new(StringComparer.Ordinal);
    private readonly Dictionary<string, GateState> _gates = new(StringComparer.Ordinal);
    private readonly BeatState _beat = new();
    private readonly StallProbeState _probe = new();
    private readonly Dictionary<string, long> _lastIncrease = new(StringComparer.Ordinal);
    private PlantModel.ActualEval? _actual;
    internal Func<string, double, double?>? PlanOverrideForTests;
    internal Func<string, GateInput, GateInput>? GateOverrideForTests;
    private string _modelIdentity = "";
    private readonly Dictionary<string, long> _faultSeenMs = new(StringComparer.Ordinal);
    private readonly bool[] _over = new bool[6];
    private readonly long?[] _overSince = new long?[6], _clearSince = new long?[6];
    private long _lastGuardRowMs = long.MinValue;
    private readonly Dictionary<int, long> _chEmergencyRowMs = new();
    private readonly MinWindow _cpuSus = new(10), _gpuSus = new(10);
    private bool _trimClampLatched;
    private long _emaEpoch = long.MinValue, _emaLastMs = long.MinValue;
    private readonly Queue<(double tSec, double? cpuW, double? gpuW, double? coolant, double? gpuCore)> _slopeRows = new();
    private const long ProbeQuietMs = 45_000;
    private float[] _rpmHist = Array.Empty<float>();
    private int _rpmCols, _rpmPos, _rpmFill;
    private int _pairsSinceStart, _pairsSinceWarmup;
    private string? _promotedTuneId;
    private long _promotedAtMs;
    private double? _coolEma, _coreEma;
    private double _hourFullS, _hourPrudentS, _hourLiteS, _hourCurvesS;
    private long _prevActiveStepMs = long.MinValue;
    private string _levelCountsLine = "";
    private long _levelCountsLogMs = long.MinValue;
    private long _hourStaleBase = -1;
    private bool _quietActive, _quietInfeasible;
    private double? _quietEffCap;
    private long _quietUntil;
    private bool _clockJumpLogged;
    private SmartTrustSnapshot _trust = new();
    private SmartDayOneDto? _dayOne;
    private SmartModel? _modelInForce;
    public Action<SmartModel, string>? OnSmartModel;
    private SmartModel? _lastPushedModel;
    private int _mergePending;
    private readonly object _learnLock = new();
    private readonly Dictionary<string, long> _mergeEmitAt = new(StringComparer.Ordinal);
    private int _connectCheck;
    private string _learnerKey = "";
    private Learner? _learner;
    private readonly LearnSampleBuilder _learnBuilder = new();
    private readonly List<LearnRow> _learnRows = new();
    private LearnContext? _learnCtx;
    private Built? _learnCtxFor;
    private long _learnAppliedSeen;
    private bool _learnDisc = true;
    private readonly Queue<long> _learnExc = new();
    private long _learnExcLogMs = long.MinValue / 2;
    private bool _learnOff;
    private string _learnState = "off", _learnWhy = "noModel";
    private string _prevLearnRunState = "off";
    private readonly Queue<double> _learnMs = new();
    private long _tzClearedMs = long.MinValue;
    private long _lastStepEpoch = long.MinValue, _lastStepMono = long.MinValue;
    private string _learnerLineage = "";
    private (string key, long lineage, LearnRunState run)? _restoreRun;
    internal static bool LegacyLearnerKeyForTests;

    /// <summary>
    /// A null sentinel provider becomes a lambda returning null, so `StepBody` can call
    /// `_sentinel()` unconditionally; null options become defaults.
    /// </summary>
    public Conductor(Recorder recorder, Func<SentinelReportDto?> sentinelReport, ConductorOptions? options = null)
    {
        _rec = recorder ?? throw new ArgumentNullException(nameof(recorder));
        _sentinel = sentinelReport ?? (() => null);
        _opt = options ?? new ConductorOptions();
    }

    public SmartReportDto Report => _report;
    public TordeMexConfig? ConfigInForce => _latest?.Cfg;

    public PlanOutcome? Plan => _plan;
    public string State => _state;
    /// <summary>
    /// `Interlocked.Read` keeps the 64-bit read from tearing on 32-bit runtimes.
    /// </summary>
    public long PlanSeq => Interlocked.Read(ref _planSeq);

    /// <summary>
    /// Public config provider: park the candidate; the task adopts it at its next
    /// checkpoint. Takes NO lock, validates nothing new, applies no fan writes.
    /// </summary>
    public void SetConfig(TordeMexConfig cfg, IReadOnlyList<string> owned) => SetConfig(cfg, owned, 0);

    public void SetConfig(TordeMexConfig cfg, IReadOnlyList<string> owned, long configSeq)
    {
        // A null config becomes an empty one and a null owner list becomes empty; `ToList` takes a
        // copy, so later changes to the caller's list don't reach the worker.
        var p = new Parked { Cfg = MergeModel(cfg ?? new TordeMexConfig(), true), Owned = owned?.ToList() ?? new(), ConfigSeq = configSeq };
        _latest = p;
        // A later call before the next step overwrites this slot, so only the most recent
        // candidate is adopted.
        Volatile.Write(ref _parked, p);
    }

    public void OnResume() => Interlocked.Exchange(ref _resumePending, 1);

    public void Reset() => Interlocked.Exchange(ref _resetPending, 1);

    // -------- lifecycle --------

    public void Start()
    {
        // In manual mode `Start` is a no-op and the caller must drive `Step` itself.
        if (_opt.Manual) return;
        lock (_life)
        {
            // A second `Start` while a task reference is held does nothing.
            if (_task != null) return;
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            _task = Task.Run(async () =>
            {
                // The period is floored at 100 ms; for example, a `PeriodMs` of 20 ticks every 100
                // ms.
                using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(Math.Max(100, _opt.PeriodMs)));
                try
                {
                    // Runs one step at once, so the first plan doesn't wait a whole period.
                    Step(Clock.NowMs);
                    // `PeriodicTimer` coalesces ticks missed while a step runs long, so slow steps
                    // never queue up back-to-back; cancellation ends the loop through
                    // `OperationCanceledException`.
                    while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                        Step(Clock.NowMs);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    // Any other exception ends the loop; logging is wrapped as well, so the task
                    // still completes without rethrowing.
                    try { Log.Error($"Smart: the Conductor task ended on an error: {ex.Message}"); } catch { }
                }
            });
        }
        Log.Info("Smart: Conductor started (trial / active; every 2 s, 50 ms time box)");
    }

    public void Stop(int waitMs = 500)
    {
        Task? task;
        CancellationTokenSource? cts;
        lock (_life)
        {
            // The references are taken and `_task` is cleared under the lock, so a following
            // `Start` can create a new task while cancelling and waiting happen outside it.
            task = _task;
            cts = _cts;
            _task = null;
        }
        try { cts?.Cancel(); } catch { }
        // The wait is bounded by `waitMs`, so a step still in progress may keep running after
        // `Stop` returns.
        try { task?.Wait(Math.Max(0, waitMs)); } catch { }
    }

    public void Dispose() => Stop();

    private long EpochAt(long nowMs)
    {
        // Before any row has been seen, wall time comes from the `EpochNow` option or else the
        // system UTC clock.
        if (!_haveLast) return _opt.EpochNow?.Invoke() ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // After that, the last row's wall time is extrapolated by the monotonic time elapsed since
        // it; for example, a row epoch of 1 000 000 at nowMs 50 000 gives 1 002 000 at nowMs 52
        // 000.
        return _lastRowEpochMs + (nowMs - _lastRowNowMs);
    }

    // -------- build --------

    private static Built BuildFor(Parked p)
    {
        // Static and touching no conductor state, so `PlanScenario` can call it from a caller
        // thread while a step runs.
        var sw = Stopwatch.StartNew();
        var norm = SmartPolicy.Normalize(p.Cfg.Smart);
        var map = RoleMaps.Build(p.Cfg, norm.Config, p.Owned);
        // A too-new smart block is treated as an unusable model with no reason string.
        var (usable, why) = norm.TooNew ? (false, (string?)null) : SmartPolicy.ModelUsable(norm.Config, map);
        var basePriors = PlantModel.Priors(p.Cfg, map);
        // Model-derived priors replace the base priors only when the model is usable.
        var priors = usable ? PlantModel.PriorsWith(basePriors, norm.Config.Model) : basePriors;
        var tables = PlantTables.Build(map, priors);
        var b = new Built
        {
            Cfg = p.Cfg, Norm = norm, Map = map, Priors = priors, Tables = tables, Owned = p.Owned,
            OwnedSet = new HashSet<string>(p.Owned, StringComparer.Ordinal), BuildMs = sw.Elapsed.TotalMilliseconds,
            Model = norm.TooNew ? null : norm.Config.Model,
            ModelUsable = usable, ModelWhy = why,
        };
        // A too-new block gets empty active tables that carry only the config sequence.
        b.Active = norm.TooNew ? new ActiveTables() { ConfigSeq = p.ConfigSeq } : BuildActiveTables(p.Cfg, map, tables, p.ConfigSeq);
        return b;
    }

    // -------- PlanScenario (Smart_Methodology §6.4) --------

    /// <summary>
    /// The diagnosis surface: re-solves the plan from an explicit scenario against the latest
    /// config, reusing the built tables when they match it. It mutates no conductor state and
    /// emits no fan write. Returns null with an error when there is no config, the smart block
    /// is too new, or the solve overran its deadline.
    /// </summary>
    public SmartPlanDto? PlanScenario(SmartPlanScenario scenario, double timeoutMs, out string? error)
    {
        error = null;
        var latest = _latest;
        if (latest == null) { error = "no config"; return null; }
        Built? built = _built;
        // The worker's build is reused only when it was made from this exact config instance;
        // otherwise a private build is made and discarded, leaving `_built` untouched.
        if (built == null || !ReferenceEquals(built.Cfg, latest.Cfg)) built = BuildFor(latest);
        if (built.Norm.TooNew) { error = "smart block too new"; return null; }
        // A null scenario is replaced by a default one.
        var input = Planner.ScenarioToInput(built.Tables, built.Cfg, built.Norm.Config,
            scenario ?? new SmartPlanScenario(), timeoutMs, null);
        var outcome = Planner.Solve(built.Tables, input);
        if (outcome.Overrun) { error = "timeout"; return null; }
        return outcome.Dto;
    }

    // -------- step --------

    public void Step(long nowMs)
    {
        // Events and emissions are buffered so their callbacks run after the lock is released and
        // cannot stall or break the step.
        var events = new List<SmartEvent>();
        var learnEmissions = new List<(SmartModel model, string id)>();
        lock (_gate)
        {
            // Per-step timing and overrun flags start from zero, so each step is judged alone.
            _stepIndex++;
            _stepPlannerOverrun = false;
            _stepBuildMs = 0;
            _stepLearnMs = 0;
            var stepSw = Stopwatch.StartNew();
            try
            {
                StepBody(nowMs, events, learnEmissions);
                // Time spent on config builds and learning is subtracted, and steps where the
                // planner itself overran are not counted; for example, with a 50 ms box, an 80 ms
                // step that spent 40 ms building counts 40 ms and is not an overrun.
                if (stepSw.Elapsed.TotalMilliseconds - _stepBuildMs - _stepLearnMs > _opt.TimeBoxMs && !_stepPlannerOverrun)
                {
                    _hourOverruns++;
                    _ovrTimes.Enqueue(nowMs);
                    Prune(_ovrTimes, nowMs);
                    if (_ovrTimes.Count >= BreakerOverruns)
                    {
                        OpenBreaker("overruns", _ovrTimes.Count,
                            $"{_ovrTimes.Count} step overruns in 10 min", EpochAt(nowMs), events);
                        _actuation = SmartActuation.None;
                    }
                }
            }
            catch (Exception e)
            {
                OnException(nowMs, e, events);
                // If even the fallback publication fails, the previous report stays in force.
                try { PublishFallbackAfterError(nowMs); } catch { /* keep the previous publication */ }
            }
        }
        foreach (var ev in events)
            try { OnEvent?.Invoke(ev); } catch (Exception ex) { Log.Warn($"Smart: event callback failed: {ex.Message}"); }
        foreach (var (model, id) in learnEmissions)
            try { OnSmartModel?.Invoke(model, id); }
            catch (Exception ex) { Log.Warn($"Smart: smartModel callback failed: {ex.Message}"); }
    }

    private void StepBody(long nowMs, List<SmartEvent> events, List<(SmartModel model, string modelId)> emissions)
    {
        long epochMs = EpochAt(nowMs);
        // The exchange takes the newest park atomically, so a concurrent `SetConfig` is either
        // taken now or seen next step; with none parked, a held-back candidate is retried.
        var parked = Interlocked.Exchange(ref _parked, null) ?? _retry;   // park at the checkpoint
        if (parked != null)
        {
            _retry = parked;
            var sw = Stopwatch.StartNew();
            ApplyParked(parked, nowMs, epochMs, events);
            _stepBuildMs = sw.Elapsed.TotalMilliseconds;
            _retry = null;
        }
        if (Interlocked.Exchange(ref _resumePending, 0) == 1)
        {
            // Resume clears the filters and marks a learning discontinuity, then restarts warm-up.
            ResetFilters(); _learnDisc = true; Warmup(nowMs, "resume");
        }
        if (Interlocked.Exchange(ref _resetPending, 0) == 1)
        {
            // A reset clears the filters, classifiers, residual statistics, monitors and
            // detectors, closes an open breaker and empties both breaker counters before
            // restarting warm-up.
            ResetFilters();
            _cpuPlateau.Reset(); _gpuPlateau.Reset();
            _cpuCls.Reset(); _gpuCls.Reset();
            _resCoolant.N = 0; _resCoolant.Sum = 0; _resCoolant.SumSq = 0; _resCoolant.Last = null;
            _resCore.N = 0; _resCore.Sum = 0; _resCore.SumSq = 0; _resCore.Last = null;
            _residualQ.Clear();
            ResetMonitors(true);
            foreach (var d in _cycles.Values) d.Reset();
            _beat.Reset(); _probe.Reset();
            if (_breakerOpen) CloseBreaker("reset", "smartReset", nowMs, epochMs, events);
            _learnDisc = true; _excTimes.Clear(); _ovrTimes.Clear();
            Warmup(nowMs, "reset");
        }

        var built = _built;
        // Rows are read even without a build, so the row cursor keeps advancing.
        ReadRows(built, nowMs);
        var sentinel = _sentinel();
        if (built != null)
        {
            var fp = RoleMap.FingerprintOf(built.Map.GroupsJson, SensorIds(sentinel));
            // The first fingerprint is only recorded; a later change restarts warm-up in trial or
            // active run mode and resets the monitors.
            if (_fingerprint != "" && fp != _fingerprint)
            {
                if (_runMode is "trial" or "active") Warmup(nowMs, "config change");
                ResetMonitors(false);
            }
            _fingerprint = fp;
        }
        // Without a build, a default config supplies the lookups below.
        var config = built?.Norm.Config ?? new SmartConfig();
        QuietStep(built, nowMs, epochMs);

        // 95 °C is the fallback when the config gives no CPU maximum.
        var tMax = config.Components?.Cpu?.TjmaxC ?? 95.0;
        double? tctl = KindOk("tctl"), coolant = KindOk("coolant"), gpuCore = KindOk("gpuCore");
        var (pcpu, pcpuSrc) = CpuPower(built, nowMs, tctl, coolant);
        var (pgpu, pgpuSrc) = GpuPower(nowMs);
        double tSec = nowMs / 1000.0;
        _cpuCls.Step(tSec, pcpu, tctl, _cpuPlateau.ObsW, tMax, false);
        // GPU power is passed as null when its source is "none", so the classifier does not treat
        // the placeholder as a reading.
        _gpuCls.Step(tSec, pgpuSrc == "none" ? null : pgpu, gpuCore, _gpuPlateau.ObsW, tMax, true);
        var (tAmb, ambSrc) = Ambient(config);

        string state; string? pausedBy = null;
        bool breaker = _breakerOpen;
        // Conditions are checked in priority order: no build, too-new block, off run mode and open
        // breaker each win before pause, warm-up and run mode are looked at.
        if (built == null) state = "off";
        else if (built.Norm.TooNew) state = "tooNew";
        else if (built.Norm.RunMode == "off") state = "off";
        else if (breaker) state = "fallback";
        else
        {
            pausedBy = PausedBy(built, nowMs);
            state = pausedBy != null ? "paused"
                : nowMs < _warmupUntilMs ? "warmup"
                : _runMode == "active" ? "active" : "trial";
        }
        if (state == "paused")
        {
            // The pause start is kept from the first paused step, and the pause epoch advances on
            // every paused step.
            var since = _pausedSinceMs ?? nowMs; _pausedSinceMs = since;
            _pauseEpoch++;
        }
        else if (_pausedSinceMs != null)
        {
            var since = _pausedSinceMs.Value; _pausedSinceMs = null;
            // Leaving a long pause restarts warm-up, and the state reported this step becomes
            // warmup in place of trial or active.
            if (nowMs - since > PauseWarmupAfterMs && state is "trial" or "active" or "warmup")
            {
                Warmup(nowMs, "after pause");
                if (state is "trial" or "active") state = "warmup";
            }
        }
        _prevState = _state; _state = state; _pausedBy = pausedBy;

        // Uses the raw sensor values plus the current trims; `sustState` below carries the
        // smoothed ones.
        var state2 = new PlantState
        {
            PCpuW = pcpu ?? 0, PGpuW = pgpu ?? 0, TAmbC = tAmb, CoolantNowC = coolant, GpuCoreNowC = gpuCore,
            TrimCoolantK = _trimCoolant.PlanValueK(_cusumCoolant.State, nowMs),
            TrimGpuK = _trimGpu.PlanValueK(_cusumGpu.State, nowMs),
        };
        bool solve = built != null && state is "trial" or "warmup" or "active";
        if (solve)
        {
            // The solve works from smoothed coolant and GPU-core readings, not the instantaneous
            // ones.
            var (sCoolant, sGpuCore) = MeasEma(nowMs, coolant, gpuCore);
            var sustState = new PlantState
            {
                PCpuW = pcpu ?? 0, PGpuW = pgpu ?? 0, TAmbC = tAmb,
                CoolantNowC = sCoolant, GpuCoreNowC = sGpuCore,
                TrimCoolantK = state2.TrimCoolantK, TrimGpuK = state2.TrimGpuK,
                PCpuT60W = _cpuSus.Value is double sc && pcpu is double pc ? Math.Max(pc, sc) : null,
                PGpuT60W = _gpuSus.Value is double sg && pgpu is double pg && pgpuSrc != "none"
                    ? Math.Max(pg, sg) : null,
            };
            SolveStep(built, nowMs, epochMs, sustState, state2, config, pcpuSrc, pgpuSrc, sentinel, events);
            // A breaker opened during this solve turns the step into fallback, and that state is
            // passed to `ActiveStep` and to the report.
            if (_breakerOpen && !breaker)
            {
                state = "fallback"; _state = state;
                pausedBy = null; _pausedBy = null;
            }
        }
        else if (built != null && state != "tooNew")
            _actual = EvaluateActualNow(built, state2);
        // Residual pairing runs on every step, whether or not a solve took place.
        PairResiduals(nowMs, epochMs, events);
        if (solve) ActiveStep(built, nowMs, epochMs, state, _plan, sentinel, pcpuSrc, pgpuSrc, events);
        else
        {
            _actuation = SmartActuation.None;
            // Each gate loses its rank and allowed-since marks and records why Smart is outside an
            // acting state.
            foreach (var gs in _gates.Values) { gs.Rank = 0; Array.Clear(gs.AllowedSince); gs.Why = OutsideWhy(state); }
        }
        var swLearn = Stopwatch.StartNew();
        LearnStep(built, nowMs, epochMs, state, sentinel, events, emissions);
        // Learning time is measured separately so it can be left out of the overrun check.
        _stepLearnMs = swLearn.Elapsed.TotalMilliseconds;
        // `_built` is read again so the report describes whatever build is current after learning.
        built = _built;
        _report = BuildReport(built, nowMs, epochMs, state, pausedBy, state2, pcpuSrc, pgpuSrc, ambSrc, sentinel);
        Hourly(nowMs, state);
    }

    private void Warmup(long nowMs, string why)
    {
        // Warm-up always runs the full span from now, so a new trigger during warm-up extends it.
        _warmupUntilMs = nowMs + WarmupMs;
        _pairsSinceWarmup = 0;
        // The warm-up log line is written only in trial or active run mode.
        if (_runMode is "trial" or "active") Log.Info($"Smart: warm-up 90 s ({why})");
    }

    private void ResetFilters()
    {
        _cpuEma.Reset(); _gpuEma.Reset(); _ambient.Reset();
        // Clearing these epochs makes the sensor-validity floors start over from the next rows.
        _cpuOkMs = _gpuOkMs = _firstRowMs = null;
        ResetActiveRows();
    }
}
