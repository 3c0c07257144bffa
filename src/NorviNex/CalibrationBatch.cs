namespace NorviNex;

/// <summary>The PURE half of the engine's multi-control
/// calibration sweep. It holds the refusal gate and the shared sweep, which steps every target up and
/// back down together and records one RPM curve per control.</summary>
public static class CalibrationBatch
{
    /// <summary>
    /// A batch of 0 or more than 16 controls is refused by Refusal, so Run never sweeps more than
    /// this many at once.
    /// </summary>
    public const int MaxControls = 16;
    public const int SettleStepMs = 500;
    public const int SettleMaxMs = 4000;

    /// <summary>Why a batch must not start, or null when it may.</summary>
    public static string? Refusal(IReadOnlyList<string> ids, IReadOnlySet<string> pumps,
                                  bool released, bool tuning, bool emergency, bool guard)
    {
        // The first matching reason wins, so a released engine reports "released" even when
        // tuning, emergency or guard is also set.
        if (released) return "released: fans are on BIOS (engine.released)";
        if (tuning) return "tuning";
        if (emergency) return "emergency";
        if (guard) return "guard";
        if (ids.Count == 0) return "no controls";
        if (ids.Count > MaxControls) return $"too many controls (max {MaxControls})";
        foreach (var id in ids)
        {
            // One pump anywhere in the list refuses the whole batch rather than sweeping the rest.
            if (pumps.Contains(id)) return "pump: " + id + " is a pump (a pump is never swept in a batch)";
        }
        return null;
    }

    /// <summary>Sample points of a full up-and-down sweep.</summary>
    public static int TotalSteps(int steps) => 2 * (Math.Max(2, steps) + 1);

    /// <summary>Sweep every target up to 100 % and back down to 0 %. <paramref name="sleep"/> returns
    /// true when the wait was cut short. Each target is released afterwards, whatever happened.</summary>
    public static Dictionary<string, CalibrateResult> Run(IReadOnlyList<SweepTarget> targets, int steps, int dwellMs,
                                                          Action update,
                                                          Func<int, CancellationToken, bool> sleep,
                                                          CancellationToken ct,
                                                          Action<string, int, int, int, int>? progress = null)
    {
        int stepCount = Math.Max(2, steps);
        // A dwell under 100 ms is raised to 100 ms.
        int dwell = Math.Max(100, dwellMs);
        int total = TotalSteps(stepCount);
        var acc = new Dictionary<string, Acc>(StringComparer.Ordinal);
        foreach (var t in targets) acc[t.Id] = new Acc();
        int done = 0;

        int[] Sample()
        {
            try
            {
                update();
            }
            catch (Exception e)
            {
                Log.Warn("Calibration batch: update failed: " + e.Message);
            }
            var rpms = new int[targets.Count];
            for (int i = 0; i < rpms.Length; i++)
            {
                try
                {
                    // A throwing or negative reading counts as 0 rpm, so one bad sensor cannot
                    // stop the other targets from being recorded.
                    rpms[i] = Math.Max(0, targets[i].Rpm());
                }
                catch
                {
                    rpms[i] = 0;
                }
            }
            return rpms;
        }

        void Visit(int duty, bool up)
        {
            foreach (var t in targets)
            {
                try
                {
                    t.Set(duty);
                }
                catch (Exception e)
                {
                    Log.Warn("Calibration batch: set " + t.Id + " failed: " + e.Message);
                }
            }
            // If the wait was cut short, this duty records nothing and advances no progress.
            if (sleep(dwell, ct)) return;

            var rpms = SettleAll(Sample, sleep, ct);
            // done counts duty steps, not targets, so every target in one step reports the same
            // done of total.
            done++;
            for (int i = 0; i < targets.Count; i++)
            {
                var t = targets[i];
                int rpm = rpms[i];
                acc[t.Id].Add(duty, rpm, up);
                try
                {
                    progress?.Invoke(t.Id, done, total, duty, rpm);
                }
                catch
                {
                    // Progress is advisory and must never abort the sweep.
                }
            }
        }

        try
        {
            for (int i = 0; i <= stepCount && !ct.IsCancellationRequested; i++)
                Visit((int)Math.Round(100d * i / stepCount), true);
            // Resetting the previous reading keeps the last up sample from being read as a stall
            // at the top of the down pass.
            foreach (var a in acc.Values) a.EndUp();
            for (int i = stepCount; i >= 0 && !ct.IsCancellationRequested; i--)
                Visit((int)Math.Round(100d * i / stepCount), false);
        }
        catch (Exception e)
        {
            Log.Warn("Calibration batch failed: " + e.Message);
        }
        finally
        {
            // Release runs even after cancellation or a throw. The partial curves collected so far
            // are still returned below.
            foreach (var t in targets)
            {
                try
                {
                    t.Release();
                }
                catch
                {
                    // Release every target even when one fails.
                }
            }
        }

        var results = new Dictionary<string, CalibrateResult>(StringComparer.Ordinal);
        foreach (var t in targets) results[t.Id] = acc[t.Id].Result();
        return results;
    }

    /// <summary>Two consecutive readings agree within max(25 rpm, 3 %).</summary>
    public static bool Settled(int prev, int cur) => Math.Abs(cur - prev) <= Math.Max(25d, prev * 0.03);

    /// <summary>Resample until every reading has settled or <see cref="SettleMaxMs"/> has passed.</summary>
    public static int[] SettleAll(Func<int[]> sample, Func<int, CancellationToken, bool> sleep, CancellationToken ct)
    {
        var prev = sample();
        // This allows at most 8 resamples after the first, and arrays are compared index by index,
        // so every sample must keep one entry per target.
        for (int waited = 0; waited < SettleMaxMs; waited += SettleStepMs)
        {
            if (sleep(SettleStepMs, ct)) return prev;
            var cur = sample();
            bool settled = true;
            // The loop stops at the first unsettled target, and one unsettled target keeps all of
            // them resampling.
            for (int i = 0; i < cur.Length & settled; i++)
                settled = Settled(prev[i], cur[i]);
            prev = cur;
            if (settled) break;
        }
        return prev;
    }

    /// <summary>Average of the up and down readings; a zero on either side takes the other.</summary>
    public static int Merge(int up, int down)
    {
        // A zero on one side is taken as a missed reading. For example, 1000 and 1010 give 1005,
        // while 0 and 900 give 900.
        if (up <= 0 || down <= 0) return Math.Max(up, down);
        return (int)Math.Round((up + down) / 2d);
    }

    private sealed class Acc
    {
        /// <summary>
        /// Keys are duties, so the curve comes out in ascending duty order whatever order the
        /// passes visit.
        /// </summary>
        private readonly SortedDictionary<int, int> _curve = new();
        private int _prev = -1;
        private int _minStart;
        private int _stop;
        private bool _drives;

        public void Add(int duty, int rpm, bool up)
        {
            if (up)
            {
                _curve[duty] = rpm;
                if (rpm > 0)
                {
                    _drives = true;
                    if (_prev <= 0 && _minStart == 0) _minStart = duty;   // first duty that spins the fan up
                }
            }
            else
            {
                // A down reading at a duty the up pass also hit is averaged with it.
                _curve[duty] = _curve.TryGetValue(duty, out var upRpm) ? Merge(upRpm, rpm) : rpm;
                if (rpm > 0) _drives = true;
                if (_prev > 0 && rpm == 0) _stop = duty;                  // the fan stalled on the way down
            }
            _prev = rpm;
        }

        public void EndUp() => _prev = -1;

        public CalibrateResult Result()
        {
            var result = new CalibrateResult
            {
                Controllable = true,
                DrivesFan = _drives,
                MinDuty = _minStart,
                StartDuty = _minStart,
                StopDuty = _stop,
            };
            foreach (var point in _curve)
                result.RpmCurve.Add(new RpmPoint { DutyPct = point.Key, Rpm = point.Value });
            return result;
        }
    }
}
