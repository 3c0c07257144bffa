/*
 * Raises entries in a per-header duty dictionary, in place, through four independent passes.
 * RearTie sets a floor for rear exhausts from the top exhaust. BeatGuard keeps matched fan pairs
 * out of an audible rpm-gap band and holds a timed correction. StallProbe periodically lifts low
 * fans above their start duty. ProbeBeatPartners makes matched free fans follow a probed fan's rpm
 * gain. BeatGuard and StallProbe keep their timers in BeatState and StallProbeState objects, which
 * the caller keeps across calls and drives with a monotonic nowMs. ProbeBeatPartners needs a
 * snapshot of duties taken before a lift and the list of lifted headers, which is what StallProbe
 * returns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace NorviNex.Smart
{
    // Deterministic post-passes that run just before writes: rear tie, beat
    // guard, stall probe and beat-partner follow. They edit a per-header duty
    // dictionary in place and report the headers (or rpm gains) they lifted.
    public static class PostPasses
    {
        public const double DeadbandPct = 2.0;
        public const double RearTiePct = 20.0;     // rear exhaust stays at most this far below the top exhaust

        // Beat guard: correct/protect the gap between two matched fans (same
        // blade count + size).
        public const double BeatMinRpmBase = 60.0;     // hard floor of the minimum rpm gap
        public const double BeatBandHz = 8.0;
        public const double BeatCorrStepRpm = 20.0; // +20 rpm correction per persistent dwell…
        public const double BeatCorrMaxRpm = 120.0; // …capped
        public const double BeatFlipDb = 0.3;      // side choice only flips if the other
                                                    //   side is clearly quieter
        public const double StallProbeAbovePct = 10.0; // probe lifts to start + 10%
        /// <summary>
        /// Together with the step and the cap, a continuous in-band dwell reaches the 120 rpm
        /// maximum after six 5 s periods, so after at least 30 s.
        /// </summary>
        public const long BeatPersistMs = 5000;    // in-dwell before each +20
        public const long BeatMeasWindowMs = 5000;
        /// <summary>
        /// The next probe is scheduled this long after the previous probe started, or after a due
        /// check that found no lift needed.
        /// </summary>
        public const long StallProbeEveryMs = 600000;
        /// <summary>
        /// This is the minimum probe age before a confirmed write can end the probe.
        /// </summary>
        public const long StallProbeHoldMs = 8000;
        public const double BeatCorrDecayRpm = 10.0;    // -10 per decay step
        public const double BeatMeasMarginRpm = 3.0;    // measured-band margin
        public const long BeatDecayAfterMs = 60000;     // stable-out dwell before decay
        /// <summary>
        /// A header at HeaderOrder index i first becomes due (i+1)*37 s after it is first seen, so
        /// probes on different headers do not start together.
        /// </summary>
        public const long StallProbeStaggerMs = 37000;
        public const long StallProbeMaxMs = 20000;      // probe ends by timer regardless of progress
        public const long StallProbeWrittenMs = 4000;   // lift written & held this long ends the probe

        /// <summary>
        /// A missing or non-positive blade count is treated as 7. Worked values: 7 blades gives
        /// max(60, 68.6) = 68.6 rpm, 9 blades gives 53.3, so the floor of 60 applies, and 4 blades
        /// gives 120.
        /// </summary>
        public static double BeatMinRpm(int blades)
        {
            int b = blades > 0 ? blades : 7;
            return Math.Max(BeatMinRpmBase, 480.0 / b);
        }

        /// <summary>
        /// A header absent from map.Headers is treated as having a 100% cap.
        /// </summary>
        private static double CapOf(RoleMap map, string h)
            => map.Headers.TryGetValue(h, out var hh) ? hh.CapPct : 100.0;

        /// <summary>
        /// Returns the header's group only when its index is in range and the group is not Fixed. A
        /// null result marks a header that the beat passes must not move.
        /// </summary>
        private static RoleGroup? FreeGroupOf(RoleMap map, string h)
            => map.GroupOfHeader.TryGetValue(h, out int gi) && gi >= 0 && gi < map.Groups.Count && !map.Groups[gi].Fixed
                ? map.Groups[gi] : null;

        // Rear tie (one direction only): every rear exhaust header gets at least
        // (highest top exhaust duty - RearTiePct), clamped to its cap. Fixed
        // groups and groups that also cover the top zone are skipped.
        public static void RearTie(RoleMap map, Dictionary<string, double> dutyByHeader)
        {
            // Worked example: top exhausts at 70 and 55 give a reference of 70. A rear header at
            // 40 with cap 100 becomes 50. A rear header at 60 is left unchanged. With cap 45, the
            // one at 40 becomes 45.
            if (map == null || dutyByHeader == null) return;
            // Starting at negative infinity lets the finiteness check below detect that no top
            // exhaust has a finite duty. Fixed top groups still count as reference.
            double refDuty = double.NegativeInfinity;
            foreach (var g in map.Groups)
            {
                if (g.Role != "exhaust" || !g.Zones.Contains("top")) continue;
                foreach (var h in g.Headers)
                    if (dutyByHeader.TryGetValue(h, out var d) && double.IsFinite(d) && d > refDuty) refDuty = d;
            }
            if (!double.IsFinite(refDuty)) return; // no top-exhaust reference
            foreach (var g in map.Groups)
            {
                // Groups that cover both rear and top are skipped, because their headers already
                // fed the reference.
                if (g.Fixed || g.Role != "exhaust" || !g.Zones.Contains("rear")
                    || g.Zones.Contains("top")) continue;
                foreach (var h in g.Headers)
                {
                    if (!dutyByHeader.TryGetValue(h, out var d) || !double.IsFinite(d)) continue;
                    // The comparison below only ever raises a duty, so a reference more than 20
                    // points under the current duty leaves that duty alone.
                    double req = Math.Min(refDuty - RearTiePct, CapOf(map, h));
                    if (req > d) dutyByHeader[h] = req;
                }
            }
        }

        // Duo facts: strong header per split pair and the weak→strong map.
        private static (HashSet<string> Strong, Dictionary<string, string> WeakToStrong) Duos(RoleMap map)
        {
            // If two split groups name the same weak header, the later group's strong header wins
            // in the map.
            var strong = new HashSet<string>(StringComparer.Ordinal);
            var w2s = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var g in map.Groups)
                if (g.Duo == "split" && g.Sync != null)
                {
                    strong.Add(g.Sync.StrongHeader);
                    w2s[g.Sync.WeakHeader] = g.Sync.StrongHeader;
                }
            return (strong, w2s);
        }

        // Weighted noise power of one ring at the given header duty.
        private static double RingNp(RoleMap map, RoleRing ring, double headerDuty)
        {
            // Converts the ring's dB level to linear power, 10^(L/10), scaled by the ring weight,
            // so powers from different rings can be summed. For example, 30 dB at weight 1 gives
            // 1000. A ring with no level adds nothing.
            double rpm = RoleMaps.RpmOf(map, ring.Header, headerDuty, ring.SpecId);
            double? level = PlantTables.RingLevelDb(map, ring, rpm);
            if (level == null) return 0.0;
            return ring.Weight * Math.Pow(10.0, level.Value / 10.0);
        }

        /// <summary>
        /// Only rings with a non-empty header that has a finite duty in the dictionary contribute
        /// to the total.
        /// </summary>
        private static double TotalNp(RoleMap map, Dictionary<string, double> duty)
        {
            double total = 0.0;
            foreach (var ring in map.Rings)
            {
                if (ring.Header.Length > 0 && duty.TryGetValue(ring.Header, out var d) && double.IsFinite(d))
                    total += RingNp(map, ring, d);
            }
            return total;
        }

        // dB change of the total when header h moves to newDuty.
        private static double DeltaDb(RoleMap map, Dictionary<string, double> duty, double npTotal, string h, double newDuty)
        {
            // Swaps the old contribution of h's rings for the new one, leaving other headers'
            // power fixed. Example: a total of 2000 where h's rings go from 1000 to 2000 gives
            // 3000, which is about +1.76 dB. The indexer requires h to be present in duty.
            double oldNp = 0.0;
            double newNp = 0.0;
            foreach (var ring in map.Rings)
            {
                if (ring.Header != h) continue;
                oldNp += RingNp(map, ring, duty[h]);
                newNp += RingNp(map, ring, newDuty);
            }
            double after = npTotal - oldNp + newNp;
            // A non-positive total before or after makes the logarithm meaningless, so the change
            // is reported as 0 dB.
            if (!(npTotal > 0.0) || !(after > 0.0)) return 0.0;
            return 10.0 * Math.Log10(after) - 10.0 * Math.Log10(npTotal);
        }

        // Beat guard core. Returns the rpm gained per lifted header.
        public static Dictionary<string, double> BeatGuard(RoleMap map, PlantTables t,
            Dictionary<string, double> dutyByHeader, IReadOnlyDictionary<string, double?> tachRpm5s,
            BeatState state, long nowMs, bool enabled)
        {
            var lifts = new Dictionary<string, double>(StringComparer.Ordinal);
            if (map == null || dutyByHeader == null || state == null) return lifts;
            // Disabling clears every pair and quiet window, so re-enabling starts with no held
            // corrections.
            if (!enabled) { state.Reset(); return lifts; }

            var duos = Duos(map);
            var strong = duos.Strong;
            var weakToStrong = duos.WeakToStrong;

            // A header can be protected only if it is not a strong duo member and still has
            // headroom under its cap.
            bool Protectable(string h) => !strong.Contains(h) && dutyByHeader[h] < map.Headers[h].CapPct - 1e-9;

            // All unordered pairs among FREE headers.
            var hdrs = dutyByHeader.Keys.Where(h => map.Headers.ContainsKey(h) && FreeGroupOf(map, h) != null)
                .OrderBy(h => map.HeaderOrder.IndexOf(h)).ToList();
            // Collects the key of each pair formed this call. Retain at the end drops state for
            // all other keys.
            var activePairs = new HashSet<string>(StringComparer.Ordinal);

            // Each unordered pair is visited once. Because the list is sorted by HeaderOrder, the
            // key "a|b" stays the same from call to call.
            for (int i = 0; i < hdrs.Count; i++)
            for (int j = i + 1; j < hdrs.Count; j++)
            {
                string a = hdrs[i], b = hdrs[j];
                FanSpec sa = map.SpecOf(map.Headers[a].TachSpecId);
                FanSpec sb = map.SpecOf(map.Headers[b].TachSpecId);
                // Matched-pair gate: same blade count AND same size.
                int bladesA = sa.Blades > 0 ? sa.Blades.Value : 7;
                // Defaulting to 7 here matches BeatMinRpm, so a fan with unknown blades pairs with
                // 7-blade fans.
                int bladesB = sb.Blades > 0 ? sb.Blades.Value : 7;
                if (bladesA != bladesB || sa.Size != sb.Size) continue;
                double? ra = tachRpm5s != null && tachRpm5s.TryGetValue(a, out var va) ? va : null;
                double? rb = tachRpm5s != null && tachRpm5s.TryGetValue(b, out var vb) ? vb : null;

                string key = a + "|" + b;
                activePairs.Add(key);
                var ps = state.Pair(key);
                // A missing or non-finite tach reading wipes the pair's state, including any held
                // correction. The key still counts as active, so the cleared state is kept.
                if (ra == null || rb == null || !double.IsFinite(ra.Value) || !double.IsFinite(rb.Value))
                { ps.Clear(); continue; }
                double tachA = ra.Value, tachB = rb.Value;

                int blades = bladesA;
                // The beat range is the open interval (pairBand, minRpm). For 7 blades that is
                // (4.29, 68.6) rpm. Gaps at or below 4.29 are treated as locked together rather
                // than beating.
                double pairBand = 30.0 / blades;
                double minRpm = BeatMinRpm(blades);

                // The planned gap comes from duties through the rpm model. The measured gap
                // further down uses tach averages instead.
                double rpmA = RoleMaps.RpmOf(map, a, dutyByHeader[a], map.Headers[a].TachSpecId);
                double rpmB = RoleMaps.RpmOf(map, b, dutyByHeader[b], map.Headers[b].TachSpecId);

                var strongH = rpmA >= rpmB ? a : b;
                var weakH = strongH == a ? b : a;
                double hiRpm = Math.Max(rpmA, rpmB);
                double loRpm = Math.Min(rpmA, rpmB);

                double diff = hiRpm - loRpm;
                // Worked example: planned 1000 and 980 rpm with minRpm 68.6 give diff 20. The
                // strong fan would be targeted at 1048.6, ending exactly minRpm apart. The weak
                // fan would be targeted at 1068.6, overtaking the strong one by minRpm. Each
                // candidate is priced by its dB change.
                if (diff > pairBand && diff < minRpm)
                {
                    // widen to the minimum gap — the raised side gets louder.
                    double npTot = TotalNp(map, dutyByHeader);

                    (string Header, double Duty, double DB)? Candidate(string h, double targetRpm)
                    {
                        // A candidate is rejected if it is a strong duo member, if it is the
                        // strong partner of the other fan, if the duty model cannot reach within 1
                        // rpm of the target, if the target is over its cap, or if it would lower
                        // the duty.
                        if (strong.Contains(h)) return null;
                        if (weakToStrong.TryGetValue(strongH == h ? weakH : strongH, out var s) && s == h) return null;
                        var hd = map.Headers[h];
                        double duty = RoleMaps.DutyOf(map, h, targetRpm, hd.TachSpecId);
                        if (RoleMaps.RpmOf(map, h, duty, hd.TachSpecId) < targetRpm - 1.0) return null;
                        if (duty > hd.CapPct + 1e-9 || duty < dutyByHeader[h] - 1e-9) return null;
                        return (h, duty, DeltaDb(map, dutyByHeader, npTot, h, duty));
                    }

                    var candStrong = Candidate(strongH, hiRpm + (minRpm - diff));
                    var candWeak = Candidate(weakH, loRpm + diff + minRpm);
                    // Duo pairs: only the weak member may be moved.
                    if ((weakToStrong.TryGetValue(a, out var w) && w == b)
                        || (weakToStrong.TryGetValue(b, out var w2) && w2 == a))
                    {
                        // In a duo pair the weak header is the key of weakToStrong, so only that
                        // member's candidate survives.
                        string owner = weakToStrong.ContainsKey(a) ? a : b;
                        if (candStrong != null && candStrong.Value.Header != owner) candStrong = null;
                        if (candWeak != null && candWeak.Value.Header != owner) candWeak = null;
                    }
                    string? pick;
                    // Hysteresis: a previous pick is kept unless the other side is quieter by more
                    // than 0.3 dB. For example, with last pick A at +1.0 dB and B at +0.8 dB, B is
                    // not below 0.7, so A stays. With no previous pick, the lower dB wins, and a
                    // tie goes to the strong side.
                    if (candStrong != null && candWeak != null)
                    {
                        if (ps.LastChoice == "A") pick = candWeak.Value.DB < candStrong.Value.DB - BeatFlipDb ? "B" : "A";
                        else if (ps.LastChoice == "B") pick = candStrong.Value.DB < candWeak.Value.DB - BeatFlipDb ? "A" : "B";
                        else pick = candStrong.Value.DB <= candWeak.Value.DB ? "A" : "B";
                    }
                    else pick = candStrong != null ? "A" : candWeak != null ? "B" : null;

                    var chosen = pick == "A" ? candStrong : pick == "B" ? candWeak : null;
                    if (chosen != null)
                    {
                        ps.LastChoice = pick;
                        double oldRpm = chosen.Value.Header == strongH ? hiRpm : loRpm;
                        double newRpm = RoleMaps.RpmOf(map, chosen.Value.Header, chosen.Value.Duty, map.Headers[chosen.Value.Header].TachSpecId);
                        dutyByHeader[chosen.Value.Header] = chosen.Value.Duty;
                        // Lifts accumulate because one header can take part in several pairs
                        // during the same call.
                        lifts[chosen.Value.Header] = (lifts.TryGetValue(chosen.Value.Header, out var prior) ? prior : 0.0)
                            + Math.Max(0.0, newRpm - oldRpm);
                        ps.Blocked = false;
                        // The gap is recomputed after the lift so that planClear reflects the
                        // widened plan.
                        rpmA = RoleMaps.RpmOf(map, a, dutyByHeader[a], map.Headers[a].TachSpecId);
                        rpmB = RoleMaps.RpmOf(map, b, dutyByHeader[b], map.Headers[b].TachSpecId);
                        diff = Math.Abs(rpmA - rpmB);
                    }
                    else { ps.Blocked = true; ps.LastChoice = null; }
                }
                else { ps.Blocked = false; ps.LastChoice = null; }

                // The measured state needs the tach gap inside the band with a 3 rpm margin below
                // minRpm. For 7 blades that is between 4.29 and 65.6 rpm.
                double stableTotal = Math.Abs(tachA - tachB);
                bool inState = stableTotal > pairBand && stableTotal < minRpm - BeatMeasMarginRpm;
                bool planClear = !(diff > pairBand && diff < minRpm);
                // For a duo pair, the weak member is the fixed protected side and overrides
                // CorrTarget.
                string? tied2 = weakToStrong.TryGetValue(a, out var tw) && tw == b ? a
                    : weakToStrong.TryGetValue(b, out var tw2) && tw2 == a ? b : null;
                string tachHigh = tachA >= tachB ? a : b;
                string tachLow = tachHigh == a ? b : a;
                // The protected side stays chosen while a correction is held.
                if (ps.CorrRpm <= 0.0 || ps.CorrTarget == null || (ps.CorrTarget != a && ps.CorrTarget != b))
                    ps.CorrTarget = tied2 ?? (Protectable(tachHigh) ? tachHigh
                        : Protectable(tachLow) ? tachLow : tachHigh);
                string lowH = tied2 ?? ps.CorrTarget;

                // quiet (settling/locked fan) pauses the timers.
                if (state.IsQuiet(a, nowMs) || state.IsQuiet(b, nowMs))
                {
                    // Only the in-band dwell is reset here. OutSinceMs and CorrRpm carry through
                    // the quiet window unchanged.
                    ps.InSinceMs = null;
                }
                else if (inState && planClear)
                {
                    ps.OutSinceMs = null;
                    ps.InSinceMs ??= nowMs;
                    // Each full 5 s in band adds 20 rpm and restarts the dwell, up to 120.
                    if (nowMs - ps.InSinceMs!.Value >= BeatPersistMs)
                    {
                        ps.CorrRpm = Math.Min(BeatCorrMaxRpm, ps.CorrRpm + BeatCorrStepRpm);
                        ps.InSinceMs = nowMs;
                    }
                }
                else
                {
                    ps.InSinceMs = null;
                    if (!inState)
                    {
                        // OutSinceMs is not restarted after a decay, so once 60 s have passed,
                        // every further call that still meets the residual test removes another 10
                        // rpm.
                        ps.OutSinceMs ??= nowMs;
                        double protRef = lowH == a ? tachA : tachB;
                        double offRef = lowH == a ? tachB : tachA;
                        // This is the measured gap with up to one decay step taken off the
                        // protected side. Example: protected 1100 and other 1000 with 40 held
                        // gives |100 - 10| = 90, which is at least 71.6, so decay is allowed.
                        double stableDiff = Math.Abs(protRef - offRef - Math.Min(BeatCorrDecayRpm, ps.CorrRpm));
                        // Decay only once the residual is clear of the band.
                        bool residClear = stableDiff >= minRpm + BeatMeasMarginRpm
                            || stableDiff <= pairBand;
                        if (nowMs - ps.OutSinceMs!.Value >= BeatDecayAfterMs && residClear)
                            ps.CorrRpm = Math.Max(0.0, ps.CorrRpm - BeatCorrDecayRpm);
                    }
                }

                // The held correction lifts the protected side (never a strong duo member).
                if (ps.CorrRpm > 0 && !strong.Contains(lowH))
                {
                    var lowDesc = map.Headers[lowH];
                    double lowRpm = RoleMaps.RpmOf(map, lowH, dutyByHeader[lowH], lowDesc.TachSpecId);
                    // The correction is added on top of the planned rpm on every call, because the
                    // planned duty is rebuilt before each pass. The result is capped.
                    double desired = Math.Min(RoleMaps.DutyOf(map, lowH, lowRpm + ps.CorrRpm, lowDesc.TachSpecId), lowDesc.CapPct);
                    if (desired > dutyByHeader[lowH])
                    {
                        double newRpm = RoleMaps.RpmOf(map, lowH, desired, lowDesc.TachSpecId);
                        dutyByHeader[lowH] = desired;
                        lifts[lowH] = lifts.TryGetValue(lowH, out var prior) ? prior + Math.Max(0.0, newRpm - lowRpm) : Math.Max(0.0, newRpm - lowRpm);
                    }
                }
            }

            // State for pairs no longer formed, such as a header that became fixed or a spec that
            // no longer matches, is discarded.
            state.Retain(activePairs);
            return lifts;
        }

        public static IReadOnlyList<string> StallProbe(RoleMap map, Dictionary<string, double> dutyByHeader,
            IReadOnlyDictionary<string, double> startPctByHeader, IReadOnlySet<string> fullTachHeaders,
            StallProbeState state, long nowMs)
        {
            var lifted = new List<string>();
            if (map == null || dutyByHeader == null || state == null || fullTachHeaders == null) return lifted;
            foreach (var h in map.HeaderOrder)
            {
                if (!dutyByHeader.TryGetValue(h, out var currentPct) || !double.IsFinite(currentPct)) continue;
                var hs = state.Header(h);
                int idx = map.HeaderOrder.IndexOf(h);
                // Set only on first sighting, so the stagger applies once per header until Reset.
                hs.NextMs ??= nowMs + (idx + 1) * StallProbeStaggerMs;
                // A header with no finite start duty is assumed to start at 20%. Example: start 25
                // with cap 100 gives a lift target of 35. With cap 30, the target is 30.
                double start = startPctByHeader != null && startPctByHeader.TryGetValue(h, out var p) && double.IsFinite(p) ? p : 20.0;
                double liftTarget = Math.Min(start + StallProbeAbovePct, CapOf(map, h));
                // Only headers in fullTachHeaders that are currently below start + 10 are worth
                // probing.
                bool shouldLift = fullTachHeaders.Contains(h) && currentPct < start + StallProbeAbovePct;

                if (hs.ProbingSinceMs != null)
                {
                    long probingSince = hs.ProbingSinceMs.Value;
                    long probeAge = nowMs - probingSince;
                    bool written = hs.WrittenOkSinceMs != null && nowMs - hs.WrittenOkSinceMs.Value >= StallProbeWrittenMs;
                    // A probe ends at 20 s of age, or after 8 s once the lift has been written and
                    // held for 4 s, or as soon as the header leaves fullTachHeaders.
                    bool end = probeAge >= StallProbeMaxMs || (probeAge >= StallProbeHoldMs && written) || !fullTachHeaders.Contains(h);
                    if (end)
                    {
                        hs.ProbingSinceMs = null;
                        hs.WrittenOkSinceMs = null;
                        // The next probe is measured from the probe's start. This is at least 580
                        // s ahead, so the due check below cannot restart it on the same call.
                        hs.NextMs = probingSince + StallProbeEveryMs;
                    }
                    else
                    {
                        // An active probe reapplies the lift on every call. The continue skips the
                        // due check.
                        hs.Lift = liftTarget;
                        if (liftTarget > currentPct) dutyByHeader[h] = liftTarget;
                        lifted.Add(h);
                        continue;
                    }
                }

                // NextMs is never null here, because it was filled on first sighting above.
                if (nowMs >= hs.NextMs!.Value)
                {
                    if (shouldLift)
                    {
                        hs.ProbingSinceMs = nowMs;
                        hs.WrittenOkSinceMs = null;
                        hs.Lift = liftTarget;
                        if (liftTarget > currentPct) dutyByHeader[h] = liftTarget;
                        lifted.Add(h);
                    }
                    else
                    {
                        hs.NextMs = nowMs + StallProbeEveryMs;
                    }
                }
            }
            return lifted;
        }

        // Beat partners follow a probed fan's rpm gain in one direction: any
        // matched free fan that the planned lift would newly put into the beat
        // band, or that the lift would cross from clearly apart, is lifted by
        // the same rpm gain (capped).
        public static IReadOnlyList<string> ProbeBeatPartners(RoleMap map, IReadOnlyDictionary<string, double> before,
            Dictionary<string, double> dutyByHeader, IReadOnlyList<string> probed, bool enabled)
        {
            var lifted = new List<string>();
            if (!enabled || map == null || before == null || dutyByHeader == null || probed == null || probed.Count == 0) return lifted;
            var duoHeaders = Duos(map).Strong;
            var probedSet = new HashSet<string>(probed, StringComparer.Ordinal);
            foreach (var v in probed)
            {
                // Only probed headers whose duty actually rose have a gain for partners to follow.
                if (!before.TryGetValue(v, out double dv) || !dutyByHeader.TryGetValue(v, out double dn) || dn <= dv) continue;
                if (!map.Headers.ContainsKey(v)) continue;
                FanSpec sv = map.SpecOf(map.Headers[v].TachSpecId);
                int blades = sv.Blades > 0 ? sv.Blades.Value : 7;
                double pairBand = 30.0 / blades;
                double minRpm = BeatMinRpm(blades);
                double victimBefore = RoleMaps.RpmOf(map, v, dv, map.Headers[v].TachSpecId);
                double victimPlanned = RoleMaps.RpmOf(map, v, dn, map.Headers[v].TachSpecId);
                double gain = victimPlanned - victimBefore;
                if (gain <= 0) continue;
                foreach (var o in map.HeaderOrder)
                {
                    // Other probed headers, strong duo members and headers in fixed or missing
                    // groups never follow.
                    if (o == v || probedSet.Contains(o) || duoHeaders.Contains(o)) continue;
                    if (FreeGroupOf(map, o) == null) continue;
                    if (!dutyByHeader.TryGetValue(o, out double od) || !double.IsFinite(od) || !map.Headers.TryGetValue(o, out var hd)) continue;
                    FanSpec so = map.SpecOf(hd.TachSpecId);
                    if ((so.Blades > 0 ? so.Blades.Value : 7) != blades || so.Size != sv.Size) continue;
                    double otherNow = RoleMaps.RpmOf(map, o, od, hd.TachSpecId);
                    // a and b are the gaps before and after the planned lift. Example with 7
                    // blades: the victim goes from 1000 to 1100 while the other runs at 1050, so a
                    // = -50 and b = 50, which is a new beat. A victim going from 1000 to 1200 past
                    // an other at 1100 gives a = -100 and b = 100, which counts as a crossing.
                    double a = victimBefore - otherNow;
                    double b = victimPlanned - otherNow;
                    bool newBeat = Math.Abs(b) > pairBand && Math.Abs(b) < minRpm;
                    bool crossedZero = Math.Sign(a) != Math.Sign(b) && Math.Abs(a) >= minRpm;
                    if (!newBeat && !crossedZero) continue;
                    // follow the victim's gain, duty-capped.
                    double dutyFollow = Math.Min(RoleMaps.DutyOf(map, o, otherNow + gain, hd.TachSpecId),
                        hd.CapPct);
                    if (dutyFollow <= od) continue;
                    dutyByHeader[o] = dutyFollow;
                    lifted.Add(o);
                }
            }
            return lifted;
        }
    }

    // Per-header stall probe fields.
    public sealed class StallProbeState
    {
        /// <summary>
        /// Entries are created on demand by Header, keyed ordinally by header name.
        /// </summary>
        private readonly Dictionary<string, HeaderState> _h = new(StringComparer.Ordinal);
        public HeaderState Header(string h) { if (!_h.TryGetValue(h, out var s)) _h[h] = s = new HeaderState(); return s; }
        public bool Probing(string h) => _h.TryGetValue(h, out var hs) && hs.ProbingSinceMs != null;

        /// <summary>
        /// Takes effect only during a probe. It records when the written duty first reached the
        /// lift, and any shortfall or missing value clears that time, so the 4 s hold must be
        /// continuous.
        /// </summary>
        public void ObserveWritten(string h, double? writtenPct, long nowMs)
        {
            if (!_h.TryGetValue(h, out var hs) || hs.ProbingSinceMs == null) return;
            if (writtenPct != null && double.IsFinite(writtenPct.Value) && writtenPct.Value >= hs.Lift - 1e-6)
                hs.WrittenOkSinceMs ??= nowMs; else hs.WrittenOkSinceMs = null;
        }

        public void Reset() => _h.Clear();

        /// <summary>
        /// The fields are mutated by StallProbe and ObserveWritten. Lift holds the target of the
        /// current probe for the write check.
        /// </summary>
        public sealed class HeaderState
        {
            public long? NextMs;
            public long? ProbingSinceMs;
            public long? WrittenOkSinceMs;
            public double Lift;
        }
    }

    // Per-pair beat state plus per-header quiet windows.
    public sealed class BeatState
    {
        public sealed class PairState
        {
            public long? InSinceMs, OutSinceMs;
            public double CorrRpm;          // 0 / 20 / … / max: protected fan is lifted by this
            public string? LastChoice;      // "A" strong / "B" weak
            public string? CorrTarget;      // the protected side (stable while a correction is held)
            public bool Blocked;            // both candidates blocked
            public void Clear() { InSinceMs = null; OutSinceMs = null; CorrRpm = 0.0; LastChoice = null; CorrTarget = null; Blocked = false; }
        }

        /// <summary>
        /// Pair state is keyed "a|b" in HeaderOrder order, as built by BeatGuard.
        /// </summary>
        private readonly Dictionary<string, PairState> _pairs = new(StringComparer.Ordinal);
        private readonly Dictionary<string, long> _quietUntil = new(StringComparer.Ordinal);

        public PairState Pair(string key) { if (!_pairs.TryGetValue(key, out var s)) _pairs[key] = s = new PairState(); return s; }
        /// <summary>
        /// Evaluated lazily, so the result reflects the pair flags at enumeration time.
        /// </summary>
        public IEnumerable<string> Blocked => _pairs.Where(kv => kv.Value.Blocked).Select(kv => kv.Key);
        internal void Retain(HashSet<string> keys)
        {
            foreach (var k in _pairs.Keys.Where(k => !keys.Contains(k)).ToList()) _pairs.Remove(k);
        }

        /// <summary>
        /// Quiet windows only ever extend. An earlier deadline never shortens one already set.
        /// </summary>
        public void Quiet(string h, long untilMs)
        { if (!_quietUntil.TryGetValue(h, out var u) || untilMs > u) _quietUntil[h] = untilMs; }
        /// <summary>
        /// The comparison is strict, so a header stops being quiet exactly at untilMs.
        /// </summary>
        public bool IsQuiet(string h, long nowMs) => _quietUntil.TryGetValue(h, out var u) && nowMs < u;

        public void Reset() { _pairs.Clear(); _quietUntil.Clear(); }
    }
}
