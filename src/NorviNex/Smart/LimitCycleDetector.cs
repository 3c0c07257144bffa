using System.Collections.Generic;

namespace NorviNex.Smart
{
    /// <summary>
    /// Detects a limit cycle in a 0..100 knob output by counting
    /// reversals: a reversal is a full leg of at least LegPct in one
    /// direction followed by a move of at least LegPct back. Moves
    /// inside the deadband never reset the count. Reversals inside
    /// WindowMs: the first burst widens (State "widened", doubled
    /// deadband) for HoldMs; another burst while widened demotes
    /// (State "demoted") for HoldMs. After the hold the state returns
    /// to "none". In-memory; a restart resets it. Pure/deterministic.
    /// </summary>
    public sealed class LimitCycleDetector
    {
        /// <summary>
        /// A leg or a return move must reach 5 points of the knob's 0..100 range. Smaller wobbles
        /// never build a reversal.
        /// </summary>
        public const double LegPct = 5.0;
        public const long WindowMs = 3 * 60 * 1000;
        public const long HoldMs = 10 * 60 * 1000;
        public const int Reversals = 3;

        public string State { get; private set; } = "none"; // none | widened | demoted
        public int DeadbandMult => State == "none" ? 1 : 2;
        public bool Demoted => State == "demoted";

        private readonly Queue<long> _rev = new();
        private int _dir;
        private double _anchor, _ext;
        private bool _init;
        private long _untilMs;

        // Returns "widened" / "demoted" / "recovered" exactly once as the
        // state changes inside this push, or null otherwise.
        public string? Push(long nowMs, int knob)
        {
            string? change = null;
            // Expiry is checked before the sample is used, so reversals gathered during the hold
            // are dropped and cannot carry into a new burst.
            if (State != "none" && nowMs >= _untilMs)
            {
                State = "none";
                _rev.Clear();
                change = "recovered";
            }
            double k = knob;
            // The first sample after construction or Reset only seeds the anchor. It never yields
            // a reversal.
            if (!_init) { _init = true; _anchor = _ext = k; _dir = 0; return change; }
            bool reversal = false;
            if (_dir == 0)
            {
                // A first leg starts only after a full LegPct move, e.g. anchor 40 and knob 45
                // gives direction +1.
                if (k >= _anchor + LegPct) { _dir = +1; _ext = k; }
                else if (k <= _anchor - LegPct) { _dir = -1; _ext = k; }
            }
            else if (_dir > 0)
            {
                if (k > _ext) _ext = k;
                else if (_ext - k >= LegPct)
                {
                    // only a full leg counts as a reversal
                    reversal = (_ext - _anchor) >= LegPct;
                    // The turning extreme becomes the new anchor. Example: anchor 40, peak 52,
                    // knob 47 counts a reversal (52-40=12 ≥ 5), then the anchor becomes 52.
                    _anchor = _ext; _ext = k; _dir = -1;
                }
            }
            else
            {
                if (k < _ext) _ext = k;
                else if (k - _ext >= LegPct)
                {
                    reversal = (_anchor - _ext) >= LegPct;
                    _anchor = _ext; _ext = k; _dir = +1;
                }
            }
            if (reversal) _rev.Enqueue(nowMs);
            while (_rev.Count > 0 && nowMs - _rev.Peek() > WindowMs) _rev.Dequeue();
            if (_rev.Count >= Reversals)
            {
                // The queue is cleared on each step, so demotion needs three fresh reversals. Once
                // demoted, further bursts change nothing until the hold expires.
                if (State == "none") { State = "widened"; _untilMs = nowMs + HoldMs; _rev.Clear(); change = "widened"; }
                else if (State == "widened") { State = "demoted"; _untilMs = nowMs + HoldMs; _rev.Clear(); change = "demoted"; }
            }
            return change;
        }

        /// <summary>
        /// Returns to the uninitialised state, so the next Push only seeds again.
        /// </summary>
        public void Reset()
        {
            _rev.Clear();
            _dir = 0;
            _init = false;
            _anchor = _ext = 0.0;
            State = "none";
            _untilMs = 0;
        }
    }
}
