/*
 * Carries the inputs of the analysis pass and collects its results. AnalysisInput holds init-only
 * settings and fit data, plus a helper that turns fan RPM readings into plant-model flows through
 * a per-instance cache. AnalysisResult is a mutable record whose fields start at explicit "not
 * computed" defaults until the pass fills them.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace NorviNex.Smart.Tune;

/// <summary>
/// The inputs of the analysis pass, run once when the
/// tuning stages end.
/// </summary>
public sealed class AnalysisInput
{
    public FitData Data { get; init; } = new();
    public TuneSchedulePlan Plan { get; init; } = new();
    public double? RoomTempC { get; init; }
    public bool HardwareChanged { get; init; }
    public bool AllowBusy { get; init; }
    public bool Drill { get; init; }
    public SmartModel? ModelInForce { get; init; }
    public double? PptObsW { get; init; }
    public double? GpuMaxW { get; init; }
    public bool GpuLoaded { get; init; }
    public long TunedAtMs { get; init; }
    public bool StagesOnly { get; init; }
    public RoleMap Map { get; init; } = new();
    public TordeMexConfig Cfg { get; init; } = new();
    public SmartConfig Smart { get; init; } = new();
    public SmartPriors Base { get; init; } = new();
    public string Fingerprint { get; init; } = "";
    public string TuneId { get; init; } = "";
    public double DeadlineMs { get; init; } = 20000;
    public int MaxIter { get; init; } = 50;
    /// <summary>Request-scoped cache for solver predictions.</summary>
    public Dictionary<long, PlantModel.ActualFlows> FlowCache { get; init; } = new();
    /// <param name="rpm">hwId-indexed fan RPM, as the plant model takes it</param>
    public PlantModel.ActualFlows Flows(IReadOnlyDictionary<string, double> rpm)
    {
        // Values are written in Map.HeaderOrder order, so the array lines up index by index with
        // the ids passed to CachedFlows; an id missing from rpm counts as 0 rpm. For example,
        // HeaderOrder [a, b] and rpm {b: 900} give vals [0, 900].
        var ids = Map.HeaderOrder;
        var vals = new double[ids.Count];
        for (int i = 0; i < ids.Count; i++) vals[i] = rpm.TryGetValue(ids[i], out var v) ? v : 0;
        // FlowCache belongs to this input instance, so every Flows call on the same input shares
        // one cache.
        return TuneModel.CachedFlows(Map, ids, vals, FlowCache);
    }
}

public sealed class AnalysisResult
{
    public TuneTheta Theta = new();
    public TuneFitDto Fit = new();
    public SmartModel? Model;
    public bool Accepted;
    public bool CpuAccepted;
    public bool GpuAccepted;
    public bool GpuFitted;
    public double GHi;
    public double GLo;
    public double RadRpmHi;
    public double RadRpmLo;
    public double Ms;
    public string Confidence = "none";
    /// <summary>
    /// These arrays start empty rather than null, so callers can read Length or iterate before the
    /// pass fills them.
    /// </summary>
    public double[] PCoolant = Array.Empty<double>();
    public double[] PTctl = Array.Empty<double>();
    public double[] PCore = Array.Empty<double>();
    /// <summary>
    /// These two start at positive infinity, which compares greater than any finite value. The NaN
    /// fields below compare false against everything until they are set.
    /// </summary>
    public double CoolantSsHalf90 = double.PositiveInfinity;
    public double CoolantFullLoHalf90 = double.PositiveInfinity;
    public double RiseFullLo = double.NaN;
    public double TauLoS = double.NaN;
    public double BudgetK = double.NaN;
    public double ClaimHalf = double.NaN;
    /// <summary>Climate floor.</summary>
    public (double Dequiet, double Ahigh, double Bfan)? WitnessBand;
    /// <summary>TUNE §8.1 optional audit result.</summary>
    public TuneRdwLinearityDto? RdwLinearity;
    /// <summary>
    /// Starts empty, so an empty list means no reject reason was recorded.
    /// </summary>
    public List<string> RejectReasons = new();
    public TuneVerifyDto Verify = new();
    public TuneReplayDto Replay = new();
    public double KappaPull;
    public bool KappaPullFitted;
    /// <summary>TUNE §3.18: theta_G.</summary>
    public StageResult? A;
    /// <summary>TUNE §3.18: theta_C.</summary>
    public StageResult? R;
    /// <summary>TUNE §3.18: theta_F.</summary>
    public StageResult? B;
    public StageResult? ACov;
    public bool P3EarlyEnd;
    public bool TimedOut;
}
