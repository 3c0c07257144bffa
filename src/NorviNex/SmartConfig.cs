/*
 * Settings and learned-model classes for a smart control mode, almost all plain data with defaults
 * from property initialisers, plus one hand-written System.Text.Json converter. On write the
 * converter flattens SmartModelLearnBase: each Values entry becomes a top-level number beside the
 * named keys, except entries whose key is reserved or whose value is not finite. On read it folds
 * both those loose numbers and a nested values object back into Values. Tokens that are not
 * numbers are skipped instead of raising an error, so malformed entries vanish quietly on load.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorviNex;

// Smart control config block (SSOT §2.2 smart block). Default-off: Mode starts
// as "off".
public sealed class SmartConfig
{
    public int Version { get; set; } = 1;
    public string Mode { get; set; } = "off";
    /// <summary>
    /// Nullable and null by default, whereas CeilingC and EngageBandC beside it always hold a
    /// number, 80 and 4 unless set.
    /// </summary>
    public double? AmbientOverrideC { get; set; }
    public double CeilingC { get; set; } = 80;
    public string Character { get; set; } = "balanced";
    public double EngageBandC { get; set; } = 4;
    public string CpuPolicy { get; set; } = "auto"; // auto | commit | release
    public SmartComponents Components { get; set; } = new SmartComponents();
    /// <summary>
    /// Both maps start empty and are keyed by string.
    /// </summary>
    public Dictionary<string, SmartActuatorOverride> Actuators { get; set; } = new Dictionary<string, SmartActuatorOverride>();
    public SmartNoiseConfig Noise { get; set; } = new SmartNoiseConfig();
    public Dictionary<string, SmartHeaderConfirmation> HeaderConfirmations { get; set; } = new Dictionary<string, SmartHeaderConfirmation>();
    public bool FirstDayPrudent { get; set; } = true;
    public SmartPressureConfig Pressure { get; set; } = new SmartPressureConfig();
    public string ActiveLevel { get; set; } = "auto";
    public string PrudentTuneId { get; set; } = "";
    public double PrudentUntilMs { get; set; }
    /// <summary>
    /// Null until set, so code reading a config must allow for a missing model.
    /// </summary>
    public SmartModel? Model { get; set; }
    public bool ActiveRequested { get; set; }
}

// Per-profile overrides of the smart block.
public sealed class ProfileSmartOverride
{
    /// <summary>
    /// Every field is nullable, and Noise starts as its own object whose CapDba is also null.
    /// </summary>
    public double? CeilingC { get; set; }
    public string? Character { get; set; }
    public ProfileSmartNoise Noise { get; set; } = new ProfileSmartNoise();
}

public sealed class ProfileSmartNoise
{
    public double? CapDba { get; set; }
}

public sealed class SmartComponents
{
    public SmartCpuComponent Cpu { get; set; } = new SmartCpuComponent();
    public SmartGpuComponent Gpu { get; set; } = new SmartGpuComponent();
    public SmartCoolantComponent Coolant { get; set; } = new SmartCoolantComponent();
    public SmartCaseComponent Case { get; set; } = new SmartCaseComponent();
}

public sealed class SmartCpuComponent
{
    public double TjmaxC { get; set; } = 95;
    /// <summary>
    /// Default weights are 1.5 for CPU and coolant, 1.0 for GPU and 0.5 for case.
    /// </summary>
    public double Weight { get; set; } = 1.5;
    public double? CeilingC { get; set; }
}

public sealed class SmartGpuComponent
{
    public double Weight { get; set; } = 1.0;
    public double? CeilingC { get; set; }
}

public sealed class SmartCoolantComponent
{
    public double SoftMaxC { get; set; } = 45;
    public double Weight { get; set; } = 1.5;
}

public sealed class SmartCaseComponent
{
    public double? MaxDeltaC { get; set; }
    public double Weight { get; set; } = 0.5;
}

public sealed class SmartActuatorOverride
{
    public bool Excluded { get; set; }
    public double MaxPct { get; set; } = 100;
    public double? ListenWeight { get; set; }
}

public sealed class SmartNoiseConfig
{
    public string Listener { get; set; } = "front";
    public double? CapDba { get; set; }
    public double RiseDbPerSec { get; set; } = 2.5;
    public bool BeatAvoid { get; set; } = true;
    public SmartQuietHours QuietHours { get; set; } = new SmartQuietHours();
}

public sealed class SmartQuietHours
{
    public bool Enabled { get; set; }
    /// <summary>
    /// From and To are kept as strings; with the defaults, From is later on the clock than To.
    /// </summary>
    public string From { get; set; } = "22:00";
    public string To { get; set; } = "07:30";
    public double CapDba { get; set; } = 28;
}

public sealed class SmartHeaderConfirmation
{
    public double MaxCurrentA { get; set; } = 3.0;
}

// The pressure term (SPEC_SMART_MODEL §4).
public sealed class SmartPressureConfig
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Lo defaults to 0.05 and Hi to 0.20, so Lo sits below Hi unless changed.
    /// </summary>
    public double Lo { get; set; } = 0.05;
    public double Hi { get; set; } = 0.20;
}

// The model. It lives only under smart.model (SPEC_SMART_MODEL §5.2).
public sealed class SmartModel
{
    public int Version { get; set; } = 1;
    public SmartModelStatus Status { get; set; } = new SmartModelStatus();
    public int Revision { get; set; }
    public string Fingerprint { get; set; } = "";
    public string Source { get; set; } = "tune";
    public long TunedAt { get; set; }
    public long UpdatedAt { get; set; }
    public string TuneId { get; set; } = "";
    public string Confidence { get; set; } = "none";
    public Dictionary<string, SmartModelParam> Params { get; set; } = new Dictionary<string, SmartModelParam>();
    public SmartModelBias Bias { get; set; } = new SmartModelBias();
    public SmartModelVerify Verify { get; set; } = new SmartModelVerify();
    public bool Accepted { get; set; }
    public long Epoch { get; set; }
    /// <summary>
    /// Learn is null until set, while Params starts empty and Bias starts zeroed.
    /// </summary>
    public SmartModelLearn? Learn { get; set; }
}

// One fitted parameter with its optional 90 % bounds.
public sealed class SmartModelParam
{
    public double Value { get; set; }
    /// <summary>
    /// Both bounds are nullable, so a parameter may carry a value with no interval.
    /// </summary>
    public double? Lo90 { get; set; }
    public double? Hi90 { get; set; }
    public string Status { get; set; } = "prior";
}

public sealed class SmartModelStatus
{
    public string CpuLoop { get; set; } = "prior";
    public string Gpu { get; set; } = "prior";
    public string Case { get; set; } = "prior";
}

public sealed class SmartModelBias
{
    public double Coolant { get; set; }
    public double Gpu { get; set; }
}

// --- Engine-owned online learning (SPEC_SMART_MODEL §9.3–§9.4) -------------------

public sealed class SmartModelLearn
{
    public int Version { get; set; } = 1;
    public SmartModelLearnBase Base { get; set; } = new SmartModelLearnBase();
    public SmartModelLearnDay Day { get; set; } = new SmartModelLearnDay();
    public Dictionary<string, long> Samples { get; set; } = new Dictionary<string, long>();
    /// <summary>
    /// Batch is nullable, while every other collection here starts as an empty instance.
    /// </summary>
    public Dictionary<string, SmartModelLearnBatch>? Batch { get; set; }
    public SmartModelLearnWitness Witness { get; set; } = new SmartModelLearnWitness();
    public SmartModelRelearn? Relearn { get; set; }
    public List<string> Frozen { get; set; } = new List<string>();
    public List<SmartModelDaily> Daily { get; set; } = new List<SmartModelDaily>();
    public List<SmartModelFinding> Findings { get; set; } = new List<SmartModelFinding>();
}

// learn.base: named scalars and a halfWidthRel map; every other numeric key lands
// in Values. Read and written by hand so Values is stored flat beside the named
// keys; a nested "values" object is still accepted on read.
[JsonConverter(typeof(SmartModelLearnBaseConverter))]
public sealed class SmartModelLearnBase
{
    public Dictionary<string, double> Values { get; set; } = new Dictionary<string, double>();
    public Dictionary<string, double> HalfWidthRel { get; set; } = new Dictionary<string, double>();
    public double? GRef { get; set; }
    [JsonPropertyName("rGRef")]
    public double? RGRef { get; set; }
    public double? QLoCfm { get; set; }
    public double? QHiCfm { get; set; }
    public double? QRefCfm { get; set; }
    public double? CAirPerCfm { get; set; }
}

public sealed class SmartModelLearnBaseConverter : JsonConverter<SmartModelLearnBase>
{
    /// <summary>
    /// Names that Read handles as named keys. Write skips any Values entry with one of these keys.
    /// A flattened entry can therefore never duplicate a named key, nor, as values or halfWidthRel,
    /// be read back as a nested map.
    /// </summary>
    private static readonly HashSet<string> Reserved = new HashSet<string>
    {
        "halfWidthRel", "values", "gRef", "rGRef", "qLoCfm", "qHiCfm", "qRefCfm", "cAirPerCfm",
    };

    public override SmartModelLearnBase Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var result = new SmartModelLearnBase();
        // Any token other than an object is skipped and yields an empty instance rather than an
        // error.
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            reader.Skip();
            return result;
        }
        // Each pass starts on a property name, and the extra Read moves onto its value. The pass
        // must end on that value's last token so that the next Read reaches the following name.
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            string name = reader.GetString() ?? "";
            reader.Read();
            switch (name)
            {
                case "halfWidthRel":
                    // Replaces the whole map, so if the key appears twice only the last occurrence
                    // survives.
                    result.HalfWidthRel = ReadMap(ref reader);
                    break;
                case "values":
                    // Merged entry by entry, and a later key wins. A flat x of 1 followed by a
                    // nested values holding x of 2 leaves x at 2; the reverse order leaves it at
                    // 1.
                    foreach (var entry in ReadMap(ref reader))
                    {
                        result.Values[entry.Key] = entry.Value;
                    }
                    break;
                case "gRef":
                    // A non-number here sets the property to null, wiping any earlier value read
                    // under the same key.
                    result.GRef = ReadNum(ref reader);
                    break;
                case "rGRef":
                    result.RGRef = ReadNum(ref reader);
                    break;
                case "qLoCfm":
                    result.QLoCfm = ReadNum(ref reader);
                    break;
                case "qHiCfm":
                    result.QHiCfm = ReadNum(ref reader);
                    break;
                case "qRefCfm":
                    result.QRefCfm = ReadNum(ref reader);
                    break;
                case "cAirPerCfm":
                    result.CAirPerCfm = ReadNum(ref reader);
                    break;
                default:
                {
                    // Any other name is a loose Values entry. If its value is a string, array,
                    // object, true, false or null, the value is skipped and the name is dropped.
                    double? value = ReadNum(ref reader);
                    if (value.HasValue)
                    {
                        result.Values[name] = value.Value;
                    }
                    break;
                }
            }
        }
        return result;
    }

    private static double? ReadNum(ref Utf8JsonReader reader)
    {
        // Returns a number only from a number token that TryGetDouble accepts. Anything else is
        // skipped, and Skip on an object or array moves to its end token, which keeps the caller's
        // loop aligned.
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetDouble(out double value))
        {
            return value;
        }
        reader.Skip();
        return null;
    }

    /// <summary>
    /// Reads one flat object of numbers: non-object input gives an empty map, non-number values are
    /// dropped, and a repeated key keeps its last value.
    /// </summary>
    private static Dictionary<string, double> ReadMap(ref Utf8JsonReader reader)
    {
        var map = new Dictionary<string, double>();
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            reader.Skip();
            return map;
        }
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            string key = reader.GetString() ?? "";
            reader.Read();
            double? value = ReadNum(ref reader);
            if (value.HasValue)
            {
                map[key] = value.Value;
            }
        }
        return map;
    }

    public override void Write(Utf8JsonWriter writer, SmartModelLearnBase value, JsonSerializerOptions options)
    {
        // Output order is the flattened Values first, then gRef and rGRef, then halfWidthRel, then
        // the four flow keys. Nothing is ever written under a nested values key, though Read
        // accepts one.
        writer.WriteStartObject();
        foreach (var entry in value.Values)
        {
            // JSON has no literal for NaN or infinity, so such values are left out. Example:
            // Values holding a as 1.2 and gRef as 9, with GRef set to 3, writes a as 1.2 and then
            // gRef as 3, and the Values copy of gRef is lost.
            if (!Reserved.Contains(entry.Key) && double.IsFinite(entry.Value))
            {
                writer.WriteNumber(entry.Key, entry.Value);
            }
        }
        WriteOptional(writer, "gRef", value.GRef);
        WriteOptional(writer, "rGRef", value.RGRef);
        // Always written, even as an empty object, unlike the optional scalars around it.
        writer.WriteStartObject("halfWidthRel");
        foreach (var entry in value.HalfWidthRel)
        {
            if (double.IsFinite(entry.Value))
            {
                writer.WriteNumber(entry.Key, entry.Value);
            }
        }
        writer.WriteEndObject();
        WriteOptional(writer, "qLoCfm", value.QLoCfm);
        WriteOptional(writer, "qHiCfm", value.QHiCfm);
        WriteOptional(writer, "qRefCfm", value.QRefCfm);
        WriteOptional(writer, "cAirPerCfm", value.CAirPerCfm);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Null and non-finite values are omitted. Read leaves an absent key null, so null survives a
    /// round trip while NaN comes back as null.
    /// </summary>
    private static void WriteOptional(Utf8JsonWriter writer, string name, double? value)
    {
        if (value.HasValue && double.IsFinite(value.Value))
        {
            writer.WriteNumber(name, value.Value);
        }
    }
}

// learn.day — the current day's accumulated statistics and its clock.
public sealed class SmartModelLearnDay
{
    public long StartMs { get; set; }
    public long RunMs { get; set; }
    public long Count { get; set; }
    /// <summary>
    /// Values starts empty, and StartMs, RunMs and Count start at 0.
    /// </summary>
    public Dictionary<string, double> Values { get; set; } = new Dictionary<string, double>();
}

// One pool's persistent observations.
public sealed class SmartModelLearnBatch
{
    /// <summary>
    /// N and K start at 0, and S and B start as empty lists.
    /// </summary>
    public long N { get; set; }
    public long K { get; set; }
    public List<double> S { get; set; } = new List<double>(); // s samples
    public List<double> B { get; set; } = new List<double>(); // b samples
}

public sealed class SmartModelWitnessBand
{
    public string Source { get; set; } = "online";
    /// <summary>
    /// The attribute pins the JSON name to pW whatever naming policy the options use.
    /// </summary>
    [JsonPropertyName("pW")]
    public double PW { get; set; }
    public double C0 { get; set; }
    public double Sigma { get; set; }
    public long AtMs { get; set; }
}

public sealed class SmartModelLearnWitness
{
    public List<SmartModelWitnessBand> Bands { get; set; } = new List<SmartModelWitnessBand>();
    /// <summary>
    /// Both intercept fields are nullable, and Bands starts as an empty list.
    /// </summary>
    public double? TctlInterceptK { get; set; }
    public double? TctlInterceptSigmaK { get; set; }
    public long AtMs { get; set; }
}

public sealed class SmartModelRelearn
{
    /// <summary>
    /// Reason defaults to bounds and Node to both.
    /// </summary>
    public string Reason { get; set; } = "bounds";
    public string Node { get; set; } = "both";
    public long AtMs { get; set; }
    public string Detail { get; set; } = "";
}

public sealed class SmartModelVerify
{
    /// <summary>
    /// Every figure is nullable and starts null.
    /// </summary>
    public double? CoolantRmseK { get; set; }
    public double? GpuCoreRmseK { get; set; }
    public double? CoolantSsErrK { get; set; }
    public double? GpuCoreSsErrK { get; set; }
}

// The diagnosis watcher's current finding (SPEC_SMART_MODEL §15.4).
public sealed class SmartModelFinding
{
    public string Code { get; set; } = "";
    public long AtMs { get; set; }
    /// <summary>
    /// Args starts as an empty map of named numbers.
    /// </summary>
    public Dictionary<string, double> Args { get; set; } = new Dictionary<string, double>();
}

// One day's learning record.
public sealed class SmartModelDaily
{
    public long Day { get; set; }
    public double TAmbC { get; set; }
    public double LoadMin { get; set; }
    public double GRef { get; set; }
    public double GRefEst { get; set; }
    public double GRefSigma { get; set; }
    public double RDw { get; set; }
    /// <summary>
    /// Pins the JSON name to rGRef, the same key the converter above reads and writes for
    /// SmartModelLearnBase.
    /// </summary>
    [JsonPropertyName("rGRef")]
    public double RGRef { get; set; }
}
