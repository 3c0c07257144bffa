namespace NorviNex;

/// <summary>One channel's inputs to the watch heuristic.</summary>
public sealed class WatchInput
{
    public string Id = "";
    public bool IsPump;
    public bool Owned;
    public string Mode;                       // the LIVE control's mode (read at Tick)
    /// <summary>
    /// Null means the value is absent: no write by the engine, no tach reading, or no completed
    /// sweep.
    /// </summary>
    public double? WrittenPct;                // the engine's last write (when owned)
    public double StartPct = 20;
    public bool Calibrating;
    public double? Rpm;                       // latest live tach
    public string? TachId;
    public IReadOnlyList<RpmPoint>? Curve;    // from the most recent completed sweep
}
