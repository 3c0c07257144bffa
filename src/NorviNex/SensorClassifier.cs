/*
 * Classifies each sensor channel on every pass as good, suspect, bad or missing, and defines the
 * frame, facts and output records that carry samples in and verdicts out. On each pass the caller
 * gives Ingest the channel's SensorSample, or null when the channel was not requested. It may then
 * add outside causes with AddCause, and finally calls Resolve. Ingest clears the pass's causes
 * first, so the calls must come in that order. Ingest records the first bad and first suspect
 * cause while updating a filtered value, a tick ring and per-second rings. Resolve turns those
 * causes into a state held for 10 seconds and withholds good during a 10-second warmup.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace NorviNex
{
    public sealed record SensorMeta(string Id, string Name, string Type, string HwId, string HwType);

    public readonly record struct SensorSample(
        double? Value, bool Present, bool Fresh, bool Frozen,
        string HwId, long NodeStillMs, double? SafeValue = null);

    public sealed class SentinelFrame
    {
        public long NowMs;
        public long EpochMs;
        public int PeriodMs = 250;
        /// <summary>
        /// Keyed by channel id with ordinal comparison, so ids match case-sensitively.
        /// </summary>
        public IReadOnlyDictionary<string, SensorSample> Samples = new Dictionary<string, SensorSample>(StringComparer.Ordinal);
        public IReadOnlyList<SensorMeta> Catalog = Array.Empty<SensorMeta>();
    }

    // The main frame's facts, read as of one instant.
    public sealed class SentinelFacts
    {
        public IReadOnlySet<string> Owned = new HashSet<string>(StringComparer.Ordinal);
        public bool BiosMode;
        public bool EmergencyAll;
        public IReadOnlySet<string> Calibrating = new HashSet<string>(StringComparer.Ordinal);
        public string BiosWhy = "released";
        public IReadOnlyDictionary<string, double> LastWritten = new Dictionary<string, double>(StringComparer.Ordinal);

        public IReadOnlyDictionary<string, string> LastModes = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    public sealed class SentinelChannelOut
    {
        public string Id { get; init; } = "";
        public bool IsPump { get; init; }
        public string TachId { get; init; }
        public double? Rpm { get; init; }
        public double? ExpectedRpm { get; init; }
        public IReadOnlyList<string> Serves { get; init; } = Array.Empty<string>();
        public bool ServesAuto { get; init; } = true;
        public string Fault { get; init; }
        public double FloorPct { get; init; }
        public string FloorBy { get; init; }
    }

    public sealed class SentinelOutput
    {
        public IReadOnlyDictionary<string, SentinelChannelOut> Channels { get; init; } = new Dictionary<string, SentinelChannelOut>(StringComparer.Ordinal);
        public IReadOnlyList<SentinelEvent> Events { get; init; } = Array.Empty<SentinelEvent>();
        public bool GuardOn { get; init; }
        public bool GuardActuated { get; init; }
        public SentinelReportDto Report { get; init; } = new();

        // Every kind verdicts "unbound" — what the engine reports before the first pass
        // has ever run.
        private static SentinelReportDto EmptyReport()
        {
            var r = new SentinelReportDto { Lab = false };
            foreach (var p in SentinelPolicy.Kinds)
            {
                var s = new SentinelSensorDto { Quality = "unbound" };
                // Only constraint kinds get a limit and floor ends, taken from the kind's default
                // limit.
                if (p.Constraint)
                {
                    var (st, fz) = SentinelPolicy.FloorEnds(p.Kind, p.LimitDefault, false);
                    s.LimitC = p.LimitDefault;
                    s.FloorStartC = st;
                    s.FloorFullC = fz;
                }
                r.Sensors[p.Kind] = s;
            }
            return r;
        }

        public static readonly SentinelOutput Empty = new() { Report = EmptyReport() };

        // Same, without the events.
        public SentinelOutput WithoutEvents() => new()
        { GuardOn = GuardOn, GuardActuated = GuardActuated, Channels = Channels, Report = Report };

        // The report an observer sees after the engine has been away: nothing is actuated any more.
        // Triggers and history are the guard's own and survive the gap.
        public static SentinelReportDto ForFailsafe(SentinelReportDto r)
        {
            // A null report yields a fresh default report instead of throwing.
            if (r == null) return new();
            var g = r.Guard ?? new SentinelGuardDto();
            // State becomes alert while the guard is active, and floor drops to watch; any other
            // state passes through unchanged. The guard keeps its timers, triggers and history but
            // is marked not actuated.
            return new SentinelReportDto
            {
                Version = r.Version, Enabled = r.Enabled, Lab = r.Lab,
                State = g.Active ? "alert" : r.State == "floor" ? "watch" : r.State,
                BadCount = r.BadCount, Sensors = r.Sensors, Faults = r.Faults, Pumps = r.Pumps,
                Injected = r.Injected,
                Guard = new SentinelGuardDto { Active = g.Active, Actuated = false, SinceMs = g.SinceMs,
                    HoldLeftMs = g.HoldLeftMs, Triggers = g.Triggers, History = g.History }
            };
        }

        // The floor a channel asks for — 0 for a pump or an unknown channel.
        public double FloorOf(string id) => Channels.TryGetValue(id, out var c) && !c.IsPump ? c.FloorPct : 0.0;
    }

    // One channel's own classifying state.
    public sealed class SensorClassifier
    {
        public KindPolicy Policy { get; }
        public string Id { get; }
        public string Node { get; }
        public bool Auto { get; }

        public bool Requested { get; private set; }
        public bool Present { get; private set; }
        public bool Fresh { get; private set; }
        public double? Value { get; private set; }
        public bool ValidNow { get; private set; }
        public double? SafeValid { get; private set; }
        public double? Filtered { get; private set; }
        public long NodeStillMs { get; private set; }
        public bool FlatOverWindow { get; private set; }
        public string State { get; private set; } = "suspect";
        public string Reason { get; private set; } = "recovering";   // suspect/bad/missing always carry a reason
        public long WarmUntilMs { get; private set; }

        /// <summary>
        /// Starting at half of long.MinValue keeps nowMs minus these values positive without
        /// overflow, so every 10-second hold test reads as long expired until a real cause is
        /// recorded.
        /// </summary>
        private long _lastBadMs = long.MinValue / 2;
        private long _lastSuspectMs = long.MinValue / 2;
        /// <summary>
        /// Per-pass cause flags and reasons: cleared at the top of each Ingest, set by Bad and
        /// Suspect, and consumed by Resolve.
        /// </summary>
        private bool _badCause, _suspectCause;
        private string _badCauseReason, _suspectCauseReason;
        /// <summary>
        /// Reasons of the last recorded bad and suspect causes, reported again while a hold lasts.
        /// </summary>
        private string _heldBadReason, _heldSuspectReason;
        /// <summary>
        /// Set by Resolve when the sample was absent, so the next present sample starts with a
        /// recovering suspect cause.
        /// </summary>
        private bool _wasMissing;
        /// <summary>
        /// Consecutive faulted samples: the first is suspect and the second in a row is bad. Only
        /// an absent sample or a valid sample resets it.
        /// </summary>
        private int _invalidRun;
        // Ring of the samples this channel ticked at, 0..8 back: 0 is the newest.
        private readonly double?[] _ticks = new double?[9];
        /// <summary>
        /// A head of -1 makes the first PushTick land in slot 0.
        /// </summary>
        private int _tickHead = -1, _tickCount;
        private int _overRateRun;
        private readonly Queue<long> _rateEvents = new();
        /// <summary>
        /// _pendingJump holds a value that jumped more than SpikeStep from the last accepted one,
        /// until the next sample confirms it or replaces it.
        /// </summary>
        private double? _lastSafeAccepted, _pendingJump;
        private readonly SecondRing _stuckRing;
        private readonly SecondRing _powerRing, _meanRing;

        public SensorClassifier(KindPolicy policy, string id, bool auto, long nowMs)
        {
            Policy = policy; Id = id; Auto = auto; Node = SentinelPolicy.NodeOf(id);
            _stuckRing = new SecondRing(policy.StuckWindowS + 4);
            // Only non-constraint kinds keep the power and mean rings. Otherwise they stay null,
            // and Mean30, MeanSwing and SettledMeanSwing fall back to null or 0.
            if (!policy.Constraint) { _powerRing = new SecondRing(32); _meanRing = new SecondRing(602); }
            StartWarmup(nowMs);
        }

        public void StartWarmup(long nowMs)
        {
            WarmUntilMs = nowMs + 10000;
            _lastSuspectMs = nowMs; _heldSuspectReason = "recovering";
            // A missing channel keeps its missing verdict and only its warmup timer restarts.
            if (State != "missing") { State = "suspect"; Reason = "recovering"; }
        }

        public void ResetForResume(long nowMs)
        {
            // All sample history is dropped so every check restarts after a gap. The current State
            // and held reasons survive, and StartWarmup holds the channel at suspect for 10
            // seconds.
            Array.Clear(_ticks);
            _tickHead = -1; _tickCount = 0;
            _overRateRun = 0; _rateEvents.Clear();
            _invalidRun = 0;
            _lastSafeAccepted = _pendingJump = Filtered = null;
            _stuckRing.Clear(); _powerRing?.Clear(); _meanRing?.Clear();
            _lastBadMs = long.MinValue / 2;
            StartWarmup(nowMs);
        }

        public bool InWarmup(long nowMs) => nowMs < WarmUntilMs;

        // Whether this channel counts toward a kind's bad-count.
        public bool CountsBad(long nowMs) => !InWarmup(nowMs) && (State == "bad" || State == "missing");

        // A sentinel is recognised by what it reads as.
        private static bool IsErrorValue(double v)
        {
            foreach (var c in SentinelPolicy.ErrorValues) if (Math.Abs(v - c) < 0.01) return true;
            return false;
        }

        public string SampleFault(double v)
        {
            // The sentinel check runs first, so a sentinel reading reports sentinelValue even when
            // it is also out of range.
            if (Policy.SentinelValues && IsErrorValue(v)) return "sentinelValue";
            if (v < Policy.RangeMin || v > Policy.RangeMax) return "range";
            return null;
        }

        public void Ingest(SensorSample? sample, long nowMs, int periodMs)
        {
            _badCause = _suspectCause = false; _badCauseReason = _suspectCauseReason = null;
            FlatOverWindow = false;

            // Present, Fresh and Value keep their previous values here. Resolve returns early
            // because Requested is false.
            if (sample is not { } s) { Requested = false; ValidNow = false; SafeValid = null; return; }
            Requested = true;
            Present = s.Present && s.Value is { } pv && double.IsFinite(pv);
            Fresh = s.Fresh;
            NodeStillMs = s.NodeStillMs;
            Value = Present ? s.Value : null;
            ValidNow = false; SafeValid = null;

            // No cause is recorded for an absent sample; Resolve marks the channel missing. The
            // gap pushed into the tick ring keeps later rate and spike checks from spanning it.
            if (!Present) { PushTick(null); _invalidRun = 0; return; }

            if (_wasMissing) Suspect("recovering");

            // A stale or frozen sample is bad at once, with no need for a second sample.
            if (!Fresh) { Bad(s.Frozen ? "frozen" : "stale"); PushTick(null); return; }

            double v = Value.Value;
            var fault = SampleFault(v);
            if (fault is not null)
            {
                _invalidRun++;
                if (_invalidRun >= 2) Bad(fault);
                else Suspect(fault);
                PushTick(null); return;
            }
            _invalidRun = 0;
            ValidNow = true;

            double safe = v;
            // For example, v 40 and SafeValue 42 give 42. Only the filter sees the safe value; the
            // ticks and rings keep the raw v.
            if (s.SafeValue is { } sf && double.IsFinite(sf) && SampleFault(sf) is null)
                safe = Math.Max(v, sf);          // a higher acceptable value is adopted
            SafeValid = safe;
            FeedFilter(safe, periodMs);
            PushTick(v);

            double? tickKm8 = TickAgo(8);
            // The rate is the change across 8 ticks: at 250 ms, v 50 against 40 is 10 per 2 s, so
            // 5 per second. The limit must be exceeded on two passes in a row, and an event fires
            // only on the second, not on each later pass.
            if (tickKm8 is { } p8 && Math.Abs(v - p8) / (8 * Math.Max(1, periodMs) / 1000.0) > Policy.RateLimitPerS)
            {
                if (++_overRateRun == 2) RateEvent("rate", nowMs);
            }
            else _overRateRun = 0;

            // A spike is a middle tick that stands out from both neighbours in the same direction.
            // With ticks 40, 50 then 41 and SpikeStep 5, d1 is 10 and d2 is 9, so a spike is
            // flagged.
            if (TickAgo(1) is { } k1 && TickAgo(2) is { } k2)
            {
                double d1 = k1 - k2, d2 = k1 - v;
                if (Math.Abs(d1) > Policy.SpikeStep && Math.Abs(d2) > Policy.SpikeStep && Math.Sign(d1) == Math.Sign(d2))
                    RateEvent("spike", nowMs);
            }

            long nowS = nowMs / 1000;                       // the rings are keyed by seconds
            if (Policy.StuckWindowS > 0)
            {
                _stuckRing.Put(nowS, v);
                long oldest = nowS - Policy.StuckWindowS;
                // Flatness is judged only once the ring reaches back to the window start. A span
                // of 0.5 or less sets FlatOverWindow, but no cause is raised here.
                if (_stuckRing.OldestSec <= oldest)
                    FlatOverWindow = _stuckRing.SpanSince(oldest, out _) <= 0.5;
            }
            if (_powerRing is not null && _meanRing is not null)
            {
                _powerRing.Put(nowS, v);
                // Each second, the mean of the last 30 seconds is stored in the mean ring whenever
                // MeanSince has one.
                if (_powerRing.MeanSince(nowS - 30 + 1) is { } pm)
                    _meanRing.Put(nowS, pm);
            }
        }

        private void FeedFilter(double x, int periodMs)
        {
            // One isolated spike is ignored; a second jump in the same direction is accepted as
            // the new level rather than filtered out as noise forever.
            if (_lastSafeAccepted is { } prev && Math.Abs(x - prev) > Policy.SpikeStep)
            {
                // From 20 with SpikeStep 5, a reading of 30 is held and skipped. A following 31
                // confirms the jump and is accepted, while a return to 21 clears the pending jump.
                if (_pendingJump is { } pj && Math.Sign(pj - prev) == Math.Sign(x - prev)) _pendingJump = null;
                else { _pendingJump = x; return; }
            }
            else _pendingJump = null;
            _lastSafeAccepted = x;
            // The first value, or a TauS of 0 or less, is taken as is without smoothing.
            if (!Filtered.HasValue || Policy.TauS <= 0) { Filtered = x; return; }
            double dt = Math.Max(1, periodMs) / 1000.0;
            // With dt 0.25 s and TauS 1, the gain is 1 - e^-0.25 ≈ 0.221, so a filtered 20 meeting
            // input 30 becomes about 22.21.
            Filtered = Filtered.Value + (1.0 - Math.Exp(-dt / Policy.TauS)) * (x - Filtered.Value);
        }

        private void PushTick(double? v)
        {
            _tickHead = (_tickHead + 1) % _ticks.Length;
            _ticks[_tickHead] = v;
            if (_tickCount < _ticks.Length) _tickCount++;
        }
        /// <summary>
        /// Returns null past the filled count. Head 2 and k 4 give (-2 % 9 + 9) % 9 = 7.
        /// </summary>
        private double? TickAgo(int k) => k >= _tickCount ? null : _ticks[((_tickHead - k) % _ticks.Length + _ticks.Length) % _ticks.Length];

        private void RateEvent(string reason, long nowMs)
        {
            while (_rateEvents.Count > 0 && nowMs - _rateEvents.Peek() > 10000) _rateEvents.Dequeue();
            _rateEvents.Enqueue(nowMs);
            if (Policy.RateBad && _rateEvents.Count >= 3) Bad("rate");
            else Suspect(reason);
        }

        // First cause of a pass keeps its reason, regardless of which kind of cause later ones are.
        private void Bad(string reason) { if (!_badCause) { _badCause = true; _badCauseReason = reason; } }
        private void Suspect(string reason) { if (!_suspectCause) { _suspectCause = true; _suspectCauseReason = reason; } }

        // For a cause accumulated outside the per-sample pipeline — same
        // first-cause-wins rule the sample's own causes use.
        public void AddCause(bool bad, string reason) { if (bad) Bad(reason); else Suspect(reason); }

        // Mean of this channel's own seconds over the last 30 seconds.
        public double? Mean30(long nowMs) => _powerRing?.MeanSince(nowMs / 1000 - 30 + 1);
        /// <summary>
        /// This is the swing of the 30-second means over the last windowS seconds, or 0 without a
        /// mean ring.
        /// </summary>
        public double MeanSwing(long nowMs, int windowS) => _meanRing?.SpanSince(nowMs / 1000 - windowS, out _) ?? 0;
        public double SettledMeanSwing(long nowMs, int windowS)
        {
            long now = nowMs / 1000;
            // Only the older half of the window counts: with windowS 60, seconds now-60 through
            // now-30.
            return _meanRing?.SpanBetween(now - windowS, now - windowS / 2) ?? 0;
        }

        /// <summary>
        /// Reads the state left by the last Resolve, not the current pass.
        /// </summary>
        public bool UsableContext => Present && State != "bad" && State != "missing";

        public void Resolve(long nowMs)
        {
            if (!Requested) return;                    // not requested — no verdict
            // _wasMissing makes the next present sample start suspect with reason recovering.
            if (!Present) { State = "missing"; Reason = "missing"; _wasMissing = true; return; }
            _wasMissing = false;

            if (_badCause) { _lastBadMs = nowMs; _heldBadReason = _badCauseReason; }
            if (_suspectCause) { _lastSuspectMs = nowMs; _heldSuspectReason = _suspectCauseReason; }

            string state; string held;
            // A bad cause at t 0 keeps the channel bad through t 9.999 s. At 10 s it becomes good,
            // or suspect if this pass has a suspect cause.
            if (_badCause || (State == "bad" && nowMs - _lastBadMs < 10000))
                { state = "bad"; held = _heldBadReason; }
            else if (State == "bad")                   // a bad verdict that just held ran out
                { if (_suspectCause) { state = "suspect"; held = _heldSuspectReason; } else { state = "good"; held = null; } }
            else if (_suspectCause) { state = "suspect"; held = _heldSuspectReason; }
            else if (State == "suspect" && nowMs - Math.Max(_lastSuspectMs, _lastBadMs) < 10000)
                { state = "suspect"; held = Reason ?? _heldSuspectReason; }
            else { state = "good"; held = null; }

            // During warmup, good is withheld.
            if (state == "good" && InWarmup(nowMs)) { state = "suspect"; held = "recovering"; }

            // Reason is null only when the state is good.
            State = state; Reason = held;
        }
    }
}
