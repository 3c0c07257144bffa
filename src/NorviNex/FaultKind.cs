/*
 * Holds three fixed string codes that name kinds of fault.
 */
namespace NorviNex;

public static class FaultKind
{
    public const string Stall = "stall";
    public const string FanDegraded = "fanDegraded";
    public const string PumpFault = "pumpFault";
}
