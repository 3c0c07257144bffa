/*
 * Turns the latest HAL snapshot, plus an optional logical snapshot, into a JSON telemetry event
 * with "id", "event", "ts" and "values". Raw snapshot values are copied first, either all of them
 * or only the filtered names. Logical values then fill in only names not yet present, so a raw key
 * always wins over a logical key of the same name.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using NorviNex.Smart;

namespace NorviNex
{
    public sealed record HalSnapshot(
        long Seq, long MonoMs, long EpochMs,
        IReadOnlyDictionary<string, double> Values)
    {
        /// <summary>
        /// Seq 0 marks this empty snapshot; Build treats any snapshot with Seq at or below zero as
        /// having no values.
        /// </summary>
        public static readonly HalSnapshot Empty = new(
            0, 0, 0, new Dictionary<string, double>(System.StringComparer.Ordinal));
    }

    /// <summary>Latest HAL values -> telemetry frame.</summary>
    public static class TelemetryFrame
    {
        public static System.Text.Json.Nodes.JsonObject Build(
            HalSnapshot snap,
            System.Collections.Generic.IReadOnlyCollection<string> filter,
            long nowEpochMs,
            LogicalSnapshot logical = null)
        {
            // A null snapshot becomes Empty, so the result is a frame with an empty values object
            // and a ts taken from nowEpochMs.
            snap ??= HalSnapshot.Empty;
            var values = new System.Text.Json.Nodes.JsonObject();
            if (snap.Seq > 0)
            {
                bool noFilter = filter is null || filter.Count == 0;
                if (noFilter)
                {
                    foreach (var kv in snap.Values) values[kv.Key] = kv.Value;
                }
                else
                {
                    foreach (string f in filter)
                    {
                        // Filter names that are empty or absent from the snapshot are skipped, and
                        // a name repeated in the filter is written only once.
                        if (!string.IsNullOrEmpty(f) && !values.ContainsKey(f)
                            && snap.Values.TryGetValue(f, out double v))
                            values[f] = v;
                    }
                }
                // Logical keys: raw id wins, first-key-wins on exact name; logical
                // rounds to 2 decimals; NaN/Inf omitted.
                if (logical is not null && logical.HalSeq == snap.Seq
                    && logical.Values is not null && logical.Values.Count > 0)
                {
                    // Logical values are merged only when their HalSeq equals this snapshot's Seq;
                    // a logical snapshot built from any other sequence is ignored entirely.
                    if (noFilter)
                    {
                        foreach (var kv in logical.Values)
                        {
                            if (!string.IsNullOrEmpty(kv.Key) && !values.ContainsKey(kv.Key)
                                && double.IsFinite(kv.Value))
                                values[kv.Key] = System.Math.Round(kv.Value, 2);
                        }
                    }
                    else
                    {
                        foreach (string f in filter)
                        {
                            if (!string.IsNullOrEmpty(f) && !values.ContainsKey(f)
                                && logical.Values.TryGetValue(f, out double v) && double.IsFinite(v))
                                values[f] = System.Math.Round(v, 2);
                        }
                    }
                }
            }
            // Without values (Seq at or below zero), ts falls back to nowEpochMs instead of the
            // snapshot's zero EpochMs.
            return new System.Text.Json.Nodes.JsonObject
            {
                ["id"] = null,
                ["event"] = "telemetry",
                ["ts"] = snap.Seq > 0 ? snap.EpochMs : nowEpochMs,
                ["values"] = values,
            };
        }
    }
}
