/*
 * Keeps a start-up copy of a configuration in one JSON file under a ProgramData folder, and checks
 * that copy strictly when it is read back. The static BootStore helpers do the loading, which
 * checks the folder verdict, the size, strict UTF-8, the envelope version, the SHA-256 of the
 * embedded config text, schemaVersion and the engine flags. They also do the writing, which goes
 * through a temp file and then a replace or move. BootWriter is the single writer: client configs,
 * seeded configs and model changes only set a due time or a pending delete, and Pump or Flush then
 * writes or deletes the file under one lock. State, Reason and WrittenAtMs report the last
 * outcome.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorviNex;

public sealed class BootHw
{
    public List<BootHwControl> Controls { get; set; } = new();
    public string Chip { get; set; } = "";
    public string Board { get; set; } = "";
    public Dictionary<string, double> Rpm60 { get; set; } = new();
}

public sealed class BootHwControl
{
    public string ControlId { get; set; } = "";
    public string? TachSensorId { get; set; }
}

public sealed class BootFile
{
    public int V { get; set; } = 1;
    public long WrittenAtMs { get; set; }
    public string EngineVersion { get; set; } = "";
    public BootHw Hw { get; set; } = new();
    public string Sha256 { get; set; } = "";
    public string Config { get; set; } = "";
}

public sealed class BootRuntimeDto
{
    public string State { get; set; } = "off";
    public bool Enabled { get; set; }
    public string? Reason { get; set; }
    public long? WrittenAtMs { get; set; }
    public long? AppliedAtMs { get; set; }
}

public static class BootStore
{
    /// <summary>
    /// 4 MiB, which is 4,194,304 bytes, is the largest boot file TryLoad accepts.
    /// </summary>
    public const long MaxBytes = 4L * 1024 * 1024;
    public const string FileName = "config.json";
    /// <summary>
    /// Each non-reducing client config replaces the due time with now plus this delay, so a quick
    /// run of edits ends in one write.
    /// </summary>
    public const int DebounceMs = 5000;
    public const int FlushBudgetMs = 1000;
    /// <summary>
    /// One hour, the shortest gap between model-only rewrites unless the learn flags change.
    /// </summary>
    public const long ModelRefreshEveryMs = 3600000;

    /// <summary>
    /// If the environment variable is unset, the folder falls back to C:\ProgramData.
    /// </summary>
    public static string Root() => Path.Combine(Environment.GetEnvironmentVariable("ProgramData") ?? "C:\\ProgramData", "TordeMex");
    public static string BootDir(string root) => Path.Combine(root, "boot");
    public static string StateDir(string root) => Path.Combine(root, "state");

    /// <summary>
    /// Gives the lowercase hex SHA-256 of the UTF-8 bytes, with null hashed as empty; TryLoad
    /// compares it ignoring case, and BootWriter uses it to skip identical rewrites.
    /// </summary>
    public static string Hash(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s ?? ""))).ToLowerInvariant();

    /// <summary>Create the tree with its ACL BEFORE anything writes into it.</summary>
    public static void PrepareSecure(string root, IAclProbe acl, long epochMs)
    {
        acl.SecureRoot(root, epochMs);
        acl.SecureSub(BootDir(root));
        acl.SecureSub(StateDir(root));
    }

    /// Requires "engine":{"bootControl":true} AND not revertOnDisconnect — otherwise the boot copy is ignored.
    public static bool TryLoad(string dir, IAclProbe acl, out BootFile? f, out JsonObject? config, out string reason)
    {
        // Every failing return leaves f and config null, and the reason stays "unreadable" unless
        // a later check sets it.
        f = null; config = null; reason = "unreadable";
        try
        {
            var v = acl.CheckFolder(dir);
            if (!v.Ok) { reason = "acl"; return false; }
            var p = Path.Combine(dir, FileName);
            // A null stream means the file is missing; a stream that comes with a failing verdict
            // is refused as "acl" and still disposed in the finally block.
            var bytes = acl.OpenRead(p, out var ok);
            string text;
            try
            {
                if (bytes == null) { reason = "missing"; return false; }
                if (!ok.Ok) { reason = "acl"; return false; }
                // Seekable streams are rejected by their length up front, and non-seekable ones
                // are caught by the read loop below.
                if (bytes.CanSeek && bytes.Length > MaxBytes) { reason = "tooLarge"; return false; }
                // The buffer is one byte over the cap, so a 4,194,305-byte stream fills it, n
                // exceeds MaxBytes, and the load fails as tooLarge.
                var buf = new byte[MaxBytes + 1];
                int n = 0, r;
                while (n < buf.Length && (r = bytes.Read(buf, n, buf.Length - n)) > 0) n += r;
                if (n > MaxBytes) { reason = "tooLarge"; return false; }
                // The strict decoder throws on invalid UTF-8, and the outer catch turns that into
                // "unreadable".
                text = new UTF8Encoding(false, true).GetString(buf, 0, n);
            }
            finally { bytes?.Dispose(); }

            if (JsonNode.Parse(text) is not JsonObject root) { reason = "unreadable"; return false; }
            if (root["v"] is not JsonValue vv || !vv.TryGetValue<int>(out var ver) || ver != 1) { reason = "unreadable"; return false; }
            if (root["config"] is not JsonValue cv || cv.GetValueKind() != JsonValueKind.String) { reason = "unreadable"; return false; }
            var cfgText = cv.GetValue<string>();
            // A missing or non-string sha256 becomes "", which never equals a 64-character hash,
            // so the load fails as "hash".
            var sha = root["sha256"] is JsonValue sv && sv.GetValueKind() == JsonValueKind.String ? sv.GetValue<string>() : "";
            if (!string.Equals(sha, Hash(cfgText), StringComparison.OrdinalIgnoreCase)) { reason = "hash"; return false; }
            // The embedded config text must itself parse to a JSON object, not just match its
            // hash.
            if (JsonNode.Parse(cfgText) is not JsonObject cfg) { reason = "unreadable"; return false; }

            var bf = new BootFile { V = 1, Config = cfgText, Sha256 = sha };
            // writtenAtMs and engineVersion are optional and default to 0 and "".
            bf.WrittenAtMs = root["writtenAtMs"] is JsonValue wv && wv.TryGetValue<long>(out var wa) ? wa : 0;
            bf.EngineVersion = root["engineVersion"] is JsonValue ev && ev.GetValueKind() == JsonValueKind.String ? ev.GetValue<string>() : "";
            // A missing or null hw gives an empty BootHw, but an hw that fails to deserialize
            // fails the whole load.
            try { bf.Hw = (root["hw"] == null ? null : JsonSerializer.Deserialize<BootHw>(root["hw"]!, Json.Options)) ?? new BootHw(); }
            catch { reason = "unreadable"; return false; }

            // Only a numeric schemaVersion above 1 is refused; a missing value or a string such as
            // "2" passes.
            if (Num(cfg, "schemaVersion") is double sv2 && sv2 > 1) { reason = "tooNew"; return false; }
            var engine = Field(cfg, "engine") as JsonObject;
            // bootControl must be the JSON literal true; if it is missing, false or the string
            // "true", the result is disabledInFile.
            if (Field(engine, "bootControl") is JsonValue bc && bc.GetValueKind() == JsonValueKind.True)
            {
                if (Field(engine, "revertOnDisconnect") is JsonValue rv && rv.GetValueKind() == JsonValueKind.True) { reason = "revertOnDisconnect"; return false; }
            }
            else { reason = "disabledInFile"; return false; }

            f = bf; config = cfg; reason = "";
            return true;
        }
        catch (Exception) { reason = "unreadable"; return false; }
    }

    /// <summary>
    /// The hash is taken over configText exactly as stored, so TryLoad checks the same string
    /// later.
    /// </summary>
    public static BootFile Write(string dir, IAclProbe acl, string configText, BootHw hw, long epochMs, string engineVersion)
    {
        var v = acl.CheckFolder(dir);
        if (!v.Ok) throw new IOException("boot folder refused: " + v.Why);
        var bf = new BootFile { V = 1, WrittenAtMs = epochMs, EngineVersion = engineVersion ?? "", Hw = hw ?? new BootHw(), Sha256 = Hash(configText), Config = configText };
        var root = new JsonObject
        {
            ["v"] = 1,
            ["writtenAtMs"] = bf.WrittenAtMs,
            ["engineVersion"] = bf.EngineVersion,
            ["hw"] = JsonSerializer.SerializeToNode(bf.Hw, Json.Options),
            ["sha256"] = bf.Sha256,
            ["config"] = bf.Config,
        };
        WriteAtomic(dir, FileName, root.ToJsonString(Json.Options), acl);
        return bf;
    }

    /// <summary>
    /// Deletes any leftover .tmp, writes it with CreateNew, and forces it to disk before
    /// File.Replace or File.Move puts it in place, so the target only ever changes by swapping in a
    /// complete file.
    /// </summary>
    public static void WriteAtomic(string dir, string name, string text, IAclProbe acl)
    {
        var v = acl.CheckFolder(dir);
        if (!v.Ok) throw new IOException("folder refused: " + v.Why);
        var p = Path.Combine(dir, name);
        var tmp = p + ".tmp";
        if (File.Exists(tmp)) File.Delete(tmp);
        using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            var bytes = new UTF8Encoding(false).GetBytes(text);
            fs.Write(bytes, 0, bytes.Length);
            fs.Flush(true);
        }
        if (File.Exists(p)) { File.Replace(tmp, p, null); return; }
        File.Move(tmp, p);
    }

    /// <summary>
    /// Returns false if the folder is refused or any delete throws, and returns true when there was
    /// no file to delete.
    /// </summary>
    public static bool Delete(string dir, IAclProbe acl)
    {
        try
        {
            if (!acl.CheckFolder(dir).Ok) return false;
            var p = Path.Combine(dir, FileName);
            if (File.Exists(p)) File.Delete(p);
            if (File.Exists(p + ".tmp")) File.Delete(p + ".tmp");
            return true;
        }
        catch { return false; }
    }

    /// <summary>Step (c): Active is written Prudent by definition.</summary>
    public static JsonObject PrepareForBoot(JsonObject cfg)
    {
        // Works on a deep clone, so the caller's object is left unchanged.
        var c = (JsonObject)cfg.DeepClone();
        var smart = Field(c, "smart") as JsonObject;
        if (smart is { } s && Field(s, "mode") is JsonValue mv && mv.GetValueKind() == JsonValueKind.String && mv.GetValue<string>() == "active")
        {
            // Reuses the existing spelling of the activeLevel key, so no second key differing only
            // in case is added; the mode value must be exactly "active".
            var key = s.Select(kv => kv.Key).FirstOrDefault(k => string.Equals(k, "activeLevel", StringComparison.OrdinalIgnoreCase)) ?? "activeLevel";
            s[key] = "prudent";
        }
        return c;
    }

    /// <summary>Step (d): replace smart.model with the model in force (null if there is none).</summary>
    public static string WithModel(string configText, SmartModel? model)
    {
        // Text whose root is not an object, or that has no smart object, comes back unchanged, but
        // text that is not JSON at all throws.
        if (JsonNode.Parse(configText) is not JsonObject root) return configText;
        if (Field(root, "smart") is not JsonObject smart) return configText;
        var key = smart.Select(kv => kv.Key).FirstOrDefault(k => string.Equals(k, "model", StringComparison.OrdinalIgnoreCase)) ?? "model";
        // A null model writes JSON null, so the key stays present.
        smart[key] = model == null ? null : JsonSerializer.SerializeToNode(model, Json.Options);
        return root.ToJsonString(Json.Options);
    }

    /// null = unchanged; else reason.
    public static string? HardwareChanged(BootHw stored, BootHw live)
    {
        // A null on either side counts as a "hardware" change.
        if (stored == null || live == null) return "hardware";
        // Control IDs are compared as sets, so [b,a,a] equals [a,b]; tach sensors and Rpm60 are
        // not compared.
        var a = stored.Controls.Select(c => c.ControlId).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToList();
        var b = live.Controls.Select(c => c.ControlId).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToList();
        if (!a.SequenceEqual(b)) return "controls";
        // Only the first difference is reported, checked in the order controls, chip, board.
        if (!string.Equals(stored.Chip, live.Chip, StringComparison.Ordinal)) return "chip";
        if (!string.Equals(stored.Board, live.Board, StringComparison.Ordinal)) return "board";
        return null;
    }

    /// <summary>Reduces control = a control removed, a kind changed, or Smart/engine restriction downgraded.</summary>
    public static bool ReducesControl(TordeMexConfig? before, TordeMexConfig after)
    {
        if (after is null) return true;
        // Disabling boot control, setting revertOnDisconnect or setting Released always counts as
        // a reduction, even with no earlier config.
        if (!after.Engine.BootControl || after.Engine.RevertOnDisconnect || after.Engine.Released) return true;
        if (before is null) return false;

        // Uses the ranks active 2, trial 1 and anything else 0, so active to trial is a reduction
        // and trial to active is not.
        if (Rank(after.Smart?.Mode) < Rank(before.Smart?.Mode)) return true;

        var now = after.Channels.Where(c => c is not null && c.Enabled && !string.IsNullOrEmpty(c.ChannelId)).ToDictionary(c => c.ChannelId, c => c, StringComparer.Ordinal);
        foreach (var c in before.Channels)
        {
            if (c is null || !c.Enabled || string.IsNullOrEmpty(c.ChannelId)) continue;
            // A channel that was enabled before and is now missing or disabled counts as a
            // reduction, and so does a kind change ignoring case; new channels never do.
            if (!now.TryGetValue(c.ChannelId, out var cur)) return true;
            if (!string.Equals(cur.Kind, c.Kind, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    // ---- helpers ----
    internal static JsonNode? Field(JsonObject? o, string name)
    {
        if (o is null) return null;
        foreach (var kv in o) if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return kv.Value;
        return null;
    }
    /// <summary>
    /// Only JSON numbers count, so a string such as "2" gives null.
    /// </summary>
    static double? Num(JsonObject o, string name) => Field(o, name) is JsonValue jv && jv.GetValueKind() == JsonValueKind.Number && jv.TryGetValue<double>(out var d) ? d : null;
    /// <summary>
    /// Matches the mode case-sensitively, so "Active" ranks 0.
    /// </summary>
    internal static int Rank(string? m) => m switch { "active" => 2, "trial" => 1, _ => 0 };
}

// ================= process: the one writer =================
public sealed class BootWriter
{
    /// <summary>
    /// Every method that changes state takes this lock, so client, model and pump calls are
    /// serialized.
    /// </summary>
    readonly object _gate = new();
    readonly string _dir;
    readonly IAclProbe _acl;
    /// <summary>
    /// Called at write time, so each write records the hardware as of that write.
    /// </summary>
    readonly Func<BootHw> _hw;
    readonly string _engineVersion;

    string? _baseText;           // the client's already-validated text (file text until then)
    TordeMexConfig? _baseCfg;
    TordeMexConfig? _inForceCfg; // current in-force state for the reduction test
    TordeMexConfig? _fileCfg;    // the admitted file config until the client's first config
    bool _clientSeen;            // once true a stale SeedFile must never be applied
    /// <summary>
    /// Makes the next DoLocked delete the file instead of writing it.
    /// </summary>
    bool _deletePending;
    string _modelFlags = "";
    /// <summary>
    /// TuneId|Epoch|Revision of the last model seen; a repeated signature makes OnModel return
    /// early.
    /// </summary>
    string? _modelSig;

    /// <summary>
    /// long.MaxValue means nothing is scheduled; Pump acts once now reaches this value.
    /// </summary>
    long _dueMs = long.MaxValue;
    /// <summary>
    /// Cleared on delete or error, so the next write is not skipped as identical.
    /// </summary>
    string _lastHash = "";
    /// <summary>
    /// Half of MinValue, so adding an hour cannot overflow and Math.Max makes the first model
    /// refresh due at once.
    /// </summary>
    long _modelWrittenMs = long.MinValue / 2;
    /// <summary>
    /// The same sentinel makes the first error log right away.
    /// </summary>
    long _lastErrLogMs = long.MinValue / 2;

    public string State { get; private set; } = "off";
    public string? Reason { get; private set; }
    public long? WrittenAtMs { get; private set; }
    public bool Enabled { get; private set; }

    public BootWriter(string dir, IAclProbe acl, Func<BootHw> hw, string engineVersion)
    { _dir = dir; _acl = acl; _hw = hw; _engineVersion = engineVersion ?? ""; }

    /// <summary>
    /// Until the client's first config arrives, the last in-force state is the file config admitted at load.
    /// </summary>
    public void SeedFile(TordeMexConfig? fileCfg)
    {
        // Has no effect once a client config or an in-force config exists.
        lock (_gate) { if (!_clientSeen && _inForceCfg == null) _fileCfg = fileCfg; }
    }

    /// <summary>
    /// Text-adoption failures: seed last-applied only, NEVER an armed copy. Cannot apply
    /// once a client is connected.
    /// </summary>
    public void SeedApplied(string text, TordeMexConfig cfg)
    {
        lock (_gate)
        {
            if (_clientSeen) return;
            // Only configs that arm boot control without an active profile are seeded, and no
            // write is scheduled here.
            if (!cfg.Engine.BootControl || cfg.Engine.RevertOnDisconnect || !string.IsNullOrEmpty(cfg.Engine.ProfileActive)) return;
            _baseText = text; _baseCfg = cfg;
            if (_inForceCfg == null) _inForceCfg = cfg;
            _fileCfg = null;
        }
    }

    /// <summary>A client config validated and adopted (and persisted if the file is writable). TIME LOCKED.</summary>
    public void OnClientConfig(string text, TordeMexConfig cfg, long nowMs)
    {
        lock (_gate)
        {
            _clientSeen = true;
            // Compares against the in-force config, or against the file config before any client
            // config; if both are null, only a disabling config counts as reduced.
            var reducedVsInForce = BootStore.ReducesControl(_inForceCfg ?? _fileCfg, cfg);
            _fileCfg = null;          // the client wins from here
            _inForceCfg = cfg;
            Enabled = cfg.Engine.BootControl;

            if (!cfg.Engine.BootControl || cfg.Engine.RevertOnDisconnect)
            {
                // The delete is due at once: with bootControl off the State becomes "off" with no
                // reason, and with revertOnDisconnect on it becomes "refused".
                _deletePending = true; _dueMs = nowMs;
                State = cfg.Engine.BootControl && cfg.Engine.RevertOnDisconnect ? "refused" : "off";
                Reason = State == "refused" ? "revertOnDisconnect" : null;
                _baseText = null; _baseCfg = null;
                return;
            }
            if (!string.IsNullOrEmpty(cfg.Engine.ProfileActive))
            {
                // While a profile is active the base text is not replaced; any existing copy stays
                // unless this config reduces control, which deletes it now.
                if (reducedVsInForce) { _deletePending = true; _dueMs = nowMs; _baseText = null; _baseCfg = null; }
                return;
            }

            _baseText = text; _baseCfg = cfg;
            _deletePending = false;
            // Reductions are due at once and others 5 s later, so a config at 1,000 is due at
            // 6,000; each call replaces the due time.
            _dueMs = reducedVsInForce ? nowMs : nowMs + BootStore.DebounceMs;
        }
    }

    /// <summary>A model came into force (or a flag moved).</summary>
    public void OnModel(SmartModel? model, long nowMs)
    {
        lock (_gate)
        {
            var sig = model == null ? "" : $"{model.TuneId}|{model.Epoch}|{model.Revision}";
            if (sig == _modelSig) return;
            _modelSig = sig;
            var flags = model?.Learn == null ? "" : $"{model.Learn.Relearn?.Reason}|{model.Learn.Relearn?.Node}|{model.Learn.Relearn?.Detail}|{string.Join(",", model.Learn.Frozen ?? new List<string>())}";
            // Counts as a flag change only if the flags differ and a relearn or a non-empty frozen
            // list is present, so clearing the flags does not count.
            var flagChange = flags != _modelFlags && model?.Learn != null && (model.Learn.Relearn != null || (model.Learn.Frozen?.Count ?? 0) > 0);
            _modelFlags = flags;
            // The signature is stored even when nothing is scheduled, so the same model later
            // stays ignored.
            if (_baseText == null || _deletePending) return;
            // For example, with the last model write at 10,000 and now at 20,000, this is due at
            // 3,610,000, and Math.Min keeps any earlier deadline.
            var due = flagChange ? nowMs : Math.Max(nowMs, _modelWrittenMs + BootStore.ModelRefreshEveryMs);
            _dueMs = Math.Min(_dueMs, due);
        }
    }

    /// The one place the file is written.
    public void Pump(long nowMs, long epochMs, Func<SmartModel?> modelInForce)
    {
        lock (_gate)
        {
            if (nowMs < _dueMs) return;
            // The due time is cleared before the work, so a failure waits for the next event
            // instead of retrying on every pump.
            _dueMs = long.MaxValue;
            DoLocked(epochMs, modelInForce, nowMs);
        }
    }

    /// Synchronous flush for the stop/quit path.
    public void Flush(long epochMs, Func<SmartModel?> modelInForce, long nowMs)
    {
        lock (_gate)
        {
            // Does nothing when nothing is scheduled, and ignores whether the due time has come.
            if (_dueMs == long.MaxValue) return;
            _dueMs = long.MaxValue;
            DoLocked(epochMs, modelInForce, nowMs);
        }
    }

    void DoLocked(long epochMs, Func<SmartModel?> modelInForce, long nowMs)
    {
        try
        {
            if (_deletePending || _baseText == null)
            {
                BootStore.Delete(_dir, _acl);
                _deletePending = false; _lastHash = ""; WrittenAtMs = null;
                // && binds tighter than ||, so "armed", or "error" while disabled, turns to "off",
                // and "refused" stays.
                if (State == "armed" || State == "error" && !Enabled) State = "off";
                return;
            }
            // The model in force is fetched at write time, and identical text leaves the file and
            // WrittenAtMs as they are.
            var text = BootStore.WithModel(_baseText, modelInForce());
            var hash = BootStore.Hash(text);
            if (hash == _lastHash) return;
            var f = BootStore.Write(_dir, _acl, text, _hw(), epochMs, _engineVersion);
            _lastHash = hash; WrittenAtMs = f.WrittenAtMs; _modelWrittenMs = nowMs;
            State = "armed"; Reason = null;
        }
        catch (Exception ex)
        {
            // A copy we could not guarantee is deleted, and the state says why.
            BootStore.Delete(_dir, _acl);
            // Clearing the hash makes the next scheduled pass write again.
            _lastHash = ""; WrittenAtMs = null;
            State = "error"; Reason = "write";
            // Logs at most once per 3,600,000 ms.
            if (nowMs - _lastErrLogMs >= 3600000L) { _lastErrLogMs = nowMs; Log.Warn("Boot: the start-up copy could not be written (" + ex.Message + ") — deleted"); }
        }
    }

    /// <summary>
    /// Sets State and Reason directly under the lock, and the next DoLocked can overwrite them.
    /// </summary>
    public void SetState(string state, string? reason) { lock (_gate) { State = state; Reason = reason; } }
}
