/*
 * Holds string codes used as quality labels: five plain ones and eleven R-prefixed ones.
 */
namespace NorviNex;

public static class Quality
{
    public const string Good = "good";
    public const string Suspect = "suspect";
    public const string Bad = "bad";
    public const string Missing = "missing";
    public const string Unbound = "unbound";
    public const string RStale = "stale";
    public const string RFrozen = "frozen";
    public const string RRange = "range";
    public const string RSentinelValue = "sentinelValue";
    public const string RRate = "rate";
    public const string RSpike = "spike";
    public const string RStuck = "stuck";
    public const string RCross = "cross";
    public const string RLow = "low";
    /// <summary>
    /// RMissing carries the same text as Missing, so a stored or serialized string alone cannot
    /// tell which of the two constants produced it.
    /// </summary>
    public const string RMissing = "missing";
    public const string RRecovering = "recovering";
}
