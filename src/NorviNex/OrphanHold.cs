namespace NorviNex;

/// <summary>
/// The engine's safety floor: if a client dies while the engine still owns the controls, the
/// engine holds the orphaned channels itself at a safe duty instead of returning them to the
/// firmware curve. Pure.
/// </summary>
public static class OrphanHold
{
    /// <summary>Fans (CPU/case/radiator/AIO) hold at no less than this until released.</summary>
    public const double FanMinPct = 60.0;
    /// <summary>A pump holds at full.</summary>
    public const double PumpPct = 100.0;

    /// <summary>What a held channel gets: a fan is max(60, its emergency duty capped at 100), or 100
    /// when it has no finite emergency duty; a pump is 100.</summary>
    public static double SafeDuty(bool pump, double? emergencyPct)
        => pump ? PumpPct
            : Math.Max(FanMinPct, emergencyPct is { } e && double.IsFinite(e) ? Math.Min(PumpPct, e) : PumpPct);

    /// <summary>If <paramref name="orphaned"/> ids are present, transform the active config: each
    /// orphaned fan gets a constant curve at its safe duty (replacing its curve), each orphaned pump a
    /// constant 100. Without Released only orphans that have no enabled channel of their own are held.
    /// <paramref name="released"/> reports the config's Released flag.</summary>
    public static TordeMexConfig Overlay(TordeMexConfig cfg, IReadOnlyCollection<string>? orphaned,
                                  IReadOnlySet<string> pumpIds, out bool released)
        => Overlay(cfg, orphaned, pumpIds, out released, out _);

    /// <summary>Like <see cref="Overlay(TordeMexConfig, IReadOnlyCollection{string}?, IReadOnlySet{string}, out bool)"/>,
    /// also returning <paramref name="emergencyAlso"/>: when Released, the enabled channels that are not
    /// held and are handed back disabled.</summary>
    public static TordeMexConfig Overlay(TordeMexConfig cfg, IReadOnlyCollection<string>? orphaned,
                                         IReadOnlySet<string> pumpIds, out bool released,
                                         out List<string> emergencyAlso)
    {
        emergencyAlso = new List<string>();
        released = cfg?.Engine?.Released ?? false;
        // A null config yields a default config. No orphans returns the caller's instance
        // unchanged, with released still read from it.
        if (cfg == null || orphaned == null || orphaned.Count == 0) return cfg ?? new TordeMexConfig();

        // When channel ids repeat, the first entry is the one whose kind, emergency and
        // calibration the hold inherits.
        var byId = cfg.Channels.Where(c => c != null && !string.IsNullOrEmpty(c.ChannelId))
                             .GroupBy(c => c.ChannelId, StringComparer.Ordinal)
                             .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        bool rel = cfg.Engine.Released;
        // Example without Released: orphan "a" with an enabled channel keeps running its own
        // curve; orphan "b" with a disabled or missing channel is held. Distinct gives each id a
        // single hold.
        var heldHi = orphaned
            .Where(id => rel || !byId.TryGetValue(id, out var p) || !p.Enabled)
            .Distinct(StringComparer.Ordinal).ToList();   // without Released, only orphans with no enabled channel are held
        // Nothing to hold: the same instance comes back, and Released is not cleared.
        if (heldHi.Count == 0) return cfg;
        var mutable = new List<ChannelConfig>();
        foreach (var ch in cfg.Channels)
        {
            // Every entry with a held id is dropped, duplicates included, so exactly one hold
            // channel exists per id.
            if (ch == null || heldHi.Contains(ch.ChannelId)) continue;  // replaced by a constant hold
            if (rel)
            {
                // Released: every channel that is not held is handed back disabled; the enabled ones
                // are reported in emergencyAlso.
                if (ch.Enabled && !string.IsNullOrEmpty(ch.ChannelId)
                    && !emergencyAlso.Contains(ch.ChannelId))
                    emergencyAlso.Add(ch.ChannelId);
                // Copied, not mutated, so the caller's config keeps its channels enabled.
                mutable.Add(new ChannelConfig
                {
                    ChannelId = ch.ChannelId, Name = ch.Name, Enabled = false, Kind = ch.Kind,
                    Mix = ch.Mix, Curve = ch.Curve, FeedForward = ch.FeedForward, Slew = ch.Slew,
                    Gust = ch.Gust, Output = ch.Output, Emergency = ch.Emergency,
                    DropoutFallbackPct = ch.DropoutFallbackPct, Calibration = ch.Calibration,
                });
            }
            else mutable.Add(ch);  // not released: kept as-is
        }
        foreach (var id in heldHi)
        {
            byId.TryGetValue(id, out var prior);
            // Either signal marks a pump, so a pump whose id is not in pumpIds is still held at
            // 100.
            bool pump = pumpIds.Contains(id)
                        || string.Equals(prior?.Kind, "pump", StringComparison.OrdinalIgnoreCase);
            // Fan examples: emergency 45 gives 60, emergency 150 gives 100, NaN or none gives 100.
            double duty = SafeDuty(pump, prior?.Emergency?.PwmPct);
            // Both curve points carry the duty from 0 to 150 °C, so every reading maps to it, and
            // the 1000 %/s slew reaches it at once. MinStartPct is capped at 30, and the emergency
            // duty is never below the hold.
            mutable.Add(new ChannelConfig
            {
                ChannelId = id,
                Name = prior?.Name ?? "orphan hold",
                Enabled = true,
                // Classification matters: a held pump stays a pump, never under a fan label.
                Kind = pump ? "pump" : "fan",
                Mix = new MixConfig { Op = "max", Sources = new List<MixSource>() },
                Curve = new CurveConfig { Type = "points", Points = new List<CurvePoint> {
                    new CurvePoint { TempC = 0, PwmPct = duty }, new CurvePoint { TempC = 150, PwmPct = duty } } },
                Slew = new SlewConfig { Mode = "rate", UpRatePctPerSec = 1000, DownRatePctPerSec = 1000 },
                Output = new OutputConfig { MinStartPct = Math.Min(duty, 30), StopPct = 0, SpinupBoostPct = 0,
                                            SpinupTicks = 0, MaxPct = 100 },
                Emergency = new EmergencyConfig
                {
                    TempC = prior?.Emergency?.TempC ?? 90,
                    PwmPct = Math.Max(duty, prior?.Emergency?.PwmPct ?? PumpPct),
                    ClearHystC = 5,
                },
                DropoutFallbackPct = duty,
                Calibration = prior?.Calibration ?? new CalibrationData(),
            });
        }
        // Released is cleared in the result. The other sections are the same object references as
        // in cfg, not copies.
        return new TordeMexConfig
        {
            SchemaVersion = cfg.SchemaVersion,
            Engine = new EngineConfig
            {
                TickRateHz = cfg.Engine.TickRateHz, TelemetryIntervalMs = cfg.Engine.TelemetryIntervalMs,
                StaleMs = cfg.Engine.StaleMs, RevertOnDisconnect = cfg.Engine.RevertOnDisconnect,
                Released = false, BootControl = cfg.Engine.BootControl, ProfileActive = cfg.Engine.ProfileActive,
            },
            Channels = mutable,
            VirtualSensors = cfg.VirtualSensors, Profiles = cfg.Profiles, ProfileRules = cfg.ProfileRules,
            Rig = cfg.Rig, NoiseBudget = cfg.NoiseBudget, AutoTune = cfg.AutoTune, Calibrations = cfg.Calibrations, Sentinel = cfg.Sentinel, Smart = cfg.Smart,
        };
    }
}
