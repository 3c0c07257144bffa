/*
 * Defines the nested parts of a tune report as plain mutable JSON classes: threshold limits, rig
 * layout, plateau power, per-phase records with load and fan values, the sampled trace, fit
 * results, verification and replay figures, scenarios, learned codes, the headline, the quick-run
 * result and a linearity ratio. Defaults come from property initializers, so a JSON object that
 * omits a property keeps the initializer value.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NorviNex.Smart.Tune;

/// <summary>
/// Each A1 default sits below its matching Hard default: coolant 50 against 55, hotspot and memory
/// 95 against 100; TctlThrottle 95 sits one under TctlHard 96. Changing one default without its
/// partner can close or invert that gap.
/// </summary>
public sealed class TuneThresholdsDto
{
    public double CoolantHard { get; set; } = 55.0;
    public double GpuCoreHard { get; set; } = 88.0;
    public double HotspotHard { get; set; } = 100.0;
    public double MemHard { get; set; } = 100.0;
    public double TctlHard { get; set; } = 96.0;
    public double TctlThrottle { get; set; } = 95.0;
    public double CoolantA1 { get; set; } = 50.0;
    public double HotspotA1 { get; set; } = 95.0;
    public double MemA1 { get; set; } = 95.0;
}

public sealed class TuneRigDto
{
    public List<TuneRigGroupDto> Groups { get; set; } = new();
    public List<string> Pumps { get; set; } = new();
    public Dictionary<string, string> Sensors { get; set; } = new();
}

public sealed class TuneRigGroupDto
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Role { get; set; } = "";
    public List<string> Headers { get; set; } = new();
    public string? Duo { get; set; }
}

public sealed class TunePlateauDto
{
    public double? CpuW { get; set; }
    public double? GpuW { get; set; }
    public string? CpuClass { get; set; }
}

public sealed class TuneReportPhaseDto
{
    public string Id { get; set; } = "";
    public double StartS { get; set; }
    public double EndS { get; set; }
    public bool Skipped { get; set; }
    public string? SkipWhy { get; set; }
    public List<string> Flags { get; set; } = new();
    public TunePhaseLoadDto Cpu { get; set; } = new();
    public TunePhaseLoadDto Gpu { get; set; } = new();
    /// <summary>
    /// Fan values are non-nullable doubles, so every entry must carry a number, unlike the report's
    /// Baseline, which allows null per key.
    /// </summary>
    public Dictionary<string, double> Fans { get; set; } = new();
}

public sealed class TunePhaseLoadDto
{
    /// <summary>
    /// Mode starts as "off" with all three wattages null, so a phase record whose Cpu or Gpu part
    /// is never set reports mode off and no wattages.
    /// </summary>
    public string Mode { get; set; } = "off";
    public double? TargetW { get; set; }
    public double? CapW { get; set; }
    public double? MeanW { get; set; }
}

public sealed class TuneTraceDto
{
    public long T0Ms { get; set; }
    public int Hz { get; set; } = 1;
    public List<string> Cols { get; set; } = new();
    /// <summary>
    /// Each row is an array of nullable doubles, so one missing sample can be null inside a row;
    /// nothing here checks a row's length against Cols.Count.
    /// </summary>
    public List<double?[]> Rows { get; set; } = new();
}

public sealed class TuneFitDto
{
    public TuneFitPartDto CpuLoop { get; set; } = new();
    public TuneFitPartDto Gpu { get; set; } = new();
}

public sealed class TuneFitPartDto
{
    /// <summary>
    /// Status starts as "skipped" with Cost null and empty metric maps, so a fit part that is never
    /// filled reports "skipped" rather than an empty string.
    /// </summary>
    public string Status { get; set; } = "skipped";
    public int Iterations { get; set; }
    public double? Cost { get; set; }
    public Dictionary<string, double> Rms { get; set; } = new();
    public Dictionary<string, double> Nrmse { get; set; } = new();
    public List<TuneCheckResultDto> Checks { get; set; } = new();
}

public sealed class TuneCheckResultDto
{
    public string Id { get; set; } = "";
    public bool Ok { get; set; }
    public double? Value { get; set; }
    public double? Limit { get; set; }
}

public sealed class TuneVerifyDto
{
    public string Plan { get; set; } = "priors";
    public Dictionary<string, double> Duties { get; set; } = new();
    public double? CoolantRmseK { get; set; }
    public double? GpuCoreRmseK { get; set; }
    public double? TctlRmseK { get; set; }
    public double? CoolantSsErrK { get; set; }
    public double? GpuCoreSsErrK { get; set; }
    public bool Prelim { get; set; }
}

public sealed class TuneReplayDto
{
    public Dictionary<string, double?> P2 { get; set; } = new();
    public Dictionary<string, double?> P5 { get; set; } = new();
}

public sealed class TuneScenarioDto
{
    public string Id { get; set; } = "";
    public double CpuW { get; set; }
    public double GpuW { get; set; }
    public double TAmbC { get; set; }
    public bool Approx { get; set; }
    public TuneScenarioSideDto Before { get; set; } = new();
    public TuneScenarioSideDto After { get; set; } = new();
    public TuneScenarioSideDto? Measured { get; set; }
    public TuneScenarioSideDto? Predicted { get; set; }
}

public sealed class TuneScenarioSideDto
{
    public Dictionary<string, double> Duties { get; set; } = new();
    public double? Dba { get; set; }
    public double? Cpu { get; set; }
    public double? Coolant { get; set; }
    public double? GpuCore { get; set; }
    public double? GpuHotspot { get; set; }
}

public sealed class TuneLearnedCodeDto
{
    public string Code { get; set; } = "";
    /// <summary>
    /// Args values are typed object, unlike TuneCheckDto.Args which allows null; System.Text.Json
    /// reads them back as JsonElement rather than their original types.
    /// </summary>
    public Dictionary<string, object> Args { get; set; } = new();
}

public sealed class TuneHeadlineDto
{
    public string Code { get; set; } = "optimal";
    public string? Scenario { get; set; }
    /// <summary>
    /// These explicit names keep "dDb" and "dK" on the wire whatever naming policy the serializer
    /// uses.
    /// </summary>
    [JsonPropertyName("dDb")]
    public double? DDb { get; set; }
    [JsonPropertyName("dK")]
    public double? DK { get; set; }
    public string? Component { get; set; }
    public double? CeilingC { get; set; }
}

public sealed class TuneQuickDto
{
    /// <summary>
    /// Outcome defaults to "needsFull"; the coolant bias and error figures are always present,
    /// while their GPU counterparts may be null.
    /// </summary>
    public string Outcome { get; set; } = "needsFull";
    public double BiasCoolantK { get; set; }
    public double? BiasGpuK { get; set; }
    public double TAmbC { get; set; }
    public double ECoolK { get; set; }
    public double? EGpuK { get; set; }
}

/// <summary>
/// Ratio is stored next to P2RdW and P8RdW rather than computed from them, so nothing in this class
/// keeps the three consistent.
/// </summary>
public sealed class TuneRdwLinearityDto
{
    [JsonPropertyName("p2RdW")]
    public double P2RdW { get; set; }
    [JsonPropertyName("p8RdW")]
    public double P8RdW { get; set; }
    public double Ratio { get; set; }
}
