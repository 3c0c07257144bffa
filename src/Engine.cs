using System.Collections.Generic;
using NorviNex;

namespace NorviNex
{
    public sealed class EngineConfig
    {
        /// <summary>
        /// At the default 4 Hz a tick is 250 ms, so the 1000 ms telemetry interval spans 4 ticks
        /// and the 5000 ms stale window 20 ticks.
        /// </summary>
        public int TickRateHz { get; set; } = 4;
        public int TelemetryIntervalMs { get; set; } = 1000;
        public int StaleMs { get; set; } = 5000;
        public bool RevertOnDisconnect { get; set; } = false;
    }

    public sealed class MixSource
    {
        public string SensorId { get; set; } = "";
        public double Weight { get; set; } = 1.0;
        public double OffsetC { get; set; } = 0.0;
        /// <summary>
        /// -273 °C is about absolute zero, so by default only the upper clamp limits a reading.
        /// </summary>
        public double ClampMinC { get; set; } = -273.0;
        public double ClampMaxC { get; set; } = 150.0;
        /// <summary>
        /// 2000 ms is 8 ticks at the default 4 Hz rate.
        /// </summary>
        public int StaleAfterMs { get; set; } = 2000;
    }

    public sealed class MixConfig
    {
        public string Op { get; set; } = "max";
        public List<MixSource> Sources { get; set; } = new();
    }

    // A derived sensor: its sources combined by Op ("max" | "min" | "avg" | "sum" | "weighted" | "delta").
    public sealed class VirtualSensor
    {
        public string Id { get; set; } = ""; // "vs:…"
        public string Op { get; set; } = "max";
        public List<MixSource> Sources { get; set; } = new();
        // Plain sensor ids, used when Sources is empty.
        public List<string> Inputs { get; set; } = new();
    }

    public sealed class CurvePoint
    {
        public double TempC { get; set; }
        public double PwmPct { get; set; }
    }

    public sealed class CurveConfig
    {
        public string Type { get; set; } = "points";
        public List<CurvePoint> Points { get; set; } = new();
        /// <summary>
        /// Hysteresis defaults are asymmetric: none on the way up, 2 °C on the way down.
        /// </summary>
        public double HystUpC { get; set; } = 0.0;
        public double HystDownC { get; set; } = 2.0;
    }

    public sealed class FeedForwardConfig
    {
        public bool Enabled { get; set; } = false;
        public string Source { get; set; } = "gpuPower";
        public double GainPctPerUnit { get; set; } = 0.0;
        public double LeadSec { get; set; } = 0.0;
        public double MaxBoostPct { get; set; } = 0.0;
    }

    public sealed class SlewConfig
    {
        public string Mode { get; set; } = "expo";
        /// <summary>
        /// The attack constant of 0.2 s is shorter than one 250 ms tick at the default rate, while
        /// the 14 s release is 70 times slower.
        /// </summary>
        public double TauAttackSec { get; set; } = 0.2;
        public double TauReleaseSec { get; set; } = 14.0;
        public double UpRatePctPerSec { get; set; } = 1000.0;
        /// <summary>
        /// At 4 %/s, falling from 100 % to 20 % takes 20 s.
        /// </summary>
        public double DownRatePctPerSec { get; set; } = 4.0;
    }

    public sealed class GustConfig
    {
        public bool Enabled { get; set; } = false;
        public string Waveform { get; set; } = "perlin";
        public double AmpPct { get; set; } = 4.0;
        /// <summary>
        /// At the default 18 s period and 4 Hz tick, one cycle spans 72 ticks.
        /// </summary>
        public double PeriodSec { get; set; } = 18.0;
        public double Jitter { get; set; } = 0.4;
        public double FadeBandPct { get; set; } = 8.0;
        public long Seed { get; set; } = 1337;
    }

    public sealed class OutputConfig
    {
        public double MinStartPct { get; set; } = 20.0;
        public double SpinupBoostPct { get; set; } = 40.0;
        /// <summary>
        /// 4 ticks are 1 s at the default 4 Hz.
        /// </summary>
        public int SpinupTicks { get; set; } = 4;
        public double MaxPct { get; set; } = 100.0;
        public int Steps { get; set; } = 0;
        public double StopPct { get; set; } = 0.0;
    }

    public sealed class EmergencyConfig
    {
        public double TempC { get; set; } = 90.0;
        public double PwmPct { get; set; } = 100.0;
        /// <summary>
        /// With the defaults, emergency output engages at 90 °C and the clear threshold sits 5 °C
        /// lower, at 85 °C.
        /// </summary>
        public double ClearHystC { get; set; } = 5.0;
    }

    public sealed class RpmPoint
    {
        public int DutyPct { get; set; }
        public int Rpm { get; set; }
    }

    public sealed class CalibrationData
    {
        public int StartDuty { get; set; } = 0;
        public int MinDuty { get; set; } = 0;
        public int StopDuty { get; set; } = 0;
        public List<RpmPoint> RpmCurve { get; set; } = new();
        /// <summary>
        /// Defaults to true, so a channel with no calibration data counts as controllable.
        /// </summary>
        public bool Controllable { get; set; } = true;
    }

    public sealed class ChannelConfig
    {
        public string ChannelId { get; set; } = "";
        public string Name { get; set; } = "";
        public bool Enabled { get; set; } = true;
        public string Kind { get; set; } = "fan";
        public MixConfig Mix { get; set; } = new();
        public CurveConfig Curve { get; set; } = new();
        public FeedForwardConfig FeedForward { get; set; } = new();
        public SlewConfig Slew { get; set; } = new();
        public GustConfig Gust { get; set; } = new();
        public OutputConfig Output { get; set; } = new();
        public EmergencyConfig Emergency { get; set; } = new();
        public double DropoutFallbackPct { get; set; } = 60.0;
        public CalibrationData Calibration { get; set; } = new();
    }

    public sealed class ProfileConfig
    {
        // Per-channel partial overrides: channelId -> partial JSON objects.
        public Dictionary<string, System.Text.Json.JsonElement> ChannelOverrides { get; set; } = new();
    }

    public sealed class ProfileMatch
    {
        /// <summary>
        /// Nullable so an unset criterion is distinct from an empty string or false.
        /// </summary>
        public string? Process { get; set; }
        public bool? Fullscreen { get; set; }
    }

    public sealed class ProfileRule
    {
        public ProfileMatch Match { get; set; } = new();
        /// <summary>
        /// Name of an entry in TordeMexConfig.Profiles.
        /// </summary>
        public string Profile { get; set; } = "";
    }

    // A cooling loop (AIO or custom loop).
    public sealed class RigLoop
    {
        public string Id { get; set; } = "";
        public string Kind { get; set; } = "aio"; // "aio" or "custom"
    }

    // Generic radiator: size + attributes.
    public sealed class Radiator
    {
        public int Size { get; set; } // 120/140/240/280/360/420/480
        public string Depth { get; set; } = "standard"; // slim | standard | thick
        public string Fpi { get; set; } = "medium"; // low | medium | high (fin density)
        public string Config { get; set; } = "push"; // push | pull | pushPull
        public string LoopId { get; set; } = ""; // which loop this radiator is in
        public string PortSide { get; set; } = "bottom"; // bottom | top | side | front | rear
    }

    // What fills a rig zone: air fans or a radiator.
    public sealed class ZoneContent
    {
        public string Type { get; set; } = "air"; // "air" | "radiator"
        public Radiator? Radiator { get; set; } // set when Type == "radiator"
    }

    // One air-fan slot inside a zone.
    public sealed class FanSlot
    {
        public int Index { get; set; } // 0 … FanCount-1
        public string Role { get; set; } = "intake"; // intake / exhaust (per-slot)
        public string ChannelId { get; set; } = ""; // the output channel driving this slot
        public string SpecId { get; set; } = ""; // fan spec this slot uses
        public double? CfmOverride { get; set; } // per-slot CFM override
    }

    // A fan zone of the case.
    public sealed class RigZone
    {
        public string Id { get; set; } = ""; // top | front | bottom | rear | pull
        public string Name { get; set; } = ""; // user-editable label
        public int FanCount { get; set; } = 0; // 0 = absent
        public bool Enabled { get; set; } = true;
        // What fills this zone: air fans (default) or a radiator.
        public ZoneContent? Content { get; set; }
        // Defaults for the fan sizing of each slot.
        public int FanSize { get; set; } = 120;
        public string DefaultSpecId { get; set; } = "";
        public string DefaultChannelId { get; set; } = "";
        // Per-fan slots.
        public List<FanSlot> Slots { get; set; } = new();
        // Pull zone: which output channel drives the pull fans.
        public string PullChannelId { get; set; } = "";
        public string PullSpecId { get; set; } = "";
    }

    // A fan model the rig's slots refer to by SpecId.
    public sealed class FanSpec
    {
    }

    // A pump in a loop, ordered by position along the loop (`HeightRank` 0=bottom, higher=higher).
    public sealed class Pump
    {
        public string Id { get; set; } = "";
        public string LoopId { get; set; } = "";
        public string Kind { get; set; } = "aio"; // "aio" | "external"
        // Output channel that drives this pump.
        public string ChannelId { get; set; } = "";
        public int HeightRank { get; set; } // 0 = lowest in the loop
        // "" for the AIO pump itself, or a zone Id ("top" / "bottom").
        public string MountZone { get; set; } = "";
    }

    // A reservoir / expansion tank in the loop, placed by its height rank.
    public sealed class Reservoir
    {
        public string Id { get; set; } = "";
        public string LoopId { get; set; } = "";
        public int HeightRank { get; set; }
    }

    // The user's hardware layout.
    public sealed class RigConfig
    {
        /// <summary>
        /// Tracked apart from TordeMexConfig.SchemaVersion, so the rig layout carries its own
        /// version number.
        /// </summary>
        public int Version { get; set; } = 1;
        // "mini" | "mid" | "fullTower"
        public string TowerSize { get; set; } = "mid";
        public List<RigLoop> Loops { get; set; } = new();
        public List<RigZone> Zones { get; set; } = new();
        public List<Pump> Pumps { get; set; } = new();
        public List<Reservoir> Reservoirs { get; set; } = new();
        public List<FanSpec> FanSpecs { get; set; } = new();
    }

    // Noise budget: a target loudness cap, lifted once the sensed temp reaches HoldTempC.
    public sealed class NoiseBudgetConfig
    {
        public bool Enabled { get; set; }
        public double TargetDba { get; set; } = 30.0;
        public double HoldTempC { get; set; } = 80.0;
    }

    // Thermal auto-tune settings.
    public sealed class AutoTuneConfig
    {
        public bool Enabled { get; set; }
        public bool ObserveOnly { get; set; } = true;
    }

    public sealed class TordeMexConfig
    {
        public int SchemaVersion { get; set; } = 1;
        public EngineConfig Engine { get; set; } = new();
        public List<ChannelConfig> Channels { get; set; } = new();
        public List<VirtualSensor> VirtualSensors { get; set; } = new();
        // profile name -> channel overrides
        public Dictionary<string, ProfileConfig> Profiles { get; set; } = new();
        public List<ProfileRule> ProfileRules { get; set; } = new();
        public RigConfig Rig { get; set; } = new();
        public NoiseBudgetConfig NoiseBudget { get; set; } = new();
        public AutoTuneConfig AutoTune { get; set; } = new();
    }
}

// ---------------------------------------------------------------- Driver / health

namespace NorviNex
{
    public sealed class DriverHealth
    {
        /// <summary>True once LibreHardwareMonitor (LHM) opened cleanly.</summary>
        public bool Opened { get; set; }

        public bool Elevated { get; set; }
        public string? LhmVersion { get; set; }
        /// <summary>True when the PawnIO kernel service is installed.</summary>
        public bool PawnIoInstalled { get; set; }

        public string? PawnIoVersion { get; set; }
        public int HardwareCount { get; set; }
        public int TemperatureCount { get; set; }
        public int FanCount { get; set; }
        public int ControlCount { get; set; }
        public int ControllableCount { get; set; }
        public List<string> Conflictors { get; set; } = new();

        public string Summary { get; set; } = "";
    }
}
