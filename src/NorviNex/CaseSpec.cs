/*
 * Plain data classes describing a case's dimensions, glass panels and GPU, plus named probe
 * markers placed inside it. None of them has logic, and defaults come from property initialisers.
 * Initialisers run per instance, so each CaseSpec and Probe gets its own nested objects and lists
 * rather than sharing one.
 */
using System.Collections.Generic;

namespace NorviNex;

// Case geometry and probe placement.

public sealed class CaseGlassSpec
{
    public bool Tray { get; set; }
    public bool Pillarless { get; set; }
    /// <summary>
    /// Auto, Window, Front and Top default to true, while Tray and Pillarless default to false.
    /// </summary>
    public bool Auto { get; set; } = true;
    public bool Window { get; set; } = true;
    public bool Front { get; set; } = true;
    public bool Top { get; set; } = true;
}

public sealed class CaseGpu
{
    public string ModelId { get; set; } = "generic";
    /// <summary>
    /// Dimensions in millimetres default to 285 by 115 by 50 when not set.
    /// </summary>
    public double LengthMm { get; set; } = 285;
    public double HeightMm { get; set; } = 115;
    public double ThickMm { get; set; } = 50;
    public string Mount { get; set; } = "slot";
}

public sealed class CaseSpec
{
    public double WidthMm { get; set; }
    public double DepthMm { get; set; }
    public double HeightMm { get; set; }
    public bool DualChamber { get; set; }
    public int RamSticks { get; set; }
    public string ModelId { get; set; } = "custom";
    public string MoboSide { get; set; } = "right";
    public CaseGlassSpec Glass { get; set; } = new CaseGlassSpec();
    public string MoboForm { get; set; } = "auto";
    public CaseGpu Gpu { get; set; } = new CaseGpu();
    /// <summary>
    /// FanHeaderMaxA starts at 1, and HeaderMaxA starts as an empty map keyed by string.
    /// </summary>
    public double FanHeaderMaxA { get; set; } = 1;
    public Dictionary<string, double> HeaderMaxA { get; set; } = new Dictionary<string, double>();
}

public sealed class ProbePos
{
    /// <summary>
    /// Each axis starts at 0.5, so a new probe sits at the same point on all three axes.
    /// </summary>
    public double X { get; set; } = 0.5;
    public double Y { get; set; } = 0.5;
    public double Z { get; set; } = 0.5;
}

public sealed class ProbeShow
{
    public string Op { get; set; } = "sensor";
    public string SensorId { get; set; } = "";
}

public sealed class Probe
{
    public bool Auto { get; set; }
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Anchor { get; set; } = "free";
    public ProbePos Pos { get; set; } = new ProbePos();
    public List<string> Sensors { get; set; } = new List<string>();
    public ProbeShow Show { get; set; } = new ProbeShow();
    public bool Visible { get; set; } = true;
}
