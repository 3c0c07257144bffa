/*
 * Keeps per-second samples in two parallel arrays used as a circular buffer, with the oldest entry
 * at _start, and answers spread and mean queries over a window of seconds. Put either overwrites
 * the newest slot or appends, dropping the oldest when full. Each query scans every held entry and
 * filters by timestamp, so results do not depend on insertion order.
 */
namespace NorviNex;

// One value per whole second, kept in a fixed-capacity ring.
//
// A second is deduplicated by timestamp: a value stamped with the same second
// as the last one overwrites it, so the later reading wins.
internal sealed class SecondRing
{
    private readonly long[] _sec;
    private readonly double[] _val;
    private int _start, _count;

    public SecondRing(int capacity)
    {
        // At least two slots, so a capacity of 0 or 1 still gives two.
        _sec = new long[Math.Max(2, capacity)];
        _val = new double[_sec.Length];
    }

    public int Count => _count;

    public void Clear() => _start = _count = 0;

    public void Put(long sec, double v)
    {
        if (_count > 0)
        {
            var lastIdx = (_start + _count - 1) % _sec.Length;
            // Only the newest slot is compared, so a second older than the last one is appended as
            // a separate entry.
            if (_sec[lastIdx] == sec) { _val[lastIdx] = v; return; }
        }
        // When full, advancing _start discards the oldest entry: capacity 3 holding seconds 10, 11
        // and 12, then Put(13), leaves 11, 12 and 13.
        if (_count == _sec.Length) { _start = (_start + 1) % _sec.Length; _count--; }
        var idx = (_start + _count) % _sec.Length;
        _sec[idx] = sec; _val[idx] = v;
        _count++;
    }

    public long OldestSec => _count == 0 ? long.MaxValue : _sec[_start];

    public double SpanSince(long fromSec, out int n)
    {
        double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
        n = 0;
        for (var i = 0; i < _count; i++)
        {
            var idx = (_start + i) % _sec.Length;
            if (_sec[idx] < fromSec) continue;
            n++;
            if (_val[idx] < lo) lo = _val[idx];
            if (_val[idx] > hi) hi = _val[idx];
        }
        // Values 3, 7 and 5 in the window give 4. An empty window also gives 0, and n tells it
        // apart from a flat one.
        return n == 0 ? 0 : hi - lo;
    }

    public double SpanBetween(long fromSec, long toSec)
    {
        double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
        var n = 0;
        for (var i = 0; i < _count; i++)
        {
            var idx = (_start + i) % _sec.Length;
            var s = _sec[idx];
            // Both bounds are inclusive, and no count is returned, so an empty range also yields
            // 0.
            if (s < fromSec || s > toSec) continue;
            n++;
            if (_val[idx] < lo) lo = _val[idx];
            if (_val[idx] > hi) hi = _val[idx];
        }
        return n == 0 ? 0 : hi - lo;
    }

    public double? MeanSince(long fromSec)
    {
        double sum = 0;
        var n = 0;
        for (var i = 0; i < _count; i++)
        {
            var idx = (_start + i) % _sec.Length;
            if (_sec[idx] < fromSec) continue;
            sum += _val[idx];
            n++;
        }
        // Null rather than 0 when no entry falls in the window.
        return n == 0 ? null : sum / n;
    }
}
