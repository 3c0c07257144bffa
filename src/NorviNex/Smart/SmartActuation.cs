/*
 * Describes what smart control commands: SmartActuation maps header names to SmartHeaderCmd
 * entries, each with a level, a raise-only flag, a plan percentage and related data. An entry left
 * unset defaults to curves level with raise-only on.
 */
using System.Collections.Generic;
using System.Collections.Immutable;

namespace NorviNex.Smart
{
    /// <summary>Per-header commanded state.</summary>
    public sealed class SmartHeaderCmd
    {
        public string Header { get; init; } = "";
        public string Group { get; init; } = "";
        public string Why { get; init; }
        public int Level { get; init; } = SmartLevel.Curves;
        public bool RaiseOnly { get; init; } = true;
        public double PlanPct { get; init; }
        public double LiteOffsetPct { get; init; }
        public double RiseDbPerSec { get; init; } = 2.5;
        /// <summary>
        /// When left unset, this is a default ImmutableArray whose IsDefault is true, not an empty
        /// one.
        /// </summary>
        public ImmutableArray<double> RpmAtDuty { get; init; }
        public IReadOnlyList<string> Serves { get; init; } = System.Array.Empty<string>();
        public bool NeedsCpuPower { get; init; }
        public bool NeedsGpuPower { get; init; }
        public string DuoStrong { get; init; }
        public ImmutableArray<double> WeakMinPctAt { get; init; }
    }

    public sealed class SmartActuation
    {
        public bool Active { get; init; }
        public long CreatedMs { get; init; }
        public long PlanSeq { get; init; }
        public long ConfigSeq { get; init; }
        /// <summary>
        /// Header keys compare ordinally, so case matters.
        /// </summary>
        public IReadOnlyDictionary<string, SmartHeaderCmd> Headers { get; init; } =
            new Dictionary<string, SmartHeaderCmd>(System.StringComparer.Ordinal);
        /// <summary>
        /// A single shared instance with Active false and an empty header map.
        /// </summary>
        public static readonly SmartActuation None = new();
    }
}
