namespace NorviNex.Smart.Tune;

/// <summary>
/// A helper's own claim about itself: {pid, started-at, worker count, ISA} and its GPU status.
/// </summary>
public sealed class TuneHelperInfoDto
{
    /// <summary>
    /// Pid, StartedAtMs, Workers and Isa together form the helper's claim facts carried in the
    /// begin request.
    /// </summary>
    public int Pid { get; set; }
    public long StartedAtMs { get; set; }
    public int Workers { get; set; }
    /// <summary>Instruction-set specialisation, e.g. "x64-v3-avx2-bmi2". Empty when not reported.</summary>
    public string Isa { get; set; } = "";
    /// <summary>Whether the GPU completed its work on the helper's most recent stress.</summary>
    public bool GpuOk { get; set; }
    public string GpuName { get; set; }
}

/// <summary>
/// Per-run overrides of the abort thresholds and the post-abort action; the operator's config is not
/// changed.
/// </summary>
public sealed class TuneDrillDto
{
    /// <summary>Coolant-temperature abort threshold override for this run only. Absent = the
    /// configured threshold.</summary>
    public double? CoolantAbortC { get; set; }
    /// <summary>Per-source GPU temperature abort threshold overrides for this run only.</summary>
    public double? GpuCoreAbortC { get; set; }
    /// <summary>
    /// Each GPU source has its own override; a null source keeps its configured threshold while the
    /// others may be overridden.
    /// </summary>
    public double? GpuHotspotAbortC { get; set; }
    public double? GpuMemoryAbortC { get; set; }
    /// <summary>
    /// Post-abort action override, e.g. <c>"Revert"</c>, <c>"Hold"</c> or <c>"Stop"</c>. Absent = the
    /// configured action.
    /// </summary>
    public string Action { get; set; }
}

/// <summary>
/// Request body that begins a tuning run.
/// </summary>
public sealed class TuneBeginRequestDto
{
    /// <summary>Schedule kind.</summary>
    public string Kind { get; set; } = "standard";
    /// <summary>Requested heartbeat lease (ms).</summary>
    public int LeaseMs { get; set; } = 3000;
    /// <summary>The helper's claim facts ({pid, startedAt, workers, isa}).</summary>
    public TuneHelperInfoDto Helper { get; set; }
    /// <summary>Room temperature baseline (°C); absent = not given.</summary>
    public double? RoomTempC { get; set; }
    /// <summary>Confirms a hardware change since the last run.</summary>
    public bool HardwareChanged { get; set; }
    /// <summary>
    /// Per-run threshold and action overrides; null leaves every configured threshold and action in
    /// force.
    /// </summary>
    public TuneDrillDto Drill { get; set; }
    public bool AllowBusy { get; set; }
}
