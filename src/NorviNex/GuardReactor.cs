using System;
using System.Collections.Generic;

namespace NorviNex;

/// <summary>
/// What the correctness/alert machinery sees of an armed trigger — `kind` is `"hot"`
/// (or `"pumpFault"`). `SensorId` null = the pump P0 (no thermal source; `Value`
/// then carries the pump's RPM). `OnC`/`OffC` are the HOT EDGES, emitted in the
/// guard's display unit; null elsewhere.
/// </summary>
public sealed record GuardTriggerState(string Kind, string? SensorId, double? Value, double? OnC, double? OffC);

/// <summary>
/// One condition episode: the trigger (a sensor crossing, or the pump P0) → the
/// actuation that answered it → clear.
/// </summary>
public sealed class GuardEpisode
{
    /// <summary>A sensor id, or <c>"pump"</c> for the P0.</summary>
    public string? SensorId { get; set; }
    /// <summary>
    /// Defaults to an empty string, so it is never null even before assignment.
    /// </summary>
    public string Kind { get; set; } = "";
    public long OnMs { get; set; }
    public long OffMs { get; set; }
    /// <summary>Peak temp (°C) or pump RPM during the episode.</summary>
    public double? Peak { get; set; }
    /// <summary>Did the answer actually fire (reached its own write path)?</summary>
    public bool Actuated { get; set; }

    /// <summary>
    /// A shallow copy is enough here, since every member is a value type or a string.
    /// </summary>
    public GuardEpisode Clone() => (GuardEpisode)MemberwiseClone();
}

/// <summary>
/// One tick's evidence into the reactor. Temps are already converted to °C; tripped
/// entries the caller knows are reading-failures must be EXCLUDED (the caller drops
/// the sensor before building this).
/// </summary>
public sealed class GuardInput
{
    /// <summary>
    /// Both are given per tick. FanWatch measures durations with the first and stamps episodes with
    /// the second.
    /// </summary>
    public long NowMs, EpochMs;
    /// <summary>Tripped sensors: id → (kind, °C or null).</summary>
    public Dictionary<string, (string Kind, double? C)> Temps = new(StringComparer.Ordinal);
    public bool PumpFault;
    public string? PumpChannelId;
    public double? PumpRpm;
    /// <summary>Overlay sources whose rooms came up EMPTY this tick. Those writers'
    /// owned slot rooms are UNREADABLE — NOT "nothing to do".</summary>
    public int BadSources;
    /// <summary>Did the guard convert THIS TICK (after its dwell) — computed by the
    /// caller from consecutive snapshots.</summary>
    public bool Actuated;
}
