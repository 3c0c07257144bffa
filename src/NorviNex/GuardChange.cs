/*
 * Says whether a guard went on or off; None, 0, is the default.
 */
namespace NorviNex;

public enum GuardChange
{
    None = 0,
    On = 1,
    Off = 2,
}
