/*
 * Defines init-only state types nested as a tree: a run state optionally holds a today state,
 * which maps keys to per-estimate and per-band records, and each estimate record keeps a list of
 * observations. Properties can be set only at construction, but the lists and dictionaries they
 * reference can still be filled afterward. String-keyed maps compare ordinally, so keys differing
 * only in case stay distinct.
 */
namespace NorviNex.Smart;

public sealed class LearnRunState
{
    public long DayStartMs { get; init; }
    public long RunMs { get; init; }
    public long DayCount { get; init; }
    /// <summary>
    /// Stays null unless set, while every collection property here defaults to empty.
    /// </summary>
    public LearnTodayState? Today { get; init; }
    public Dictionary<int, long> BandQualified { get; init; } = new();
    public Dictionary<int, long> BandCorroborated { get; init; } = new();
    public Dictionary<string, int> RateRun { get; init; } = new(StringComparer.Ordinal);
    public Dictionary<string, int> RateDir { get; init; } = new(StringComparer.Ordinal);
    public double? AmbSensorBase { get; init; }
    public double? AmbAnchorAtSensorBase { get; init; }
}

public sealed class LearnTodayState
{
    public long DayStartMs { get; init; }
    /// <summary>
    /// Defaults to -1, whereas LearnRunState.DayCount defaults to 0.
    /// </summary>
    public long DayCount { get; init; } = -1;
    public Dictionary<string, LearnEstToday> Est { get; init; } = new(StringComparer.Ordinal);
    public Dictionary<int, LearnBandToday> Bands { get; init; } = new();
    public List<double> DAmb { get; init; } = new();
    public List<double> DSensor { get; init; } = new();
    public double LoadSec { get; init; }
    public long Samples { get; init; }
    public double? BPMinW { get; init; }
    public double? BPMaxW { get; init; }
}

public sealed class LearnEstToday
{
    public List<double> St { get; init; } = new();
    public List<double> Bt { get; init; } = new();
    public List<LearnObs> Obs { get; init; } = new();
    public long Nt { get; init; }
    public long Kt { get; init; }
    public long SeenWindows { get; init; }
    public long SkippedWindows { get; init; }
    public long SeenSamples { get; init; }
}

public sealed class LearnObs
{
    public List<double> X { get; init; } = new();
    public double Y { get; init; }
    public double S { get; init; }
    public long N { get; init; }
}

public sealed class LearnBandToday
{
    public List<double> Means { get; init; } = new();
    public double SumRn { get; init; }
    public double SumN { get; init; }
    public long N { get; init; }
}

public sealed class WitnessView
{
    /// <summary>
    /// Defaults to a shared empty array, so Bands is non-null unless explicitly set to null.
    /// </summary>
    public IReadOnlyList<SmartModelWitnessBand> Bands { get; init; } = Array.Empty<SmartModelWitnessBand>();
    public bool Qualified { get; init; }
}
