namespace NorviNex.Smart;

/// <summary>
/// Curve-character policy.
/// </summary>
public sealed record SmartCharacterPolicy(
    string Id,
    double Lambda,
    double Mu,
    double FloorMinPct,
    double NoiseCapDba,
    string AutoCpuPolicy,
    double CaseDeltaK);
