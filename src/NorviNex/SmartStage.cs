using System;

namespace NorviNex;

/// <summary>
/// One smart-control rule's stage — the per-tick layer added on top of the learned target, in
/// the same overlay slot the ramp uses.
/// </summary>
public readonly record struct SmartStage(
    SmartRule Rule,
    double PlanPct,     // the plan's own curve at this breakpoint, TRUE duty % — never a combined value
    double OffsetPct,   // the reaction's effect at this moment (rise/blend already applied)
    double RiseCapPct,  // per-tick rise limiter
    bool RaiseOnly,
    bool CatchUp,       // this rule was behind the combined value
    double MinPct);     // per-rule floor, folded in before the global one

/// <summary>
/// One target an assisted sweep can drive and observe — the fan loop, or a pump.
/// </summary>
public sealed class SweepTarget
{
    /// <summary>The name of this output.</summary>
    public string Id { get; init; } = "";

    /// <summary>Set this output's speed, as a whole-number percentage.</summary>
    public Action<int> Set { get; init; } = _ => { };

    /// <summary>Give this output back to the loop.</summary>
    public Action Release { get; init; } = () => { };

    /// <summary>Live rpm — a fan's tach, or a pump's reading.</summary>
    public Func<int> Rpm { get; init; } = () => 0;
}
