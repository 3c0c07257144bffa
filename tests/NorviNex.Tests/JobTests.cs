/*
 * Starts a fresh engine process for each test and drives one job through its pipe, checking
 * replies, events, the engine's log and the duties it writes. Duties are read back by enumerating
 * and polling until a control reaches the expected value, so each check tolerates the loop's
 * timing. Channel and Config build setControlConfig requests from raw JSON text. The expected
 * duties follow from the 30 °C → 20 %, 70 °C → 100 % curve, a rise of 2 % per degree, and from the
 * BIOS duties the machine file gives each control: 40 for C0, 35 for C1 and 30 for Gpu.
 */
using System.Text.Json.Nodes;
using static NorviNex.Tests.EngineProcess;

namespace NorviNex.Tests;

/// <summary>One test a job of the engine, driven over its pipe the way the GUI drives it.</summary>
public class JobTests
{
    /// <summary>A channel on a 30 °C → 20 %, 70 °C → 100 % curve, with no slew and no spin-up.</summary>
    private static string Channel(string control, string source, string extra = "") =>
        $$$"""{"channelId":"{{{control}}}","mix":{"sources":[{"sensorId":"{{{source}}}"}]},"curve":{"points":[{"tempC":30,"pwmPct":20},{"tempC":70,"pwmPct":100}]},"slew":{"tauAttackSec":0,"tauReleaseSec":0},"output":{"minStartPct":0,"spinupTicks":0}{{{extra}}}}""";

    /// <summary>
    /// Triple-dollar raw strings keep the JSON braces literal and splice values in with triple
    /// braces; the loop ticks at 20 Hz unless a test asks otherwise.
    /// </summary>
    private static string Config(string channels, string extra = "") =>
        $$$"""{"cmd":"setControlConfig","config":{"engine":{"tickRateHz":20},"channels":[{{{channels}}}]{{{extra}}}}}""";

    [Fact]
    public void StartsAndServesClientsOneAfterAnother()
    {
        using var engine = new EngineProcess();
        using (var first = new Client())
        {
            Assert.True((bool)first.Send("""{"cmd":"ping"}""")["ok"]!);
            Assert.NotEmpty(first.Send("""{"cmd":"enumerate"}""")["hardware"]!.AsArray());
        }
        // The engine serves one client at a time: the second may connect only after the log shows
        // a second listen, which follows the first client's hang-up.
        engine.WaitListening(2);
        using var second = new Client();
        Assert.True((bool)second.Send("""{"cmd":"ping"}""")["ok"]!);
    }

    [Fact]
    public void EnumerateGivesHardwareWithLiveValuesAndDriverHealth()
    {
        using var engine = new EngineProcess();
        using var client = new Client();
        var reply = client.Send("""{"cmd":"enumerate"}""");
        var sensors = reply["hardware"]!.AsArray().SelectMany(h => h!["sensors"]!.AsArray()).ToList();
        var cpu = sensors.Single(s => (string?)s!["id"] == Cpu)!;
        Assert.Equal("Temperature", (string?)cpu["type"]);
        // Precision 0 compares after rounding to whole degrees; the fan reading and the driver
        // counts come from machine.json.
        Assert.Equal(52, cpu["value"]!.GetValue<double>(), 0);
        Assert.Equal(720, sensors.Single(s => (string?)s!["id"] == "/lpc/nct6798d/fan/0")!["value"]!.GetValue<double>());
        var driver = reply["driver"]!;
        Assert.True((bool)driver["opened"]!);
        Assert.Equal(4, (int)driver["temperatureCount"]!);
        Assert.Equal(3, (int)driver["controllableCount"]!);
        Assert.NotEmpty((string)driver["summary"]!);
    }

    [Fact]
    public void TelemetryIsFilteredAndStopsOnUnsubscribe()
    {
        using var engine = new EngineProcess();
        using var client = new Client();
        // A request for 50 ms is answered with 100 ms, and only the one requested sensor appears
        // in the telemetry.
        Assert.Equal(100, (int)client.Send($$"""{"cmd":"subscribe","intervalMs":50,"sensors":["{{Cpu}}"]}""")["intervalMs"]!);
        var values = client.Event("telemetry")["values"]!.AsObject();
        Assert.Equal(Cpu, Assert.Single(values).Key);
        client.Send("""{"cmd":"unsubscribe"}""");
        // The first pause lets events already in flight arrive before the queue is drained; the
        // second must then pass with nothing new.
        Thread.Sleep(300);
        while (client.Events.TryTake(out _)) { }
        Thread.Sleep(500);
        Assert.Empty(client.Events);
    }

    [Fact]
    public void CurveControlDrivesChannelsFromTheirSources()
    {
        using var engine = new EngineProcess();
        using var client = new Client();
        // Three channels: one on the CPU sensor, one on a virtual sensor taking the larger of two
        // board temperatures, and one on a sensor id that no hardware has. At 2 % per degree above
        // 30 °C, 52 °C gives 20 + 22 × 2 = 64 % and 48 °C gives 20 + 18 × 2 = 56 %.
        var reply = client.Send(Config(string.Join(",",
            Channel(C0, Cpu), Channel(C1, "vs:board"), Channel(Gpu, "/gone/temperature/0", ",\"dropoutFallbackPct\":55")),
            ""","virtualSensors":[{"id":"vs:board","op":"max","inputs":["/lpc/nct6798d/temperature/0","/lpc/nct6798d/temperature/1"]}]"""));
        // channelsOwned lists the configured channels in order, including the one whose source
        // does not exist.
        Assert.Equal(new[] { C0, C1, Gpu }, reply["channelsOwned"]!.AsArray().Select(n => (string?)n));
        Assert.Equal(1, (int)reply["schemaVersion"]!);
        client.WaitValue(C0, 64);   // CPU 52 °C
        client.WaitValue(C1, 56);   // max(36, 48) °C
        client.WaitValue(Gpu, 55);  // no such source: the dropout fallback
        // Changing 52 to 62 in the machine file moves C0 to 20 + 32 × 2 = 84.
        engine.Edit("\"value\": 52", "\"value\": 62");
        client.WaitValue(C0, 84);
        client.Send(Config(Channel(C0, Cpu, ",\"enabled\":false")));
        client.WaitValue(C0, 40);   // back to BIOS
    }

    [Fact]
    public void NewerSchemaOwnsNothingAndReportsFailsafe()
    {
        using var engine = new EngineProcess();
        using var client = new Client();
        client.Send(Config(Channel(C0, Cpu)));
        client.WaitValue(C0, 64);
        // Only schemaVersion 2 differs; the engine then owns nothing, sends a failsafe naming C0
        // as reverted, and C0 falls back to its BIOS 40.
        var reply = client.Send(Config(Channel(C0, Cpu), ",\"schemaVersion\":2"));
        Assert.Empty(reply["channelsOwned"]!.AsArray());
        var failsafe = client.Event("failsafe");
        Assert.Equal("schemaVersion", (string?)failsafe["reason"]);
        Assert.Equal(C0, (string?)Assert.Single(failsafe["reverted"]!.AsArray()));
        client.WaitValue(C0, 40);
    }

    [Fact]
    public void ManualHoldEndsOrIsClearedBackToBios()
    {
        using var engine = new EngineProcess(culture: "de_DE.UTF-8");   // a comma-decimal culture
        using var client = new Client();
        // The duty arrives as a string with a dot decimal, so parsing must not follow the process
        // culture; after the 1000 ms hold, C1 returns to its BIOS 35.
        client.Send($$"""{"cmd":"setManual","control":"{{C1}}","duty":"70.5","holdMs":1000}""");
        client.WaitValue(C1, 70.5);
        client.WaitValue(C1, 35);
        // holdMs 0 keeps the duty until clearManual.
        client.Send($$"""{"cmd":"setManual","control":"{{C1}}","duty":80,"holdMs":0}""");
        client.WaitValue(C1, 80);
        client.Send($$"""{"cmd":"clearManual","control":"{{C1}}"}""");
        client.WaitValue(C1, 35);
    }

    [Fact]
    public void IdentifyRunsOneFanAndStopsTheOthersUntilStopped()
    {
        using var engine = new EngineProcess();
        using var client = new Client();
        // The reply reports a 20 000 ms hold; C0 runs at 100 % while the other two controls stop,
        // and identifyStop returns all three to 40, 35 and 30.
        Assert.Equal(20000, (int)client.Send($$"""{"cmd":"identify","control":"{{C0}}"}""")["holdMs"]!);
        client.WaitValue(C0, 100);
        client.WaitValue(C1, 0);
        client.WaitValue(Gpu, 0);
        client.Send($$"""{"cmd":"identifyStop","control":"{{C0}}"}""");
        client.WaitValue(C0, 40);
        client.WaitValue(C1, 35);
        client.WaitValue(Gpu, 30);
    }

    [Fact]
    public async Task CalibrateSweepsTheFanWithoutTheLoopInTheWay()
    {
        using var engine = new EngineProcess();
        using var client = new Client();
        client.Send(Config(Channel(C0, Cpu)));
        client.WaitValue(C0, 64);
        // Send blocks until its reply, so the sweep runs on another task while this thread pings;
        // two steps give duties 0, 50 and 100.
        var sweep = Task.Run(() => client.Send($$"""{"cmd":"calibrate","control":"{{C0}}","steps":2,"dwellMs":100}"""));
        Thread.Sleep(300);
        Assert.True((bool)client.Send("""{"cmd":"ping"}""")["ok"]!);   // the session reads on during the sweep
        // Shows the ping was answered while the sweep was still running, not after it ended.
        Assert.False(sweep.IsCompleted);
        var result = (await sweep)["result"]!;
        Assert.True((bool)result["drivesFan"]!);
        Assert.Equal(50, (int)result["startDuty"]!);
        Assert.Equal(0, (int)result["stopDuty"]!);
        Assert.Equal(new[] { "0:0", "50:900", "100:1800" },
            result["rpmCurve"]!.AsArray().Select(p => $"{p!["dutyPct"]}:{p["rpm"]}"));
        // Once the sweep ends, the loop takes C0 back to its curve duty.
        client.WaitValue(C0, 64);
        // An unknown control gets a result rather than an error: not controllable and an empty
        // curve.
        var unknown = client.Send("""{"cmd":"calibrate","control":"/gone/control/0","steps":2,"dwellMs":100}""")["result"]!;
        Assert.False((bool)unknown["controllable"]!);
        Assert.Empty(unknown["rpmCurve"]!.AsArray());
    }

    [Fact]
    public void EmergencyRunsOwnedChannelsFullUntilOff()
    {
        using var engine = new EngineProcess();
        using var client = new Client();
        client.Send(Config(Channel(C0, Cpu)));
        client.WaitValue(C0, 64);
        client.Send($$"""{"cmd":"setManual","control":"{{C1}}","duty":20,"holdMs":0}""");
        client.WaitValue(C1, 20);
        // Emergency drives owned and manually held controls to 100 %; turning it off restores the
        // curve's 64 and the manual 20.
        client.Send("""{"cmd":"emergency","on":true}""");
        client.WaitValue(C0, 100);
        client.WaitValue(C1, 100);   // over a manual hold too
        client.Send("""{"cmd":"emergency","on":false}""");
        client.WaitValue(C0, 64);
        client.WaitValue(C1, 20);
    }

    [Fact]
    public void PingReportsLoopAgeAndOwnedControls()
    {
        using var engine = new EngineProcess();
        using var client = new Client();
        client.Send(Config(Channel(C0, Cpu)));
        var ping = client.Send("""{"cmd":"ping"}""");
        // Right after a config, the loop age is already under a second and C0 is the only owned
        // control.
        Assert.InRange((long)ping["loopAgeMs"]!, 0, 1000);
        Assert.Equal(C0, (string?)Assert.Single(ping["controlsOwned"]!.AsArray()));
        Assert.True((bool)ping["driver"]!["opened"]!);
    }

    [Fact]
    public void WatchdogTripsOnHangUpAndOnAStaleLoop()
    {
        using var engine = new EngineProcess();
        using (var client = new Client())
        {
            // With revert on disconnect opted in, leaving the using block closes the pipe, and the
            // engine trips, hands C1 back and logs both.
            var reply = client.Send("""{"cmd":"setWatchdog","staleMs":600,"revertOnDisconnect":true}""");
            Assert.Equal(600, (int)reply["staleMs"]!);
            Assert.True((bool)reply["revertOnDisconnect"]!);
            client.Send($$"""{"cmd":"setManual","control":"{{C1}}","duty":80,"holdMs":0}""");
            client.WaitValue(C1, 80);
        }
        WaitFor(() => engine.Log.Contains("TRIPPED (disconnect)") && engine.Log.Contains("back to BIOS: " + C1), "the disconnect trip");
        // As after any hang-up, the next Client waits for the second listen.
        engine.WaitListening(2);

        using var next = new Client();
        next.WaitValue(C1, 35);
        next.Send("""{"cmd":"setWatchdog","staleMs":600,"revertOnDisconnect":false}""");
        // At 1 Hz a tick comes about every 1000 ms, longer than the 600 ms staleMs, so the loop
        // goes stale and the watchdog reverts C0; disconnect revert was turned off first, and the
        // client stays connected.
        next.Send($$$"""{"cmd":"setControlConfig","config":{"engine":{"tickRateHz":1},"channels":[{{{Channel(C0, Cpu)}}}]}}""");
        var failsafe = next.Event("failsafe");
        Assert.Equal("stale", (string?)failsafe["reason"]);
        Assert.Equal(C0, (string?)Assert.Single(failsafe["reverted"]!.AsArray()));
    }

    [Fact]
    public void ShutdownHandsBackEveryControlAndStops()
    {
        using var engine = new EngineProcess();
        using var client = new Client();
        client.Send(Config(Channel(C0, Cpu)));
        client.WaitValue(C0, 64);
        // The reply arrives before the engine stops; the failsafe event then lists C0, and the
        // process must exit within 8 s and log the hand-back.
        Assert.True((bool)client.Send("""{"cmd":"shutdown"}""")["shuttingDown"]!);
        var failsafe = client.Event("failsafe");
        Assert.Equal("shutdown", (string?)failsafe["reason"]);
        Assert.Contains(C0, failsafe["reverted"]!.AsArray().Select(n => (string?)n));
        Assert.True(engine.Process.WaitForExit(8000));
        Assert.Contains("back to BIOS: " + C0, engine.Log);
    }

    [Fact]
    public void AnotherProgramHoldingAControlRaisesAConflict()
    {
        // Adds heldAt 70 to the entry with BIOS duty 35, which is C1, so a write of 20 meets a
        // reading of 70 and the conflict detail names 70%.
        using var engine = new EngineProcess(text => text.Replace("\"biosDuty\": 35 }", "\"biosDuty\": 35, \"heldAt\": 70 }"));
        using var client = new Client();
        client.Send(Config(""));
        client.Send($$"""{"cmd":"setManual","control":"{{C1}}","duty":20,"holdMs":0}""");
        var conflict = client.Event("conflict");
        Assert.Equal(C1, (string?)conflict["control"]);
        Assert.Contains("70%", (string?)conflict["detail"]);
    }

    [Fact]
    public void BadInputIsAnsweredOrSkippedAndTheSessionGoesOn()
    {
        using var engine = new EngineProcess();
        using var client = new Client();
        // An unknown command is answered with ok false and an error that names it.
        var reply = client.Send("""{"cmd":"nope"}""");
        Assert.False((bool)reply["ok"]!);
        Assert.Contains("nope", (string?)reply["error"]);
        // A non-JSON line carries no id and gets no reply; the engine logs it, and the next ping
        // still works.
        client.WriteLine("not json");
        Assert.True((bool)client.Send("""{"cmd":"ping"}""")["ok"]!);
        Assert.Contains("Bad JSON line", engine.Log);
    }

    [Fact]
    public void ServiceStopHandsBackEveryWrittenControl()
    {
        using var engine = new EngineProcess();
        using var client = new Client(); // stays connected, as the GUI is, while the stop arrives
        client.Send($$"""{"cmd":"setManual","control":"{{C0}}","duty":60,"holdMs":0}""");
        client.WaitValue(C0, 60);
        // SIGTERM through the kill command; the engine must log a stop, exit with code 0 and
        // return C0, which only setManual wrote, to BIOS.
        System.Diagnostics.Process.Start("kill", $"-TERM {engine.Process.Id}")!.WaitForExit();
        Assert.True(engine.Process.WaitForExit(8000));
        Assert.Equal(0, engine.Process.ExitCode);
        Assert.Contains("Shutdown (stop)", engine.Log);
        Assert.Contains("back to BIOS: " + C0, engine.Log);
    }
}
