using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NorviNex;

/// <summary>
/// Auto-bind detection + effective resolution.
///
/// One basename per kind, deliberately not reconciled vendor-to-vendor:
/// a cross-vendor fallback is how the old engine quietly governed a
/// dead PawnIO sensor (e.g. Tctl). Explicit-first: the user's picker
/// choice wins forever; only an unset binding is ever auto-detected.
///
/// Auto-bind is convenience, never authority — every result is shown
/// in the Home panel beside the control it governs, with an Edit
/// override, and a wrong guess is one picker click away from being
/// right.
/// </summary>
public readonly record struct SentinelBinding(
    /// <summary>Governing sensor node id, or null when there is nothing to bind.</summary>
    string? Id,

    /// <summary>True when the binding was left unset and is auto-detected.</summary>
    bool Auto,

    /// <summary>Human label of the node for the picker/status.</summary>
    string? Name,

    /// <summary>
    /// Where it came from: "explicit", "auto", "auto found nothing",
    /// or "none" when the slot is deliberately left empty.
    /// </summary>
    string Why);

public static class SentinelBinder
{
    static readonly string[] GpuTypes = { "GpuNvidia", "GpuAmd", "GpuIntel" };
    static readonly string[] CoolantHw = { "Motherboard", "SuperIO", "EmbeddedController", "Cooler" };
    static readonly string[] BoardHw = { "Motherboard", "SuperIO", "EmbeddedController" };
    static readonly string[] CaseHw = { "SuperIO", "Motherboard", "EmbeddedController" };
    /// <summary>A thermal sentinel serving a GPU channel reads these three,
    /// in this order, none alone.</summary>
    static readonly string[] Gpu3 = { "gpuCore", "gpuHotspot", "gpuMemory" };

    static bool Eq(string? a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    static bool Has(string? a, string b) =>
        a is not null && a.Contains(b, StringComparison.OrdinalIgnoreCase);

    static SensorMeta? Find(
        IReadOnlyList<SensorMeta> catalog, IReadOnlyCollection<string> hwTypes,
        string type, string[] names, Func<SensorMeta, bool>? fallback = null)
    {
        // Only sensors of this measurement type on the listed hardware types are candidates, and
        // the fallback also searches only this pool.
        var pool = catalog.Where(m => m.Type == type && hwTypes.Contains(m.HwType)).ToList();
        foreach (var n in names)
        {
            // Names are tried in array order, so an earlier name wins. For tctl, "Core
            // (Tctl/Tdie)" beats "CPU Package" when both exist. Matching is whole-name and
            // case-insensitive.
            var e = pool.FirstOrDefault(m => Eq(m.Name, n));
            if (e is not null) return e;
        }
        return fallback is null ? null : pool.FirstOrDefault(fallback);
    }

    /// <summary>
    /// The GPU component node to bind to: prefer one that exposes a
    /// "GPU Core" temperature (core, not memory), then any GPU node.
    /// </summary>
    static string? GpuNode(IReadOnlyList<SensorMeta> catalog)
    {
        // GpuTypes order is the precedence, so an NVIDIA node with a GPU Core temperature is
        // chosen over an AMD one.
        foreach (var t in GpuTypes)
        {
            var core = catalog.FirstOrDefault(m =>
                m.HwType == t && m.Type == "Temperature" && Eq(m.Name, "GPU Core"));
            if (core is not null) return core.HwId;
        }
        // The second pass accepts a GPU node that has no GPU Core temperature.
        foreach (var t in GpuTypes)
        {
            var any = catalog.FirstOrDefault(m => m.HwType == t);
            if (any is not null) return any.HwId;
        }
        return null;
    }

    /// <summary>
    /// Detect the conventional basename for one kind. Looks only at the
    /// right component type and, for fallbacks, only within it.
    /// </summary>
    public static SensorMeta? Detect(string kind, IReadOnlyList<SensorMeta> catalog)
    {
        // A null catalog is treated as empty, so every kind then detects nothing.
        catalog ??= Array.Empty<SensorMeta>();

        switch (kind)
        {
            case "tctl":
                return Find(catalog, new[] { "Cpu" }, "Temperature",
                    new[] { "Core (Tctl/Tdie)", "CPU Package", "Core (Tctl)", "Tdie" });

            case "cpuPower":
                return Find(catalog, new[] { "Cpu" }, "Power",
                    new[] { "Package", "CPU Package" });

            case "gpuPower":
            case "gpuCore":
            case "gpuHotspot":
            case "gpuMemory":
            {
                var node = GpuNode(catalog);
                if (node is null) return null;
                // All lookups for a GPU kind stay on this one card.
                var card = catalog.Where(m => m.HwId == node).ToList();
                var hw = card.Count > 0 ? card[0].HwType : "GpuNvidia";
                var hws = new[] { hw };
                // Only gpuPower has a fallback, which is the first Power sensor on the card.
                // Temperature kinds have none.
                return kind switch
                {
                    "gpuCore" => Find(card, hws, "Temperature", new[] { "GPU Core" }),
                    "gpuHotspot" => Find(card, hws, "Temperature", new[] { "GPU Hot Spot" }),
                    "gpuMemory" => Find(card, hws, "Temperature", new[] { "GPU Memory Junction" }),
                    // Name varies ("GPU Package" on new drivers, "GPU Power"/"GPU Total"
                    // on older) — accept the obvious names, else the first Power.
                    _ => Find(card, hws, "Power",
                        new[] { "GPU Package", "GPU Power", "GPU Total" }, _ => true),
                };
            }

            case "coolant":
                // The fallback matches substrings and rejects any name containing "out" in any
                // case, so an outlet reading is never taken as coolant.
                return Find(catalog, CoolantHw, "Temperature",
                    new[] { "Water In", "Coolant", "Liquid", "Water" },
                    fallback: m => (Has(m.Name, "water") || Has(m.Name, "coolant") || Has(m.Name, "liquid"))
                                   && !Has(m.Name, "Out"));

            case "vrm":
                return Find(catalog, BoardHw, "Temperature",
                    new[] { "VRM", "VRM MOS", "MOS" },
                    fallback: m => Has(m.Name, "VRM"));

            case "case":
                return Find(catalog, CaseHw, "Temperature",
                    new[] { "Motherboard", "System", "Mainboard" });

            // An unknown kind detects nothing, which Bind reports as "auto found nothing".
            default:
                return null;
        }
    }

    /// <summary>
    /// Resolve one kind from its configured slot. This is the single
    /// place the mode is decided.
    /// </summary>
    public static SentinelBinding Bind(
        string kind, string? configured, IReadOnlyList<SensorMeta> catalog)
    {
        // Null and empty differ. Null means auto-detect, while an empty string means deliberately
        // unbound and is never auto-filled.
        if (configured is null)
        {
            // Unset = auto-bind. Convenience, not authority: the Home
            // panel shows name+value beside the control, with an Edit
            // override, so a wrong guess is visible and one click away
            // from being right.
            var det = Detect(kind, catalog);
            return det is null
                ? new SentinelBinding(null, true, null, "auto found nothing")
                : new SentinelBinding(det.Id, true, det.Name, "auto");
        }
        if (configured.Length == 0)
            return new SentinelBinding(null, false, null, "none");
        // An explicit id is kept even when the catalog lacks it, and only the label is then null.
        string? name = catalog?.FirstOrDefault(m => m.Id == configured)?.Name;
        return new SentinelBinding(configured, false, name, "explicit");
    }

    // ---------------------------------------------------------------
    // The relation, derived from plumbing (nothing hand-maintained).
    // A channel is a pump when something declares it so; otherwise it
    // is a fan served by whatever rig surface holds it; a channel
    // nothing declares publishes the constraints.
    // ---------------------------------------------------------------

    public static HashSet<string> PumpIds(TordeMexConfig? cfg)
    {
        var pumps = new HashSet<string>(StringComparer.Ordinal);
        // Pumps are the union of channel kinds and rig pump entries. Ids compare ordinally, so ids
        // differing only in case are distinct.
        foreach (var ch in cfg?.Channels ?? new List<ChannelConfig>())
            if (ch is not null && !string.IsNullOrEmpty(ch.ChannelId)
                && string.Equals(ch.Kind, "pump", StringComparison.OrdinalIgnoreCase))
                pumps.Add(ch.ChannelId);
        foreach (var p in cfg?.Rig?.Pumps ?? new List<Pump>())
            if (p is not null && !string.IsNullOrEmpty(p.ChannelId)) pumps.Add(p.ChannelId);
        return pumps;
    }

    /// <summary>What one channel's sentinel reads, plus the relation flag.</summary>
    public static (List<string> Kinds, bool Pumps) Serves(
        TordeMexConfig cfg, string channelId, System.Collections.Generic.ISet<string>? pumpIds = null)
    {
        // Callers resolving many channels can pass the set once instead of rebuilding it per call.
        pumpIds ??= PumpIds(cfg);
        if (pumpIds.Contains(channelId))
            // A pump neither sources nor reacts (it has no temperature
            // of its own) — it is a consequence.
            return (new List<string>(), true);

        var sentinel = cfg.Sentinel;
        List<string>? stored;
        // A stored entry overrides all derivation and is filtered to constraint kinds. A null or
        // empty list gives no kinds, and this is the only path that returns false.
        if (sentinel?.Serves is not null && sentinel.Serves.TryGetValue(channelId, out stored))
        {
            // Mutual by construction: the relation has one owner
            // whichever end is worked on.
            var accepted = (stored ?? new List<string>()).Where(SentinelPolicy.IsConstraint);
            return (Ordered(accepted), false);
        }

        // Any id containing "/gpu-" in any case gets the three GPU kinds without consulting zones.
        if (channelId.Contains("/gpu-", StringComparison.OrdinalIgnoreCase))
            return (Ordered(Gpu3), true);

        var reacted = new HashSet<string>(StringComparer.Ordinal);
        bool any = false;
        var zones = cfg.Rig?.Zones ?? new List<RigZone>();
        foreach (var z in zones)
        {
            if (z is null || !z.Enabled) continue;
            // Zones with ids gpu1 and gpu2 never make a channel an effector here.
            if (z.Id == "gpu1" || z.Id == "gpu2") continue;

            bool isRad = string.Equals(z.Content?.Type, "radiator", StringComparison.OrdinalIgnoreCase);
            bool pp = isRad && string.Equals(z.Content?.Radiator?.Config, "push-pull",
                StringComparison.OrdinalIgnoreCase);
            var slots = z.Slots ?? new List<FanSlot>();
            // A slot with no channel of its own belongs to the zone's default channel.
            var mine = slots.Where(s => s is not null
                && (string.IsNullOrEmpty(s.ChannelId) ? z.DefaultChannelId : s.ChannelId) == channelId)
                .ToList();
            // A zone is this channel's when a slot maps to it or it is the default. For a
            // push-pull radiator it also counts when it is the pull channel, which falls back to
            // the default.
            bool mineZone = mine.Count > 0
                || (!string.IsNullOrEmpty(z.DefaultChannelId) && z.DefaultChannelId == channelId)
                || (pp && (string.IsNullOrEmpty(z.PullChannelId)
                    ? z.DefaultChannelId : z.PullChannelId) == channelId);
            if (!mineZone) continue;

            any = true;
            if (isRad)
            {
                reacted.Add("coolant");
                reacted.Add("tctl");
                reacted.Add("vrm");
            }
            else
            {
                foreach (var k in Gpu3) reacted.Add(k);
                reacted.Add("case");
                // When the channel matched only through the default or pull channel, the roles of
                // all the zone's slots decide.
                var roleSlots = mine.Count > 0 ? mine : slots;
                // An exhausted card's VRMs answer to the VRM sentinel;
                // detectable, never typed.
                if (roleSlots.Any(s => s is not null
                        && string.Equals(s.Role, "exhaust",
                            StringComparison.OrdinalIgnoreCase)))
                    reacted.Add("vrm");
            }
        }

        if (!any)
            // Nothing declares this channel an effector: it publishes
            // the constraints, and a third fan anywhere in the relation
            // needs no edit to set here.
            return (Ordered(SentinelPolicy.ConstraintKinds), true);
        return (Ordered(reacted), true);
    }

    /// <summary>
    /// Duplicates are removed before sorting by policy order, so the result does not depend on the
    /// order kinds were gathered in.
    /// </summary>
    static List<string> Ordered(IEnumerable<string> kinds) => kinds
        .Distinct(StringComparer.Ordinal)
        .OrderBy(SentinelPolicy.Order)
        .ToList();

    /// <summary>
    /// Returns the number after the last slash. No slash or a non-numeric tail gives 0, so
    /// "d/fan/3" gives 3 and "d/fan/x" gives 0.
    /// </summary>
    static int TrailingIndex(string id)
    {
        var cut = id.LastIndexOf('/');
        return cut >= 0 && int.TryParse(id.AsSpan(cut + 1), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var n) ? n : 0;
    }

    /// <summary>
    /// A fan's TACH on the same device — derived from the sensor tree,
    /// nothing stored. Challenge gate: the conventional form first
    /// (control/K→fan/K), then order pairing within the device, else
    /// ambiguous = no tach input.
    /// </summary>
    public static string? PairTach(string? controlId, IReadOnlyList<SensorMeta>? catalog)
    {
        if (string.IsNullOrEmpty(controlId) || catalog is null) return null;
        var node = SentinelPolicy.NodeOf(controlId);
        // Only sensors whose node equals the control's node are considered.
        var onDevice = catalog.Where(m => SentinelPolicy.NodeOf(m.Id) == node).ToList();
        var fans = onDevice.Where(m => m.Type == "Fan").Select(m => m.Id).ToList();
        var controls = onDevice.Where(m => m.Type == "Control").Select(m => m.Id).ToList();

        int cut = controlId.LastIndexOf("/control/", StringComparison.Ordinal);
        if (cut >= 0)
        {
            // For example, "d/control/2" maps to "d/fan/2" when that fan exists on the device.
            var form = controlId[..cut] + "/fan/" + controlId[(cut + "/control/".Length)..];
            if (fans.Contains(form)) return form;
        }
        if (fans.Count == 0) return null;

        // Sorting both lists by trailing index pairs the Nth control with the Nth fan.
        controls.Sort((a, b) => TrailingIndex(a).CompareTo(TrailingIndex(b)));
        fans.Sort((a, b) => TrailingIndex(a).CompareTo(TrailingIndex(b)));
        int at = controls.IndexOf(controlId);
        // Order pairing needs equal counts. Otherwise only a lone fan with at most one control is
        // paired, and anything else gives null.
        if (at >= 0 && controls.Count == fans.Count) return fans[at];
        return fans.Count == 1 && controls.Count <= 1 ? fans[0] : null;
    }
}
