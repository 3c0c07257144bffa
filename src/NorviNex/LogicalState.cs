/*
 * Classifies a value as Ok, Stale, Missing or Invalid; Ok is the zero default.
 */
namespace NorviNex;

public enum LogicalState
{
    Ok = 0,
    Stale = 1,
    Missing = 2,
    Invalid = 3,
}
