/*
 * TuneCapture records tuning frames into buffers preallocated to Capacity rows, one row per Write.
 * Per-row scalars live in parallel arrays. Sensor-kind and per-header columns live in flat arrays
 * indexed as row times width plus column. Rows are never overwritten, and frames past Capacity are
 * dropped. Count is written with Volatile.Write only after a row's fields are stored and is read
 * with Volatile.Read. TerminateRequest and TuneFacts carry data only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace NorviNex.Smart.Tune;

/// <summary>Preallocated SoA ring (column-major by parameter) — zero per-frame
/// allocation.</summary>
public sealed class TuneCapture
{
    public int Capacity { get; }
    public IReadOnlyList<string> Headers { get; }
    readonly Dictionary<string, int> _index;
    internal readonly long[] NowMs, EpochMs;
    internal readonly float[] Kind, KindFilt, Rpm, CpuTarget, GpuTarget;
    internal readonly byte[] KindQ, Phase, Flags;
    internal readonly ushort[] Duty;
    public const int Kinds = 9;
    public const ushort NoDuty = 0xFFFF;
    int _count;
    public int Count => Volatile.Read(ref _count);
    public int HeaderIndex(string id) => _index.TryGetValue(id, out var i) ? i : -1;

    public TuneCapture(IReadOnlyList<string> headers, int capacity = 6400)
    {
        // Capacity is at least 1, so a zero or negative request still yields one row.
        Capacity = Math.Max(1, capacity);
        var hs = new List<string>();
        foreach (var h in headers ?? Array.Empty<string>())
            if (!string.IsNullOrEmpty(h) && !hs.Contains(h) && hs.Count < 32) hs.Add(h);
        Headers = hs;
        _index = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < hs.Count; i++) _index[hs[i]] = i;
        int n = Capacity, h32 = hs.Count;
        NowMs = new long[n]; EpochMs = new long[n];
        Kind = new float[n * Kinds]; KindFilt = new float[n * Kinds]; KindQ = new byte[n * Kinds];
        Duty = new ushort[n * h32]; Rpm = new float[n * h32];
        Phase = new byte[n]; Flags = new byte[n];
        CpuTarget = new float[n]; GpuTarget = new float[n];
    }

    /// <summary>
    /// Per-row sizes: two longs make 16; two floats plus a byte per kind make 9; a ushort plus a
    /// float per header make 6; and phase, flags and two float targets make 10.
    /// </summary>
    public long Bytes => NowMs.Length * 16L + Kind.Length * 9L + Duty.Length * 6L + Phase.Length * 10L;

    // Quality codes: 0 absent, 1 good, 2 suspect, 3 bad, 4 missing; the warm-up
    // flag adds 8 (9 warmup, 10 suspect+warmup).
    static float F(double? v) => v is { } x && double.IsFinite(x) ? (float)x : float.NaN;
    /// <summary>
    /// A null sensor gives 0; "suspect" with warm-up gives 2 + 8 = 10; an unknown quality with
    /// warm-up gives 8.
    /// </summary>
    public static byte QualityCode(SentinelSensorDto s) => s == null ? (byte)0 : (byte)((s.Quality switch
        {
            "good" => 1, "suspect" => 2, "bad" => 3, "missing" => 4, _ => 0,
        }) + (s.Warmup ? 8 : 0));

    public void Write(long frameNowMs, long frameEpochMs, byte phase, byte flags,
        double? cpuTargetW, double? gpuTargetW, SentinelReportDto report,
        IReadOnlyDictionary<string, double> written,
        IReadOnlyDictionary<string, SentinelChannelOut> senChannels)
    {
        int r = _count;
        // Once full, further frames are ignored, not wrapped.
        if (r >= Capacity) return;
        NowMs[r] = frameNowMs; EpochMs[r] = frameEpochMs; Phase[r] = phase; Flags[r] = flags;
        CpuTarget[r] = F(cpuTargetW); GpuTarget[r] = F(gpuTargetW);
        int o9 = r * Kinds;
        var kinds = SentinelPolicy.Kinds;
        for (int k = 0; k < Kinds; k++)
        {
            // A missing report or kind leaves s null, storing NaN values and quality 0.
            SentinelSensorDto s = null; report?.Sensors?.TryGetValue(kinds[k].Kind, out s);
            Kind[o9 + k] = F(s?.Value); KindFilt[o9 + k] = F(s?.Filtered); KindQ[o9 + k] = QualityCode(s);
        }
        int h32 = Headers.Count, oh = r * h32;
        for (int h = 0; h < h32; h++)
        {
            string id = Headers[h];
            // Duty is stored in hundredths of a percent, for example 37.25 % becomes 3725, with a
            // maximum of 10000, so it never reaches the NoDuty marker.
            Duty[oh + h] = written != null && written.TryGetValue(id, out var w) && double.IsFinite(w)
                ? (ushort)Math.Round(Math.Clamp(w, 0, 100) * 100) : NoDuty;
            Rpm[oh + h] = senChannels != null && senChannels.TryGetValue(id, out var ch) ? F(ch.Rpm) : float.NaN;
        }
        // Publishing the count last makes the row visible only after all its fields are stored.
        Volatile.Write(ref _count, r + 1);
    }

    public long RowNowMs(int r) => NowMs[r];
    public long RowEpochMs(int r) => EpochMs[r];
    public int RowPhase(int r) => Phase[r];
    public byte RowFlags(int r) => Flags[r];
    /// <summary>
    /// Non-finite stored targets, including missing ones stored as NaN, read back as null.
    /// </summary>
    public double? RowCpuTarget(int r) => float.IsFinite(CpuTarget[r]) ? CpuTarget[r] : null;
    public double? RowGpuTarget(int r) => float.IsFinite(GpuTarget[r]) ? GpuTarget[r] : null;
    public double Value(int r, int k) => Kind[r * Kinds + k];
    public double Filtered(int r, int k) => KindFilt[r * Kinds + k];
    /// <summary>
    /// For example, code 10 reads as band 2 with Warm true.
    /// </summary>
    public int Q(int r, int k) => KindQ[r * Kinds + k] & 0x7;   // band, warmup bit masked off
    public bool Warm(int r, int k) => (KindQ[r * Kinds + k] & 8) != 0;
    public bool Good(int r, int k) => Q(r, k) == 1 && float.IsFinite(Kind[r * Kinds + k]);
    /// <summary>
    /// Reverses the hundredths encoding (3725 becomes 37.25), and the NoDuty marker reads as NaN.
    /// </summary>
    public double DutyOf(int r, int h) => Duty[r * Headers.Count + h] == NoDuty ? double.NaN : Duty[r * Headers.Count + h] / 100.0;
    public double RpmOf(int r, int h) => Rpm[r * Headers.Count + h];
}

/// <summary>Pending helper terminate request.  Equality is by value.</summary>
public sealed record TerminateRequest(int Pid, long NotBeforeEpochMs, int DelayMs, string Why);

/// <summary>Per-tick inputs already computed by the engine.</summary>
public sealed class TuneFacts
{
    public long NowMs, EpochMs;
    /// <summary>
    /// Defaults to a 250 ms period and empty ordinal sets, so unset fields are never null.
    /// </summary>
    public int PeriodMs = 250;
    public bool FailsafeHold, Released, EmergencyAll;
    public SentinelOutput Sen = SentinelOutput.Empty;
    public IReadOnlySet<string> Owned = new HashSet<string>(StringComparer.Ordinal);
    public IReadOnlySet<string> Calibrating = new HashSet<string>(StringComparer.Ordinal);
    public IReadOnlySet<string> Fights = new HashSet<string>(StringComparer.Ordinal);
    public IReadOnlyDictionary<string, double> LastWritten = new Dictionary<string, double>(StringComparer.Ordinal);
}
