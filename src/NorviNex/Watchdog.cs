namespace NorviNex;

/// <summary>
/// Engine-side failsafe. If the UI stops refreshing the control loop
/// (<see cref="ControlLoop.LoopAgeMs"/> &gt;= staleMs) — i.e. the GUI froze/
/// crashed — OR (opt-in) the client disconnects, the watchdog reverts every
/// controllable channel to BIOS/hardware-default. Manual, stateless, no safety
/// automation for the user: the control lives with the
/// user; this only undoes the engine's own writes on loss of the control loop.
/// </summary>
public sealed class Watchdog : IDisposable
{
    private readonly Hal _hal;
    private readonly Func<long> _loopAgeMsProvider;
    private readonly Action<string, IReadOnlyList<string>> _onFailsafe;
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;

    private int _staleMs = 5000;
    private bool _revertOnDisconnect;
    private volatile bool _connected = true;
    private volatile bool _tripped;

    public Watchdog(Hal hal, Func<long> loopAgeMsProvider,
        Action<string, IReadOnlyList<string>> onFailsafe)
    {
        _hal = hal;
        _loopAgeMsProvider = loopAgeMsProvider;
        _onFailsafe = onFailsafe;
    }

    public void Configure(int staleMs, bool revertOnDisconnect)
    {
        // Floored at 250 ms, the poll interval, so Configure(100, …) still gives 250.
        _staleMs = Math.Max(250, staleMs);
        _revertOnDisconnect = revertOnDisconnect;
        Log.Info($"Watchdog: staleMs={_staleMs} revertOnDisconnect={_revertOnDisconnect}");
    }

    public int StaleMs => _staleMs;
    public bool RevertOnDisconnect => _revertOnDisconnect;

    public void SetConnected(bool connected)
    {
        _connected = connected;
        if (connected) _tripped = false; // re-arm after a reconnect
    }

    public void Start()
    {
        // Idempotent: a second Start never launches a second monitor.
        if (_loop != null) return;
        _loop = Task.Run(() => MonitorAsync(_cts.Token));
    }

    private async Task MonitorAsync(CancellationToken ct)
    {
        Log.Info("Watchdog: started.");
        while (!ct.IsCancellationRequested)
        {
            try
            {
                Check();
                // Cancellation during the delay breaks the loop; any other exception is logged and
                // polling goes on.
                await Task.Delay(250, ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { Log.Warn("Watchdog: monitor error: " + ex.Message); }
        }
    }

    private void Check()
    {
        // Stay tripped until the client reconnects (SetConnected) —
        // don't spam reverts every 250 ms.
        if (_tripped) return;
        // Stale loop = the UI has stopped feeding the control loop (GUI frozen,
        // crashed, or closed without sending 'shutdown').
        if (_loopAgeMsProvider() >= _staleMs)
        {
            Trip("stale");
            return;
        }
        // A stale loop is checked first, so when both hold, only "stale" is reported.
        if (_revertOnDisconnect && !_connected) Trip("disconnect");
    }

    private void Trip(string reason)
    {
        // Set before reverting, so a failing SetDefaultAll is not retried every 250 ms either.
        _tripped = true;
        Log.Warn("Watchdog: TRIPPED (" + reason + ") — reverting all controls to BIOS.");
        List<string> reverted;
        try { reverted = _hal.SetDefaultAll(); }
        catch (Exception ex)
        {
            Log.Warn("Watchdog: SetDefaultAll failed: " + ex.Message);
            // The callback still runs, with an empty list.
            reverted = new List<string>();
        }
        // Swallowed so a throwing callback cannot stop the monitor loop.
        try { _onFailsafe(reason, reverted); }
        catch (Exception ex) { Log.Warn("Watchdog: failsafe callback failed: " + ex.Message); }
    }

    /// <summary>Force a failsafe revert (tests / explicit emergency from engine).</summary>
    public void ForceFailsafe(string reason) => Trip(reason);

    public void Dispose()
    {
        try { _cts.Cancel(); } catch { }
        try { _loop?.Wait(1000); } catch { }
        _cts.Dispose();
    }
}
