using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NorviNex;

/// <summary>A manual duty hold on one control, until ExpiresAtMs.</summary>
internal sealed class ManualOverride
{
    public double DutyPct;
    public long ExpiresAtMs;
}

/// <summary>A channel's attack/release α, resolved once at config-apply.</summary>
internal readonly struct ChannelAlpha
{
    public readonly double Attack;
    public readonly double Release;

    public ChannelAlpha(double attack, double release)
    {
        Attack = attack;
        Release = release;
    }
}

/// <summary>
/// The engine control loop: the Breeze controller, native and always-on in the elevated service.
/// The GUI holds no control state — it only configures.
///
/// Each tick: Hal.Update(), then for the owned channels Breeze.Tick → SetSoftware (manual holds and the global
/// emergency override take precedence). Runs on a background Task.
/// </summary>
public sealed class ControlLoop : IDisposable
{
    /// <summary>Highest config schemaVersion this build understands.</summary>
    private const int SupportedSchemaVersion = 1;

    private readonly Hal _hal;
    private bool _emergencyAll;
    private long _lastTickMs;
    private Task? _loop;
    private readonly object _gate = new();
    private TordeMexConfig _config = new();
    // per-channel engine state + manual overrides, keyed by control name
    private readonly Dictionary<string, BreezeState> _state = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ManualOverride> _manual = new(StringComparer.Ordinal);
    // each channel's slew α overrides, resolved ONCE at config-apply (cleared and rebuilt every ApplyConfig).
    private readonly Dictionary<string, ChannelAlpha> _alpha = new(StringComparer.Ordinal);
    // derived sensors: id → VirtualSensor, rebuilt per ApplyConfig.
    private Dictionary<string, VirtualSensor> _virtualSensors = new(StringComparer.Ordinal);
    private List<string> _ownedChannelIds = new();
    // channels the engine must NEVER drive when the loaded config's schemaVersion is newer than this binary
    // understands. They stay on BIOS and own nothing.
    private readonly HashSet<string> _failsafeChannels = new(StringComparer.Ordinal);
    private double _dt = 0.25;
    private int _tickRateHz = 4;
    private readonly CancellationTokenSource _cts = new();

    public ControlLoop(Hal hal)
    {
        _hal = hal;
        _lastTickMs = Clock.NowMs;
    }

    /// <summary>Milliseconds since the last completed tick.</summary>
    public long LoopAgeMs => Clock.NowMs - Interlocked.Read(ref _lastTickMs);

    public IReadOnlyList<string> OwnedChannelIds
    {
        get
        {
            lock (_gate) return _ownedChannelIds.ToList();
        }
    }

    public IReadOnlyList<string> FailsafeChannels
    {
        get
        {
            lock (_gate) return _failsafeChannels.ToList();
        }
    }

    /// <summary>Apply a new config; returns the channel ids the engine now owns.</summary>
    public List<string> ApplyConfig(TordeMexConfig config)
    {
        lock (_gate)
        {
            _config = config ?? new TordeMexConfig();
            // The clamp keeps dt between 0.01 s and 1 s. For example, 4 Hz gives 0.25 s.
            _tickRateHz = Math.Clamp(_config.Engine.TickRateHz, 1, 100);
            _dt = 1.0 / _tickRateHz;
            _failsafeChannels.Clear();
            _alpha.Clear();
            var owned = new List<string>();

            // Entries with an empty id are dropped; for a duplicated id, the last one wins.
            _virtualSensors = _config.VirtualSensors
                .Where(v => !string.IsNullOrEmpty(v.Id))
                .GroupBy(v => v.Id, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);

            // A config that is too new makes every named channel failsafe and owns nothing, even
            // if the channel is enabled.
            bool tooNew = _config.SchemaVersion > SupportedSchemaVersion;
            if (tooNew)
                Log.Warn($"ControlLoop: config schemaVersion {_config.SchemaVersion} > understood {SupportedSchemaVersion} — affected channels stay on BIOS.");

            foreach (var ch in _config.Channels)
            {
                if (string.IsNullOrEmpty(ch.ChannelId)) continue;
                if (tooNew)
                {
                    _failsafeChannels.Add(ch.ChannelId);
                    _hal.SetDefault(ch.ChannelId);
                }
                else if (!ch.Enabled)
                {
                    _hal.SetDefault(ch.ChannelId);
                }
                else
                {
                    // TryAdd keeps an existing controller state across re-applies, so a config
                    // change does not reset a running channel.
                    _state.TryAdd(ch.ChannelId, new BreezeState());
                    // The α values depend on dt, so they are rebuilt together with the tick rate.
                    _alpha[ch.ChannelId] = new ChannelAlpha(Breeze.Alpha(ch.Slew.TauAttackSec, _dt), Breeze.Alpha(ch.Slew.TauReleaseSec, _dt));
                    owned.Add(ch.ChannelId);
                }
            }

            foreach (var id in _state.Keys.Where(k => owned.All(o => o != k)).ToList())
                _state.Remove(id);
            // This also drops holds placed on controls the engine never owned, sending them back
            // to BIOS.
            foreach (var id in _manual.Keys.Where(k => owned.All(o => o != k)).ToList())
            {
                _manual.Remove(id);
                _hal.SetDefault(id); // a dropped hold on a control the engine does not own goes back to BIOS
            }

            // The list is replaced, never mutated, so a snapshot taken by Tick stays safe to
            // iterate outside the lock.
            _ownedChannelIds = owned;
            Log.Info($"ControlLoop: applied config — {owned.Count} owned channel(s), {_virtualSensors.Count} virtual sensor(s), dt={_dt:0.###}s.");
            return owned.ToList();
        }
    }

    /// <summary>Hold a control at a duty; holdMs ≤ 0 holds until cleared.</summary>
    public void SetManual(string control, double duty, int holdMs)
    {
        lock (_gate)
        {
            // An infinite hold uses long.MaxValue so the expiry comparison never fires.
            long expires = holdMs <= 0 ? long.MaxValue : Clock.NowMs + holdMs;
            _manual[control] = new ManualOverride { DutyPct = Breeze.Clamp(duty, 0.0, 100.0), ExpiresAtMs = expires };
        }
    }

    /// <summary>Ends a manual hold; a held control the engine does not own goes back to BIOS.</summary>
    public void ClearManual(string control)
    {
        lock (_gate)
            if (_manual.Remove(control) && !_ownedChannelIds.Contains(control))
                _hal.SetDefault(control);
    }

    public void SetEmergency(bool on)
    {
        lock (_gate) _emergencyAll = on;
    }

    public void Start()
    {
        if (_loop == null)
            _loop = Task.Run(() => RunAsync(_cts.Token));
    }

    private async Task RunAsync(CancellationToken ct)
    {
        Log.Info("ControlLoop: started.");
        while (!ct.IsCancellationRequested)
        {
            try
            {
                Tick();
                // The timestamp only advances after a tick that did not throw, so LoopAgeMs keeps
                // growing while ticks keep failing.
                Interlocked.Exchange(ref _lastTickMs, Clock.NowMs);
                // For example, 4 Hz gives 250 ms; the 5 ms floor never binds within the 100 Hz
                // clamp.
                await Task.Delay(Math.Max(5, (int)Math.Round(1000.0 / _tickRateHz)), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                Log.Warn("ControlLoop: tick error: " + ex.Message);
                try
                {
                    // This back-off stops a persistently failing tick from spinning the loop.
                    await Task.Delay(100, ct).ConfigureAwait(false);
                }
                catch
                {
                    break;
                }
            }
        }
        Log.Info("ControlLoop: stopped.");
    }

    /// <summary>One control pass over all owned channels plus manual holds on unowned controls.</summary>
    public void Tick()
    {
        // The hardware refresh runs outside the lock so config calls are not blocked by device
        // I/O.
        _hal.Update();

        TordeMexConfig cfg;
        List<string> owned;
        bool emergency;
        Dictionary<string, VirtualSensor> vsmap;
        // Config, owned list and emergency flag are read together so one tick sees a consistent
        // set.
        lock (_gate)
        {
            cfg = _config;
            owned = _ownedChannelIds;
            emergency = _emergencyAll;
            vsmap = _virtualSensors;
        }

        var ownedSet = new HashSet<string>(owned, StringComparer.Ordinal);
        double timeSec = Clock.NowMs / 1000.0;

        foreach (var ch in cfg.Channels)
        {
            // Precedence per channel: emergency at 100 %, then a live manual hold, then the
            // controller.
            if (!ownedSet.Contains(ch.ChannelId)) continue;

            if (emergency)
            {
                _hal.SetSoftware(ch.ChannelId, 100.0);
                continue;
            }

            ManualOverride? manual;
            lock (_gate) _manual.TryGetValue(ch.ChannelId, out manual);
            if (manual != null)
            {
                if (Clock.NowMs >= manual.ExpiresAtMs)
                {
                    // An expired hold is removed and the channel falls through to the controller
                    // in the same tick.
                    lock (_gate) _manual.Remove(ch.ChannelId);
                }
                else
                {
                    _hal.SetSoftware(ch.ChannelId, manual.DutyPct);
                    continue;
                }
            }

            var sources = ResolveSources(ch, vsmap);

            BreezeState? st;
            ChannelAlpha alpha;
            lock (_gate)
            {
                // A missing state is created here, so an owned channel always has one.
                if (!_state.TryGetValue(ch.ChannelId, out st))
                {
                    st = new BreezeState();
                    _state[ch.ChannelId] = st;
                }
                _alpha.TryGetValue(ch.ChannelId, out alpha);
            }

            // A missing α entry reads as (0, 0) and is passed as null, not as zero α.
            bool hasAlpha = alpha.Attack > 0.0 || alpha.Release > 0.0;
            var input = new BreezeInput
            {
                Channel = ch,
                Sources = sources,
                Dt = _dt,
                TimeSec = timeSec,
                FeedForwardSignal = ResolveFeedForwardSignal(ch, cfg),
                NoiseBudgetCeilingPct = null,
                NoiseBudgetHoldExceeded = false,
                AlphaAttack = hasAlpha ? alpha.Attack : null,
                AlphaRelease = hasAlpha ? alpha.Release : null,
            };

            double duty = Breeze.Tick(input, st);
            _hal.SetSoftware(ch.ChannelId, duty);
        }

        // During an emergency, unowned held controls also run at 100 % and their holds are kept,
        // not expired.
        if (!emergency)
        {
            List<KeyValuePair<string, ManualOverride>> unowned;
            lock (_gate) unowned = _manual.Where(kv => !ownedSet.Contains(kv.Key)).ToList();

            foreach (var kv in unowned)
            {
                if (Clock.NowMs >= kv.Value.ExpiresAtMs)
                {
                    lock (_gate) _manual.Remove(kv.Key);
                    _hal.SetDefault(kv.Key);
                }
                else
                {
                    _hal.SetSoftware(kv.Key, kv.Value.DutyPct);
                }
            }
        }
        else
            lock (_gate)
                foreach (var control in _manual.Keys.Where(k => !ownedSet.Contains(k)))
                    _hal.SetSoftware(control, 100.0);
    }

    private List<SensorReading> ResolveSources(ChannelConfig ch, IReadOnlyDictionary<string, VirtualSensor> vsmap)
    {
        var list = new List<SensorReading>(ch.Mix.Sources.Count);
        foreach (var src in ch.Mix.Sources)
        {
            FreshValue v = _hal.ResolveSource(src.SensorId, src.StaleAfterMs, vsmap);
            // A missing sensor reads 0 and is flagged not fresh.
            list.Add(new SensorReading(v.Present ? v.Value : 0.0, v.Present && v.Fresh));
        }
        return list;
    }

    /// <summary>No feedforward referent is sampled; always 0.</summary>
    private double ResolveFeedForwardSignal(ChannelConfig ch, TordeMexConfig cfg)
    {
        _ = ch.FeedForward.Enabled;
        return 0.0;
    }

    public List<string> RevertAllToBios()
    {
        Log.Info("ControlLoop: reverting all owned controls to BIOS.");
        return _hal.SetDefaultAll();
    }

    public void Dispose()
    {
        try { _cts.Cancel(); } catch { }
        // Dispose waits at most 1.5 s for the loop to end.
        try { _loop?.Wait(1500); } catch { }
        _cts.Dispose();
    }
}
