/*
 * Learns, for each bound header, the ratio of measured RPM to the header's expected RPM at the
 * same duty, smoothed over time. SetHeaders binds the header list and carries learned ratios over
 * by id. Push updates ratios only when duty has held steady long enough above the start threshold
 * and neither sample flag is set. Ratio and Snapshot read the results, and Reset forgets the
 * learned values but keeps the headers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorviNex.Smart
{
    public sealed class HealthTracker
    {
        private readonly LearnPolicy _pol;
        /// <summary>
        /// The arrays below are indexed in parallel with _headers. In _ratio, NaN means not yet
        /// learned.
        /// </summary>
        private IReadOnlyList<HealthHeader> _headers = Array.Empty<HealthHeader>();
        private double[] _ratio = Array.Empty<double>();
        private double[] _constSince = Array.Empty<double>();
        private double[] _lastDuty = Array.Empty<double>();
        /// <summary>
        /// long.MinValue marks that no sample has been seen yet.
        /// </summary>
        private long _lastMono = long.MinValue;

        public HealthTracker(LearnPolicy? policy = null) { _pol = policy ?? LearnPolicy.Default; }

        /// <summary>Bind the cal's headers: carries each already-known header's ratio over by
        /// id — header ORDER can change between binds, so a ratio must reach the right slot
        /// by id rather than by index.</summary>
        public void SetHeaders(IReadOnlyList<HealthHeader>? headers)
        {
            headers ??= Array.Empty<HealthHeader>();
            // Duplicate ids in the previous header list would make ToDictionary throw.
            Dictionary<string, int> saved = _headers.Select((h, i) => (h.Id, i))
                .ToDictionary(x => x.Id, x => x.i, StringComparer.Ordinal);
            double[] seeded = new double[headers.Count];
            for (int i = 0; i < headers.Count; i++)
            {
                // Old [A, B] with ratios [0.9, 1.1], rebound as [B, C], gives [1.1, NaN].
                seeded[i] = saved.TryGetValue(headers[i].Id, out int j) ? _ratio[j] : double.NaN;
            }
            _headers = headers;
            _ratio = seeded;
            // Steadiness tracking restarts for every header after a rebind.
            _constSince = Enumerable.Repeat(double.NaN, headers.Count).ToArray();
            _lastDuty = Enumerable.Repeat(double.NaN, headers.Count).ToArray();
        }
        public IReadOnlyList<HealthHeader> Headers => _headers;

        public void Push(LearnSample? s)
        {
            if (s == null) return;
            // The first sample uses dt = 1 s. Later gaps are clamped to 0–10 s, so a backwards
            // clock contributes zero smoothing.
            double dt = _lastMono == long.MinValue ? 1.0 : Math.Clamp((s.MonoMs - _lastMono) / 1000.0, 0.0, 10.0);
            // A gap over 1.5 s restarts every steadiness timer.
            if (_lastMono != long.MinValue && s.MonoMs - _lastMono > 1500L) _constSince = Enumerable.Repeat(double.NaN, _constSince.Length).ToArray();
            _lastMono = s.MonoMs;
            double t = s.MonoMs / 1000.0;
            bool busOk = s.AnyFlag || s.Bios;
            // The loop is bounded by the shortest of the header, duty and RPM lists.
            for (int i = 0; i < _headers.Count && i < s.HeaderDuty.Length && i < s.HeaderRpm.Length; i++)
            {
                double d = s.HeaderDuty[i];
                double r = s.HeaderRpm[i];
                if (!double.IsFinite(d)) { _constSince[i] = double.NaN; _lastDuty[i] = double.NaN; continue; }
                // The reference duty only moves when duty jumps by more than RatioConstPct. Slow
                // drift inside that band keeps the original start time.
                if (!double.IsFinite(_lastDuty[i]) || Math.Abs(d - _lastDuty[i]) > _pol.RatioConstPct || double.IsNaN(_constSince[i])) { _constSince[i] = t; _lastDuty[i] = d; }
                HealthHeader h = _headers[i];
                // Skips learning while either flag is set, before RatioConstS of steady duty,
                // below MinStartPct + RatioAboveStartPct, or with no positive RPM.
                if (busOk || t - _constSince[i] < _pol.RatioConstS || d < h.MinStartPct + _pol.RatioAboveStartPct || !double.IsFinite(r) || r <= 0) continue;
                double? oem = h.RpmAt(d);
                if (!(oem.HasValue) || oem.Value <= 0) continue;
                double k = r / oem.Value;
                // The first valid sample seeds the ratio directly. After that, alpha = 1 −
                // e^(−dt/τ). With τ = 60 and dt = 1, alpha ≈ 0.0165, so a ratio of 1.0 moves
                // toward k = 1.2 by about 0.0033.
                _ratio[i] = double.IsNaN(_ratio[i]) ? k : _ratio[i] + (1.0 - Math.Exp(-dt / _pol.RatioTauS)) * (k - _ratio[i]);
            }
        }
        public double? Ratio(string id)
        {
            // Returns the first header with this id, using ordinal equality; an unlearned ratio
            // comes back as null.
            for (int i = 0; i < _headers.Count; i++) if (_headers[i].Id == id) return double.IsNaN(_ratio[i]) ? (double?)null : _ratio[i];
            return null;
        }

        /// <summary>→ (byId ratio, byId expected rpm@60%, pumpRatio, pumpExpected) where pump "expected" is ratio × rpm at the user duty.</summary>
        public (Dictionary<string, double> byId, Dictionary<string, double> expBy, double? pumpRatio, double? pumpExpected) Snapshot()
        {
            Dictionary<string, double> by = new Dictionary<string, double>(StringComparer.Ordinal), exp = new Dictionary<string, double>(StringComparer.Ordinal);
            double? pr = null, pe = null;
            for (int i = 0; i < _headers.Count; i++)
            {
                if (double.IsNaN(_ratio[i])) continue;
                HealthHeader h = _headers[i];
                // Only the first pump with a learned ratio is reported, and pumps never appear in
                // the per-id maps.
                if (h.Pump)
                {
                    if (pr == null)
                    {
                        pr = _ratio[i];
                        if (h.UserDutyPct is double load && h.RpmAt(load) is double pm) pe = _ratio[i] * pm;
                    }
                    continue;
                }
                by[h.Id] = _ratio[i];
                // Expected RPM is the learned ratio times the header's RPM at 60% duty, and is
                // omitted when RpmAt gives null.
                if (h.RpmAt(60.0) is double mm) exp[h.Id] = _ratio[i] * mm;
            }
            return (by, exp, pr, pe);
        }
        /// <summary>
        /// Header bindings stay in place, and the next Push again uses dt = 1 s.
        /// </summary>
        public void Reset() { for (int i = 0; i < _ratio.Length; i++) { _ratio[i] = _constSince[i] = _lastDuty[i] = double.NaN; } _lastMono = long.MinValue; }
    }
}
