namespace NorviNex;

/// <summary>
/// Latches a guard while any trigger is on: a temperature kind, a pump fault, or two or more bad
/// sources. Once engaged it holds at least 30 s and keeps the last 10 episodes, newest first.
/// </summary>
public sealed class GuardLatch
{
    public bool On { get; private set; }

    public bool Actuated { get; private set; }
    public long EngagedAtMs { get; private set; }
    public long SinceEpochMs { get; private set; } // wall clock, for history
    public GuardEpisode? Current { get; private set; }

    // One per temperature kind that has a guard threshold.
    private readonly Dictionary<string, TempTrigger> _temps = new(StringComparer.Ordinal);

    private sealed class TempTrigger
    {
        public bool On;
        public double? PrevValid;
        public bool PendingOn;
        public bool PendingOff;
        public long? SustainSinceMs;
        public string? SensorId;
        public double? Last;
    }

    private bool _pumpOn;
    /// <summary>
    /// Set far in the past so now minus it cannot overflow before the first fault.
    /// </summary>
    private long _lastPumpFaultMs = long.MinValue / 2;
    private bool _sensorsOn;
    private string? _pumpId;
    private double? _pumpRpm;

    private long _lastTwoBadMs = long.MinValue / 2;

    private int _badSources;

    private readonly List<GuardEpisode> _history = [];
    /// <summary>
    /// Episodes are cloned, so callers cannot alter the stored history.
    /// </summary>
    public IReadOnlyList<GuardEpisode> History =>
        _history.Select(e => e.Clone()).ToList();

    public GuardLatch()
    {
        // Only kinds with an on threshold get a trigger. Triggers() and StepTemp take
        // Thresholds(k)!.Value, which needs an off threshold for those kinds too.
        foreach (var k in SentinelPolicy.ConstraintKinds)
            if (SentinelPolicy.Of(k).GuardOnC is not null) _temps[k] = new TempTrigger();
    }

    // A kind's on/off thresholds, or null when it has none.
    public static (double On, double Off)? Thresholds(string kind)
    {
        var kp = SentinelPolicy.Of(kind);
        return kp.GuardOnC is double a && kp.GuardOffC is double b ? (a, b) : null;
    }

    public const string PumpKind = "pump";
    public const string SensorsKind = "sensors";

    // Read-only: how much of the forced window still has to pass before a clear
    // goes through.
    public long HoldLeftMs(long nowMs)
    {
        if (!On) return 0;
        var engagedFor = nowMs - EngagedAtMs;
        // Example: engaged at 10_000, now 25_000 gives 15_000 ms left.
        return Math.Max(0, (long)30000 - engagedFor);
    }

    public List<GuardTriggerState> Triggers()
    {
        var list = new List<GuardTriggerState>();
        // Order is ConstraintKinds, then pump, then sensors. trip[0] in Step picks the episode's
        // kind by this order.
        foreach (var k in SentinelPolicy.ConstraintKinds)
        {
            if (!_temps.TryGetValue(k, out var t) || !t.On) continue;
            var th = Thresholds(k)!.Value;
            list.Add(new GuardTriggerState(k, t.SensorId, t.Last, th.On, th.Off));
        }
        if (_pumpOn) list.Add(new GuardTriggerState(PumpKind, _pumpId, _pumpRpm, null, null));
        if (_sensorsOn) list.Add(new GuardTriggerState(SensorsKind, null, _badSources, null, null));
        return list;
    }

    // After a suspend the hold restarts from now, and each trigger forgets its
    // previous sample so the gap is not read as a jump.
    public void OnResume(long nowMs)
    {
        // Restarting EngagedAtMs gives a full 30 s hold from resume.
        if (On) EngagedAtMs = nowMs;
        foreach (var t in _temps.Values)
        {
            t.PrevValid = null;
            t.PendingOn = t.PendingOff = false;
            t.SustainSinceMs = null;
        }
    }

    public GuardChange Step(GuardInput input)
    {
        var now = input.NowMs;

        foreach (var (kind, t) in _temps)
        {
            // A kind with no entry gets (null, null). StepTemp then keeps the trigger state and
            // its last sensor id as they are.
            input.Temps.TryGetValue(kind, out var temp);
            StepTemp(kind, t, temp.Item1, temp.Item2, now);
        }

        // Held for 30 s after the last fault.
        if (input.PumpFault)
        {
            _pumpOn = true;
            _lastPumpFaultMs = now;
            _pumpId = input.PumpChannelId;
            _pumpRpm = input.PumpRpm;
        }
        else if (_pumpOn && now - _lastPumpFaultMs >= 30000)
        {
            _pumpOn = false;
        }

        // Two or more bad sources trip the guard; it clears 30 s after the last such step.
        _badSources = input.BadSources;
        // Each step with two or more bad sources restarts the 30 s hold.
        if (input.BadSources >= 2) { _sensorsOn = true; _lastTwoBadMs = now; }
        else if (_sensorsOn && now - _lastTwoBadMs >= 30000) _sensorsOn = false;

        var trip = Triggers();
        var change = GuardChange.None;

        // Only the first trigger names the episode; triggers that join later do not change Kind.
        if (!On && trip.Count > 0)
        {
            On = true;
            EngagedAtMs = now;
            SinceEpochMs = input.EpochMs;
            var first = trip[0];
            Current = new GuardEpisode
            {
                OnMs = input.EpochMs, OffMs = 0,
                Kind = first.Kind, SensorId = first.SensorId,
                // Pump rpm and a sensor count are not temperatures.
                Peak = first.Kind is PumpKind or SensorsKind ? null : first.Value,
                Actuated = input.Actuated,
            };
            _history.Insert(0, Current);
            // Keeps the 10 newest.
            if (_history.Count > 10) _history.RemoveRange(10, _history.Count - 10);
            change = GuardChange.On;
        }
        else if (On && trip.Count == 0 && now - EngagedAtMs >= 30000)
        {
            On = false;
            if (Current is not null) Current.OffMs = input.EpochMs;
            Current = null;
            SinceEpochMs = 0;
            change = GuardChange.Off;
        }

        // Updated while On: actuation sticks and the peak follows the hottest reading.
        if (On && Current is not null)
        {
            // Once a fan has responded it has responded, and the line must not revert.
            if (input.Actuated) Current.Actuated = true;
            // Peak follows only the episode's own kind, and only while that trigger is on.
            if (_temps.TryGetValue(Current.Kind, out var ct) && ct.Last is { } v && ct.On)
                Current.Peak = Math.Max(Current.Peak ?? v, v);
        }

        // Reflects this step only, unlike Current.Actuated, which sticks.
        Actuated = On && input.Actuated;
        return change;
    }

    private static void StepTemp(string kind, TempTrigger t, string? sensorId, double? value, long now)
    {
        // A step without an id keeps the last known one.
        t.SensorId = sensorId ?? t.SensorId;
        // A null reading leaves PrevValid, so the next valid sample is compared with the last
        // valid one.
        if (value is not double cur) return;
        t.Last = cur;
        var kp = SentinelPolicy.Of(kind);
        var (on, off) = Thresholds(kind)!.Value;

        // A step larger than the kind's SpikeStep between two valid samples marks
        // a possible sensor fault rather than a real climb.
        var jump = t.PrevValid is double p && Math.Abs(cur - p) > kp.SpikeStep;
        t.PrevValid = cur;

        if (!t.On)
        {
            t.PendingOff = false;

            // For tctl, a reading held at or above the on threshold for 5 s
            // confirms regardless of jumps.
            var confirmed = false;
            if (kind == "tctl")
            {
                // Example: first at or above on at t = 0 confirms at t ≥ 5000 without a jump
                // check. A dip below on restarts the wait.
                if (cur >= on) { t.SustainSinceMs ??= now; if (now - t.SustainSinceMs.Value >= 5000) confirmed = true; }
                else t.SustainSinceMs = null;
                // Otherwise tctl goes through the spike check only from 98 °C.
                if (!confirmed) confirmed = Confirm(t, cur >= 98, jump);
                else t.PendingOn = false;
            }
            else confirmed = Confirm(t, cur >= on, jump);
            if (confirmed) { t.On = true; t.PendingOn = false; t.SustainSinceMs = null; }
        }
        else
        {
            t.PendingOn = false;
            // Stays on while above off; at or below off it clears, which gives the band between on
            // and off.
            if (cur > off) { t.PendingOff = false; return; }
            // A drop that arrives with a jump waits one more sample before clearing.
            if (jump && !t.PendingOff) { t.PendingOff = true; return; }
            t.On = false;
            t.PendingOff = false;
            t.SustainSinceMs = null;

            // No hold on a temperature trigger: it clears once back under its off threshold.
        }
    }

    // A crossing that arrived with a jump waits for one more sample; one
    // without a jump confirms at once.
    private static bool Confirm(TempTrigger t, bool crossing, bool jump)
    {
        if (!crossing) { t.PendingOn = false; return false; }
        // A pending crossing confirms on the next crossing sample, even if that one jumps too.
        if (t.PendingOn) return true;
        if (jump) { t.PendingOn = true; return false; }   // wait for the second sample
        return true;                                      // no jump to rule out
    }
}
