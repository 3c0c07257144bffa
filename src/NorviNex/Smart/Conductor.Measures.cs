namespace NorviNex.Smart;

public sealed partial class Conductor : IDisposable
{
    /// <summary>
    /// Mean tach reading of one channel over the last 5 s of the RPM history.
    /// Null when the channel is unknown, the history is too short, or any
    /// sample in the window is absent or not positive.
    /// </summary>
    private double? Tach5s(string channel)
    {
        RecorderRing ring = _ring;
        if (ring == null || !ring.ChannelIndex.TryGetValue(channel, out int col) || col >= _rpmCols)
        {
            return null;
        }
        int hz = Math.Max(1, ring.TickHz);
        // Samples in 5 s at the tick rate, capped by how many are filled; e.g. 2 Hz gives 10.
        int count = Math.Min(_rpmFill, Math.Max(1, (int)(5000L * hz / 1000L)));
        // At least 4 s of samples are required, e.g. 8 at 2 Hz.
        if (count < Math.Max(1, hz * 4))
        {
            return null;
        }
        double sum = 0.0;
        for (int i = 0; i < count; i++)
        {
            // The history is a ring of 20 slots; the second modulo keeps the slot non-negative,
            // e.g. _rpmPos 0 and i 0 give slot 19.
            int slot = ((_rpmPos - 1 - i) % 20 + 20) % 20;
            float rpm = _rpmHist[slot * _rpmCols + col];
            if (!float.IsFinite(rpm) || rpm <= 0f)
            {
                return null;
            }
            sum += rpm;
        }
        return sum / count;
    }

    /// <summary>
    /// Least-squares slope of the picked column over the slope rows. Null when
    /// fewer than 3 rows exist, any picked value is absent, or the rows span
    /// less than 29 s.
    /// </summary>
    private double? Slope(Func<(double, double?, double?, double?, double?), double?> pick)
    {
        if (_slopeRows.Count < 3)
        {
            return null;
        }
        double n = 0.0, sumX = 0.0, sumY = 0.0, sumXX = 0.0, sumXY = 0.0;
        double first = double.NaN;
        double last = double.NaN;
        foreach (var row in _slopeRows)
        {
            if (pick(row) is not double y || !double.IsFinite(y))
            {
                return null;
            }
            if (double.IsNaN(first))
            {
                first = row.Item1;
            }
            last = row.Item1;
            // X is measured from the first row so the sums stay small.
            double x = row.Item1 - first;
            n++;
            sumX += x;
            sumY += y;
            sumXX += x * x;
            sumXY += x * y;
        }
        if (last - first < 29.0)
        {
            return null;
        }
        double denominator = n * sumXX - sumX * sumX;
        // The negated test also rejects a NaN denominator.
        if (!(Math.Abs(denominator) > 1e-12))
        {
            return null;
        }
        double slope = (n * sumXY - sumX * sumY) / denominator;
        if (!double.IsFinite(slope))
        {
            return null;
        }
        return slope;
    }

    /// <summary>
    /// Exponential smoothing of the measurement paths, τ = 10 s. An absent
    /// input never enters the smoother and reports null; a pause epoch change
    /// resets both smoothers.
    /// </summary>
    private (double? Cool, double? Core) MeasEma(long nowMs, double? cool, double? core)
    {
        static double? Step(double? ema, double? x, double alpha)
        {
            if (x is double value && double.IsFinite(value))
            {
                return ema is double prev ? prev + alpha * (value - prev) : value;
            }
            return ema;
        }

        if (_emaEpoch != _pauseEpoch)
        {
            _coolEma = null;
            _coreEma = null;
            _emaEpoch = _pauseEpoch;
            _emaLastMs = long.MinValue;
        }
        // The first call after a reset has dt 0, so alpha is 0 and Step seeds the smoother with
        // the raw value. Gaps are capped at 60 s.
        double dt = _emaLastMs == long.MinValue ? 0.0 : Math.Clamp((nowMs - _emaLastMs) / 1000.0, 0.0, 60.0);
        _emaLastMs = nowMs;
        // For example, dt 1 s gives alpha ≈ 0.095.
        double alpha = dt > 0.0 ? 1.0 - Math.Exp(-dt / 10.0) : 0.0;
        _coolEma = Step(_coolEma, cool, alpha);
        _coreEma = Step(_coreEma, core, alpha);
        // The smoothed value is kept but reported only when this call's input is present.
        return (cool.HasValue ? _coolEma : null, core.HasValue ? _coreEma : null);
    }

    /// <summary>
    /// Level 3 gets rank 1 or 2, and both map back to level 3; levels below 3 rank 0 and come back
    /// as 2.
    /// </summary>
    private static int RankOf(int level, bool raiseOnly) => level switch
    {
        5 => 4,
        4 => 3,
        3 => raiseOnly ? 1 : 2,
        _ => 0,
    };

    private static int LevelOfRank(int rank) => rank switch
    {
        4 => 5,
        3 => 4,
        1 or 2 => 3,
        _ => 2,
    };

    private static string Q(SentinelReportDto? sen, string kind)
    {
        if (sen?.Sensors == null || !sen.Sensors.TryGetValue(kind, out var sensor) || sensor == null)
        {
            return "missing";
        }
        return sensor.Quality ?? "missing";
    }

    private static (bool, bool) Submodels(RoleMap map, RoleGroup g)
    {
        // A loop group gets (true, false) whatever its kind.
        if (map.LoopGroups.Contains(g.Id))
        {
            return (true, false);
        }
        return g.Kind == "gpu" ? (false, true) : (true, true);
    }
}
