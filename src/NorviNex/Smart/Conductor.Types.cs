/*
 * Private state holders for Conductor: gate settings that start in a "warmup", raise-only state, a
 * trust value with its list of reasons, and a due/epoch record with knob values. ResEntry.Widen
 * keeps a per-key (min, max) envelope of accepted knob values, seeded from the entry's current
 * knobs on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorviNex.Smart
{
    public sealed partial class Conductor : IDisposable
    {
        private sealed class GateState
        {
            /// <summary>
            /// Five nullable timestamps, one per slot; all start null.
            /// </summary>
            public readonly long?[] AllowedSince = new long?[5];
            public int Rank;
            public double PlanPct;
            public double LiteOffsetPct;
            public double? BeatOffsetRpm;
            public string Why = "warmup";
            public bool RaiseOnly = true;
        }

        private sealed class SmartTrustSnapshot
        {
            public double? Trust;
            public List<string> Why = new List<string>();
        }

        private sealed class ResEntry
        {
            public long Due;
            public long Epoch;
            public double Tw;
            public double Core;
            public double TwU;
            public double CoreU;
            public double? PCpu;
            public double? PGpu;
            public Dictionary<string, int>? Knobs;
            /// <summary>Session knob envelope (key → (min,max) accepted values).</summary>
            public Dictionary<string, (int Min, int Max)>? Range;

            /// <summary>Unseeded envelope starts from the current knobs, then widens onto
            /// each accepted value.</summary>
            public void Widen(Dictionary<string, int>? accepted)
            {
                // A null accepted set leaves Range unchanged, including leaving it unseeded.
                if (accepted == null) return;
                // On first use each current knob becomes a zero-width (v, v) range; with no Knobs
                // the envelope starts empty. Keys compare ordinally.
                if (Range == null)
                {
                    Range = Knobs?.ToDictionary(kv => kv.Key, kv => (kv.Value, kv.Value), StringComparer.Ordinal)
                        ?? new Dictionary<string, (int, int)>(StringComparer.Ordinal);
                }
                foreach (KeyValuePair<string, int> kv in accepted)
                {
                    // Known keys only grow: (40, 60) with 70 accepted becomes (40, 70). A new key
                    // such as 55 starts at (55, 55).
                    Range[kv.Key] = Range.TryGetValue(kv.Key, out (int Min, int Max) b)
                        ? (Math.Min(b.Min, kv.Value), Math.Max(b.Max, kv.Value))
                        : (kv.Value, kv.Value);
                }
            }
        }
    }
}
