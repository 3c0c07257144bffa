using System;
using System.Text.Json;
namespace NorviNex.Smart {
/// <summary>Measured priors read from the profile's `smart` block. Absent fields keep the defaults,
/// so a profile with no measured values stays usable.
/// `TAmbC` is the calibration ambient reference.</summary>
public sealed class SmartPriors {
    public double TAmbC { get; init; } = 24.0;
    public double CWJPerK { get; init; } = 2200.0;
    public double UaRefWPerK { get; init; } = 45.0;
    public double QRefCfm { get; init; } = 150.0;
    public double M { get; init; } = 0.55;
    /// <summary>Positive multiplier κ.</summary>
    public double KappaQ { get; init; } = 1.0;
    public double RDwKPerW { get; init; } = 0.26;
    public double PsiVrm { get; init; } = 0.08;
    public double PPumpW { get; init; } = 4.0;
    public double GNatWPerK { get; init; } = 1.5;
    public double CGJPerK { get; init; } = 1500.0;
    public double RG0KPerW { get; init; } = 0.030;
    public double RGcKPerW { get; init; } = 0.060;
    public double GpuRpmMin { get; init; } = 300.0;
    /// <summary>GPU hotspot/memory deltas above the core, modeled as constants.</summary>
    public double DHotK { get; init; } = 12.0;
    public double DMemK { get; init; } = 16.0;
    /// <summary>GPU board power at the default load.</summary>
    public double GpuRefW { get; init; } = 450.0;
    public double Gamma { get; init; } = 0.6;
    public double GpuDrawCfm { get; init; } = 150.0;
    /// <summary>Fixed VRM/board power.</summary>
    public double PBoardW { get; init; } = 30.0;
    public double AirWPerKCfm { get; init; } = 0.57;
    public double AlphaCase { get; init; } = 1.0;
    /// <summary>Measured whole-stack CPU-coupling coefficient; 1.0 when absent (identity).</summary>
    public double KappaPull { get; init; } = 1.0;
    /// <summary>True only when the profile carried a measured `kappa_pull`.</summary>
    public bool KappaPullMeasured { get; init; }
    /// <summary>Coolant/GPU sensor-site calibration (K). Identity when no calibration exists.</summary>
    public double BiasCoolantK { get; init; }
    /// <summary>
    /// Defaults to 0, the same identity value as BiasCoolantK when no calibration exists.
    /// </summary>
    public double BiasGpuK { get; init; }
}

/// <summary>The plant state the engine reads each tick: watts, and sensors as nullable so a
/// missing reading stays an unknown input, plus the sensor trims.</summary>
public sealed class PlantState {
    public double PCpuW { get; set; }
    public double PGpuW { get; set; }
    /// <summary>
    /// Same default as SmartPriors.TAmbC, so a state with no ambient set matches the calibration
    /// ambient reference.
    /// </summary>
    public double TAmbC { get; set; } = 24.0;
    /// <summary>Coolant temperature (°C); unknown when null.</summary>
    public double? CoolantNowC { get; set; }
    public double? GpuCoreNowC { get; set; }
    public double TrimCoolantK { get; set; }
    public double TrimGpuK { get; set; }
    /// <summary>60 s mean watts; null when unknown.</summary>
    public double? PCpuT60W { get; set; }
    public double? PGpuT60W { get; set; }
}

/// <summary>Reused prediction target: callers keep one per candidate so the enumeration never allocates.</summary>
public sealed class Evaluation {
    /// <summary>
    /// Both arrays have six slots with the same indexing. Pred and CopyTo rely on them having equal
    /// lengths.
    /// </summary>
    public readonly double[] Ss = new double[6];
    public readonly double[] T60 = new double[6];
    public double PcPa, QIn, QOut, QRad, QFeed, Balance, Dba, GW;
    public double TauWS, TGinC, RgKPerW, TCaseC;
    /// <summary>
    /// Takes the larger of the two slot values, so the prediction is never below either one. k must
    /// be in 0..5; any other index throws IndexOutOfRangeException.
    /// </summary>
    public double Pred(int k) => Math.Max(Ss[k], T60[k]);
    /// <summary>
    /// The arrays are readonly, so values are copied element by element into o's own arrays instead
    /// of being shared. o must be non-null, and every field of o is overwritten.
    /// </summary>
    public void CopyTo(Evaluation o)
    {
        o.PcPa = PcPa; o.QIn = QIn; o.QOut = QOut; o.QRad = QRad; o.QFeed = QFeed; o.Balance = Balance;
        o.Dba = Dba; o.GW = GW; o.TauWS = TauWS; o.TGinC = TGinC; o.RgKPerW = RgKPerW; o.TCaseC = TCaseC;
        Array.Copy(Ss, o.Ss, Ss.Length); Array.Copy(T60, o.T60, T60.Length);
    }
}

/// <summary>One component's predicted temperature with its reporting weight, state flags,
/// explanation text and ceiling.</summary>
public readonly record struct ComponentCeiling(
    double? C, double Weight, bool Active, bool Available, string Why,
    bool Linked, double? Ceiling);

/// <summary>Inputs to the confirm-revert ceiling verdict.</summary>
public sealed class CeilingInput
{
    /// <summary>The profile's active ceiling_c.</summary>
    public double CeilingC { get; init; } = 80.0;
    public string Character { get; init; } = "balanced";
    /// <summary>Measured CPU limiter class.</summary>
    public string CpuLimiter { get; init; } = "unknown";
    /// <summary>Measured GPU limiter class.</summary>
    public string GpuLimiter { get; init; } = "unknown";
    public string CpuPolicy { get; init; } = "quiet";
    public bool NoLoop { get; init; }
    /// <summary>Full SMART config.</summary>
    public SmartConfig Smart { get; init; } = new SmartConfig();
    public SentinelLimits Limits { get; init; } = new SentinelLimits();
    public PlantState State { get; init; } = new PlantState();
    public SmartPriors Priors { get; init; } = new SmartPriors();
    /// <summary>Per-component availability.</summary>
    public bool CpuAvailable { get; init; } = true;
    public bool CoolantAvailable { get; init; } = true;
    public bool GpuAvailable { get; init; } = true;
    public bool HotspotBound { get; init; } = true;
    public bool MemoryBound { get; init; } = true;
    public double BandK { get; init; } = 5.0;
}
}
