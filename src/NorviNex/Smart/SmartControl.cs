/*
 * Holds the data Conductor reads: per-kind sensor quality reports, and role groups whose ids and
 * kinds decide their submodels.
 */
namespace NorviNex.Smart;

public sealed class SentinelSensorDto
{
    /// <summary>
    /// Null reads as "missing".
    /// </summary>
    public string? Quality { get; set; }
}

public sealed class SentinelReportDto
{
    public Dictionary<string, SentinelSensorDto?>? Sensors { get; set; }
}

// ------------------------------------------------------------- role map

public sealed class RoleGroup
{
    public string? Id { get; set; }
    public string? Kind { get; set; }
}

public sealed class RoleMap
{
    public string[] LoopGroups { get; set; } = Array.Empty<string>();
}
