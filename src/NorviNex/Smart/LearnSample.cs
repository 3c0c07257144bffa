/*
 * Defines the data the learning estimators consume. LearnSample is one reading of powers,
 * temperatures, ambient anchoring, fan state and controller flags. HealthHeader is a fan header's
 * rpm(duty) calibration, and its lookup delegates to LearnSampleBuilder.CurveRpm. LearnContext is
 * a per-plane snapshot of roles, header lists, calibrations and priors. LearnRow pairs a RowView
 * with optional CPU and GPU EMA powers.
 */
namespace NorviNex.Smart;

/// <summary>One sample fed to the learning estimators.</summary>
public sealed class LearnSample
{
    public long EpochMs;
    public long MonoMs;

    /// <summary>CPU package power, W.</summary>
    public double? PCpuW;
    public double? PCpuEmaW;

    /// <summary>GPU package power, W.</summary>
    public double? PGpuW;
    public double? PGpuEmaW;

    /// <summary>
    /// Unlike the nullable CPU and GPU powers, this value is never null, so an unset sample reads 0
    /// W.
    /// </summary>
    public double PLoopW;

    public double? TwC;
    public double? TwRawC;
    /// <summary>
    /// This step size has a 1.0 K default even when the raw reading itself is null.
    /// </summary>
    public double TwRawStepK = 1.0;
    public double? TctlC;

    public double? GpuCoreC;
    public double? TCaseSensorC;
    public double? TAmbSensorC;
    /// <summary>
    /// These three values are non-nullable and read 0 when the builder leaves them unset.
    /// </summary>
    public double TCaseBaseC;
    public double TGinBaseC;
    public double QRadCfm;

    /// <summary>Ambient anchored at sample time, or null when never anchored.</summary>
    public double? AmbientC;
    public long? AmbientAnchoredAtMs;
    /// <summary>
    /// An unset sample reports "prior" as its ambient source even when AmbientC is null.
    /// </summary>
    public string AmbientSource = "prior";

    public double? RadDutyMinPct;

    public bool RadIntake;
    public bool RadTachOk;
    public bool GpuTachOk;
    public double? GpuRpm;
    public bool CoolantGood;
    public bool TctlGood;
    public bool GpuCoreGood;
    public bool CpuPowerGood;
    public bool GpuPowerGood;

    public bool Bios;

    public bool BiosRad;

    public bool BiosGpu;

    /// <summary>
    /// AnyFlag ORs exactly these nine flags. Bios, BiosRad, BiosGpu and Discontinuity are not part
    /// of it.
    /// </summary>
    public bool Guard;
    public bool FloorAny;
    public bool Manual;
    public bool Tune;
    public bool Identify;
    public bool Calibrating;
    public bool Released;
    public bool Emergency;
    public bool Fight;

    /// <summary>True when any controller flag is set on this sample.</summary>
    public bool AnyFlag =>
        Guard || FloorAny || Manual || Tune || Identify || Calibrating || Released || Emergency || Fight;

    /// <summary>A controller action since the previous sample.</summary>
    public bool Discontinuity;

    /// <summary>
    /// Both header arrays start empty rather than null, so readers can use Length without a null
    /// check.
    /// </summary>
    public double[] HeaderDuty = System.Array.Empty<double>();

    public double[] HeaderRpm = System.Array.Empty<double>();
}

/// <summary>A fan header's measured rpm(duty) calibration with its ramp floor.</summary>
public sealed class HealthHeader
{
    public string Id { get; init; } = "";
    public IReadOnlyList<RpmPoint> Curve { get; init; } = System.Array.Empty<RpmPoint>();
    public bool Pump { get; init; }
    public double MinStartPct { get; init; }

    public double? UserDutyPct { get; init; }

    /// <summary>
    /// Looks up an rpm by passing this header's own Curve and the requested duty to
    /// LearnSampleBuilder.CurveRpm.
    /// </summary>
    public double? RpmAt(double duty) => LearnSampleBuilder.CurveRpm(Curve, duty);
}

/// <summary>Per-plane snapshot for the learner: resolved roles, members, curves, priors,
/// environment.</summary>
public sealed class LearnContext
{
    public RoleMap Map { get; init; } = new();

    public bool RadIntake { get; init; }

    public SmartPriors BasePriors { get; init; } = new();

    public double? AmbientOverrideC { get; init; }

    public IReadOnlyList<string> RadHeaders { get; init; } = System.Array.Empty<string>();

    public IReadOnlyList<string> GpuHeaders { get; init; } = System.Array.Empty<string>();

    public IReadOnlyList<string> PumpHeaders { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// The default sets use ordinal comparison, so header ids match case-sensitively. A set
    /// supplied through init brings its own comparer instead.
    /// </summary>
    public IReadOnlySet<string> NotDriven { get; init; } = new HashSet<string>(StringComparer.Ordinal);

    public IReadOnlySet<string> Owned { get; init; } = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// The calibration curves are keyed by header id with ordinal comparison in the default
    /// dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<RpmPoint>> Calibration { get; init; } =
        new Dictionary<string, IReadOnlyList<RpmPoint>>(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, int> Column { get; init; } =
        new Dictionary<string, int>(StringComparer.Ordinal);

    public bool ModelUsable { get; init; }

    public IReadOnlyList<HealthHeader> HealthHeaders { get; init; } = System.Array.Empty<HealthHeader>();

    /// <summary>
    /// The default tick rate is 4 per second.
    /// </summary>
    public int TickHz { get; init; } = 4;
}

/// <summary>
/// Being a record struct, LearnRow has value equality over the row and both EMA powers, and either
/// power may be null.
/// </summary>
public readonly record struct LearnRow(RowView Row, double? CpuEmaW, double? GpuEmaW);
