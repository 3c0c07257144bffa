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
        // Each node is refreshed before its sub-hardware.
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

    /// <summary>
    /// Value is 0 here; only Present tells it apart from a real zero.
    /// </summary>
    public static readonly FreshValue Missing = new(0.0, false, false);
}

/// <summary>One sensor of <see cref="Hal.Enumerate"/>; Value is null when not finite.</summary>
public sealed record HalSensor(string Id, string Name, string Type, double? Value);

/// <summary>One hardware node of <see cref="Hal.Enumerate"/> with its sensors.</summary>
public sealed record HalHardware(string Id, string Name, string Type, List<HalSensor> Sensors);

/// <summary>
/// The engine's hardware layer over LibreHardwareMonitor. Ids are LHM identifiers. One lock guards it all;
/// a hardware fault is logged, never thrown into the control loop.
/// </summary>
public sealed class Hal : IDisposable
{
    private readonly object _gate = new();
    private readonly FreshnessTracker _fresh = new();
    private readonly List<IHardware> _nodes = new();
    // sensor id → (sensor, id of its node)
    private readonly Dictionary<string, (ISensor Sensor, string Hw)> _sensors = new(StringComparer.Ordinal);
    // control id → the duty the engine last wrote; present until it goes back to BIOS
    private readonly Dictionary<string, double> _written = new(StringComparer.Ordinal);
    private readonly Dictionary<string, FightWindow> _fights = new(StringComparer.Ordinal);
    private readonly HashSet<string> _calibrating = new(StringComparer.Ordinal);
    private Computer? _computer;
    private string _openError = "not opened";
    private IReadOnlyDictionary<string, VirtualSensor>? _logicalFor;
    private LogicalSet _logical = LogicalSet.Empty;

    /// <summary>(control, detail) when another program fights the engine over a control.</summary>
    public Action<string, string>? OnConflict;

    public void Open()
    {
        try
        {
            // Only motherboard, CPU and GPU hardware is opened, so nothing else is ever indexed or
            // controlled.
            var computer = new Computer { IsMotherboardEnabled = true, IsCpuEnabled = true, IsGpuEnabled = true };
            computer.Open();
            lock (_gate)
            {
                _computer = computer;
                foreach (var hw in computer.Hardware) Index(hw);
            }
            Log.Info($"Hal: opened — {_nodes.Count} hardware node(s), {_sensors.Count} sensor(s).");
            // A first pass stamps the nodes; until a node updates, the tracker reports its values
            // Stale.
            Update();
        }
        catch (Exception ex)
        {
            // _computer stays null, so Update returns at once and Health reports this message.
            _openError = ex.Message;
            Log.Error("Hal: open failed: " + ex.Message);
        }
    }

    private void Index(IHardware hw)
    {
        _nodes.Add(hw);
        // Each sensor maps to its own node's id for freshness. A repeated identifier overwrites
        // the earlier entry.
        foreach (var s in hw.Sensors) _sensors[s.Identifier.ToString()] = (s, hw.Identifier.ToString());
        // Sub-hardware is indexed as nodes of its own, with its own stamps.
        foreach (var sub in hw.SubHardware) Index(sub);
    }

    /// <summary>One refresh pass, then the fight step of every control the engine drives.</summary>
    public void Update()
    {
        // Started episodes are collected under the lock and reported after it. The process scan
        // and the handler then run without holding the lock.
        var started = new List<(string Id, FightWindow W)>();
        lock (_gate)
        {
            if (_computer == null) return;
            // One timestamp for the whole pass, so every node of a pass shares its stamp.
            long now = Clock.NowMs;
            _computer.Accept(new SafeUpdateVisitor((hw, ok, ex) =>
            {
                var id = hw.Identifier.ToString();
                _fresh.MarkUpdate(id, ok, now);
                if (!ok)
                {
                    Log.Warn($"Hal: update of {id} failed: {ex?.Message}");
                    return;
                }
                var sig = new ContentSignature();
                foreach (var s in hw.Sensors) sig.Add(s.Value);
                // A node with no sensors is not judgeable, so it is never called frozen.
                _fresh.ObserveContent(id, sig.Value, hw.Sensors.Length > 0, now);
            }));

            // Episode stamps use wall-clock time; the window maths uses Clock.NowMs.
            long epochMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            foreach (var (id, commanded) in _written)
            {
                // Write adds to _written only ids found in _sensors, so the indexer finds them. A
                // null reading skips the sample without pushing it.
                if (_sensors[id].Sensor.Value is not float actual) continue;
                if (!_fights.TryGetValue(id, out var w)) _fights[id] = w = new FightWindow();
                if (FightLogic.Step(w, commanded, actual, now, epochMs) == FightTransition.Started) started.Add((id, w));
            }
        }

        // Only the Started edge notifies; ongoing and cleared episodes stay silent.
        if (started.Count == 0 || OnConflict is not { } notify) return;
        var running = RunningConflictors();
        foreach (var (id, w) in started)
        {
            var suspects = Conflictors.SuspectsFor(id, running);
            var who = suspects.Count > 0 ? string.Join(", ", suspects) : "an unknown program";
            Log.Warn($"Hal: fight on {id} — commanded {w.LastCommandedPct:0}%, reads {w.LastActualPct:0}% ({who}).");
            notify(id, $"commanded {w.LastCommandedPct:0}% but reads {w.LastActualPct:0}%; suspects: {who}");
        }
    }

    public List<HalHardware> Enumerate()
    {
        lock (_gate)
        {
            return _nodes.Select(hw => new HalHardware(hw.Identifier.ToString(), hw.Name, hw.HardwareType.ToString(),
                hw.Sensors.Select(s => new HalSensor(s.Identifier.ToString(), s.Name, s.SensorType.ToString(),
                    FreshnessTracker.IsPresent(s.Value) ? s.Value : null)).ToList())).ToList();
        }
    }

    public DriverHealth Health()
    {
        // The process scan runs before the lock is taken.
        var running = RunningConflictors();
        lock (_gate)
        {
            var sensors = _sensors.Values.Select(v => v.Sensor).ToList();
            var h = new DriverHealth
            {
                Opened = _computer != null,
                Elevated = Environment.IsPrivilegedProcess,
                LhmVersion = typeof(Computer).Assembly.GetName().Version?.ToString(),
                HardwareCount = _nodes.Count,
                TemperatureCount = sensors.Count(s => s.SensorType == SensorType.Temperature),
                FanCount = sensors.Count(s => s.SensorType == SensorType.Fan),
                ControlCount = sensors.Count(s => s.SensorType == SensorType.Control),
                ControllableCount = sensors.Count(s => s.Control != null),
                Conflictors = running.Where(e => Conflictors.IsRelevant(e, _written.Keys)).Select(e => e.Name).Distinct().ToList(),
            };
            h.Summary = _computer == null
                ? "LibreHardwareMonitor not open: " + _openError
                : $"{h.HardwareCount} hardware, {h.TemperatureCount} temperatures, {h.FanCount} fans, {h.ControllableCount} controllable"
                  + (h.Conflictors.Count > 0 ? "; conflicting: " + string.Join(", ", h.Conflictors) : "");
            return h;
        }
    }

    /// <summary>The running programs that the conflictor table knows.</summary>
    private static List<ConflictorEntry> RunningConflictors()
    {
        var found = new List<ConflictorEntry>();
        foreach (var p in System.Diagnostics.Process.GetProcesses())
        {
            // Each Process is disposed whether or not it matches.
            using (p)
            {
                string? path = null;
                // On failure the path stays null and matching goes by name alone.
                try { path = p.MainModule?.FileName; } catch { /* another user's process */ }
                if (Conflictors.Match(p.ProcessName, path) is { } e) found.Add(e);
            }
        }
        return found;
    }

    public List<string> ControllableIds()
    {
        lock (_gate) return _sensors.Where(kv => kv.Value.Sensor.Control != null).Select(kv => kv.Key).ToList();
    }

    public void SetSoftware(string id, double pct)
    {
        lock (_gate)
        {
            // While a control is calibrating, loop writes are dropped, not queued.
            if (!_calibrating.Contains(id)) Write(id, pct);
        }
    }

    public void SetDefault(string id)
    {
        lock (_gate)
        {
            if (!_calibrating.Contains(id)) Write(id, null);
        }
    }

    /// <summary>Writes a duty, or hands the control back to BIOS when pct is null. Under the lock.</summary>
    private bool Write(string id, double? pct)
    {
        if (!_sensors.TryGetValue(id, out var s) || s.Sensor.Control is not { } control) return false;
        try
        {
            if (pct is { } duty)
            {
                control.SetSoftware((float)duty);
                // Recorded only after SetSoftware returns. If it throws, the previous entry stays.
                _written[id] = duty;
            }
            else
            {
                control.SetDefault();
                _written.Remove(id);
                // Handing back drops the fight window, so a later write starts a new one.
                _fights.Remove(id);
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn($"Hal: write to {id} failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>Hands every control the engine wrote back to BIOS, within a bounded wait on the lock.</summary>
    public List<string> SetDefaultAll()
    {
        int Revert(Action<string> reverted)
        {
            int n = 0;
            // Keys are copied because Write(id, null) removes entries from _written during the
            // loop.
            foreach (var id in _written.Keys.ToList())
                if (Write(id, null)) { reverted(id); n++; }
            return n;
        }

        var outcome = BoundedRevert.Run(_gate, Revert, Revert);
        if (outcome.Reverted.Count > 0 || outcome.Partial)
            Log.Info($"Hal: back to BIOS: {string.Join(", ", outcome.Reverted)}{(outcome.Partial ? " (partial)" : "")}.");
        return outcome.Reverted.ToList();
    }

    /// <summary>A sensor's value with presence and freshness; an id of <paramref name="vsmap"/> is a virtual sensor.</summary>
    public FreshValue ResolveSource(string id, int staleAfterMs, IReadOnlyDictionary<string, VirtualSensor> vsmap)
    {
        lock (_gate)
        {
            if (!vsmap.ContainsKey(id)) return Read(id, staleAfterMs);
            // Recompiles only when a different map instance arrives; a change made inside the same
            // dictionary keeps the old compile.
            if (!ReferenceEquals(vsmap, _logicalFor))
            {
                _logical = LogicalSet.Compile(vsmap.Values.ToList());
                _logicalFor = vsmap;
            }
            // The stale windows are the sources' own, so the tick rate plays no part.
            return _logical.Evaluate(Read, 0).TryGetValue(id, out var r) ? r.ToFresh() : FreshValue.Missing;
        }
    }

    private FreshValue Read(string id, int staleAfterMs) =>
        _sensors.TryGetValue(id, out var s) ? _fresh.Evaluate(s.Hw, s.Sensor.Value, staleAfterMs, Clock.NowMs) : FreshValue.Missing;

    /// <summary>Sweeps one control up and down, reading its fan's tach; the loop's writes wait until it ends.</summary>
    public CalibrateResult Calibrate(string control, int steps, int dwellMs)
    {
        // The fan paired with a control is the tach of the same index on the same node.
        var fan = control.Replace("/control/", "/fan/");
        lock (_gate)
        {
            // _calibrating.Add comes last, so it marks a control only when the other checks pass.
            // A control already calibrating is refused.
            if (!ControllableIds().Contains(control) || !_sensors.ContainsKey(fan) || !_calibrating.Add(control))
                return new CalibrateResult { Controllable = false };
        }
        Log.Info($"Hal: calibrating {control} ({steps} steps, {dwellMs} ms dwell).");
        // Each delegate takes the lock per call, so the lock is not held across a dwell. Release
        // hands the control back to BIOS and ends calibration.
        var target = new SweepTarget
        {
            Id = control,
            Set = duty => { lock (_gate) Write(control, duty); },
            Release = () => { lock (_gate) { Write(control, null); _calibrating.Remove(control); } },
            Rpm = () => { lock (_gate) return (int)Math.Round(_sensors[fan].Sensor.Value ?? 0f); },
        };
        // The sweep refreshes through Update and waits on a token that never cancels, so it always
        // runs to the end.
        return CalibrationBatch.Run(new[] { target }, steps, dwellMs, Update,
            (ms, ct) => ct.WaitHandle.WaitOne(ms), CancellationToken.None)[control];
    }

    public void Dispose()
    {
        // Controls go back to BIOS before the computer closes.
        SetDefaultAll();
        lock (_gate) _computer?.Close();
    }
}
