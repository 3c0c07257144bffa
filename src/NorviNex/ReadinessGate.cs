namespace NorviNex;

/// <summary>
/// Boot readiness: the critical controls must be present and the model's tach sensors must read good for HoldMs,
/// or the gate gives up after TimeoutMs.
/// </summary>
public sealed class ReadinessGate
{
    public const long HoldMs = 10000;
    public const long TimeoutMs = 180000;

    readonly long _startMs;
    readonly IReadOnlyList<string> _critical;     // in boot file AND currently resolvable
    readonly IReadOnlyList<string> _controls;     // the other scoped boot-file controls
    readonly IReadOnlyList<string> _sensors;      // the tach sensors the model reads
    readonly Dictionary<string, long> _goodSince = new(StringComparer.Ordinal);

    public ReadinessGate(long startMs, IEnumerable<string> criticalControls, IEnumerable<string> otherControls, IEnumerable<string> sensors)
    {
        _startMs = startMs;
        _critical = criticalControls.Distinct(StringComparer.Ordinal).ToList();
        _controls = otherControls.Distinct(StringComparer.Ordinal).ToList();
        _sensors = sensors.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// One boot pass. Returns "waiting" | "ready" | "notReady".
    /// </summary>
    public string Step(long nowMs, Func<string, bool> controlPresent, Func<string, bool> sensorGood)
    {
        // Cleared every pass. Critical controls are reported ahead of sensors.
        FirstMissing = null;
        var critOk = true;
        foreach (var c in _critical) if (!controlPresent(c)) { FirstMissing ??= c; critOk = false; }

        foreach (var s in _sensors)
        {
            // TryAdd keeps the first good time, and one bad reading drops it, restarting the hold.
            // Good at 0, bad at 4000, good at 5000 means ready at 15000 at the earliest.
            if (sensorGood(s)) _goodSince.TryAdd(s, nowMs);
            else { _goodSince.Remove(s); FirstMissing ??= s; critOk = false; }
        }

        // Ready is checked before the timeout, so a late pass still returns ready. With no
        // sensors, the critical controls alone decide.
        if (critOk && _sensors.All(s => _goodSince.TryGetValue(s, out var t) && nowMs - t >= HoldMs)) return "ready";
        return nowMs - _startMs < TimeoutMs ? "waiting" : "notReady";
    }

    public string? FirstMissing { get; private set; }

    public IReadOnlyList<string> MissingControls(Func<string, bool> controlPresent)
        => _controls.Where(c => !controlPresent(c)).ToList();
}
