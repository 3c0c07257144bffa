/*
 * Reads newline-delimited JSON requests from one connected pipe client, dispatches each by its
 * "cmd" field to the hardware layer, control loop or watchdog, and writes a JSON reply that echoes
 * the request id with ok true or false. Requests are handled one at a time in read order, except
 * calibration, which runs on a background task and replies when it finishes. A subscription starts
 * a separate publishing task that sends telemetry events at the chosen interval, and failsafe
 * events can also be sent from inside a command. Because several tasks write, every line is sent
 * through EmitAsync, and the telemetry task is stopped when the read loop ends.
 */
using System.Globalization;
using System.IO.Pipes;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorviNex;

/// <summary>
/// Serves ONE (already connected) elevated client over a named pipe: handles
/// step-reply commands (enumerate/subscribe/setControlConfig/setManual/
/// clearManual/calibrate/emergency/ping/shutdown) and interleaves 1 Hz
/// telemetry events. All outbound lines go through a single write lock.
/// </summary>
internal sealed class PipeSession
{
    private readonly NamedPipeServerStream _pipe;
    private readonly Hal _hal;
    private readonly ControlLoop _loop;
    private readonly Watchdog _watchdog;
    private readonly Action _requestShutdown;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;
    /// <summary>
    /// One permit, so a reply, a telemetry event and a failsafe event written from different tasks
    /// can never interleave inside a single line.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    /// <summary>
    /// Token source of the current telemetry publisher; null while no subscription is active.
    /// </summary>
    private CancellationTokenSource? _telemetryCts;
    /// <summary>
    /// Sensor id filter; null or empty means every sensor that has a value is published.
    /// </summary>
    private List<string>? _telemetrySensors;
    private int _telemetryIntervalMs = 1000;

    public PipeSession(
        NamedPipeServerStream pipe,
        Hal hal,
        ControlLoop loop,
        Watchdog watchdog,
        Action requestShutdown)
    {
        _pipe = pipe;
        _hal = hal;
        _loop = loop;
        _watchdog = watchdog;
        _requestShutdown = requestShutdown;
        // UTF8Encoding(false) keeps the writer from emitting a byte-order mark in front of the
        // first line sent to the client.
        var utf8 = new UTF8Encoding(false);
        _reader = new StreamReader(pipe, utf8);
        // AutoFlush is off because EmitAsync flushes once after a whole line, so a line is not
        // pushed out in pieces.
        _writer = new StreamWriter(pipe, utf8) { AutoFlush = false, NewLine = "\n" };
    }

    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _pipe.IsConnected)
        {
            string? line;
            try
            {
                line = await _reader.ReadLineAsync(ct);
            }
            catch (OperationCanceledException) { break; } // service stop
            catch (IOException)
            {
                break; // client disconnected
            }
            // A null line means the client closed its end of the pipe.
            if (line == null) break;
            line = line.Trim();
            if (line.Length == 0) continue;

            JsonNode? node;
            try { node = JsonNode.Parse(line); }
            catch (Exception ex) { Log.Warn("Bad JSON line: " + ex.Message); continue; }

            // Valid JSON that is not an object, such as an array or a number, is dropped without
            // any reply.
            if (node is not JsonObject req) continue;
            // Awaited, so a slow command delays reading the next line; only calibrate hands its
            // work to another task.
            await DispatchAsync(req);
        }

        // Ends a publisher that is still running so it stops writing once the session is over.
        StopTelemetry();
    }

    private async Task DispatchAsync(JsonObject req)
    {
        // Only an integer id is echoed back; a missing or non-integer id gives a reply with id
        // null.
        long? id = req["id"] is JsonValue idVal && idVal.TryGetValue<long>(out var g) ? g : null;
        string cmd = req["cmd"]?.GetValue<string>() ?? "";

        try
        {
            switch (cmd)
            {
                case "enumerate":
                {
                    var hw = _hal.Enumerate();
                    var health = _hal.Health();
                    await Respond(id, ok =>
                    {
                        ok["hardware"] = JsonSerializer.SerializeToNode(hw, Json.Options);
                        ok["driver"] = JsonSerializer.SerializeToNode(health, Json.Options);
                    });
                    break;
                }

                case "subscribe":
                {
                    // Clamped to at least 100 ms, so 50 becomes 100 and a missing value gives
                    // 1000.
                    _telemetryIntervalMs = Math.Max(100, (req["intervalMs"] as JsonValue)?.GetValue<int>() ?? 1000);
                    // Set before StartTelemetry so the new publisher sees the new filter; a
                    // missing or non-array field means no filter.
                    _telemetrySensors = ReadStringArray(req["sensors"]);
                    // StartTelemetry cancels any earlier publisher, so subscribing again replaces
                    // the stream instead of adding a second one.
                    StartTelemetry();
                    await Respond(id, ok =>
                    {
                        ok["subscribed"] = true;
                        ok["intervalMs"] = _telemetryIntervalMs;
                    });
                    break;
                }

                case "unsubscribe":
                {
                    StopTelemetry();
                    await Respond(id, ok => ok["subscribed"] = false);
                    break;
                }

                case "setControlConfig":
                {
                    var configJson = req["config"];
                    // Both a missing "config" field and a JSON null value fall back to a default
                    // TordeMexConfig.
                    var cfg = configJson != null
                        ? (JsonSerializer.Deserialize<TordeMexConfig>(configJson, Json.Options) ?? new TordeMexConfig())
                        : new TordeMexConfig();
                    var owned = _loop.ApplyConfig(cfg);
                    var reverted = _loop.FailsafeChannels;
                    // Channels the loop reverted while applying the config are announced as a
                    // failsafe event, sent without awaiting but through the same write lock.
                    if (reverted.Count > 0)
                    {
                        TryEmit(new JsonObject
                        {
                            ["id"] = null,
                            ["event"] = "failsafe",
                            ["reason"] = "schemaVersion",
                            ["reverted"] = Program.ToJsonArray(reverted),
                        });
                    }
                    await Respond(id, ok =>
                    {
                        ok["applied"] = true;
                        ok["channelsOwned"] = Program.ToJsonArray(owned);
                        ok["schemaVersion"] = cfg.SchemaVersion;
                    });
                    break;
                }

                case "setManual":
                {
                    var control = req["control"]?.GetValue<string>() ?? "";
                    var duty = ReadDouble(req["duty"]);
                    // ReadDouble yields 0 for anything it cannot read, and the cast truncates, so
                    // "1500.9" becomes 1500.
                    int holdMs = (int)ReadDouble(req["holdMs"]);
                    _loop.SetManual(control, duty, holdMs);
                    await Respond(id, ok =>
                    {
                        ok["control"] = control;
                        ok["duty"] = duty;
                        ok["holdMs"] = holdMs;
                    });
                    break;
                }

                case "clearManual":
                {
                    var control = req["control"]?.GetValue<string>() ?? "";
                    _loop.ClearManual(control);
                    await Respond(id, ok =>
                    {
                        ok["control"] = control;
                        ok["cleared"] = true;
                    });
                    break;
                }

                case "identify":
                {
                    var control = req["control"]?.GetValue<string>() ?? "";
                    int holdMs = (int)ReadDouble(req["holdMs"]);
                    // A missing, zero or negative hold becomes 20000 ms.
                    if (holdMs <= 0) holdMs = 20000;
                    var allIds = _hal.ControllableIds();
                    bool found = false;
                    // Every enumerated controllable channel is put under a manual hold: 100% for
                    // the requested one and 0% for all the others.
                    foreach (var controlId in allIds)
                    {
                        bool isTarget = string.Equals(controlId, control, StringComparison.Ordinal);
                        if (isTarget) found = true;
                        _loop.SetManual(controlId, isTarget ? 100.0 : 0.0, holdMs);
                    }
                    // An id that was not enumerated still gets full duty; an empty id only sets
                    // every enumerated channel to 0%.
                    if (!found && !string.IsNullOrEmpty(control))
                    {
                        // maybe the engine enumerates fewer; still try the requested
                        // control directly at full duty
                        _loop.SetManual(control, 100.0, holdMs);
                    }
                    await Respond(id, ok =>
                    {
                        ok["control"] = control;
                        ok["identifying"] = true;
                        ok["holdMs"] = holdMs;
                    });
                    break;
                }

                case "identifyStop":
                {
                    var control = req["control"]?.GetValue<string>() ?? "";
                    // Snapshot of the channels the loop currently owns through its config.
                    var ownedSet = new HashSet<string>(_loop.OwnedChannelIds, StringComparer.Ordinal);
                    foreach (var controlId in _hal.ControllableIds())
                    {
                        // Every controllable channel's manual hold is cleared, whatever control
                        // was requested; that control is only echoed back.
                        _loop.ClearManual(controlId);
                        // Owned channels go back to the loop's control, and all other channels go
                        // back to the hardware default.
                        if (!ownedSet.Contains(controlId))
                            _hal.SetDefault(controlId);
                    }
                    await Respond(id, ok =>
                    {
                        ok["control"] = control;
                        ok["stopped"] = true;
                    });
                    break;
                }

                case "calibrate":
                {
                    var control = req["control"]?.GetValue<string>() ?? "";
                    int steps = (int)ReadDouble(req["steps"]);
                    if (steps <= 0) steps = 10;
                    int dwellMs = (int)ReadDouble(req["dwellMs"]);
                    if (dwellMs <= 0) dwellMs = 1500;
                    // The reply is written from the background task when Hal.Calibrate returns, so
                    // other replies and events can go out before it.
                    _ = Task.Run(async () => // the sweep takes seconds: the session reads on meanwhile
                    {
                        var result = _hal.Calibrate(control, steps, dwellMs);
                        await Respond(id, ok =>
                        {
                            ok["result"] = JsonSerializer.SerializeToNode(result, Json.Options);
                        });
                    });
                    break;
                }

                case "emergency":
                {
                    // A missing "on" value counts as false, which turns emergency mode off.
                    bool on = (req["on"] as JsonValue)?.GetValue<bool>() ?? false;
                    _loop.SetEmergency(on);
                    await Respond(id, ok => ok["emergency"] = on);
                    break;
                }

                case "ping":
                {
                    var health = _hal.Health();
                    await Respond(id, ok =>
                    {
                        ok["loopAgeMs"] = _loop.LoopAgeMs;
                        ok["controlsOwned"] = Program.ToJsonArray(_loop.OwnedChannelIds);
                        ok["driver"] = JsonSerializer.SerializeToNode(health, Json.Options);
                    });
                    break;
                }

                case "setWatchdog":
                {
                    int staleMs = (int)ReadDouble(req["staleMs"]);
                    // A non-positive staleMs keeps the current value, and Configure raises
                    // anything below 250. The reply reads the values back after that clamp, so a
                    // request of 100 replies 250.
                    if (staleMs <= 0) staleMs = _watchdog.StaleMs;
                    bool revert = (req["revertOnDisconnect"] as JsonValue)?.GetValue<bool>() ?? _watchdog.RevertOnDisconnect;
                    _watchdog.Configure(staleMs, revert);
                    await Respond(id, ok =>
                    {
                        ok["staleMs"] = _watchdog.StaleMs;
                        ok["revertOnDisconnect"] = _watchdog.RevertOnDisconnect;
                    });
                    break;
                }

                case "shutdown":
                {
                    // The acknowledgement is written and flushed before the shutdown callback
                    // runs.
                    await Respond(id, ok => ok["shuttingDown"] = true);
                    _requestShutdown();
                    break;
                }

                default:
                    // A missing "cmd" arrives here as an empty string.
                    await RespondError(id, $"unknown cmd '{cmd}'");
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any handler exception becomes an error reply with the same id, and the session goes
            // on with the next line.
            Log.Warn($"Dispatch '{cmd}' failed: {ex.Message}");
            await RespondError(id, ex.Message);
        }
    }

    // -------------------------------------------------------------- telemetry

    private void StartTelemetry()
    {
        StopTelemetry();
        var cts = new CancellationTokenSource();
        _telemetryCts = cts;
        // The lambda captures the local cts rather than the field, so this publisher keeps its own
        // token after the field is replaced or cleared.
        _ = Task.Run(() => PublishTelemetryAsync(cts.Token));
    }

    private void StopTelemetry()
    {
        var cts = _telemetryCts;
        // The field is cleared before cancelling, so a second call finds null and does nothing.
        _telemetryCts = null;
        try { cts?.Cancel(); cts?.Dispose(); } catch { /* ignore */ }
    }

    private async Task PublishTelemetryAsync(CancellationToken ct)
    {
        Log.Info($"Telemetry subscribed (interval={_telemetryIntervalMs}ms).");
        while (!ct.IsCancellationRequested && _pipe.IsConnected)
        {
            try
            {
                var values = new JsonObject();
                foreach (var hw in _hal.Enumerate())
                    foreach (var s in hw.Sensors)
                    {
                        // With a non-empty filter, sensors that are not listed are skipped;
                        // sensors without a value are left out, not sent as null.
                        if (_telemetrySensors != null && _telemetrySensors.Count > 0 &&
                            !_telemetrySensors.Contains(s.Id)) continue;
                        if (s.Value.HasValue) values[s.Id] = s.Value.Value;
                    }
                var evt = new JsonObject
                {
                    ["id"] = null,
                    ["event"] = "telemetry",
                    ["ts"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    ["values"] = values,
                };
                // Passing ct means a cancel while this task waits for the write lock ends the loop
                // through OperationCanceledException.
                await EmitAsync(evt, ct);
                await Task.Delay(_telemetryIntervalMs, ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // Any other error ends the publisher for good, and only a new subscribe starts it
                // again.
                Log.Warn("Telemetry error: " + ex.Message);
                break;
            }
        }
    }

    // ---------------------------------------------------------------- framing

    private async Task Respond(long? id, Action<JsonObject> fill)
    {
        var obj = new JsonObject
        {
            ["id"] = id.HasValue ? JsonValue.Create(id.Value) : null,
            ["ok"] = true,
        };
        // fill runs just before the write, so a field is read when the reply is built; subscribe,
        // for example, reports the already clamped interval.
        fill(obj);
        await EmitAsync(obj, CancellationToken.None);
    }

    private async Task RespondError(long? id, string error)
    {
        var obj = new JsonObject
        {
            ["id"] = id.HasValue ? JsonValue.Create(id.Value) : null,
            ["ok"] = false,
            ["error"] = error,
        };
        await EmitAsync(obj, CancellationToken.None);
    }

    /// <summary>
    /// Returns at once without waiting for the write; a failure is only logged inside EmitAsync.
    /// </summary>
    public void TryEmit(JsonObject obj) => _ = EmitAsync(obj, CancellationToken.None);

    private async Task EmitAsync(JsonObject obj, CancellationToken ct)
    {
        // Serialized before taking the lock, so the lock is held only for the pipe write.
        var line = obj.ToJsonString(Json.Options);
        await _writeLock.WaitAsync(ct);
        try
        {
            await _writer.WriteAsync(line);
            await _writer.WriteAsync('\n');
            // One flush after the text and its newline, all under the lock, so each object reaches
            // the client as one whole line.
            await _writer.FlushAsync();
        }
        catch (Exception ex) { Log.Warn("Emit failed: " + ex.Message); }
        finally { _writeLock.Release(); }
    }

    // ---------------------------------------------------------------- helpers

    private static double ReadDouble(JsonNode? node)
    {
        if (node is JsonValue v)
        {
            // Tried in order: double, then long, then a numeric string parsed with the invariant
            // culture, so "1.5" reads as 1.5. Null, booleans, objects and other strings give 0.
            if (v.TryGetValue<double>(out var d)) return d;
            if (v.TryGetValue<long>(out var l)) return l;
            if (v.TryGetValue<string>(out var s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var p)) return p;
        }
        return 0;
    }

    private static List<string>? ReadStringArray(JsonNode? node)
    {
        // A non-array gives null, while an array gives a list that may be empty; the publisher
        // treats both as no filter.
        if (node is not JsonArray arr) return null;
        var list = new List<string>(arr.Count);
        foreach (var item in arr)
        {
            var s = item?.GetValue<string>();
            // Null entries and empty strings are skipped.
            if (!string.IsNullOrEmpty(s)) list.Add(s!);
        }
        return list;
    }
}
