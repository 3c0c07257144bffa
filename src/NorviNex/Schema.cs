namespace NorviNex;

/// <summary>
/// Shared constants for the engine pipe protocol.
/// </summary>
public static class Schema
{
    /// <summary>
    /// Const values compile into referencing assemblies, so changing this requires rebuilding them.
    /// </summary>
    public const int Version = 1;
}
