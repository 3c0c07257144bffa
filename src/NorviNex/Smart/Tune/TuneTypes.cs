/*
 * Defines the JSON shapes a tune session exchanges: preflight checks and phase durations, the
 * begin result with its phase plan, lease status for the run and its helper, a family of events,
 * and the runtime snapshot with hold and last-run state. Events derive from TuneEvent, whose
 * abstract Event property gives each subclass a fixed name string, so the name follows the
 * concrete type and cannot be set. Omitted JSON properties keep their initializer defaults.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NorviNex.Smart.Tune;

/// <summary>
/// Level defaults to "block" and Source to "engine", so a check built without them carries those
/// values; Args values may be null.
/// </summary>
public sealed class TuneCheckDto
{
    public string Id { get; set; } = "";
    public bool Ok { get; set; }
    public string Level { get; set; } = "block";
    public string Source { get; set; } = "engine";
    public string Detail { get; set; } = "";
    public Dictionary<string, object?> Args { get; set; } = new();
}

public sealed class TunePhaseDurDto
{
    public string Id { get; set; } = "";
    public double DurS { get; set; }
}

/// <summary>
/// Ready and TotalS are stored, not derived from Checks and Phases, so whatever fills this object
/// has to keep them in step.
/// </summary>
public sealed class TunePreflightDto
{
    public bool Ready { get; set; }
    public double TotalS { get; set; }
    public List<TuneCheckDto> Checks { get; set; } = new();
    public List<TunePhaseDurDto> Phases { get; set; } = new();
}

public sealed class TunePhasePlanDto
{
    public string Id { get; set; } = "";
    public double StartS { get; set; }
    public double DurS { get; set; }
    public bool Skipped { get; set; }
    public string? SkipWhy { get; set; }
}

public sealed class TuneBeginResultDto
{
    public string TuneId { get; set; } = "";
    public long StartedAtMs { get; set; }
    public double TotalS { get; set; }
    public bool Drill { get; set; }
    public List<TunePhasePlanDto> Phases { get; set; } = new();
    public TuneThresholdsDto Thresholds { get; set; } = new();
}

public sealed class TuneLeaseResultDto
{
    public string State { get; set; } = "running";
    public string Phase { get; set; } = "";
    public int PhaseIndex { get; set; }
    /// <summary>
    /// A camel-case naming policy would write this property as "ts", so the attribute pins "tS", as
    /// on the other classes with a TS property.
    /// </summary>
    [JsonPropertyName("tS")]
    public double TS { get; set; }
    public double RemainingS { get; set; }
    public long LeaseUntilMs { get; set; }
}

public sealed class TuneLeaseHelperDto
{
    /// <summary>
    /// Alive defaults to true, so a helper record read from JSON without an "alive" field, or built
    /// without setting it, reports alive.
    /// </summary>
    public bool Alive { get; set; } = true;
    public long? StatusAgeMs { get; set; }
    public double? CpuDuty { get; set; }
    public double? GpuDuty { get; set; }
    public string? CpuMode { get; set; }
    public string? GpuMode { get; set; }
    public string? Err { get; set; }
}

/// <summary>
/// System.Text.Json by default writes only the declared type's members, so serializing a subclass
/// through a TuneEvent reference drops its own fields unless the runtime type is used; Event is
/// get-only, so it is written but never read back.
/// </summary>
public abstract class TuneEvent
{
    public long? Id { get; set; }
    public string TuneId { get; set; } = "";
    public abstract string Event { get; }
}

public sealed class TunePhaseEvent : TuneEvent
{
    public override string Event => "tunePhase";
    public int PhaseIndex { get; set; }
    public int PhaseCount { get; set; }
    public string Phase { get; set; } = "";
    public double StartS { get; set; }
    public double UntilS { get; set; }
    public Dictionary<string, double> Fans { get; set; } = new();
}

public sealed class TuneLoadEvent : TuneEvent
{
    public override string Event => "tuneLoad";
    public long Seq { get; set; }
    public TuneLoadDomainDto Cpu { get; set; } = new();
    public TuneLoadDomainDto Gpu { get; set; } = new();
    public string Why { get; set; } = "phase";
}

public sealed class TuneLoadDomainDto
{
    public string Mode { get; set; } = "off";
    public double? TargetW { get; set; }
    public double? CapW { get; set; }
}

public sealed class TunePowerEvent : TuneEvent
{
    public override string Event => "tunePower";
    public double? CpuW { get; set; }
    public double? GpuW { get; set; }
    public long AtMs { get; set; }
}

public sealed class TuneProgressEvent : TuneEvent
{
    public override string Event => "tuneProgress";
    public string State { get; set; } = "running";
    public string Phase { get; set; } = "";
    public int PhaseIndex { get; set; }
    [JsonPropertyName("tS")]
    public double TS { get; set; }
    public double TotalS { get; set; }
    /// <summary>
    /// Live and Rpm allow null per key, while Lines and Commanded must hold a number for every key.
    /// </summary>
    public Dictionary<string, double?> Live { get; set; } = new();
    public Dictionary<string, double> Lines { get; set; } = new();
    public Dictionary<string, double> Commanded { get; set; } = new();
    public Dictionary<string, double?> Rpm { get; set; } = new();
    public double AbortRisk { get; set; }
    public List<TuneLearnedDto> Learned { get; set; } = new();
    public TuneProgressFlagsDto Flags { get; set; } = new();
}

public sealed class TuneLearnedDto
{
    public string P { get; set; } = "";
    public double? Value { get; set; }
    public double? Rel95 { get; set; }
    /// <summary>
    /// Status starts as "pending" while Value and Rel95 stay null until set.
    /// </summary>
    public string Status { get; set; } = "pending";
}

public sealed class TuneProgressFlagsDto
{
    public TuneA1CountDto A1 { get; set; } = new();
    public bool Floor { get; set; }
}

/// <summary>
/// Holds separate integer counts for the CPU and GPU sides, both zero on a new instance.
/// </summary>
public sealed class TuneA1CountDto
{
    public int Cpu { get; set; }
    public int Gpu { get; set; }
}

public sealed class TuneEndedEvent : TuneEvent
{
    public override string Event => "tuneEnded";
    /// <summary>
    /// Outcome defaults to "completed" while Level and Reason stay null, so an ended event with
    /// only TuneId set reports "completed" with no level or reason.
    /// </summary>
    public string Outcome { get; set; } = "completed";
    public string? Level { get; set; }
    public string? Reason { get; set; }
    public string Detail { get; set; } = "";
    public double? Value { get; set; }
    public double? Limit { get; set; }
    public string? Phase { get; set; }
    public double AtS { get; set; }
    public bool HoldFans { get; set; }
    public double HoldMaxS { get; set; }
}

public sealed class TuneHoldEvent : TuneEvent
{
    public override string Event => "tuneHold";
    public bool Active { get; set; }
    public double HeldS { get; set; }
    public string Why { get; set; } = "";
}

public sealed class TuneResultEvent : TuneEvent
{
    public override string Event => "tuneResult";
    public bool Accepted { get; set; }
    public string Confidence { get; set; } = "none";
    public List<string> RejectReasons { get; set; } = new();
    public TuneHeadlineDto? Headline { get; set; }
}

public sealed class TuneRuntimeDto
{
    public string State { get; set; } = "idle";
    public string TuneId { get; set; } = "";
    public string Kind { get; set; } = "";
    public int PhaseIndex { get; set; }
    /// <summary>
    /// PhaseCount defaults to 8 and State to "idle" while PhaseIndex starts at 0, so a new snapshot
    /// reports phase index 0 of 8 until a run sets them.
    /// </summary>
    public int PhaseCount { get; set; } = 8;
    public string Phase { get; set; } = "";
    [JsonPropertyName("tS")]
    public double TS { get; set; }
    public double TotalS { get; set; }
    public TuneHoldStateDto Hold { get; set; } = new();
    public long? LeaseAgeMs { get; set; }
    public TuneLastDto Last { get; set; } = new();
}

public sealed class TuneHoldStateDto
{
    public bool Active { get; set; }
    public string Reason { get; set; } = "";
    public long SinceMs { get; set; }
    public double MaxLeftS { get; set; }
}

public sealed class TuneLastDto
{
    public string TuneId { get; set; } = "";
    public string Outcome { get; set; } = "";
    public string? Level { get; set; }
    public string? Reason { get; set; }
    public long EndedAtMs { get; set; }
    /// <summary>
    /// Accepted is nullable, giving three states: true, false, or null when never set.
    /// </summary>
    public bool? Accepted { get; set; }
}

public sealed class TuneAbortDto
{
    /// <summary>
    /// Level defaults to "A2", unlike TuneEndedEvent, where Level stays null until set.
    /// </summary>
    public string Level { get; set; } = "A2";
    public string Reason { get; set; } = "";
    public string Detail { get; set; } = "";
    public double? Value { get; set; }
    public double? Limit { get; set; }
    public string? Phase { get; set; }
    public double AtS { get; set; }
    public double? HeldS { get; set; }
}
