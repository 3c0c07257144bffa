using System;
using System.Collections.Generic;
using System.Globalization;

namespace NorviNex;

// Governor loop-stats ledger (SPEC_PIPELINE 2c). Every tick appends its start
// time, duration and HAL-update counter to a fixed 240-slot ring — 4 minutes at
// the 1 Hz cadence — overwritten 240 ticks later.
// Percentiles computed over the window at encode time.
//
// Not thread-safe.
public sealed class LoopStats
{
    public const int Capacity = 240;

    private readonly long[] _start = new long[Capacity];    // ms from Stopwatch
    private readonly long[] _duration = new long[Capacity]; // ms
    private readonly long[] _hal = new long[Capacity];      // HAL update count at tick start
    private int _next;                                      // next write slot
    private int _count;                                     // populated slots

    public int Count
    {
        get
        {
            return _count;
        }
    }

    // Exactly one call per tick.
    public void Record(long startMs, long durationMs, long halUpdateCountAtStart)
    {
        _start[_next] = startMs;
        // Negative durations are stored as 0, so duration percentiles never go below zero.
        _duration[_next] = Math.Max(0L, durationMs);
        _hal[_next] = halUpdateCountAtStart;
        // After slot 239 the write wraps to slot 0, overwriting the oldest tick.
        _next = (_next + 1) % Capacity;
        { if (_count < Capacity) _count++; };
    }

    // Go silent until at least two fresh ticks repopulate a window.
    public void Clear()
    {
        // The arrays are not zeroed. Resetting _count hides the old samples, because Compute reads
        // only the last _count slots before _next.
        _next = 0;
        _count = 0;
    }

    public LoopStatsDto? Compute()
    {
        int n = _count;
        // A single tick gives no period, so fewer than two ticks yield null.
        if (n < 2)
        {
            return null;
        }
        // Example: a full ring with _next = 5 gives oldest = (5 - 240 + 240) % 240 = 5. Before
        // wrapping, _count equals _next, so oldest is 0.
        int oldest = (_next - n + Capacity) % Capacity; // _next points at the oldest once the ring has wrapped; 0 before
        // n ticks give n - 1 gaps between consecutive start times.
        var periods = new double[n - 1];
        var durations = new double[n];
        long prev = 0;
        for (int i = 0; i < n; i++)
        {
            int idx = (oldest + i) % Capacity;
            durations[i] = _duration[idx];
            if (i > 0)
            {
                periods[i - 1] = _start[idx] - prev;
            }
            prev = _start[idx];
        }
        int newest = (oldest + n - 1) % Capacity;
        double windowS = (_start[newest] - _start[oldest]) / 1000.0;
        // Percentile needs sorted input, and periods[^1] relies on the sort to be the max.
        Array.Sort(periods);
        Array.Sort(durations);
        // HalUpdates is the counter's change between the oldest and newest tick starts. TickHz
        // example: 240 ticks spanning 239 s give 239 / 239 = 1.00 Hz; a zero span gives 0.
        return new LoopStatsDto
        {
            WindowS = Math.Round(windowS, 1),
            Ticks = n,
            HalUpdates = _hal[newest] - _hal[oldest],
            TickHz = windowS > 0.0 ? Math.Round((n - 1) / windowS, 2) : 0.0,
            PeriodP50Ms = Math.Round(Percentile(periods, 0.5), 1),
            PeriodP99Ms = Math.Round(Percentile(periods, 0.99), 1),
            PeriodMaxMs = Math.Round(periods[^1], 1),
            DurationP99Ms = Math.Round(Percentile(durations, 0.99), 1),
        };
    }

    // Nearest-rank percentile over an already-sorted list (SPEC_PIPELINE 2c).
    public static double Percentile(IReadOnlyList<double> sorted, double p)
    {
        int n = sorted.Count;
        if (n == 0)
        {
            return 0.0;
        }
        // Example: 239 values at p = 0.99 give rank ceil(236.61) = 237, which is index 236.
        // Because p is clamped to [0, 1], p = 0 gives rank 0, clamped to index 0.
        int rank = (int)Math.Ceiling(Math.Clamp(p, 0.0, 1.0) * n);
        return sorted[Math.Clamp(rank - 1, 0, n - 1)];
    }

    // The log line body: one compact summary of the window. The overruns clause
    // appears only when the tick task actually ran long.
    public static string FormatLine(LoopStatsDto s, int tickRateHz, int overruns = 0)
    {
        // Invariant culture keeps '.' as the decimal separator whatever the machine locale.
        var inv = CultureInfo.InvariantCulture;
        // A zero-length window reports 0 updates per second instead of dividing by zero.
        double updatesPerS = s.WindowS > 0.0 ? s.HalUpdates / s.WindowS : 0.0;
        string line = string.Format(inv,
            "stats {0:0.0}s — {1} ticks, {2} HAL updates ({3:0.00}/s @ {4} Hz), " +
            "period p50 {5:0} / p99 {6:0} / max {7:0} ms, duration p99 {8:0} ms",
            s.WindowS, s.Ticks, s.HalUpdates, updatesPerS, tickRateHz,
            s.PeriodP50Ms, s.PeriodP99Ms, s.PeriodMaxMs, s.DurationP99Ms);
        if (overruns > 0)
        {
            line += string.Format(inv, ", {0} overrun(s)", overruns);
        }
        return line;
    }
}
