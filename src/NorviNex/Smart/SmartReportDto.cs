/*
 * Defines the JSON shapes of the smart cooling report and its parts, plus the plan, scenario and
 * event records that go with it. Three static methods act on the top-level report. Initial builds
 * an empty report with one component entry per policy key. AtServe works out the clock-dependent
 * fields at the moment a stored report is handed out, and ForFailsafe turns a report into a paused
 * copy. Both return shallow copies made with MemberwiseClone, so nested objects and collections
 * stay shared with the source. Code that needs to change them must assign new instances rather
 * than edit the shared ones.
 */
using System.Text.Json.Serialization;

namespace NorviNex.Smart;

public sealed class SmartReasonArgsDto
{
    /// <summary>
    /// WhenWritingNull drops each of these four from the JSON while it is null, so unset arguments
    /// are omitted rather than written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? Meas { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? Target { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? Pred { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Cap { get; set; }
}

public sealed class SmartRingDto
{
    public string Side { get; set; } = "push";
    public string Header { get; set; } = "";
    public double? PlanPct { get; set; }
    public double? Rpm { get; set; }
    public double? QNorm { get; set; }
}

public sealed class SmartDuoDto
{
    public string Mode { get; set; } = "single";
    public string? Strong { get; set; }
    public string State { get; set; } = "sameHeader";
    public double? RCap { get; set; }
    public double? KappaPull { get; set; }
    public string? KappaState { get; set; }
    /// <summary>
    /// Starts empty, not null. The Find call in SmartWire.MergeApplied still guards against null
    /// because a deserialized or assigned list can be null.
    /// </summary>
    public List<SmartRingDto> Rings { get; set; } = new();
    public string? LiftedBy { get; set; }

    /// <summary>
    /// The shallow copy shares Rings with the source. MergeApplied clones before setting LiftedBy,
    /// so the report held elsewhere keeps its own value.
    /// </summary>
    internal SmartDuoDto CloneShallow() => (SmartDuoDto)MemberwiseClone();
}

public sealed class SmartGroupPlanDto
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "air";
    public Dictionary<string, double> Duties { get; set; } = new();
    public Dictionary<string, double> Rpm { get; set; } = new();
    public int X { get; set; }
    public double Dba { get; set; }
    public double FloorPct { get; set; }
    public double CapPct { get; set; }
    public string? CapBy { get; set; }
    public bool Fixed { get; set; }
    public string? FixedWhy { get; set; }
    public SmartDuoDto? Duo { get; set; }
    public double? PriceKPerDb { get; set; }
    public string Reason { get; set; } = "quiet";
    /// <summary>
    /// Always has an instance by default. Its own members are individually left out of the JSON
    /// when null.
    /// </summary>
    public SmartReasonArgsDto Args { get; set; } = new();
}

public sealed class SmartComponentPlanDto
{
    public bool Available { get; set; }
    public string State { get; set; } = "ignored";
    public double? Pred { get; set; }
    public double? Pred60 { get; set; }
    public double? CeilingEff { get; set; }
    public string? Why { get; set; }
}

public sealed class SmartCheapestDto
{
    public string Group { get; set; } = "";
    public string Component { get; set; } = "";
    public int StepPct { get; set; }
    /// <summary>
    /// JsonPropertyName fixes the JSON keys as "dK" and "dDb" whatever naming policy the serializer
    /// uses.
    /// </summary>
    [JsonPropertyName("dK")] public double DK { get; set; }
    [JsonPropertyName("dDb")] public double DDb { get; set; }
}

public sealed class SmartPressureDto
{
    public double PcPa { get; set; }
    public double Balance { get; set; }
    public double IntakeCfm { get; set; }
    public double ExhaustCfm { get; set; }
}

public sealed class SmartPlanDto
{
    public double Dba { get; set; }
    public double? CapDb { get; set; }
    public List<SmartGroupPlanDto> Groups { get; set; } = new();
    public Dictionary<string, SmartComponentPlanDto> Components { get; set; } = new();
    public SmartCheapestDto? Cheapest { get; set; }
    /// <summary>
    /// Unlike the report's own Pressure, this one is non-null by default, so a plan always
    /// serializes a pressure object.
    /// </summary>
    public SmartPressureDto Pressure { get; set; } = new();
    public int Evals { get; set; }
    public bool Overrun { get; set; }
}

public sealed class SmartPlanScenario
{
    public double TAmbC { get; set; } = 24d;
    public Dictionary<string, FixedKnob> Fixed { get; set; } = new();
    public double PCpuW { get; set; }
    public double PGpuW { get; set; }
    public double? CoolantNowC { get; set; }
    public double? GpuCoreNowC { get; set; }
    public double? CeilingC { get; set; }
    public string? Character { get; set; }
    public double? TrimCoolantK { get; set; }
    public double? TrimGpuK { get; set; }
    public SmartScenarioLimiter Limiter { get; set; } = new();
    public double? PCpuT60W { get; set; }
    public double? PGpuT60W { get; set; }
    /// <summary>
    /// Nullable so the key is omitted from the JSON entirely when no value was set, rather than
    /// written as false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? Quiet { get; set; }
}

public sealed class SmartScenarioLimiter
{
    public string Cpu { get; set; } = "unknown";
    public string Gpu { get; set; } = "unknown";
}

public sealed class SmartFaultDto
{
    public string Reason { get; set; } = "";
    public string Detail { get; set; } = "";
    public long SinceMs { get; set; }
    public int Count { get; set; }
}

public sealed class SmartStatsDto
{
    public long Plans { get; set; }
    public double P50Ms { get; set; }
    public double P99Ms { get; set; }
    public double MaxMs { get; set; }
    public int Overruns { get; set; }
    public int Exceptions { get; set; }
}

public sealed class SmartAmbientDto
{
    public double C { get; set; } = 24d;
    public string Source { get; set; } = "prior";
    public long? AnchoredAtMs { get; set; }
}

public sealed class SmartPowerDto
{
    public double? CpuW { get; set; }
    public string CpuSource { get; set; } = "none";
    public double? GpuW { get; set; }
    public string GpuSource { get; set; } = "none";
    public double? CpuFiltW { get; set; }
    public double? GpuFiltW { get; set; }
}

public sealed class SmartDbaDto
{
    public double? Plan { get; set; }
    public double? Actual { get; set; }
    public double? Cap { get; set; }
    public string? CapBy { get; set; }
}

public sealed class SmartLimiterDto
{
    public string Cpu { get; set; } = "unknown";
    public string Gpu { get; set; } = "unknown";
    public double? PptObsW { get; set; }
    public double? GpuMaxObsW { get; set; }
}

public sealed class SmartEnvelopeDto
{
    public double? CpuMaxW { get; set; }
    public double? GpuMaxW { get; set; }
}

public sealed class SmartComponentDto
{
    public bool Available { get; set; }
    /// <summary>
    /// Defaults to true, unlike Available, so a freshly made component reads as linked but not
    /// available.
    /// </summary>
    public bool Linked { get; set; } = true;
    public string State { get; set; } = "ignored";
    public string? SensorId { get; set; }
    public double? Meas { get; set; }
    public double? Pred { get; set; }
    public double? Pred60 { get; set; }
    public double? PredActual { get; set; }
    public double? Ceiling { get; set; }
    public double? CeilingEff { get; set; }
    public double? Margin { get; set; }
    public string? Why { get; set; }
}

public sealed class SmartGroupDto
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "air";
    public List<string> Zones { get; set; } = new();
    public string Role { get; set; } = "mixed";
    public List<string> Headers { get; set; } = new();
    public Dictionary<string, double> Duties { get; set; } = new();
    public Dictionary<string, double> Rpm { get; set; } = new();
    /// <summary>
    /// Values are nullable, so a header can be listed with no measured speed while Rpm still holds
    /// a planned number for it.
    /// </summary>
    public Dictionary<string, double?> RpmActual { get; set; } = new();
    public double? PlanPct { get; set; }
    public double? ActualPct { get; set; }
    public double FloorPct { get; set; }
    public double CapPct { get; set; }
    public string? CapBy { get; set; }
    /// <summary>
    /// Defaults to 1, not 0, for a group built without an explicit value.
    /// </summary>
    public int DeadbandX { get; set; } = 1;
    public string Reason { get; set; } = "quiet";
    public string LimitCycle { get; set; } = "none";
    public double? DbaPlan { get; set; }
    public double? DbaActual { get; set; }
    public SmartReasonArgsDto Args { get; set; } = new();
    public bool Fixed { get; set; }
    public string? FixedWhy { get; set; }
    public SmartDuoDto? Duo { get; set; }
    public double? PriceKPerDb { get; set; }
    public string? Level { get; set; }

    /// <summary>
    /// The copy shares Duo, the dictionaries and the lists with this group. MergeApplied replaces
    /// Duo on the copy instead of changing the shared one.
    /// </summary>
    internal SmartGroupDto CloneShallow() => (SmartGroupDto)MemberwiseClone();
}

public sealed class SmartChannelAppliedDto
{
    public string Level { get; set; } = "curves";
    public string? Why { get; set; }
    public double? CurvePct { get; set; }
    public double? SmartPct { get; set; }
    public double FloorPct { get; set; }
    public double? FinalPct { get; set; }
    public bool RiseLimited { get; set; }
}

public sealed class SmartChannelDto
{
    public string Group { get; set; } = "";
    public string Level { get; set; } = "curves";
    public double? PlanPct { get; set; }
    public double? ActualPct { get; set; }
    public string Reason { get; set; } = "trial";
    public string? Why { get; set; }
    public double? LiteOffsetPct { get; set; }
    public double? BeatOffsetRpm { get; set; }
    public SmartChannelAppliedDto? Applied { get; set; }
}

public sealed class SmartDayOneDto
{
    public bool Active { get; set; }
    public long UntilMs { get; set; }
    public bool Waiting { get; set; }
    public int Pairs { get; set; }
    public string TuneId { get; set; } = "";
    /// <summary>
    /// A new day-one record expects 300 pairs until something sets another count.
    /// </summary>
    public int NeedPairs { get; set; } = 300;
}

public sealed class SmartActiveDto
{
    public string Level { get; set; } = "curves";
    public string ActiveLevel { get; set; } = "auto";
    public long PromotedAtMs { get; set; }
    public SmartDayOneDto DayOne { get; set; } = new();
}

public sealed class SmartCusumNodeDto
{
    public string State { get; set; } = "none";
    public double GPos { get; set; }
    public double GNeg { get; set; }
    public double K { get; set; }
    public double H { get; set; }
    public int Pairs { get; set; }
    public double? AlarmMeanK { get; set; }
}

public sealed class SmartCusumDto
{
    public SmartCusumNodeDto? Coolant { get; set; }
    public SmartCusumNodeDto? GpuCore { get; set; }
}

public sealed class SmartTrimDto
{
    public double CoolantK { get; set; }
    public double GpuK { get; set; }
    public bool CoolantClamped { get; set; }
    public bool GpuClamped { get; set; }
}

public sealed class SmartResidualNodeDto
{
    public double? R60 { get; set; }
    public int N { get; set; }
    public double? Mean { get; set; }
    public double? Rms { get; set; }
}

public sealed class SmartResidualDto
{
    public long Seq { get; set; }
    public SmartResidualNodeDto? Coolant { get; set; }
    public SmartResidualNodeDto? GpuCore { get; set; }
}

public sealed class SmartModelRuntimeDto
{
    public string Confidence { get; set; } = "none";
    public string Source { get; set; } = "tune";
    public int Revision { get; set; }
    public long TunedAt { get; set; }
    public bool Usable { get; set; }
    public string? Why { get; set; }
}

public sealed class SmartLearnParamDto
{
    public double Value { get; set; }
    public double? Base { get; set; }
    public double? Pct { get; set; }
    public double? Proposal { get; set; }
    public double? Sigma { get; set; }
}

public sealed class SmartLearnHealthDto
{
    public bool Valid { get; set; }
    public double? GRefWPerK { get; set; }
    public double? RDwKPerW { get; set; }
    /// <summary>
    /// The explicit name pins the JSON key to "rGRefKPerW", independent of any naming policy.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("rGRefKPerW")]
    public double? RGRefKPerW { get; set; }
    public double? TAmbC { get; set; }
    public double? PumpRatio { get; set; }
    public double? PumpRpmAtDuty { get; set; }
    public Dictionary<string, double> FanRatio { get; set; } = new();
    public Dictionary<string, double> FanRpmAt60 { get; set; } = new();
}

public sealed class SmartLearnRuntimeDto
{
    public string State { get; set; } = "off";
    public string? Why { get; set; }
    public int Revision { get; set; }
    public long Epoch { get; set; }
    public bool NewerUnsent { get; set; }
    public long SamplesToday { get; set; }
    public long LastUpdateMs { get; set; }
    public long DayCount { get; set; }
    public Dictionary<string, SmartLearnParamDto> Params { get; set; } = new();
    public List<string> Frozen { get; set; } = new();
    public List<SmartModelFinding> Findings { get; set; } = new();
    public SmartLearnHealthDto Health { get; set; } = new();
    public bool WitnessQualified { get; set; }
    public SmartModelRelearn? Relearn { get; set; }
    public double CoolantTargetShiftK { get; set; }
}


public sealed class SmartQuietRuntimeDto
{
    public bool Enabled { get; set; }
    public bool Active { get; set; }
    /// <summary>
    /// The default window runs from 22:00 to 07:30, so it crosses midnight. These are plain strings
    /// here and are not parsed in this code.
    /// </summary>
    public string From { get; set; } = "22:00";
    public string To { get; set; } = "07:30";
    public double CapDba { get; set; }
    public double? EffectiveCapDba { get; set; }
    public bool CapInfeasible { get; set; }
    public long? UntilMs { get; set; }
    public long? NextMs { get; set; }
}

public sealed class SmartReportDto
{
    /// <summary>
    /// Stays 1 unless set, and is serialized with every report.
    /// </summary>
    public int Version { get; set; } = 1;
    public int ConfigVersion { get; set; }
    public string Mode { get; set; } = "off";
    public string State { get; set; } = "off";
    public string? PausedBy { get; set; }
    public string Confidence { get; set; } = "none";
    public string Fingerprint { get; set; } = "";
    public SmartFaultDto? Fault { get; set; }
    public SmartStatsDto Stats { get; set; } = new();
    public long WarmupLeftMs { get; set; }
    public bool Stale { get; set; }
    public long PlanSeq { get; set; }
    /// <summary>
    /// Filled in by AtServe from PlanNowMs at serve time. When PlanNowMs is null, a served copy
    /// keeps whatever value the stored report already held.
    /// </summary>
    public long? PlanAgeMs { get; set; }
    public long PlanAtMs { get; set; }
    /// <summary>
    /// Not serialized. It only feeds AtServe's plan-age calculation.
    /// </summary>
    [JsonIgnore] public long? PlanNowMs { get; set; }
    /// <summary>
    /// long.MinValue marks a report that was never built. AtServe returns such a report as it is,
    /// with no age or staleness computed.
    /// </summary>
    [JsonIgnore] public long BuiltAtMs { get; set; } = long.MinValue;
    /// <summary>
    /// Not serialized. AtServe turns it into WarmupLeftMs relative to the serving clock.
    /// </summary>
    [JsonIgnore] public long WarmupUntilMs { get; set; }
    public double? CapDba { get; set; }
    public string? CapSource { get; set; }
    public string? Warning { get; set; }
    public double CeilingC { get; set; } = 80d;
    public string Character { get; set; } = "balanced";
    public string CpuPolicy { get; set; } = "quiet";
    public double EngageBandC { get; set; } = 4d;
    public double LowBandK { get; set; } = 5d;
    public SmartAmbientDto Ambient { get; set; } = new();
    public SmartPowerDto Power { get; set; } = new();
    public SmartDbaDto Dba { get; set; } = new();
    public SmartLimiterDto Limiter { get; set; } = new();
    public SmartEnvelopeDto Envelope { get; set; } = new();
    public Dictionary<string, SmartComponentDto> Components { get; set; } = new();
    public List<SmartGroupDto> Groups { get; set; } = new();
    public Dictionary<string, SmartChannelDto> Channels { get; set; } = new();
    public SmartCheapestDto? Cheapest { get; set; }
    /// <summary>
    /// Nullable here, while the plan's Pressure is always present, so a report can carry no
    /// pressure data at all.
    /// </summary>
    public SmartPressureDto? Pressure { get; set; }
    public SmartResidualDto Residual { get; set; } = new();
    public SmartModelRuntimeDto? Model { get; set; }
    public string MapFingerprint { get; set; } = "";
    public SmartActiveDto? Active { get; set; }
    public double? Trust { get; set; }
    public List<string> TrustWhy { get; set; } = new();
    public SmartCusumDto? Cusum { get; set; }
    public SmartTrimDto? Trim { get; set; }
    public SmartLearnRuntimeDto? Learn { get; set; }
    public SmartQuietRuntimeDto? Quiet { get; set; }

    /// <summary>
    /// Every field keeps its default except Components, which gets one empty entry per key in
    /// SmartPolicy.ComponentKeys. State defaults to "off", so AtServe and ForFailsafe pass this
    /// report through untouched.
    /// </summary>
    public static SmartReportDto Initial()
    {
        SmartReportDto report = new();
        foreach (string key in SmartPolicy.ComponentKeys) report.Components[key] = new SmartComponentDto();
        return report;
    }

    /// <summary>
    /// Returns a copy whose age, warmup and staleness fields reflect nowMs. The stored report is
    /// never modified, so it can be served repeatedly at different times.
    /// </summary>
    public static SmartReportDto AtServe(SmartReportDto? r, long nowMs)
    {
        // A missing report is replaced by a fresh Initial one, never null.
        if (r == null) return Initial();
        // These cases return the same instance, not a copy. Never-built, off and too-new reports
        // have no clock-dependent values to refresh.
        if (r.BuiltAtMs == long.MinValue || r.State == "off" || r.State == "tooNew") return r;
        SmartReportDto copy = r.CloneShallow();
        // Clamped at 0 so a nowMs earlier than BuiltAtMs gives age 0 rather than a negative age.
        // The same clamp applies to plan age and warmup left.
        long buildAge = Math.Max(0, nowMs - r.BuiltAtMs);
        if (r.PlanNowMs is long planNow) copy.PlanAgeMs = Math.Max(0, nowMs - planNow);
        // For example, WarmupUntilMs 20000 and nowMs 15000 give 5000 left. Any state other than
        // warmup reports 0.
        copy.WarmupLeftMs = r.State == "warmup" ? Math.Max(0, r.WarmupUntilMs - nowMs) : 0;
        // Warmup counts as serving but not as driving. A warmup report can therefore only go stale
        // through build age, never through plan age.
        bool serving = r.State is "trial" or "active" or "warmup";
        bool drive = r.State is "trial" or "active";
        // "is not <= 6000" is true when PlanAgeMs is null or above 6000, so a driving report with
        // no plan age is stale. Example: BuiltAtMs 3000 and nowMs 10000 give a build age of 7000,
        // which is above 6000, so any serving state is stale.
        copy.Stale = (drive && copy.PlanAgeMs is not <= 6000) || (serving && buildAge > 6000);
        return copy;
    }

    /// <summary>The paused state for a Failsafe that touched this report: the build's activity replaced, the rest kept so the panel keeps its value.</summary>
    public static SmartReportDto ForFailsafe(SmartReportDto? r)
    {
        if (r == null) return Initial();
        // Returns the same instance without pausing, as AtServe does for these states.
        if (r.State is "off" or "tooNew") return r;
        SmartReportDto copy = r.CloneShallow();
        // Replaces only the activity fields. Plans, groups, channels and readings stay as built.
        copy.State = "paused";
        copy.PausedBy = "failsafe";
        // A later AtServe keeps this false, because "paused" is neither a serving nor a driving
        // state.
        copy.Stale = false;
        return copy;
    }

    /// <summary>
    /// Nested DTOs, dictionaries and lists are shared with this report. Only direct property
    /// assignments on the copy leave the original unchanged.
    /// </summary>
    internal SmartReportDto CloneShallow() => (SmartReportDto)MemberwiseClone();
}

public sealed class SmartEvent
{
    /// <summary>
    /// Defaults to "smart" for every new event, while Kind and Reason start empty.
    /// </summary>
    public string Event { get; set; } = "smart";
    public long? Id { get; set; }
    public long AtMs { get; set; }
    public string Kind { get; set; } = "";
    public string? Group { get; set; }
    public string Reason { get; set; } = "";
    public string Detail { get; set; } = "";
    public string? TuneId { get; set; }
}
