namespace NorviNex;

/// <summary>
/// Lists four rules stored as bytes from 1, so default(SmartRule), 0, names no member.
/// </summary>
public enum SmartRule : byte
{
    Full = 1,
    Prudent = 2,
    Lite = 3,
    Ramp = 4,
}
