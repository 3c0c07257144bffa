namespace NorviNex;

// Overrides chosen sensor readings for a limited time, so fault conditions can be
// exercised without real faulty hardware.
//
// Applied over the assembled frame rather than to one source, so everything
// downstream sees the forged reading. The hardware keeps reading truth.
//
// Filter copies the samples, so the input frame is left untouched.
public sealed class SensorInjector
{
    // "value" holds a number, "stuck" freezes the sensor's real reading, "nan"
    // removes the reading, "rpm" caps a tachometer at a given rpm; "clear" and
    // "clearAll" remove injections.
    public static readonly string[] Modes = ["value", "stuck", "nan", "rpm", "clear", "clearAll"];

    public const int MaxInjections = 8;
    public const int DefaultTtlMs = 60000;
    public const int MinTtlMs = 1000;
    public const int MaxTtlMs = 120000;

    /// <summary>
    /// A non-positive ttl means the default; any other value is clamped, so 500 becomes 1000 and
    /// 300000 becomes 120000.
    /// </summary>
    public static long ClampTtl(long ttlMs) => ttlMs <= 0
        ? DefaultTtlMs
        : Math.Clamp(ttlMs, MinTtlMs, MaxTtlMs);

    private sealed class Entry
    {
        public string Mode = "value";
        public double? Value;
        public long UntilMono;
        public long UntilEpoch;
        // Stuck freezes at the first real reading after it is applied.
        public bool NeedsFreeze;
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _active = new(StringComparer.Ordinal);

    // Error text on refusal, null on success.
    public string? Apply(string sensorId, string mode, double? value, long ttlMs, long nowMono, long nowEpoch,
        IReadOnlyCollection<string> sentinelIds, IReadOnlyCollection<string> tachIds)
    {
        // A null mode becomes empty, which the Modes check below refuses.
        mode ??= "";
        lock (_gate)
        {
            // Expired entries are dropped first, so they do not count toward MaxInjections.
            Expire(nowMono);
            if (mode == "clearAll") { _active.Clear(); return null; }
            if (string.IsNullOrEmpty(sensorId)) return "sensorId required";
            // Clear comes before the sensor checks, so an id that is no longer listed can still be
            // removed; clearing an id that is not injected also succeeds.
            if (mode == "clear") { _active.Remove(sensorId); return null; }

            if (!Modes.Contains(mode)) return $"unknown mode '{mode}'";

            var tach = tachIds.Contains(sensorId);
            if (!tach && !sentinelIds.Contains(sensorId)) return "not a Sentinel sensor";
            if (mode == "rpm" && !tach) return "rpm applies to Fan sensors only";
            if (mode != "rpm" && tach) return "a tach accepts the rpm mode only";
            if ((mode == "value" || mode == "rpm") && !(value is double v && double.IsFinite(v)))
                return "value required";

            // Replacing a sensor's existing injection is allowed even at the limit.
            if (!_active.ContainsKey(sensorId) && _active.Count >= MaxInjections)
                return $"at most {MaxInjections} injections at once";

            var ms = ClampTtl(ttlMs);
            // Re-applying replaces the entry and restarts its ttl; a stuck injection freezes again
            // at the next real reading.
            _active[sensorId] = new Entry
            {
                Mode = mode,
                Value = mode is "value" or "rpm" ? value : null,
                UntilMono = nowMono + ms,
                UntilEpoch = nowEpoch + ms,
                NeedsFreeze = mode == "stuck",
            };
            return null;
        }
    }
    public void ClearAll() { lock (_gate) _active.Clear(); }

    private void Expire(long nowMono)
    {
        foreach (var k in _active.Where(kv => nowMono >= kv.Value.UntilMono).Select(kv => kv.Key).ToList())
            _active.Remove(k);
    }

    // UntilMs is the wall-clock end of each injection.
    public List<SentinelInjectionDto> Active(long nowMono)
    {
        lock (_gate)
        {
            Expire(nowMono);
            return _active.Select(kv => new SentinelInjectionDto
            {
                SensorId = kv.Key,
                Mode = kv.Value.Mode,
                Value = kv.Value.Value is double v ? Math.Round(v, 1) : null,
                UntilMs = kv.Value.UntilEpoch,
            }).ToList();
        }
    }

    // Returns a new frame; the input's sample dictionary is never mutated.
    public SentinelFrame Filter(SentinelFrame frame)
    {
        lock (_gate)
        {
            Expire(frame.NowMs);
            // When nothing is active, the same frame instance is returned.
            if (_active.Count == 0) return frame;

            var s = new Dictionary<string, SensorSample>(frame.Samples, StringComparer.Ordinal);
            foreach (var (id, e) in _active)
            {
                // An absent sample reads as default, with Present false, so value and stuck leave
                // it alone.
                var cur = s.TryGetValue(id, out var c) ? c : default;
                var have = cur.Present && cur.Fresh && cur.Value is double v && double.IsFinite(v);

                switch (e.Mode)
                {
                    // Value and stuck apply only over a present, fresh, finite real reading;
                    // otherwise the sample passes through unchanged.
                    case "value" when have:
                        // Apply only stores value mode with a finite number, so Value is set here.
                        var forged = (double)e.Value!;
                        s[id] = cur with
                        {
                            Value = forged,
                            Present = true,
                            Fresh = true,
                            Frozen = false,
                            // SafeValue keeps the higher of the real and the forged reading.
                            SafeValue = Math.Max((double)cur.Value!, forged),
                        };
                        break;
                    case "stuck" when have:
                        // The freeze value is taken here, under the lock, from the first usable
                        // reading that Filter sees.
                        if (e.NeedsFreeze) { e.Value = cur.Value; e.NeedsFreeze = false; }
                        var frozen = (double)e.Value!;
                        s[id] = cur with { Value = frozen, Present = true, Fresh = true, Frozen = false,
                            SafeValue = Math.Max((double)cur.Value!, frozen) };
                        break;
                    case "nan":
                        // Nan applies whether or not a real reading exists.
                        s[id] = cur with { Value = null, Present = false, SafeValue = null };
                        break;
                    case "rpm":
                        var held = (double)e.Value!;
                        // A fan turning faster than the held rpm is capped to it;
                        // one with no usable reading takes the held value.
                        var actual = cur.Present && cur.Value is double a && double.IsFinite(a) ? a : held;
                        // With a held rpm of 800, a reading of 1500 becomes 800 and a reading of
                        // 600 stays 600.
                        var capped = Math.Min(actual, held);
                        // A present sample keeps its own freshness; an absent one is marked fresh.
                        // SafeValue is left as it was.
                        s[id] = cur with { Value = capped, Present = true, Fresh = cur.Present ? cur.Fresh : true };
                        break;
                }
            }
            return new SentinelFrame
            {
                NowMs = frame.NowMs,
                EpochMs = frame.EpochMs,
                PeriodMs = frame.PeriodMs,
                Samples = s,
                Catalog = frame.Catalog,
            };
        }
    }

    public bool IsInjected(string id) { lock (_gate) return _active.ContainsKey(id); }
}
