/*
 * Plain data classes for a failsafe: a config holding an enable flag, a sensor id per watched
 * role, per-role maximum limits and a string-to-list map, plus one logged event record. There is
 * no logic here, and defaults come from property initialisers. A new config is therefore version 1
 * and enabled, with every role unbound and the limits listed below.
 */
using System.Collections.Generic;

namespace NorviNex;

// Sentinel failsafe config (SSOT §2.2 sentinel block) and its probe-log event.

public sealed class SentinelConfig
{
    public int Version { get; set; } = 1;
    public bool Enabled { get; set; } = true;
    public SentinelSensorBindings Sensors { get; set; } = new SentinelSensorBindings();
    public SentinelLimits Limits { get; set; } = new SentinelLimits();
    /// <summary>
    /// Starts empty; each key maps to its own list of strings.
    /// </summary>
    public Dictionary<string, List<string>> Serves { get; set; } = new Dictionary<string, List<string>>();
}

// Sensor ids bound to each watched role; null = unbound.
public sealed class SentinelSensorBindings
{
    public string? Coolant { get; set; }
    public string? Tctl { get; set; }
    public string? GpuCore { get; set; }
    public string? GpuHotspot { get; set; }
    public string? GpuMemory { get; set; }
    public string? Vrm { get; set; }
    public string? Case { get; set; }
    public string? CpuPower { get; set; }
    public string? GpuPower { get; set; }
}

// Per-sensor hard MAX limits.
public sealed class SentinelLimits
{
    /// <summary>
    /// Every limit carries a C suffix, and the CpuPower and GpuPower bindings have no matching
    /// entry in this class.
    /// </summary>
    public double CoolantC { get; set; } = 55;
    public double TctlC { get; set; } = 95;
    public double GpuCoreC { get; set; } = 88;
    public double GpuHotspotC { get; set; } = 100;
    public double GpuMemC { get; set; } = 100;
    public double VrmC { get; set; } = 105;
    public double CaseC { get; set; } = 70;
}

// One probe-log event (SPEC_SENTINEL §9.2-§9.4).
public sealed class SentinelEvent
{
    /// <summary>
    /// Nullable, so an event can exist before it has an id; Active and Actuated below both default
    /// to true.
    /// </summary>
    public long? Id { get; set; }
    public string Event { get; set; } = "sentinel";
    public string Kind { get; set; } = "";
    public string? SensorId { get; set; }
    public string? SensorKind { get; set; }
    public double? Value { get; set; }
    public double? Limit { get; set; }
    public string? Quality { get; set; }
    public string? Reason { get; set; }
    public bool Active { get; set; } = true;
    // Every channel the episode's actuation touches.
    public List<string> ChannelIds { get; set; } = new List<string>();
    public bool Actuated { get; set; } = true;
    public long AtMs { get; set; }
    public string Detail { get; set; } = "";
}
