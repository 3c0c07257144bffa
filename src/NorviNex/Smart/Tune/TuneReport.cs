/*
 * Defines the full report of one tune run as a mutable JSON shape: identity and timing, outcome
 * and optional abort, rig and thresholds, the trace, fit and model, acceptance, and later analysis
 * sections. Every string, collection and nested part not marked nullable starts as a new instance
 * or empty string, so a fresh report has no nulls there, and neither does one read from JSON that
 * omits them.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NorviNex.Smart.Tune;

public sealed class TuneReportDto
{
    public int V { get; set; } = 1;
    public string TuneId { get; set; } = "";
    public string Kind { get; set; } = "standard";
    public string EngineVersion { get; set; } = "";
    public bool Drill { get; set; }
    public bool AllowBusy { get; set; }
    public long StartedAtMs { get; set; }
    public long EndedAtMs { get; set; }
    public double DurationS { get; set; }
    public string Outcome { get; set; } = "completed";
    public TuneAbortDto? Abort { get; set; }
    public TuneRigDto Rig { get; set; } = new();
    public TuneThresholdsDto Thresholds { get; set; } = new();
    public string Fingerprint { get; set; } = "";
    public string ConfigHash { get; set; } = "";
    public Dictionary<string, double?> Baseline { get; set; } = new();
    public TunePlateauDto Plateau { get; set; } = new();
    public List<TuneReportPhaseDto> Phases { get; set; } = new();
    public TuneTraceDto Trace { get; set; } = new();
    public TuneFitDto? Fit { get; set; }
    public SmartModel? Model { get; set; }
    public bool Accepted { get; set; }
    public string Confidence { get; set; } = "none";
    public List<string> RejectReasons { get; set; } = new();
    public TuneVerifyDto? Verify { get; set; }
    public TuneReplayDto? Replay { get; set; }
    public List<TuneScenarioDto> Scenarios { get; set; } = new();
    public List<TuneLearnedCodeDto> Learned { get; set; } = new();
    public TuneHeadlineDto? Headline { get; set; }
    public TuneQuickDto? Quick { get; set; }
    /// <summary>
    /// Whea and Shell are typed object, so System.Text.Json writes whatever runtime value is stored
    /// and reads them back as JsonElement.
    /// </summary>
    public object? Whea { get; set; }
    public object? Shell { get; set; }
    public string? Decision { get; set; }
    public long DecidedAtMs { get; set; }

    /// <summary>
    /// Only this property is skipped when null; other null members such as Abort or Fit are written
    /// as null under default serializer options.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TuneRdwLinearityDto? RdwLinearity { get; set; }
}
