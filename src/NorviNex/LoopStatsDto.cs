/*
 * A plain data carrier for control-loop timing statistics, made of settable properties with no
 * logic, defaults or validation.
 */
namespace NorviNex;

/// <summary>Control-loop timing statistics over a window.</summary>
public sealed class LoopStatsDto
{
    public double WindowS { get; set; }
    public int Ticks { get; set; }
    public long HalUpdates { get; set; }
    public double TickHz { get; set; }
    /// <summary>
    /// Nothing here keeps P50, P99 and max in order; whatever fills this object must keep them
    /// consistent.
    /// </summary>
    public double PeriodP50Ms { get; set; }
    public double PeriodP99Ms { get; set; }
    public double PeriodMaxMs { get; set; }
    public double DurationP99Ms { get; set; }
}
