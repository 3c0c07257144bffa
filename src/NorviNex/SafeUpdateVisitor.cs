using LibreHardwareMonitor.Hardware;

namespace NorviNex;

/// <summary>Per-node Update() failure isolation. Each hardware node is
/// updated inside its own try, so one throwing node does not stop its siblings or children; the
/// failure is reported and the pass goes on. An optional cadence gate decides per node whether it is
/// due this pass.</summary>
public sealed class SafeUpdateVisitor : IVisitor
{
    private readonly Action<IHardware, bool, Exception?> _report;
    private readonly Func<IHardware, bool>? _due;

    /// <summary><paramref name="report"/> fires once per updated node, in visit order, with its
    /// success and exception; a throw out of it is swallowed. <paramref name="due"/> is the per-node
    /// cadence gate: returning false skips the node's Update() this pass (it keeps its previous
    /// values and is not reported); a throwing gate means due.</summary>
    public SafeUpdateVisitor(Action<IHardware, bool, Exception?> report, Func<IHardware, bool>? due = null)
    {
        _report = report;
        _due = due;
    }

    /// <summary>Computer arm: plain traversal of the top-level hardware.</summary>
    public void VisitComputer(IComputer computer)
    {
        // Traverse hands each top-level node to VisitHardware. Descendants are reached by
        // VisitHardware's own recursion, so every level gets the same isolation.
        computer.Traverse(this);
    }

    /// <summary>Hardware arm: one gate evaluation, one isolated Update() and report, then each child
    /// in its own isolation scope, after the parent.</summary>
    public void VisitHardware(IHardware hardware)
    {
        bool ok = true;
        Exception? failure = null;
        bool skipped = false;
        try
        {
            // With no gate, every node is due.
            skipped = !(_due?.Invoke(hardware) ?? true);
        }
        catch
        {
            // A throwing gate means due.
        }
        if (!skipped)
        {
            try
            {
                hardware.Update();
            }
            catch (Exception e)
            {
                ok = false;
                failure = e;
            }

            try
            {
                _report(hardware, ok, failure);
            }
            catch
            {
                // Advisory; a throwing report must not abort the pass.
            }
        }

        // SubHardware getter throw: treat as no children, never rethrow.
        IHardware[] subs;
        // Children are visited even when the parent was skipped or its Update() threw.
        try
        {
            subs = hardware.SubHardware ?? Array.Empty<IHardware>();
        }
        catch
        {
            subs = Array.Empty<IHardware>();
        }

        foreach (IHardware sub in subs)
        {
            // The traversal is depth-first, so a parent's Update() and report come before any of
            // its children's.
            VisitHardware(sub);
        }
    }

    /// <summary>Sensors are not visited directly. No-op.</summary>
    public void VisitSensor(ISensor sensor)
    {
    }

    /// <summary>No-op.</summary>
    public void VisitParameter(IParameter parameter)
    {
    }
}
