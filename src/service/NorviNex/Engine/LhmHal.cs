using LibreHardwareMonitor.Hardware;

namespace NorviNex;

/// <summary>
/// LibreHardwareMonitor visitor that refreshes every hardware node (and its sub-hardware) in one pass.
/// </summary>
public sealed class UpdateVisitor : IVisitor
{
    public void VisitComputer(IComputer computer) => computer.Traverse(this);

    public void VisitHardware(IHardware hardware)
    {
        hardware.Update();
        foreach (IHardware sub in hardware.SubHardware) sub.Accept(this);
    }

    public void VisitSensor(ISensor sensor) { }

    public void VisitParameter(IParameter parameter) { }
}

/// <summary>A sensor value with its freshness and presence.</summary>
public readonly struct FreshValue
{
    public readonly double Value;
    public readonly bool Fresh;
    public readonly bool Present;

    public FreshValue(double value, bool fresh, bool present)
    {
        Value = value;
        Fresh = fresh;
        Present = present;
    }

    public static readonly FreshValue Missing = new(0.0, false, false);
}
