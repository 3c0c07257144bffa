namespace NorviNex.Smart;

/// <summary>
/// Decoded + normalized Smart section.
/// </summary>
public sealed class SmartNormalized
{
    /// <summary>False when the section was absent.</summary>
    public bool Present { get; init; }
    /// <summary>True when the section's version is newer than supported.</summary>
    public bool TooNew { get; init; }
    /// <summary>The version as written in the file.</summary>
    public int ConfigVersion { get; init; }
    /// <summary>The sanitized effective config.</summary>
    public SmartConfig Config { get; init; } = new();
    /// <summary>Run mode token.</summary>
    public string RunMode { get; init; } = "off";
    /// <summary>Operator-facing warning or recovery message.</summary>
    public string? Warning { get; init; }
}
