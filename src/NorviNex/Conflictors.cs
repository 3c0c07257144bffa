namespace NorviNex;

/// <summary>The shipped vendor-conflictor facts.</summary>
public sealed record ConflictorEntry(
    string Name,
    string Class,                 // superio | vendorHub | rgbOnly
    string? PathHint = null,      // case-insensitive image-path substring — matches need BOTH
    string? OwnedIdHint = null,   // case-insensitive control-id substring; null = matches when running at all
    bool CaseSensitive = false);  // true ONLY for the bare-token GCC/SIV (plan D9)

/// <summary>
/// Matching is by exact process name, not substring, and a PathHint also requires a non-null image
/// path.
/// </summary>
public static class Conflictors
{
    /// <summary>Name + path matcher — PURE (the PathHint is a string substring), so unit tests run
    /// without a process. Returns the first matching table entry.</summary>
    public static ConflictorEntry? Match(string? processName, string? imagePath)
    {
        if (string.IsNullOrEmpty(processName)) return null;
        // Table order decides the result: the first entry whose name and path both match is
        // returned.
        foreach (var e in Table)
        {
            // GCC and SIV are compared case-sensitively; every other name ignores case.
            var cmp = e.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            if (!string.Equals(processName, e.Name, cmp)) continue;
            if (e.PathHint == null || (imagePath != null
                && imagePath.IndexOf(e.PathHint, StringComparison.OrdinalIgnoreCase) >= 0)) return e;
        }
        return null;
    }

    /// <summary>Class + optional ownership-hint gate, shared by the scanner and the FIGHT-DETECT
    /// suspects path. rgbOnly never suspects; an entry whose OwnedIdHint is set must be contained in one
    /// of the owned channel ids, else it stays out (a lianli hub only suspects its own rows).</summary>
    public static bool IsRelevant(ConflictorEntry e, IEnumerable<string> ownedChannelIds)
    {
        if (e.Class == "rgbOnly") return false;
        if (e.OwnedIdHint == null) return true;
        // With a hint set and no owned channel ids, the entry is not relevant.
        return ownedChannelIds.Any(id => id.IndexOf(e.OwnedIdHint, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>FIGHT-DETECT suspects for one control: every running, relevant conflictor affiliated
    /// with it (OwnedIdHint null = suspect whenever running), superio ahead of the
    /// others, deduped, stable order. rgbOnly never suspects. Pure — orchestration hands in the
    /// running entries.</summary>
    public static List<string> SuspectsFor(string controlId, IEnumerable<ConflictorEntry> running)
        => running.Where(e => e.Class != "rgbOnly"
                              && (e.OwnedIdHint == null
                                  || controlId.IndexOf(e.OwnedIdHint, StringComparison.OrdinalIgnoreCase) >= 0))
                  .OrderBy(e => e.Class == "superio" ? 0 : 1)
                  .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                  .Select(e => e.Name)
                  .Distinct(StringComparer.OrdinalIgnoreCase)
                  .ToList();

    /// <summary>The shipped table, scanner matching order = declaration order, first
    /// match wins. GCC/SIV are bare tokens needing a gigabyte path AND are case-sensitive («GCC»);
    /// the GPU tuners carry a /gpu- OwnedIdHint so they only attribute GPU controls.</summary>
    public static readonly IReadOnlyList<ConflictorEntry> Table = new[]
    {
        new ConflictorEntry("ArmouryCrate.Service", "superio"),
        new ConflictorEntry("AsusFanControlService", "superio"),
        new ConflictorEntry("AISuite3", "superio"),
        new ConflictorEntry("FanXpert", "superio"),
        new ConflictorEntry("FanControl", "superio"),
        new ConflictorEntry("ArgusMonitor", "superio"),
        new ConflictorEntry("speedfan", "superio"),
        new ConflictorEntry("MSI.CentralServer", "superio"),
        new ConflictorEntry("EasyTuneEngineService", "superio"),
        new ConflictorEntry("GCC", "superio", PathHint: "gigabyte", CaseSensitive: true),
        new ConflictorEntry("SIV", "superio", PathHint: "gigabyte", CaseSensitive: true),
        new ConflictorEntry("MSIAfterburner", "superio", OwnedIdHint: "/gpu-"),
        new ConflictorEntry("PrecisionX_x64", "superio", OwnedIdHint: "/gpu-"),
        new ConflictorEntry("iCUE", "vendorHub", OwnedIdHint: "corsair"),
        new ConflictorEntry("Corsair.Service", "vendorHub", OwnedIdHint: "corsair"),
        new ConflictorEntry("NZXT CAM", "vendorHub", OwnedIdHint: "nzxt"),
        new ConflictorEntry("L-Connect 3", "vendorHub", OwnedIdHint: "lianli"),
        new ConflictorEntry("L-Connect", "vendorHub", OwnedIdHint: "lianli"),
        new ConflictorEntry("LightingService", "rgbOnly"),
        new ConflictorEntry("OpenRGB", "rgbOnly"),
        new ConflictorEntry("SignalRgb", "rgbOnly"),
    };
}
