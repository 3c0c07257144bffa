/*
 * Immutable value bundling a double with six boolean status flags.
 */
namespace NorviNex.Smart;

public readonly record struct BoundResult(
    double Value,
    bool Moved,
    bool FullDailyMove,
    bool ClippedCumulative,
    bool ClippedUsable,
    bool OptimisticBlocked,
    bool InDeadband);
