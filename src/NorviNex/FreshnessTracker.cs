namespace NorviNex;

/// <summary>The no-stale-input chain. Per-node refresh stamps and
/// content signatures in, per-value verdicts out: a node that refreshes on time but keeps serving the
/// same content for longer than <see cref="NodeFrozenMs"/> is judged frozen, and its values are Stale.
/// Pure bookkeeping — all calls carry the caller's epoch ms so the logic is deterministic under test.</summary>
public sealed class FreshnessTracker
{
    /// <summary>Content-stillness verdict horizon.</summary>
    public const int NodeFrozenMs = 30_000;

    // hwId → last successful Update() (epoch ms).
    private readonly Dictionary<string, long> _lastOkMs = new(StringComparer.Ordinal);
    // hwId → consecutive failed Update() passes.
    private readonly Dictionary<string, int> _failures = new(StringComparer.Ordinal);
    // hwId → latest content signature and when it last changed.
    private readonly Dictionary<string, Content> _content = new(StringComparer.Ordinal);

    /// <summary>One hardware node's Update() result for the pass that just ended. A failed pass did NOT
    /// refresh the snapshot, so <c>_lastOkMs</c> stays put and the node ages out naturally.</summary>
    public void MarkUpdate(string hwId, bool ok, long nowMs)
    {
        if (string.IsNullOrEmpty(hwId)) return;
        if (ok)
        {
            _lastOkMs[hwId] = nowMs;
            _failures[hwId] = 0;
        }
        else
        {
            // An unseen node reads as 0 failures.
            _failures.TryGetValue(hwId, out var n);
            // Saturates at int.MaxValue instead of wrapping negative.
            _failures[hwId] = n == int.MaxValue ? n : n + 1;
        }
    }

    /// <summary>A pass completed: stamp every node whose Update() succeeded in it with the pass end.
    /// Nodes not in the list keep their old stamps.</summary>
    public void CommitPass(IEnumerable<string> okNodeIds, long passEndMs)
    {
        // Every listed node gets the same pass-end stamp.
        foreach (var id in okNodeIds) MarkUpdate(id, true, passEndMs);
    }

    /// <summary>Record a node's content signature. The change clock
    /// restarts whenever the signature differs; <paramref name="judgeable"/> says whether stillness
    /// may be judged as a freeze.</summary>
    public void ObserveContent(string hwId, ulong signature, bool judgeable, long nowMs)
    {
        if (string.IsNullOrEmpty(hwId)) return;
        // The first observation starts the change clock at nowMs, so a new node cannot be frozen
        // until more than 30 s later.
        if (!_content.TryGetValue(hwId, out var c))
            _content[hwId] = new Content { Sig = signature, ChangeMs = nowMs, Judgeable = judgeable };
        else
        {
            // Content is a class, so editing c updates the stored entry. Only a different
            // signature restarts the clock; the judgeable flag changes without restarting it.
            if (c.Sig != signature) { c.Sig = signature; c.ChangeMs = nowMs; }
            c.Judgeable = judgeable;
        }
    }

    /// <summary>Frozen = judgeable AND no content change on this node for more than
    /// <see cref="NodeFrozenMs"/>.</summary>
    public bool IsFrozen(string hwId, long nowMs)
        => !string.IsNullOrEmpty(hwId) && _content.TryGetValue(hwId, out var c)
           && c.Judgeable && nowMs - c.ChangeMs > NodeFrozenMs;

    /// <summary>How long this node's content has been constant (0 when untracked).</summary>
    public long ContentStillMs(string hwId, long nowMs)
        => !string.IsNullOrEmpty(hwId) && _content.TryGetValue(hwId, out var c)
            ? Math.Max(0L, nowMs - c.ChangeMs)
            : 0L;

    /// <summary>Last PROVEN refresh (epoch ms), null = never updated since the snapshot was created.</summary>
    public long? LastOkMs(string hwId)
        => !string.IsNullOrEmpty(hwId) && _lastOkMs.TryGetValue(hwId, out var t) ? t : null;

    /// <summary>Consecutive failed Update() passes. Advisory.</summary>
    public int ConsecutiveFailures(string hwId)
        => !string.IsNullOrEmpty(hwId) && _failures.TryGetValue(hwId, out var n) ? n : 0;

    /// <summary>STRICT presence (plan «Sensor freshness»): null or NaN/∞ ⇒ absent, full stop.</summary>
    public static bool IsPresent(double? v) => v is { } x && double.IsFinite(x);

    /// <summary>Per-VALUE freshness verdict. Fresh only when the value is present, the node refreshed
    /// within <paramref name="effStaleMs"/>, and its content is not frozen. A node never refreshed is
    /// Stale; a non-positive window means always fresh.</summary>
    public FreshValue Evaluate(string? hwId, double? value, int effStaleMs, long nowMs)
    {
        // Missing carries Value 0, so callers must check Present before using Value.
        if (!IsPresent(value))
            return FreshValue.Missing;
        var v = value!.Value;
        if (effStaleMs <= 0)                 // escape: a non-positive window means "always fresh"
            return new FreshValue(v, true, true);
        // Example: last stamp 10_000, now 12_500, window 2_000 gives 2_500 > 2_000, so Stale. A
        // gap equal to the window is still fresh.
        if (string.IsNullOrEmpty(hwId)
            || !_lastOkMs.TryGetValue(hwId, out var t)   // not tracked (never updated) = Stale
            || nowMs - t > effStaleMs)                   // stopped refreshing = Stale
            return new FreshValue(v, false, true);
        return new FreshValue(v, !IsFrozen(hwId, nowMs), true);   // timestamp fresh but frozen = Stale
    }

    /// <summary>Session reset: a fresh session starts with NO marks, so every node is Stale until it
    /// refreshes again.</summary>
    public void Clear()
    {
        // Clears stamps, failure counts and content clocks together, so no node keeps a partial
        // history.
        _lastOkMs.Clear();
        _failures.Clear();
        _content.Clear();
    }

    private sealed class Content
    {
        public ulong Sig;
        public long ChangeMs;
        public bool Judgeable;
    }
}
