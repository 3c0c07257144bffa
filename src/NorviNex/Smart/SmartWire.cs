/*
 * Builds the per-channel "applied" view of a served report by pairing each planned channel with
 * its live ChannelStatusDto under the same key. It also marks split groups whose strong ring was
 * raised above its plan. MergeApplied copies instead of mutating the report, with a new channel
 * dictionary and cloned group and Duo objects where they change. AppliedOf maps one status into
 * the applied record.
 */
using System.Collections.Generic;

namespace NorviNex.Smart;

public static class SmartWire
{
    /// <summary>
    /// Rounds to one decimal and turns null, NaN and infinities into null. For example, 42.36
    /// becomes 42.4.
    /// </summary>
    private static double? R1(double? v) => v is double x && double.IsFinite(x) ? Math.Round(x, 1) : null;

    public static SmartChannelAppliedDto AppliedOf(ChannelStatusDto? st, bool smartOff)
    {
        // An off report takes priority and does not look at the status at all.
        if (smartOff) return new SmartChannelAppliedDto { Level = "off" };
        if (st == null) return new SmartChannelAppliedDto { Level = "curves" };

        // A non-empty SmartLevel wins. Otherwise the channel mode is mapped, and any mode not
        // listed falls to "override".
        string level = st.SmartLevel is { Length: > 0 } s ? s : st.Mode switch
        {
            "curve" => "curves",
            "dropout" => "dropout",
            "hold" or "released" or "gated" or "disabled" => "bios",
            _ => "override",
        };
        string? why = st.SmartWhy;
        // For a fallback override, Why carries the raw mode name so the cause stays visible.
        if (level == "override" && st.SmartLevel is not { Length: > 0 }) why = st.Mode;
        return new SmartChannelAppliedDto
        {
            Level = level,
            Why = why,
            CurvePct = R1(st.TargetPct),
            SmartPct = R1(st.SmartPct),
            FloorPct = double.IsFinite(st.FloorPct) ? Math.Round(st.FloorPct, 1) : 0,
            FinalPct = R1(st.OutPct),
            RiseLimited = st.RiseLimited,
        };
    }

    public static SmartReportDto MergeApplied(SmartReportDto? r,
        IReadOnlyDictionary<string, ChannelStatusDto>? statuses, long nowMs)
    {
        if (r == null) return SmartReportDto.Initial();
        // With no channels there is nothing to merge, and the input is returned as the same
        // instance.
        if (r.Channels == null || r.Channels.Count == 0) return r;
        SmartReportDto copy = r.CloneShallow();

        bool smartOff = r.State is "off" or "tooNew";

        // A new ordinal dictionary, so the report's own Channels map is never written to.
        Dictionary<string, SmartChannelDto> channels = new(r.Channels.Count, StringComparer.Ordinal);
        foreach (KeyValuePair<string, SmartChannelDto> kv in r.Channels)
        {
            SmartChannelDto? e = kv.Value;
            // Null entries are dropped from the copy's channel map.
            if (e == null) continue;
            ChannelStatusDto? st = null;
            statuses?.TryGetValue(kv.Key, out st);
            channels[kv.Key] = new SmartChannelDto
            {
                Group = e.Group,
                PlanPct = e.PlanPct,
                ActualPct = e.ActualPct,
                Level = e.Level,
                Reason = e.Reason,
                Why = e.Why,
                LiteOffsetPct = e.LiteOffsetPct,
                BeatOffsetRpm = e.BeatOffsetRpm,
                Applied = AppliedOf(st, smartOff || e.Level == "off"),
            };
        }
        copy.Channels = channels;
        if (r.Groups != null)
        {
            List<SmartGroupDto> groups = new(r.Groups.Count);
            foreach (SmartGroupDto g in r.Groups)
            {
                // Groups that are not split pass through as the same instance. Null groups are
                // skipped.
                if (g?.Duo is not { Mode: "split" } || g.Duo == null)
                {
                    if (g != null) groups.Add(g);
                    continue;
                }
                SmartGroupDto gc = g.CloneShallow();
                SmartDuoDto d = g.Duo.CloneShallow();
                string? liftedBy = null;
                // A measured lift takes priority over the floor check.
                if (d.KappaState == "lifted") liftedBy = "measured";
                else
                {
                    SmartRingDto? strong = d.Rings?.Find(x => x.Side == d.Strong);
                    // Looks up the strong ring's header in the freshly built channel map, so
                    // Applied is already filled. For example, a plan of 40 and a floor of 40.1
                    // count as a floor lift because 40.1 > 40.05, while a floor of 40.04 does not.
                    if (strong is { PlanPct: double sp } && channels.TryGetValue(strong.Header, out SmartChannelDto? sc)
                        && sc.Applied is { FloorPct: double fl } && fl > sp + 0.05)
                        liftedBy = "floor";
                }
                // Always assigned, so a LiftedBy value from an earlier merge is cleared when
                // neither condition holds.
                d.LiftedBy = liftedBy;
                gc.Duo = d;
                groups.Add(gc);
            }
            copy.Groups = groups;
        }
        return copy;
    }
}
