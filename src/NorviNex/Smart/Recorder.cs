using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace NorviNex.Smart;

/// <summary>One recorded tick, copied out of the ring into a caller-owned slot.</summary>
public sealed class RowView
{
    public long Seq;
    public long NowMs;
    public long EpochMs;
    public byte Flags;

    /// <summary>
    /// Fixed at Recorder.Kinds, matching the kind cells per slot in the ring.
    /// </summary>
    public readonly float[] Kind = new float[Recorder.Kinds];
    public readonly float[] KindFilt = new float[Recorder.Kinds];
    public readonly byte[] KindQ = new byte[Recorder.Kinds];
    public float[] Duty = Array.Empty<float>();
    public float[] Rpm = Array.Empty<float>();
    public float[] Mix = Array.Empty<float>();
    public byte[] Mode = Array.Empty<byte>();
    public byte[] MixFresh = Array.Empty<byte>();

    /// <summary>Resizes the per-channel and per-mix columns when the ring's layout differs.</summary>
    public void EnsureLayout(int channels, int mix)
    {
        // Duty, Rpm and Mode always share a length, so only Duty is checked. Resized arrays are
        // not cleared because Read overwrites every cell.
        if (Duty.Length != channels)
        {
            Duty = new float[channels];
            Rpm = new float[channels];
            Mode = new byte[channels];
        }
        if (Mix.Length != mix)
        {
            Mix = new float[mix];
            MixFresh = new byte[mix];
        }
    }

    public bool Bios => (Flags & Recorder.FlagBios) != 0;
    public bool Emergency => (Flags & Recorder.FlagEmergency) != 0;
    public bool Guard => (Flags & Recorder.FlagGuard) != 0;
    /// <summary>
    /// True for either tune flag, so a held tune also counts as tuning.
    /// </summary>
    public bool Tuning => (Flags & (Recorder.FlagTune | Recorder.FlagTuneHold)) != 0;
}

/// <summary>
/// Columnar storage: one slot is one TICK for the whole rig, and each field lives in its own
/// typed array, so a tick boxes nothing.
/// </summary>
public sealed class RecorderRing
{
    internal readonly Dictionary<string, int> ChannelIndex;
    internal readonly Dictionary<string, (int, int)[]> MixAssign;
    internal readonly long[] NowMs;
    internal readonly long[] EpochMs;
    internal readonly byte[] Flags;
    internal readonly byte[] KindQ;
    internal readonly byte[] Mode;
    internal readonly byte[] MixFresh;
    internal readonly float[] Kind;
    internal readonly float[] KindFilt;
    internal readonly float[] Duty;
    internal readonly float[] Rpm;
    internal readonly float[] Mix;

    /// <summary>Monotone total frames written; published last by the writer.</summary>
    internal long Head;

    public int Capacity { get; }
    public IReadOnlyList<string> Channels { get; }
    public IReadOnlyList<string> MixIds { get; }
    public int TickHz { get; }
    internal string Layout { get; init; } = "";

    internal RecorderRing(int capacity, IReadOnlyList<string> channels, IReadOnlyList<string> mixIds,
        Dictionary<string, (int, int)[]> mixAssign, int tickHz)
    {
        Capacity = capacity;
        Channels = channels;
        MixIds = mixIds;
        MixAssign = mixAssign;
        TickHz = tickHz;
        ChannelIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int j = 0; j < channels.Count; j++) ChannelIndex[channels[j]] = j;

        var cols = channels.Count;
        var mix = mixIds.Count;
        var kinds = Recorder.Kinds;
        // With 4800 slots and no channels or mix ids, the columns take 4800 × 17 + 4800 × 9 × 9 =
        // 470,400 bytes. Each channel adds 43,200 bytes and each mix id 24,000.
        NowMs = new long[capacity];
        EpochMs = new long[capacity];
        Flags = new byte[capacity];
        // Columns are slot-major: cell j of slot i sits at i * width + j. With 4800 slots and 32
        // channels, Duty holds 153,600 floats.
        Kind = new float[capacity * kinds];
        KindFilt = new float[capacity * kinds];
        KindQ = new byte[capacity * kinds];
        Duty = new float[capacity * cols];
        Rpm = new float[capacity * cols];
        Mode = new byte[capacity * cols];
        Mix = new float[capacity * mix];
        MixFresh = new byte[capacity * mix];
    }

    /// <summary>Memory held by the columns.</summary>
    public long Bytes =>
        NowMs.Length * 8L + EpochMs.Length * 8L + Flags.Length
        + Kind.Length * 4L + KindFilt.Length * 4L + KindQ.Length
        + Duty.Length * 4L + Rpm.Length * 4L + Mode.Length
        + Mix.Length * 4L + MixFresh.Length;
}

/// <summary>
/// The continuous recorder: a bounded ring of per-tick frames, read incrementally by a
/// cursor-based reader and dumped as CSV plus its config for post-mortems.
///
/// The dump reads the ring; it does not query the sensors.
/// </summary>
public sealed class Recorder
{
    public const int Capacity = 4800;
    public const int MaxChannels = 32;
    public const int MaxMix = 48;
    public const int Kinds = 9;

    /// <summary>
    /// Headroom so a reader that lags the writer stays inside the ring rather than being
    /// clamped (and told gap=true) on every call.
    /// </summary>
    public const int GapMargin = 64;

    public const byte FlagBios = 1;
    public const byte FlagEmergency = 2;
    public const byte FlagGuard = 4;
    public const byte FlagCalibration = 8;
    public const byte FlagIdentify = 16;
    public const byte FlagTune = 32;
    public const byte FlagTuneHold = 64;

    public const int KeepDumps = 5;
    public const int DumpChunkRows = 256;

    /// <summary>Replaced atomically by <see cref="Configure"/>.</summary>
    private RecorderRing? _ring;

    private readonly int _capacity;

    public Recorder(int capacity = 4_800)
    {
        // At least 128 slots, so the readable window (capacity minus GapMargin) stays at 64 frames
        // or more.
        _capacity = Math.Max(128, capacity);
    }

    /// <summary>The published ring, or null before the first <c>Configure</c>.</summary>
    public RecorderRing Ring => Volatile.Read(ref _ring);

    /// <summary>Monotone total frames written. 0 before the first Configure.</summary>
    public long Head
    {
        get
        {
            var r = Ring;
            return r is not null ? Volatile.Read(ref r.Head) : 0;
        }
    }

    /// <summary>
    /// Build columns from the config, keeping the ring when the layout is unchanged so a
    /// consumer cursor is not yanked away by a no-op configure. Returns the current ring.
    /// </summary>
    public RecorderRing Configure(TordeMexConfig cfg)
    {
        cfg ??= new TordeMexConfig();
        var channels = new List<string>();

        // Every channel the config names becomes a column, whether or not it is enabled:
        // explicit channels, rig zones (default, pull, slots) and pumps.
        void Add(string? id)
        {
            // String equality is ordinal, so ids differing only in case get separate columns.
            if (string.IsNullOrEmpty(id) || channels.Contains(id)) return;
            channels.Add(id);
        }
        // Channel order is explicit channels, then zone channels, then pumps. The cap below keeps
        // the first MaxChannels in that order, so pump columns are the first to be dropped.
        foreach (var ch in cfg.Channels ?? new List<ChannelConfig>()) Add(ch?.ChannelId);
        foreach (var z in cfg.Rig?.Zones ?? new List<RigZone>())
        {
            if (z is null) continue;
            Add(z.DefaultChannelId);
            Add(z.PullChannelId);
            foreach (var s in z.Slots ?? new List<FanSlot>()) Add(s?.ChannelId);
        }
        foreach (var p in cfg.Rig?.Pumps ?? new List<Pump>()) Add(p?.ChannelId);

        var mixIds = new List<string>();
        var mixAssign = new Dictionary<string, List<(int SrcIdx, int MixIdx)>>(StringComparer.Ordinal);
        foreach (var ch in cfg.Channels ?? new List<ChannelConfig>())
        {
            if (ch is null || string.IsNullOrEmpty(ch.ChannelId)) continue;
            var sources = ch.Mix?.Sources ?? new List<MixSource>();
            for (int i = 0; i < sources.Count; i++)
            {
                var id = sources[i]?.SensorId;
                // A sensor id is recorded once. A later channel listing the same sensor gets no
                // pair, so each mix column is filled only from the first channel that names it.
                if (string.IsNullOrEmpty(id) || mixIds.Contains(id)) continue;
                mixIds.Add(id);
                var mixIdx = mixIds.Count - 1;
                // The id stays in mixIds so the warning below counts it. The list is cut to MaxMix
                // afterwards.
                if (mixIdx >= MaxMix) continue;   // past the cap: no column to assign
                if (!mixAssign.TryGetValue(ch.ChannelId, out var list))
                    mixAssign[ch.ChannelId] = list = new List<(int, int)>();
                // i is the position in this channel's Sources, counting skipped null or empty
                // entries, so it indexes the matching readings entry in Push.
                list.Add((i, mixIdx));
            }
        }

        // The writer enforces the column caps.
        var extraChannels = Math.Max(0, channels.Count - MaxChannels);
        var extraMix = Math.Max(0, mixIds.Count - MaxMix);
        if (extraChannels + extraMix > 0)
            Log.Warn($"Smart: recorder holds {Math.Min(channels.Count, MaxChannels)} channels / {Math.Min(mixIds.Count, MaxMix)} mix sources; {extraChannels + extraMix} more ignored");
        if (channels.Count > MaxChannels) channels = channels.Take(MaxChannels).ToList();
        if (mixIds.Count > MaxMix) mixIds = mixIds.Take(MaxMix).ToList();

        // Ticks per second, recorded in the dump header.
        var hz = Math.Clamp(cfg.Engine?.TickRateHz ?? 4, 1, 100);

        var layout = LayoutOf(channels, mixIds, mixAssign.ToDictionary(k => k.Key, k => k.Value.ToArray(), StringComparer.Ordinal), hz);
        var prev = Volatile.Read(ref _ring);
        // The layout includes the tick rate, so changing only TickRateHz still builds a new ring
        // whose Head starts at 0. A cursor from the old ring may then exceed the new Head, and
        // Read clamps it and reports gap.
        if (prev is not null && prev.Layout == layout) return prev;

        var ring = new RecorderRing(_capacity, channels, mixIds,
            mixAssign.ToDictionary(k => k.Key, k => k.Value.ToArray(), StringComparer.Ordinal), hz) { Layout = layout };
        // Readers already holding the previous ring keep reading it; only later calls see this
        // one.
        Volatile.Write(ref _ring, ring);
        return ring;
    }

    // ---- columns ----------------------------------------------------------

    /// <summary>Changes when the column set changes.</summary>
    private static string LayoutOf(List<string> channels, List<string> mix, Dictionary<string, (int, int)[]> assign, int hz)
    {
        var sb = new StringBuilder();
        sb.Append(hz).Append('\u0001');
        sb.Append(string.Join("\u0002", channels)).Append('\u0001');
        sb.Append(string.Join("\u0002", mix)).Append('\u0001');
        // Sorted by key so dictionary enumeration order cannot make an identical layout compare
        // unequal.
        foreach (var kv in assign.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            sb.Append(kv.Key).Append(':');
            foreach (var (a, b) in kv.Value) sb.Append(a).Append(',').Append(b).Append(';');
            sb.Append('\u0002');
        }
        return sb.ToString();
    }

    // ---- per-tick push ----------------------------------------------------

    /// <summary>Quality as a small-int code, plus 8 while the sensor is warming up.</summary>
    private static byte QualityCode(SentinelSensorDto? s)
    {
        if (s is null) return 0;
        // Unknown or null quality is 0. A suspect sensor still warming up records 2 + 8 = 10.
        var code = s.Quality switch { "good" => 1, "suspect" => 2, "bad" => 3, "missing" => 4, _ => (byte)0 };
        return (byte)(code + (s.Warmup ? 8 : 0));
    }

    /// <summary>
    /// Mode string to a stable small int for the recorder ring.
    /// MAPPINGS: "curve"→1, "dropout"→2, "channelEmergency"→3, "guard"→6, "gated"/"hold"/"released"/"disabled"→9,
    /// "manual"→4, "identify"→5, "emergency"→7, "calibrating"→8, "tune"→11, "tuneHold"→12,
    /// null→0, any other mode→10.
    /// </summary>
    public static byte ModeCode(string? mode) => mode switch
    {
        null => 0,
        "curve" => 1, "dropout" => 2, "channelEmergency" => 3, "manual" => 4, "identify" => 5,
        "guard" => 6, "emergency" => 7, "calibrating" => 8, "gated" or "hold" or "released" or "disabled" => 9,
        "tune" => 11, "tuneHold" => 12, _ => 10,
    };

    /// <summary>Finite value as float, otherwise NaN.</summary>
    private static float F(double? v) => v is { } d && double.IsFinite(d) ? (float)d : float.NaN;

    /// <summary>
    /// Record one tick. A NULL report means the tick had no usable sample: the KIND columns
    /// read NaN then.
    /// </summary>
    public void Push(long frameNowMs, long frameEpochMs, byte flags, SentinelReportDto? report,
        IReadOnlyDictionary<string, double>? written,
        IReadOnlyDictionary<string, ChannelStatusDto>? status,
        IReadOnlyDictionary<string, SentinelChannelOut>? senChannels,
        TordeMexConfig? cfg, Func<ChannelConfig, List<SensorReading>>? readings)
    {
        var r = Volatile.Read(ref _ring);
        if (r is null) return;                 // pre-configure; the next tick has a layout
        // A plain read, because Head is advanced only by this method. Push must therefore not run
        // on two threads at once, or both calls would fill the same slot.
        var head = r.Head;
        // Example: with 4800 slots, frame 4801 goes to slot 1, overwriting frame 1.
        var i = (int)(head % r.Capacity);

        // Duty/Rpm/Mode columns are parallel to r.Channels.
        r.NowMs[i] = frameNowMs;
        r.EpochMs[i] = frameEpochMs;
        var f = flags;
        var cols = r.Channels.Count;
        var row = i * cols;
        for (int j = 0; j < cols; j++)
        {
            var id = r.Channels[j];
            r.Duty[row + j] = written is not null && written.TryGetValue(id, out var d) ? (float)d : float.NaN;
            r.Rpm[row + j] = senChannels is not null && senChannels.TryGetValue(id, out var o) ? F(o.Rpm) : float.NaN;
            var mode = status is not null && status.TryGetValue(id, out var st) ? ModeCode(st.Mode) : (byte)0;
            r.Mode[row + j] = mode;
            if (mode == 5) f |= FlagIdentify;  // a channel is identifying
        }
        r.Flags[i] = f;

        // 9 is Recorder.Kinds. SentinelPolicy.Kinds must have at least that many entries, and its
        // order fixes the kind columns here and in the dump header.
        var kinds = i * 9;
        var policies = SentinelPolicy.Kinds;
        for (int j = 0; j < 9; j++)
        {
            SentinelSensorDto? s = null;
            report?.Sensors?.TryGetValue(policies[j].Kind, out s);
            r.Kind[kinds + j] = F(s?.Value);
            r.KindFilt[kinds + j] = F(s?.Filtered);
            r.KindQ[kinds + j] = QualityCode(s);
        }

        var mixCols = r.MixIds.Count;
        var mixRow = i * mixCols;
        // Slots are reused every lap, so mix cells are reset each tick. A column no channel fills
        // this tick reads NaN with fresh 0.
        for (int j = 0; j < mixCols; j++) { r.Mix[mixRow + j] = float.NaN; r.MixFresh[mixRow + j] = 0; }
        if (mixCols > 0 && cfg?.Channels is not null && readings is not null)
        {
            foreach (var ch in cfg.Channels)
            {
                if (ch is null || string.IsNullOrEmpty(ch.ChannelId)) continue;
                if (!r.MixAssign.TryGetValue(ch.ChannelId, out var pairs)) continue;
                var sources = ch.Mix?.Sources;
                if (sources is null) continue;
                var rd = readings(ch);
                foreach (var (srcIdx, mixIdx) in pairs)
                {
                    // The cfg given to Push may differ from the one the ring was built from. A
                    // pair is used only when its index is in range and the sensor id at that
                    // position still matches the column.
                    if (srcIdx >= rd.Count || srcIdx >= sources.Count) continue;
                    if (!string.Equals(sources[srcIdx].SensorId, r.MixIds[mixIdx], StringComparison.Ordinal)) continue;
                    r.Mix[mixRow + mixIdx] = (float)rd[srcIdx].TempC;
                    r.MixFresh[mixRow + mixIdx] = (byte)(rd[srcIdx].Fresh ? 1 : 0);
                }
            }
        }

        // Head is published only after every column of slot i is written, so a reader that
        // Volatile-reads Head sees complete rows below it.
        Volatile.Write(ref r.Head, head + 1);   // publish last
    }

    // ---- read -------------------------------------------------------------

    /// <summary>
    /// Read the window starting at <paramref name="fromSeq"/> into caller-owned slots; clamps a
    /// forward request to the head and an evicted request to the oldest retained (less
    /// <see cref="GapMargin"/>), reporting either on <paramref name="gap"/>.
    /// </summary>
    public static int Read(RecorderRing ring, long fromSeq, Span<RowView> into,
        out bool gap, out long next)
    {
        var head = Volatile.Read(ref ring.Head);
        gap = false;
        // Negative cursors read from frame 0.
        var from = Math.Max(0, fromSeq);
        // A cursor ahead of Head, such as one kept across a Configure that built a new ring, is
        // moved to Head and reads nothing.
        if (from > head) { from = head; gap = true; }
        // Keeping readers GapMargin frames inside the oldest slot means the writer must push 64
        // more ticks before it overwrites a slot being copied. Example: capacity 4800, head 10000,
        // fromSeq 5000 gives from = 5264 and gap = true.
        if (head - from > ring.Capacity - GapMargin) { from = head - (ring.Capacity - GapMargin); gap = true; }

        // next advances by the rows copied, so passing it back continues without overlap. Every
        // element of into must already hold a RowView.
        var n = (int)Math.Min(head - from, into.Length);
        var cols = ring.Channels.Count;       // THE RING'S layout
        var mix = ring.MixIds.Count;
        for (int k = 0; k < n; k++)
        {
            var seq = from + k;
            var i = (int)(seq % ring.Capacity);
            // Rows are resized to this ring's layout, so rows reused across a Configure can change
            // length.
            var v = into[k]; v.EnsureLayout(cols, mix);
            v.Seq = seq; v.NowMs = ring.NowMs[i]; v.EpochMs = ring.EpochMs[i]; v.Flags = ring.Flags[i];
            Array.Copy(ring.Kind, i * 9, v.Kind, 0, 9);
            Array.Copy(ring.KindFilt, i * 9, v.KindFilt, 0, 9);
            Array.Copy(ring.KindQ, i * 9, v.KindQ, 0, 9);
            Array.Copy(ring.Duty, i * cols, v.Duty, 0, cols);
            Array.Copy(ring.Rpm, i * cols, v.Rpm, 0, cols);
            Array.Copy(ring.Mode, i * cols, v.Mode, 0, cols);
            Array.Copy(ring.Mix, i * mix, v.Mix, 0, mix);
            Array.Copy(ring.MixFresh, i * mix, v.MixFresh, 0, mix);
        }
        next = from + n;
        return n;
    }

    /// <summary>Reads from the published ring; nothing before the first Configure.</summary>
    public int Read(long fromSeq, Span<RowView> into, out bool gap, out long next)
    {
        var r = Ring;
        // next stays at fromSeq so the caller can retry the same cursor once a ring exists.
        if (r is null) { gap = false; next = fromSeq; return 0; }
        return Read(r, fromSeq, into, out gap, out next);
    }

    // ---- dump -------------------------------------------------------------

    /// <summary>Shortest round-trip text, invariant culture.</summary>
    private static string Fl(float v) => v.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Write the ring as CSV + its config, under <c>dir</c>. Returns the two paths and the
    /// row count, or throws.
    /// </summary>
    public (string Csv, string Config, int Rows) Dump(string dir, TordeMexConfig cfg, SentinelReportDto? report, DateTime utcNow, bool secure = false)
    {
        // Before any Configure, this publishes a new, empty ring from cfg, so the CSV has only its
        // two header lines.
        var ring = Ring ?? Configure(cfg);
        if (secure)
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("the secure recorder folder needs Windows ACLs");
            DumpFolder.PrepareSecure(dir);
        }
        else Directory.CreateDirectory(dir);
        // Names have one-second resolution. A second dump in the same second makes CreateNew throw
        // and Create overwrite the earlier file.
        var tag = utcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var csv = Path.Combine(dir, $"rec-{tag}Z.csv");
        var cfgPath = Path.Combine(dir, $"rec-{tag}Z.config.json");

        // CreateNew refuses a pre-existing path rather than following it — a planted rec-*.csv
        // symlink must not redirect the write.
        var mode = secure ? FileMode.CreateNew : FileMode.Create;

        // A dump covers exactly the window that is still in the ring.
        var head = Volatile.Read(ref ring.Head);
        // Example: capacity 4800 and head 10000 give from = 5264, so 4736 rows.
        var from = Math.Max(0L, head - (ring.Capacity - GapMargin));

        const int CHUNK = DumpChunkRows;   // one reusable buffer, read a chunk at a time
        // At least one element, so the buffer is never empty. With head 0 the loop below does not
        // run.
        var buf = new RowView[(int)Math.Max(1L, Math.Min(CHUNK, head - from))];
        for (int b = 0; b < buf.Length; b++) buf[b] = new RowView();
        int written = 0;
        var policies = SentinelPolicy.Kinds;
        using (var fs = new FileStream(csv, mode, FileAccess.Write, FileShare.Read))
        using (var w = new StreamWriter(fs, new UTF8Encoding(false), 64 * 1024))
        {
            var sb = new StringBuilder(4096);
            // The column count is 3 + 27 + 3 per channel + 2 per mix id, matching what the row
            // writer below emits.
            var cols = new List<string>(3 + 9 * 3) { "nowMs", "epochMs", "flags" };
            foreach (var p in policies) { cols.Add(p.Kind); cols.Add(p.Kind + "_f"); cols.Add(p.Kind + "_q"); }
            foreach (var ch in ring.Channels) { cols.Add(ch + "_duty"); cols.Add(ch + "_rpm"); cols.Add(ch + "_mode"); }
            foreach (var m in ring.MixIds) { cols.Add(m); cols.Add(m + "_fresh"); }
            w.Write("# tordemex-recorder v1 tickHz=");
            w.Write(ring.TickHz.ToString(CultureInfo.InvariantCulture));
            w.Write(" kinds="); w.Write(string.Join("|", policies.Select(k =>
                k.Kind + ":" + (report?.Sensors?.TryGetValue(k.Kind, out var s) == true ? s.Id ?? "" : ""))));
            w.Write(" channels="); w.Write(string.Join("|", ring.Channels));
            w.Write(" mix="); w.Write(string.Join("|", ring.MixIds));
            w.Write('\n');
            w.Write(string.Join(",", cols)); w.Write('\n');
            for (long pos = from; pos < head; )
            {
                int take = (int)Math.Min(head - pos, buf.Length);
                // The gap flag is ignored. If the writer overtook pos, Read skips ahead and after
                // jumps past the lost frames, so written counts only rows actually in the file.
                int n = Read(ring, pos, buf.AsSpan(0, take), out _, out var after);
                if (n <= 0) break;   // the ring moved under us; never spin
                for (int k = 0; k < n; k++)
                {
                    var v = buf[k];
                    sb.Clear();
                    sb.Append(v.NowMs.ToString(CultureInfo.InvariantCulture)).Append(',')
                      .Append(v.EpochMs.ToString(CultureInfo.InvariantCulture)).Append(',')
                      .Append(v.Flags.ToString(CultureInfo.InvariantCulture));
                    for (int j = 0; j < 9; j++)
                        sb.Append(',').Append(Fl(v.Kind[j])).Append(',')
                          .Append(Fl(v.KindFilt[j])).Append(',')
                          .Append(v.KindQ[j].ToString(CultureInfo.InvariantCulture));
                    for (int j = 0; j < v.Duty.Length; j++)
                        sb.Append(',').Append(Fl(v.Duty[j])).Append(',')
                          .Append(Fl(v.Rpm[j])).Append(',')
                          .Append(v.Mode[j].ToString(CultureInfo.InvariantCulture));
                    for (int j = 0; j < v.Mix.Length; j++)
                        sb.Append(',').Append(Fl(v.Mix[j])).Append(',')
                          .Append(v.MixFresh[j].ToString(CultureInfo.InvariantCulture));
                    sb.Append('\n');
                    w.Write(sb);
                }
                written += n;
                pos = after;
            }
        }

        var optsCfg = new JsonSerializerOptions(Json.Options) { WriteIndented = true };
        // Written after the CSV, so a failure here leaves the CSV on disk and Dump throws.
        using (var fs = new FileStream(cfgPath, mode, FileAccess.Write, FileShare.Read))
        using (var w = new StreamWriter(fs, new UTF8Encoding(false)))
            w.Write(JsonSerializer.Serialize(cfg ?? new TordeMexConfig(), optsCfg));

        try
        {
            // Only our own rec-* CSV artifacts, never through a reparse point; the newest are
            // kept, and each older CSV goes together with the config stamped with its timestamp.
            var stale = new DirectoryInfo(dir).EnumerateFiles("rec-*Z.csv")
                .Where(f => (f.Attributes & FileAttributes.ReparsePoint) == 0)
                .OrderByDescending(f => f.Name, StringComparer.Ordinal)
                .ToList()
                .Skip(KeepDumps);
            // Names carry a fixed-width timestamp, so descending ordinal order is newest first,
            // and Skip keeps the five newest, this dump included. ToList fixes the listing before
            // any file is deleted.
            foreach (var old in stale)
            {
                try { old.Delete(); }
                catch { /* best effort */ }
                try
                {
                    var full = old.FullName;
                    // Drops the 4-character ".csv" suffix, so rec-<tag>Z.csv pairs with
                    // rec-<tag>Z.config.json. The config is removed even when the CSV delete
                    // failed.
                    var pair = new FileInfo(full.Substring(0, full.Length - 4) + ".config.json");
                    if (pair.Exists && (pair.Attributes & FileAttributes.ReparsePoint) == 0) pair.Delete();
                }
                catch { /* best effort */ }
            }
        }
        catch { /* retention never fails a dump */ }

        return (csv, cfgPath, written);
    }

    /// <summary>The recorder folder under ProgramData, or under the temp folder when that is unset.</summary>
    public static string DefaultDumpDir()
    {
        var pd = Environment.GetEnvironmentVariable("ProgramData");
        // An unset or empty ProgramData falls back to the temp folder.
        if (string.IsNullOrEmpty(pd)) pd = Path.GetTempPath();
        return Path.Combine(pd, "TordeMex", "recorder");
    }
}
