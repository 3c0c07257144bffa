using System.Collections.Concurrent;

namespace NorviNex;

/// <summary>
/// Tracks which control ids have a calibration sweep running, and routes client cancels, so
/// `cal.cancel` and a client disconnect both cooperatively unwind the sweep. With no sweep
/// running, cancelling is a no-op here.
/// </summary>
internal sealed class CalibrationRegistry
{
    // One sweep per control at a time — a second cal.sweep for the same id is a no-op ack rather
    // than two writers fighting over the same channel.
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _running =
        new(StringComparer.Ordinal);

    /// <summary>Claim a slot for a new sweep on control id. Returns the CTS to pass into the
    /// worker, or null if a sweep is already running (caller acks and returns without doing
    /// anything).</summary>
    public CancellationTokenSource? TryBegin(string control)
    {
        var cts = new CancellationTokenSource();
        // Only the winner's CTS is handed out; a loser's fresh CTS is referenced nowhere else, so
        // it is disposed here.
        if (_running.TryAdd(control, cts)) return cts;
        cts.Dispose();
        return null;
    }

    /// <summary>Free the slot and dispose the CTS. Call exactly once per successful TryBegin,
    /// from the worker's finally.</summary>
    public void End(string control, CancellationTokenSource cts)
    {
        // Removing by key and value frees the slot only if it still maps to this CTS, so a late
        // End cannot evict a newer sweep's entry.
        _running.TryRemove(new KeyValuePair<string, CancellationTokenSource>(control, cts));
        try { cts.Dispose(); } catch { /* CTS torn down concurrently by CancelAll */ }
    }

    /// <summary>cal.cancel: returns whether a sweep is currently running on <paramref name="control"/>
    /// (and, if so, has just been signalled).</summary>
    public bool Cancel(string control)
    {
        if (!_running.TryGetValue(control, out var cts)) return false;
        try { cts.Cancel(); } catch { /* torn down */ }
        return true;
    }

    /// <summary>Engine teardown (client disconnects, etc.): cancel every running sweep, no
    /// ack.</summary>
    public void CancelAll()
    {
        // Enumerating a ConcurrentDictionary tolerates concurrent TryBegin and End; sweeps added
        // mid-loop may be missed.
        foreach (var kv in _running)
        {
            try { kv.Value.Cancel(); }
            catch { /* torn down between enumerate and cancel — fine, it's going away */ }
        }
    }

    public bool Any => !_running.IsEmpty;
}
