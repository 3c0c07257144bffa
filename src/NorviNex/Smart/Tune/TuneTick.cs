using System;
using System.Collections.Generic;

namespace NorviNex.Smart.Tune;

/// <summary>The actuations one tick requests.  The event list is reused across
/// ticks, so a caller must not retain it past the next Tick.</summary>
public sealed class TuneTick
{
    public bool Active { get; internal set; }
    public bool Hold { get; internal set; }
    /// <summary>Terminate the last known helper process.</summary>
    public bool TerminateLastHelper { get; internal set; }
    public string Reason { get; internal set; } = "";
    public IReadOnlyDictionary<string, double> Duties { get; internal set; } = NoDuties;   // slot → duty %
    /// <summary>
    /// With no events this returns a shared empty array; otherwise it returns the live, reused
    /// list.
    /// </summary>
    public IReadOnlyList<TuneEvent> Events => _events.Count > 0 ? _events : NoEvents;
    public TerminateRequest Terminate { get; internal set; }
    /// <summary>The fan duty for a given slot, or null when none is scheduled.</summary>
    public double? Sched(string id) => Duties.TryGetValue(id, out var d) ? d : null;
    internal readonly List<TuneEvent> _events = new(8);
    static readonly IReadOnlyDictionary<string, double> NoDuties =
        new Dictionary<string, double>(StringComparer.Ordinal);
    static readonly IReadOnlyList<TuneEvent> NoEvents = Array.Empty<TuneEvent>();
    /// <summary>
    /// These are shared static instances, so every caller sees the same object.
    /// </summary>
    public static readonly TuneTick Inactive = new();
    public static readonly TuneTick HardFault = new() { Active = true, Hold = true, TerminateLastHelper = true, Reason = "executorFault" };

    /// <summary>The recorder-header flags this tick stamps.</summary>
    public byte RecorderFlags => Active ? (byte)(Hold ? 0x40 : 0x20) : (byte)0;   // bit5 = actuating, bit6 = excursion hold
    /// <summary>
    /// Restores the same state as a new instance. The event list is cleared in place, so its
    /// capacity is reused.
    /// </summary>
    internal void Reset()
    {
        Active = Hold = TerminateLastHelper = false; Reason = "";
        Duties = NoDuties; Terminate = null;
        _events.Clear();
    }
    /// <summary>
    /// Null maps to the shared empty map. The dictionary is stored as given, not copied.
    /// </summary>
    internal void UseDuties(IReadOnlyDictionary<string, double> d) { Duties = d ?? NoDuties; }
}

/// <summary>Options for the tuning executor.</summary>
public sealed class TuneExecutorOptions
{
    /// <summary>Gates only: run every analysis inline on the tick thread.</summary>
    public bool SyncFits { get; init; }
    /// <summary>Override the analysis function (tests).</summary>
    public Func<AnalysisInput, AnalysisResult> AnalyzeForTests { get; init; }
    /// <summary>Test hook: make the staging write throw for this exact epoch.</summary>
    public Func<long, bool> ThrowForTests { get; init; }
    /// <summary>Throw in the report composition (tests).</summary>
    public bool ThrowInReportForTests { get; init; }
    /// <summary>Fit-fault deadline multiplier (tests).</summary>
    public double FitDeadlineScaleForTests { get; init; } = 1.0;
    /// <summary>The engine version to report (the loaded assembly's version).</summary>
    public string EngineVersion { get; init; } = typeof(TuneExecutor).Assembly
        .GetName().Version?.ToString(3) ?? "";
}
