using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NorviNex.Smart;

// A rotor with its resolved geometric side and its header.
public sealed class RoleRotor
{
    public string Side { get; init; } = "push";
    public string Header { get; init; } = "";
    /// <summary>
    /// Set from the slot's finite CfmOverride, else from the spec's MaxCfm.
    /// </summary>
    public double Qf { get; init; }
    public string SpecId { get; init; } = "";
    public FanSpec Spec { get; init; } = new();
}

// One fans term: a radial half of a duo, or the whole wall for a single. Rotors are ordered by geometric
// side, push first. ReadOnly sections feed the diagnostics only.
public sealed class RoleSection
{
    public string ZoneId { get; init; } = "";
    public int SlotIndex { get; init; }
    public IReadOnlyList<RoleRotor> Rotors { get; init; } = Array.Empty<RoleRotor>();
    public IReadOnlyList<PathTerm> Paths { get; init; } = Array.Empty<PathTerm>();
    public bool Intake { get; init; }
    public bool ReadOnly { get; init; }
    public Radiator? Radiator { get; init; }
    public double FanSizeMm { get; init; }
}

// A solver input: a radial or a case fan, with the duty header that owns it.
public sealed class RoleRing
{
    public string ZoneId { get; init; } = "";
    public string Side { get; init; } = "push";
    public string Header { get; init; } = "";
    public string SpecId { get; init; } = "";
    public FanSpec Spec { get; init; } = new();
    public bool Radiator { get; init; }
    /// <summary>
    /// Build sets Intake by majority over the ring's sections, and sets Rotors to the count of slot
    /// rotors sharing this ring.
    /// </summary>
    public bool Intake { get; internal set; }
    public int Rotors { get; internal set; }
    // Observation weight, higher is trusted more.
    public double Weight { get; internal set; }
    // Static w.g. the opposite ring predicts at the hold this ring did NOT run at.
    public double DObs { get; internal set; }
}

public sealed class RoleHeader
{
    public bool Owned { get; init; }
    public string Id { get; init; } = "";
    public string TachSpecId { get; init; } = "";
    public double[] CurveDuty { get; init; } = Array.Empty<double>(); // measured duty grid (for diagnostics)
    public double[] CurveRpm { get; init; } = Array.Empty<double>();  // matching rpm; fan spec's max_rpm is the planning denominator
    public double MinRun { get; init; } // max per-member minimum running duty
    /// <summary>
    /// Never above CapPct: Build clamps the floor to the cap.
    /// </summary>
    public double FloorPct { get; init; }
    public double CapPct { get; init; } = 100; // members' min PWM cap, shared so no header over-runs
    public string? CapBy { get; init; } // "Name (part, NN% PWM)" of the absolute-cap winner
    public bool Calibrated { get; init; } // at least one member has a measured ramp curve
    // The heaviest member pair's starting current over its rating. (0,0) when nothing was read.
    public double CurrentA { get; init; }
    public double RatingA { get; init; }
}

// One planner target.
public sealed class RoleGroup
{
    public string Id { get; init; } = "";
    public string Kind { get; init; } = "air";
    public string Role { get; internal set; } = "mixed";
    public List<string> Headers { get; init; } = new();
    public List<string> Zones { get; } = new();
    public List<RoleSection> Sections { get; } = new();
    public List<RoleRing> Rings { get; init; } = new();
    public string LoopId { get; internal set; } = "";
    /// <summary>
    /// For a split duo group, Build sets floor 0 and cap 100 here, because the duo limits live in
    /// Sync.
    /// </summary>
    public double CapPct { get; internal set; } = 100;
    // Air planner targets, copied from the owning header and the duty solver.
    public double FloorPct { get; internal set; }
    public string? CapBy { get; internal set; }
    // A radiator that kept its own header and pump. Every other circuit target is Fixed == false.
    public bool Fixed { get; internal set; }
    public string? FixedWhy { get; internal set; }
    public bool FeedsGpu { get; internal set; }
    // Radiator targets, including one Fixed by its own header: null on every other kind.
    public string? Duo { get; internal set; }
    /// <summary>
    /// Set only for Duo == "split". It stays null when the group has no section with two rotors.
    /// </summary>
    public RingSyncPrep? Sync { get; internal set; }
}

// Everything the smart solver needs from one read: spec limits, sections, duty headers, rings.
public sealed class RoleMap
{
    public List<string> HeaderOrder { get; } = new();
    public Dictionary<string, RoleHeader> Headers { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, int> GroupOfHeader { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, FanSpec> Specs { get; } = new(StringComparer.Ordinal);
    // Missing key gets the generic case spec.
    public FanSpec SpecOf(string key) => Specs.TryGetValue(key, out var s) ? s : SmartPolicy.GenericCaseSpec;
    public List<RoleSection> Sections { get; } = new();
    public List<RoleRing> Rings { get; } = new();
    public List<string> Pumps { get; } = new();
    public string CpuLoopId { get; internal set; } = "";
    public List<string> LoopGroups { get; } = new();
    public bool NoLoop => LoopGroups.Count == 0;

    /// <summary>
    /// Linear search. It returns -1 for an unknown id.
    /// </summary>
    public int GroupIndex(string id)
    {
        for (int i = 0; i < Groups.Count; i++)
            if (Groups[i].Id == id) return i;
        return -1;
    }
    public List<RoleGroup> Groups { get; } = new();
    public double CLeak { get; internal set; } = 30;
    public string Character { get; internal set; } = "balanced";
    public string GroupsJson { get; internal set; } = "[]";
    public string Fingerprint { get; internal set; } = "";

    // Content attestation over the reviewed body and the sensor ids it answers to, in their given order.
    public static string FingerprintOf(string groupsJson, IReadOnlyList<string> sensorIds)
    {
        // A null list becomes empty and null ids become "", so every entry serializes as a string.
        // Order is part of the hash input.
        var sensors = JsonSerializer.Serialize((sensorIds ?? Array.Empty<string>()).Select(s => s ?? "").ToArray());
        // Hashes the JSON array [groupsJson, sensors] and returns SHA-256 as 64 lowercase hex
        // characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("[" + groupsJson + "," + sensors + "]")))
            .ToLowerInvariant();
    }
}
