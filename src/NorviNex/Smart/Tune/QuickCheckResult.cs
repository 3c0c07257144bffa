/*
 * Holds a quick-check outcome: an optional model, its DTO, and PCoolant and PCore arrays.
 */
namespace NorviNex.Smart.Tune;

public sealed class QuickCheckResult
{
    public SmartModel? Model { get; set; }
    public TuneQuickDto Dto { get; } = new();
    public double[] PCoolant = Array.Empty<double>();
    public double[] PCore = Array.Empty<double>();
}
