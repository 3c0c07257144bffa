/*
 * Response shapes for live status: a per-channel status record and a failsafe report with nested
 * guard, trigger, episode, sensor, fault, pump and injection entries. Two small records name a
 * contending program and a commanded-versus-actual duty mismatch. All are plain data with defaults
 * from property initialisers. Nullable members can carry an absent reading distinct from zero, and
 * every collection starts empty per instance.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NorviNex;

// Another program found contending for the fan controller.
public sealed class ConflictorInfo
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Class defaults to superio when not set.
    /// </summary>
    public string Class { get; set; } = "superio";
}

// A commanded vs actual duty mismatch and its suspects.
public sealed class EngineFight
{
    /// <summary>
    /// Both duties are percentages, and Suspects starts as an empty list.
    /// </summary>
    public double CommandedPct { get; set; }
    public double ActualPct { get; set; }
    public long SinceMs { get; set; }
    public string Control { get; set; } = "";
    public List<string> Suspects { get; set; } = new List<string>();
}

// Per-channel live status (SSOT §7.4).
public sealed class ChannelStatusDto
{
    /// <summary>
    /// A status created without further setting reports Level bios and Mode disabled, with
    /// ServesAuto true.
    /// </summary>
    public string Level { get; set; } = "bios";
    public string Mode { get; set; } = "disabled";
    public List<string> Serves { get; set; } = new List<string>();
    public bool ServesAuto { get; set; } = true;
    public double? OutPct { get; set; }
    public double? CurvePct { get; set; }
    public double? TargetPct { get; set; }
    public double? TmixC { get; set; }
    /// <summary>
    /// Sources and FreshSources are plain counters starting at 0, while the percentages above are
    /// nullable, so a missing value stays distinct from 0.
    /// </summary>
    public int Sources { get; set; }
    public int FreshSources { get; set; }
    public bool Spinup { get; set; }
    public bool Running { get; set; }
    /// <summary>
    /// FloorPct is never null and defaults to 0, while FloorBy stays null until set.
    /// </summary>
    public double FloorPct { get; set; }
    public string? FloorBy { get; set; }
    public bool FloorDriving { get; set; }
    public string? TachId { get; set; }
    public double? Rpm { get; set; }
    public double? ExpectedRpm { get; set; }
    public string? Fault { get; set; }
    public string? SmartLevel { get; set; }
    public string? SmartWhy { get; set; }
    public double? SmartPct { get; set; }
    public bool RiseLimited { get; set; }
    public double? FfBoostPct { get; set; }
    public string? FfSource { get; set; }
}

// The Sentinel failsafe's live status (SSOT §7.4), served for the screen's
// GET sentinel/report poll.
public sealed class SentinelReportDto
{
    public int Version { get; set; } = 1;
    public bool Enabled { get; set; } = true;
    public string State { get; set; } = "watch"; // watch | guard | stall
    public bool Lab { get; set; }
    /// <summary>
    /// BadCount starts at 0, and Guard, Sensors, Faults, Pumps and Injected each start as fresh
    /// empty objects.
    /// </summary>
    public int BadCount { get; set; }
    public SentinelGuardDto Guard { get; set; } = new SentinelGuardDto();
    public Dictionary<string, SentinelSensorDto> Sensors { get; set; } = new Dictionary<string, SentinelSensorDto>();
    public List<SentinelFaultDto> Faults { get; set; } = new List<SentinelFaultDto>();
    public List<SentinelPumpDto> Pumps { get; set; } = new List<SentinelPumpDto>();
    public List<SentinelInjectionDto> Injected { get; set; } = new List<SentinelInjectionDto>();
}

public sealed class SentinelGuardDto
{
    public bool Active { get; set; }
    public bool Actuated { get; set; }
    public long SinceMs { get; set; }
    public long HoldLeftMs { get; set; }
    public List<SentinelTriggerDto> Triggers { get; set; } = new List<SentinelTriggerDto>();
    public List<SentinelEpisodeDto> History { get; set; } = new List<SentinelEpisodeDto>();
}

public sealed class SentinelTriggerDto
{
    public string Kind { get; set; } = "";
    public string? SensorId { get; set; }
    public double? Value { get; set; }
    /// <summary>
    /// OnC and OffC are both nullable, so a trigger may carry either, both or neither.
    /// </summary>
    public double? OnC { get; set; }
    public double? OffC { get; set; }
}

public sealed class SentinelEpisodeDto
{
    public long OnMs { get; set; }
    public long OffMs { get; set; }
    public string Kind { get; set; } = "";
    public string? SensorId { get; set; }
    public double? Peak { get; set; }
    public bool Actuated { get; set; }
}

public sealed class SentinelSensorDto
{
    public string? Id { get; set; }
    public string? Reason { get; set; }
    public double? Value { get; set; }
    public double? Filtered { get; set; }
    public double? LimitC { get; set; }
    public double? FloorStartC { get; set; }
    public double? FloorFullC { get; set; }
    /// <summary>
    /// Unlike FloorStartC and FloorFullC, FloorF is not nullable and defaults to 0.
    /// </summary>
    public double FloorF { get; set; }
    /// <summary>
    /// Starts as unbound, the same word the failsafe bindings use for a role with a null sensor id.
    /// </summary>
    public string Quality { get; set; } = "unbound";
    public bool Auto { get; set; } = true;
    // An active test patch overrode this reading.
    public bool Injected { get; set; }
    public bool Warmup { get; set; }
}

public sealed class SentinelFaultDto
{
    public string Kind { get; set; } = "";
    public string? TachId { get; set; }
    /// <summary>
    /// ChannelId is never null and defaults to empty, while TachId may be null.
    /// </summary>
    public string ChannelId { get; set; } = "";
    public double? Rpm { get; set; }
    public double? ExpectedRpm { get; set; }
    public double? DutyPct { get; set; }
    public long SinceMs { get; set; }
}

public sealed class SentinelPumpDto
{
    public string? TachId { get; set; }
    public string ChannelId { get; set; } = "";
    public bool Watched { get; set; }
    public double? Rpm { get; set; }
}

public sealed class SentinelInjectionDto
{
    public string SensorId { get; set; } = "";
    /// <summary>
    /// Mode defaults to value, while Value itself is nullable.
    /// </summary>
    public string Mode { get; set; } = "value";
    public double? Value { get; set; }
    public long UntilMs { get; set; }
}
