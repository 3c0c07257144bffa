/*
 * Holds every learn-estimator tunable as an init-only property with a default, so a caller builds
 * a variant with an object initializer while Default carries the stock values. Two static switches
 * classify a model key: OptimisticSign gives +1 for "uaRef", −1 for "rDw", "rGc" and "tAmbC", and
 * 0 otherwise. EstimatorOf maps "uaRef" and "m" to "cpuLoop", "rDw" to "rDw", "rGc" to "gpu", and
 * any other key to "tAmb". So "m" has a sign of 0 but still belongs to "cpuLoop", and an unknown
 * key lands on "tAmb".
 */
namespace NorviNex.Smart;

/// <summary>
/// The single home for every learn-estimator tunable: gates, sigmas, thresholds, windows.
/// </summary>
public sealed class LearnPolicy
{
    /// <summary>
    /// Shared instance with every property at its default. The setters are init-only, so this
    /// object cannot be changed after construction; code that needs other values creates its own
    /// instance with an initializer.
    /// </summary>
    public static readonly LearnPolicy Default = new();

    /// <summary>Sign of the optimistic direction for a model key (+1 when a larger value is
    /// optimistic, −1 when a smaller one is, 0 when neither).</summary>
    public static int OptimisticSign(string key) => key switch
    {
        "uaRef" => 1,
        "rDw" or "rGc" or "tAmbC" => -1,
        _ => 0,
    };

    /// <summary>The estimator that owns a model key.</summary>
    public static string EstimatorOf(string key) => key switch
    {
        "uaRef" or "m" => "cpuLoop",
        "rDw" => "rDw",
        "rGc" => "gpu",
        _ => "tAmb",
    };

    // ---------------- admission: physical + settle ----------------

    /// <summary>Seconds after a control change before any sample enters a construction.</summary>
    public double SettleAfterDiscS { get; init; } = 90;

    // ---------------- the RLS window controller ----------------

    public double WindowMinS { get; init; } = 120;

    /// <summary>
    /// With WindowMinS these bound the window length, from 120 s to 1800 s by default, a 15:1 span,
    /// and WindowRefS at 300 s sits inside it.
    /// </summary>
    public double WindowMaxS { get; init; } = 1800;

    public double WindowRefS { get; init; } = 300;

    /// <summary>
    /// The slope gates are per-second rates. For example, 2.0 W/s held across the 120 s
    /// SlopeWindowS amounts to 240 W of change.
    /// </summary>
    public double SlopeWindowS { get; init; } = 120;
    public double PowerSlopeMaxWPerS { get; init; } = 2.0;
    public double CoolantTauS { get; init; } = 60;
    /// <summary>
    /// At 0.02 K/s, a full 60 s CoolantTauS adds up to 1.2 K.
    /// </summary>
    public double CoolantSlopeMaxKPerS { get; init; } = 0.02;
    public double CoolantNoStepS { get; init; } = 60;

    /// <summary>
    /// The flat window defaults to 1800 s, the same as WindowMaxS.
    /// </summary>
    public double FlatWindowS { get; init; } = 1800;
    public double FlatPLoopW { get; init; } = 30;
    public double FlatMinK { get; init; } = 0.3;

    // ---------------- A↑ step criterion ----------------

    /// <summary>Rated duty step minimum.</summary>
    public double RadStepPct { get; init; } = 5;
    public double RadStepWindowS { get; init; } = 10;
    /// <summary>
    /// QuantumUnknownK matches the 1.0 K default of LearnSample.TwRawStepK, while QuantumFloorK is
    /// twenty times smaller.
    /// </summary>
    public double QuantumFloorK { get; init; } = 0.05;
    public double QuantumUnknownK { get; init; } = 1.0;

    // ---------------- A construction power guard (per identity) ----------------

    public double APLoopMinW { get; init; } = 60;
    public double ADeltaTMinK { get; init; } = 4;
    public double AInvertMaxFrac { get; init; } = 0.9;
    /// <summary>
    /// 21,600,000 ms is six hours.
    /// </summary>
    public long AnchoredFreshMs { get; init; } = 21600000;
    public double AExhaustGpuMaxW { get; init; } = 60;

    // ---------------- B power guards ----------------

    public double BPCpuMinW { get; init; } = 40;
    public double BSpanMinW { get; init; } = 50;

    // ---------------- C per-identity guards ----------------

    public double CPGpuMinW { get; init; } = 80;

    // ---------------- D idle guards (all identities) ----------------

    public double DIdleMinMin { get; init; } = 30;

    // ---------------- excite spread ----------------

    public double MExciteMinSpread { get; init; } = 0.2;

    // ---------------- sigmas ----------------

    public double SigmaAmbBaseK { get; init; } = 0.3;
    /// <summary>
    /// The ambient sigmas are in K, and the middle one is in K per hour.
    /// </summary>
    public double SigmaAmbPerHourK { get; init; } = 0.4;
    public double SigmaAmbMaxK { get; init; } = 1.0;
    public double SigmaBNoiseK { get; init; } = 0.3;
    public double SigmaCK { get; init; } = 1.0;
    public double QuantSigmaFrac { get; init; } = 0.41;

    // ---------------- batch blend ----------------

    public double BatchHalfLifeDays { get; init; } = 3;
    public double OutlierZ { get; init; } = 4;

    // ---------------- provenance adequacy (per identity) ----------------

    public long MinSamplesA { get; init; } = 600;
    public long MinSamplesB { get; init; } = 300;
    public long MinSamplesC { get; init; } = 300;
    public int MinWindows { get; init; } = 3;
    public double P0FloorLnUa { get; init; } = 0.02;
    public double P0FloorM { get; init; } = 0.01;
    public double P0FloorRdw { get; init; } = 0.01;
    public double P0SigmaC { get; init; } = 4;

    // ---------------- timer contract ----------------

    public long DayWallMs { get; init; } = 86_400_000;
    /// <summary>
    /// DayRunMs is 20 h against the 24 h of DayWallMs. BackJumpMs is 5 min.
    /// </summary>
    public long DayRunMs { get; init; } = 72_000_000;
    public long BackJumpMs { get; init; } = 300_000;

    // ---------------- promote gates ----------------

    public double DeadbandZ { get; init; } = 2.0;
    /// <summary>
    /// These rates are fractions per day, so 0.02 is 2 %/day. Both the pessimistic per-day rate and
    /// CumPess are set above their optimistic counterparts, by 2× and 2.5×.
    /// </summary>
    public double PessPerDay { get; init; } = 0.02;
    public double OptPerDay { get; init; } = 0.01;
    public double MPerDay { get; init; } = 0.01; // "≥ 1 %/day climb"
    public double MCumulative { get; init; } = 0.05; // "≥ 5 % cumulative over the trend window"
    public double TAmbPessPerDayK { get; init; } = 1.0; // TAmb: "≥ 1 K/day drift"
    /// <summary>
    /// The ambient optimistic rate is half the pessimistic 1.0 K/day, and its thresholds are in
    /// kelvin rather than fractions.
    /// </summary>
    public double TAmbOptPerDayK { get; init; } = 0.5; // "0.5 K/day"
    public double TAmbCumulativeK { get; init; } = 3.0; // "≥ 3 K cumulative"
    public double CumPess { get; init; } = 0.25;
    public double CumOpt { get; init; } = 0.10;

    // ---------------- scalar two-fit decomposition ----------------

    public int GqBisectSteps { get; init; } = 30;

    // ---------------- scalar apply-mode serving conditions ----------------

    public double ApplyMinRel { get; init; } = 0.001; // |ln(uA)| ln-frac

    /// <summary>
    /// The same 0.001 value means different things here: ApplyMinRel is a fraction on ln(uA), while
    /// ApplyMinM is in m's own absolute units.
    /// </summary>
    public double ApplyMinM { get; init; } = 0.001; // m absolute
    public double ApplyMinTAmbK { get; init; } = 0.05; // ambient °C

    /// <summary>
    /// The rate-excess test uses three numbers: a 1 % fraction, a z of 3 and a count of 3 days.
    /// </summary>
    public double RateExcessFrac { get; init; } = 0.01;

    public double RateExcessZ { get; init; } = 3.0;
    public int RateExcessDays { get; init; } = 3;

    // ---------------- step test ----------------

    public double StepExcessFrac { get; init; } = 0.10;
    /// <summary>
    /// StepExcessFrac is relative, while StepExcessM is absolute on m. This is the same split as
    /// ApplyMinRel and ApplyMinM.
    /// </summary>
    public double StepExcessM { get; init; } = 0.05;
    /// <summary>
    /// 600 samples is also the default of MinSamplesA and BoundsMinSamples.
    /// </summary>
    public long StepMinSamples { get; init; } = 600;
    public int StepMinWindows { get; init; } = 2;
    public double StepZ { get; init; } = 3.0;

    // ---------------- per-window quality frame ----------------

    public long BoundsMinSamples { get; init; } = 600;

    public double OutlierMaxFrac { get; init; } = 0.3;

    public long OutlierMinWindows { get; init; } = 10;

    // ---------------- the stuck window gates ----------------

    public double StuckS { get; init; } = 7200;

    /// <summary>
    /// StuckS is two hours. StuckPLoopW equals APLoopMinW at 60 W.
    /// </summary>
    public double StuckPLoopW { get; init; } = 60;

    // ---------------- the ambient witness ----------------

    public double WitnessBandW { get; init; } = 25; // W
    public long WitnessMinSamples { get; init; } = 300;
    public int WitnessMinWindows { get; init; } = 2;
    public double WitnessDriftK { get; init; } = 1.5; // K baseline→now

    /// <summary>
    /// The witness capture and recent spans default to the same 7 days.
    /// </summary>
    public double WitnessSigmaK { get; init; } = 0.5; // K
    public int WitnessCaptureDays { get; init; } = 7;
    public int WitnessRecentDays { get; init; } = 7;
    public double WitnessCorroborateK { get; init; } = 0.75;

    // ---------------- ambient sensor ----------------

    public double AmbientShiftK { get; init; } = 2.5;
    public double AmbientSensorTolK { get; init; } = 1.0;
    public double AmbientSensorFlatK { get; init; } = 1.0;
    public double AmbientSensorMovedK { get; init; } = 2.0;
    /// <summary>
    /// 60,000 ms is one minute.
    /// </summary>
    public long AmbientSensorFreshMs { get; init; } = 60_000;

    // ---------------- fan ratios ----------------

    public double RatioTauS { get; init; } = 21600;
    /// <summary>
    /// 21,600 s is six hours, the same span as AnchoredFreshMs expressed in milliseconds.
    /// </summary>
    public double RatioConstS { get; init; } = 20;
    public double RatioConstPct { get; init; } = 1;
    public double RatioAboveStartPct { get; init; } = 10;
    public double RatioTachTol { get; init; } = 0.1;
    /// <summary>
    /// The two reference speeds differ by 400 rpm.
    /// </summary>
    public double GRefRpm { get; init; } = 1000;
    public double RGRefRpm { get; init; } = 1400;

    // ---------------- daily trend ----------------

    public double DailyLoadMinMin { get; init; } = 30;
    public int TrendWindow { get; init; } = 7;
    /// <summary>
    /// By default, 5 of the 7 trend entries are required.
    /// </summary>
    public int TrendMinEntries { get; init; } = 5;
    public double TrendSlopePerDay { get; init; } = -0.0025;
    public double TrendT { get; init; } = -3.0;
    public double TrendChange { get; init; } = -0.015;
    public int TrendClearRollovers { get; init; } = 7;
    public double Dust25Frac { get; init; } = 0.76;
    public double CoolantShiftK { get; init; } = -3.0;
    /// <summary>
    /// CoolantShiftK is negative by default, and its floor is given in °C rather than K.
    /// </summary>
    public double CoolantShiftFloorC { get; init; } = 30;

    // ---------------- runtime ----------------

    public long MergeEmitEveryMs { get; init; } = 600_000;
    /// <summary>
    /// Three exceptions inside a 10-minute window, with MergeEmitEveryMs on the same 10-minute
    /// period and exception logging at most once a minute.
    /// </summary>
    public int BreakerExceptions { get; init; } = 3;
    public long BreakerWindowMs { get; init; } = 600_000;
    public long ExceptionLogEveryMs { get; init; } = 60_000;
}
