/*
 * Runs the built engine as its own dotnet process over a temporary copy of machine.json and talks
 * to it the way a GUI would. EngineProcess starts the process, gathers its stderr into a log that
 * tests poll, and lets a test rewrite the machine file while the engine runs. Client connects to
 * the engine's named pipe and sends one JSON line per request, each tagged with a fresh id. A
 * background reader hands each reply to the Send waiting on that id and queues lines that carry an
 * event field. A Client can connect only after the log shows the pipe listening, so construction
 * waits for that first.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorviNex.Tests;

/// <summary>The engine as a user starts it: its own process on the stand-in, over a copy of the machine file.</summary>
internal sealed class EngineProcess : IDisposable
{
    /// <summary>
    /// Sensor and control ids that machine.json must contain, since Client.Value throws when no
    /// sensor has the id.
    /// </summary>
    public const string Cpu = "/amdcpu/0/temperature/0", C0 = "/lpc/nct6798d/control/0", C1 = "/lpc/nct6798d/control/1", Gpu = "/gpu-nvidia/0/control/0";
    public readonly string MachineFile = Path.GetTempFileName();
    public readonly Process Process;
    private readonly StringBuilder _log = new();

    public EngineProcess(Func<string, string>? edit = null, string? culture = null)
    {
        // machine.json sits next to the test binaries; the optional edit rewrites its text before
        // the engine first reads it.
        var text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "machine.json"));
        File.WriteAllText(MachineFile, edit?.Invoke(text) ?? text);
        var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "NorviNex.dll"))
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        };
        psi.Environment["LHM_STUB_MACHINE"] = MachineFile;
        if (culture != null) psi.Environment["LC_ALL"] = culture;
        Process = Process.Start(psi)!;
        // Handlers run on pool threads, so every append and every read of the log take the same
        // lock; stdout is read and dropped so its buffer never fills.
        Process.ErrorDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
        Process.OutputDataReceived += (_, _) => { };
        Process.BeginErrorReadLine();
        Process.BeginOutputReadLine();
        // Blocks until the first listen, so a Client made right after can connect.
        WaitListening(1);
    }

    /// <summary>Waits until the pipe has listened <paramref name="times"/> times: a client comes in after the last.</summary>
    public void WaitListening(int times) => WaitFor(() => Log.Split("Pipe listening").Length > times, "the pipe to listen");

    public string Log
    {
        get { lock (_log) return _log.ToString(); }
    }

    /// <summary>
    /// Replaces every match in the live file; tests then poll until the engine's readings follow.
    /// </summary>
    public void Edit(string from, string to) => File.WriteAllText(MachineFile, File.ReadAllText(MachineFile).Replace(from, to));

    /// <summary>
    /// Polls every 50 ms and throws a TimeoutException once more than ms have passed with the
    /// condition still false.
    /// </summary>
    public static void WaitFor(Func<bool> condition, string what, int ms = 8000)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.ElapsedMilliseconds > ms) throw new TimeoutException("waited for " + what);
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        // Only a running process is killed, and the wait lets it let go of the machine file before
        // the file is deleted.
        if (!Process.HasExited)
        {
            Process.Kill();
            Process.WaitForExit();
        }
        File.Delete(MachineFile);
    }
}

/// <summary>A GUI's side of the pipe: JSON lines out, replies matched by id, events queued.</summary>
internal sealed class Client : IDisposable
{
    /// <summary>
    /// The name must match the engine's pipe; asynchronous mode lets the reader task await lines
    /// while Send writes.
    /// </summary>
    private readonly NamedPipeClientStream _pipe = new(".", "tordemex-engine", PipeDirection.InOut, PipeOptions.Asynchronous);
    private readonly StreamWriter _writer;
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonObject>> _pending = new();
    public readonly BlockingCollection<JsonObject> Events = new();
    private long _next;

    public Client()
    {
        // Throws if the engine is not listening within 5 s.
        _pipe.Connect(5000);
        // No BOM and a bare \n, one request per line; AutoFlush sends each line at once.
        _writer = new StreamWriter(_pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        _ = Task.Run(async () =>
        {
            var reader = new StreamReader(_pipe);
            string? line;
            // Ends when the engine closes the pipe. A reply whose id nobody waits for is dropped.
            while ((line = await reader.ReadLineAsync()) != null)
            {
                var o = JsonNode.Parse(line)!.AsObject();
                if (o["event"] != null) Events.Add(o);
                else if (_pending.TryRemove((long)o["id"]!, out var reply)) reply.SetResult(o);
            }
        });
    }

    public JsonObject Send(string json)
    {
        var req = JsonNode.Parse(json)!.AsObject();
        // Ids start at 1 and do not repeat within a Client, so Sends from two threads, as in the
        // calibration test, each get their own reply.
        var id = Interlocked.Increment(ref _next);
        req["id"] = id;
        // The waiter is registered before the write, so a fast reply always finds it.
        var reply = _pending[id] = new TaskCompletionSource<JsonObject>();
        _writer.WriteLine(req.ToJsonString());
        // After 20 s, .Result throws an AggregateException that wraps the timeout, and the pending
        // entry stays behind.
        return reply.Task.WaitAsync(TimeSpan.FromSeconds(20)).Result;
    }

    /// <summary>
    /// Raw text with no id, so nothing waits for an answer.
    /// </summary>
    public void WriteLine(string line) => _writer.WriteLine(line);

    public JsonObject Event(string name, int ms = 8000)
    {
        var sw = Stopwatch.StartNew();
        // Each wait gets only the time left, so ms bounds the whole search; events with other
        // names are taken and lost along the way.
        while (Events.TryTake(out var e, Math.Max(0, ms - (int)sw.ElapsedMilliseconds)))
            if ((string?)e["event"] == name) return e;
        throw new TimeoutException("no " + name + " event");
    }

    /// <summary>
    /// Runs a fresh enumerate on each call; a sensor whose value is null gives null.
    /// </summary>
    public double? Value(string sensorId) =>
        Send("""{"cmd":"enumerate"}""")["hardware"]!.AsArray().SelectMany(h => h!["sensors"]!.AsArray())
            .First(s => (string?)s!["id"] == sensorId)!["value"]?.GetValue<double>();

    /// <summary>Waits until the sensor reads <paramref name="expected"/> (within the stand-in's noise).</summary>
    public void WaitValue(string sensorId, double expected) =>
        EngineProcess.WaitFor(() => Value(sensorId) is double v && Math.Abs(v - expected) < 0.5, $"{sensorId} at {expected}");

    /// <summary>
    /// Closing the pipe ends the reader loop and tells the engine that the client hung up.
    /// </summary>
    public void Dispose() => _pipe.Dispose();
}
