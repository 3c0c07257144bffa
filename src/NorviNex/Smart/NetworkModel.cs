/*
 * Immutable data records for network sections, each with an intake flag, fan terms and path terms,
 * plus per-section flow and fan operating-point results.
 */
namespace NorviNex.Smart;

public readonly record struct PathTerm(double K, double N);
public readonly record struct FanTerm(double P0, double Qf, double R);
public readonly record struct FanAtOp(double Dp, double? QNorm, bool Braking, bool Stall);
public sealed record SectionResult(double Q, IReadOnlyList<FanAtOp> Fans);
public sealed record NetSection(string Id, bool Intake, IReadOnlyList<FanTerm> Fans,
    IReadOnlyList<PathTerm> Paths);
public sealed record NetSectionResult(string Id, double Q, IReadOnlyList<FanAtOp> Fans);
