using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorviNex;

public sealed class RunMarkerData
{
    public int V { get; set; } = 1;
    public string Image { get; set; } = "";
    public int Pid { get; set; }
    public long ProcStartMs { get; set; }
    public string EngineVersion { get; set; } = "";
    public List<string> OwnedIds { get; set; } = new();
    public bool BootApplying { get; set; }
    public bool BootApplied { get; set; }
    public List<long> Recoveries { get; set; } = new();
    public bool Graceful { get; set; }
    public long StartedAtMs { get; set; }
    public List<string> Orphaned { get; set; } = new();   // ids already orphan-held last run
}

public sealed class SystemProcessProbe : IProcessProbe
{
    public bool Alive(int pid, long procStartMs, string image)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            // A start time more than 2 s away from the recorded one means the pid belongs to a
            // different process.
            if (Math.Abs(new DateTimeOffset(p.StartTime.ToUniversalTime()).ToUnixTimeMilliseconds() - procStartMs) > 2000)
                return false;                                       // pid reused
            // Case-insensitive, because the stored image is the bare process name.
            return string.Equals(p.ProcessName, image, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }                                     // gone: dead
    }
}

public sealed record RunMarkerDecision(bool Unclean, bool CrashLoop, IReadOnlyList<string> OwnedIds,
                                IReadOnlyList<long> Recoveries, string Why,
                                // Carried ownership that is hazardous to rebuild (orphan hold): the
                                // subset of OwnedIds that is not stateless (GPU claims are left out),
                                // empty when the prior process started before this boot.
                                IReadOnlyList<string> Orphans);

/// <summary>The crash-referee run marker and its pure decision.</summary>
public static class RunMarker
{
    public const string FileName = "engine.run";
    public const int MaxRecoveries = 4;
    public const long CrashLoopWindowMs = 600_000;      // 10 min
    public const long CleanRunMs = 600_000;

    public static string ImageName()
    {
        // The process name identifies the holder; the fallback is the legacy image name.
        try { return Process.GetCurrentProcess().ProcessName; }
        catch { return "tordemex-engine"; }
    }

    public static RunMarkerData? Read(string stateDir, IAclProbe acl, out string? why)
    {
        why = null;
        try
        {
            // A folder failing the ACL check reads as no marker, with why "acl".
            if (!acl.CheckFolder(stateDir).Ok) { why = "acl"; return null; }
            using var s = acl.OpenRead(Path.Combine(stateDir, FileName), out var v);
            // A null stream means no marker file; why stays null.
            if (s == null) return null;
            if (!v.Ok) { why = "acl"; return null; }
            using var r = new StreamReader(s, new System.Text.UTF8Encoding(false));
            string text = r.ReadToEnd();
            // The cap applies after the whole text is read; anything over 1,000,000 chars is
            // rejected.
            if (text.Length > 1_000_000) { why = "tooLarge"; return null; }
            var d = JsonSerializer.Deserialize<RunMarkerData>(text, Json.Options);
            // Only schema version 1 is accepted; any other version reads as unreadable.
            if (d == null || d.V != 1) { why = "unreadable"; return null; }
            // Lists set to null in the JSON are replaced so Decide can enumerate them.
            d.OwnedIds ??= new();
            d.Recoveries ??= new();
            d.Orphaned ??= new();
            return d;
        }
        catch (Exception) { why = "unreadable"; return null; }
    }

    public static void Write(string stateDir, IAclProbe acl, RunMarkerData m)
    {
        while (m.Recoveries.Count > MaxRecoveries) m.Recoveries.RemoveAt(0);
        string json = JsonSerializer.Serialize(m, Json.Options);
        BootStore.WriteAtomic(stateDir, FileName, json, acl);
    }

    public static bool Delete(string stateDir, IAclProbe acl)
    {
        try
        {
            if (!acl.CheckFolder(stateDir).Ok) return false;
            string path = Path.Combine(stateDir, FileName);
            // A missing file counts as success.
            if (File.Exists(path)) File.Delete(path);
            return true;
        }
        catch { return false; }
    }

    /// <summary>The pure matrix. <paramref name="nowEpochMs"/> is the new engine's epoch; a
    /// recovery timestamp later than now is dropped. A marker whose process started before
    /// <paramref name="systemBootEpochMs"/> yields no orphans.</summary>
    public static RunMarkerDecision Decide(RunMarkerData? m, int ownPid, long nowEpochMs, IProcessProbe probe,
                                           long systemBootEpochMs = 0)
    {
        var empty = Array.Empty<string>();
        if (m == null)
            return new(false, false, empty, Array.Empty<long>(), "none", empty);
        // A marker holding our own pid is never treated as a live rival. A live holder carries no
        // ownership, only its recoveries.
        if (m.Pid != ownPid && probe.Alive(m.Pid, m.ProcStartMs, m.Image is { Length: > 0 } ? m.Image : "tordemex-engine"))
            return new(false, false, empty, m.Recoveries.ToList(), "alive", empty);  // drain window or race loser
        // Anything owned, or a boot apply started or finished, makes the prior run unclean.
        bool unclean = m.OwnedIds.Count > 0 || m.BootApplying || m.BootApplied;
        // Zero, negative and future timestamps are dropped, so a clock step back cannot fabricate
        // a loop.
        var recov = m.Recoveries.Where(t => t > 0 && t <= nowEpochMs).ToList();
        // A graceful exit that still left state behind does not count as a recovery.
        if (unclean && !m.Graceful) recov.Add(nowEpochMs);
        while (recov.Count > RunMarker.MaxRecoveries) recov.RemoveAt(0);
        // Example: now 1,000,000 with recoveries 300,000 and 950,000, unclean and not graceful.
        // 1,000,000 is added, and 950,000 and 1,000,000 fall within 600,000 of now, so this is a
        // loop. 300,000 falls outside.
        bool loop = recov.Count(t => nowEpochMs - t <= RunMarker.CrashLoopWindowMs) >= 2;
        var owned = unclean ? m.OwnedIds.Distinct(StringComparer.Ordinal).ToList() : new List<string>();
        // Only ownership from a process of this boot is carried as orphans; stateless ids never are.
        bool orphanable = m.ProcStartMs >= systemBootEpochMs;
        var orphans = orphanable
            ? owned.Where(id => !RunMarker.IsStateless(id)).ToList()
            : new List<string>();
        // A clean marker carries no owned ids and no orphans, only its filtered recoveries.
        return new(unclean, loop, owned, recov, unclean ? "unclean" : "clean", orphans);
    }

    /// <summary>The marker ids not yet handed back: owned ids that were not reverted this session
    /// and whose control is still present, plus the prior orphans, without duplicates.</summary>
    public static List<string> NotHandedBack(IEnumerable<string> owned, IReadOnlySet<string> reverted,
                                    Func<string, bool> present, IEnumerable<string> orphaned)
        => owned.Where(id => !reverted.Contains(id) && present(id)).Concat(orphaned).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>The shared quiet-leftover predicate: a graceful prior shutdown that the decision
    /// still flags Unclean, with no orphans.</summary>
    public static bool QuietLeftover(RunMarkerData? prev, RunMarkerDecision d)
        => d.Unclean && prev is { Graceful: true } && d.Orphans.Count == 0;

    /// <summary>GPU controls are stateless claims and are never carried as orphans.</summary>
    public static bool IsStateless(string controlId)
        => controlId.StartsWith("/gpu", StringComparison.OrdinalIgnoreCase);
}
