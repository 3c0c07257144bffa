// Planner contract types: the plan input, fixed user knobs and the
// plan outcome.
using System;
using System.Collections.Generic;
using static NorviNex.Smart.Measured;
using static NorviNex.Smart.Physics;

namespace NorviNex.Smart;

/// <summary>
/// Every property has a default, so an initializer need set only what differs; CapDba, WarmStart,
/// BandK and DeadlineMs default to null, and the three booleans ending in Available default to
/// true.
/// </summary>
public sealed class PlanInput
{
    public PlantState State { get; init; } = new();
    public SmartConfig Smart { get; init; } = new();
    public SentinelLimits Limits { get; init; } = new();
    public double CeilingC { get; init; } = 80d;
    public double? CapDba { get; init; }
    public string Character { get; init; } = "balanced";
    public string CpuPolicy { get; init; } = "quiet";
    public string CpuLimiter { get; init; } = "unknown";
    public string GpuLimiter { get; init; } = "unknown";
    /// <summary>
    /// The default dictionary matches knob keys by ordinal, case-sensitive comparison; a dictionary
    /// supplied by the caller keeps its own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, FixedKnob> Fixed { get; init; } =
        new Dictionary<string, FixedKnob>(StringComparer.Ordinal);
    public IReadOnlyDictionary<string, int>? WarmStart { get; init; }
    /// <summary>Live measured temps (null = that signal not live).</summary>
    public double?[] Meas { get; init; } = new double?[6];
    public double? BandK { get; init; }
    public bool CpuAvailable { get; init; } = true;
    public bool CoolantAvailable { get; init; } = true;
    public bool GpuAvailable { get; init; } = true;
    public bool HotspotBound { get; init; } = true;
    public bool MemoryBound { get; init; } = true;
    /// <summary>Solver deadline (null = none).</summary>
    public double? DeadlineMs { get; init; }
    /// <summary>Test-only hook.</summary>
    public Action? OnEvalForTests { get; init; }
}

/// <summary>One fixed user knob.</summary>
public sealed class FixedKnob
{
    public double? Pct { get; set; }
    public double? Rpm { get; set; }
}

public sealed class PlanOutcome
{
    /// <summary>
    /// Knobs, Lo and Hi start as empty arrays rather than null, so a default outcome can be read
    /// without null checks.
    /// </summary>
    public int[] Knobs { get; init; } = Array.Empty<int>();
    public int[] Lo { get; init; } = Array.Empty<int>();
    public int[] Hi { get; init; } = Array.Empty<int>();
    public double J { get; init; }
    public double SolveMs { get; init; }
    /// <summary>
    /// Overrun and CapDb are not stored here; each read goes through Dto, so they always match the
    /// Dto instance the outcome holds.
    /// </summary>
    public bool Overrun => Dto.Overrun;
    public double TermsSum { get; init; }
    public double PressureDb { get; init; }
    public double? CapDb => Dto.CapDb;
    public string[] Reasons { get; init; } = Array.Empty<string>();
    public bool[] Ascended { get; init; } = Array.Empty<bool>();
    /// <summary>
    /// Unlike the other array members, States starts with six null entries, the same length as Meas
    /// in PlanInput.
    /// </summary>
    public string[] States { get; init; } = new string[6];
    /// <summary>Per-reason binding margins.</summary>
    public double[] ReasonMargins { get; internal set; } = Array.Empty<double>();
    public ComponentCeiling[] Ceilings { get; init; } = Array.Empty<ComponentCeiling>();
    public SmartPlanDto Dto { get; init; } = new();
    public Evaluation Eval { get; init; } = new();
}
