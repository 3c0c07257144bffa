/*
 * Reports how a fight state changed; None, value 0, is the default.
 */
namespace NorviNex;

public enum FightTransition
{
    None = 0,
    Started = 1,
    Cleared = 2,
}
