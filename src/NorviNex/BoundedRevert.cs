using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace NorviNex;

/// <summary>
/// What a bounded revert did. Callers must treat a partial outcome distinctly — in particular
/// never let it block, and never retry in a tight loop.
/// </summary>
public sealed record RevertOutcome(
    IReadOnlyList<string> Reverted,
    bool LockFree,       // the control gate was never acquired
    bool TimedOut)       // the revert overran its budget (a hardware call is hung)
{
    public static readonly RevertOutcome None = new(Array.Empty<string>(), false, false);
    public bool Partial => LockFree || TimedOut;
}

/// <summary>
/// Runs a revert on a dedicated thread under a hard deadline. The gate is taken with
/// Monitor.TryEnter and, when it cannot be obtained promptly, the revert runs lock-free
/// instead — revert-on-exit must never hang on a live lock. The lock is released on the same
/// thread that took it.
///
/// One revert at a time per gate: while a revert thread is still alive (a hardware call
/// hangs), a second Run returns immediately as TimedOut instead of starting another one.
/// Distinct gates revert independently and in parallel.
///
/// Per-gate state is kept in a ConditionalWeakTable keyed by the gate, and guarded by its own
/// lock rather than by the gate itself.
/// </summary>
public static class BoundedRevert
{
    public const int LockWaitMs = 1000;
    public const int BudgetMs = 3000;

    private sealed class Slot
    {
        public Thread? Worker;
    }

    private static readonly ConditionalWeakTable<object, Slot> _slots = new();

    /// <summary>
    /// Creates an empty slot if the gate has none yet. The table holds slots only as long as the
    /// gate object itself is alive.
    /// </summary>
    public static bool WorkerRunning(object gate)
    {
        var slot = _slots.GetValue(gate, _ => new Slot());
        lock (slot) return slot.Worker is { IsAlive: true };
    }

    /// <param name="locked">revert done with the gate held on the worker thread.</param>
    /// <param name="lockFree">revert done lock-free; called only once the lock is deemed hung.</param>
    /// <param name="gate">
    /// The control gate — taken with Monitor around the locked revert, and the key of this
    /// revert's per-gate state.
    /// </param>
    public static RevertOutcome Run(object gate,
        Func<Action<string>, int> locked,
        Func<Action<string>, int> lockFree,
        int lockWaitMs = LockWaitMs,
        int budgetMs = BudgetMs)
    {
        var items = new ConcurrentQueue<string>();
        var lockFreeFlag = 0;   // 1 once the lock was seen hung

        // Atomically check-and-claim this gate's single-revert slot, under the slot's own
        // lock (never the real gate itself). A slot is claimed before the worker is even
        // started so a concurrent second Run on the same gate sees it immediately.
        Thread worker;
        var slot = _slots.GetValue(gate, _ => new Slot());
        lock (slot)
        {
            if (slot.Worker is { IsAlive: true })
            {
                Log.Warn("BoundedRevert: a previous BIOS revert is still running (a hardware call hangs) — revert still running, not starting a second one.");
                return new RevertOutcome(Array.Empty<string>(), LockFree: false, TimedOut: true);
            }

            worker = new Thread(() =>
            {
                var taken = false;
                try
                {
                    // The wait is clamped because Monitor.TryEnter with a negative timeout such as
                    // -1 waits forever, and this revert must stay bounded.
                    try { taken = Monitor.TryEnter(gate, Math.Max(0, lockWaitMs)); }
                    catch { taken = false; }

                    if (taken) locked(items.Enqueue);
                    else
                    {
                        // Set through Interlocked so the flag is visible to the caller thread,
                        // which reads it after Join returns or after the budget runs out.
                        Interlocked.Exchange(ref lockFreeFlag, 1);
                        lockFree(items.Enqueue);
                    }
                }
                catch (Exception e)
                {
                    try { Log.Warn("BoundedRevert: revert failed: " + e.Message); } catch { }
                }
                finally { if (taken) try { Monitor.Exit(gate); } catch { } }
            }) { IsBackground = true, Name = "ff-revert", Priority = ThreadPriority.Highest };
            slot.Worker = worker;
        }

        bool done;
        try
        {
            worker.Start();
            // Clamped for the same reason as the lock wait: Join(-1) waits forever. With a budget
            // of 0, done is true only if the thread has already finished.
            done = worker.Join(Math.Max(0, budgetMs));
        }
        catch (Exception e)
        {
            Log.Warn("BoundedRevert: could not run the revert thread: " + e.Message);
            // If Start threw, the slot holds a thread that never started. Its IsAlive is false, so
            // the next Run can still claim the slot.
            done = false;
        }

        // After a timeout the slot keeps the live worker. Every later Run on this gate returns
        // TimedOut until that thread dies.
        if (done)
        {
            // The revert finished: free this gate's slot for a later Run. Only clear it if it
            // is still ours — a second Run can only claim a slot whose thread is already dead,
            // so this is a formality, never a clobber, in practice.
            lock (slot) { if (ReferenceEquals(slot.Worker, worker)) slot.Worker = null; }
        }

        // After a timeout the worker may still enqueue items, so this is a snapshot of what had
        // been reported so far.
        return new RevertOutcome(items.ToArray(),
            LockFree: Volatile.Read(ref lockFreeFlag) == 1,
            TimedOut: !done);
    }
}
