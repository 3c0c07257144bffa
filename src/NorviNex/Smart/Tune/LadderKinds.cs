/*
 * Numbers ladder kinds 0 through 8 with no gaps, next to a single string Unbound code, visible
 * only inside this assembly.
 */
namespace NorviNex.Smart.Tune;

internal static class LadderKinds
{
    public const string Unbound = "unbound";
    public const int Coolant = 0;
    public const int GpuHotspot = 1;
    public const int GpuMemory = 2;
    public const int GpuCore = 3;
    public const int Vrm = 4;
    public const int Tctl = 5;
    public const int Case = 6;
    public const int CpuPower = 7;
    public const int GpuPower = 8;
}
