/*
 * Checks the engine's rules in process, without the pipe: curve lookup, slew, output gating and
 * the emergency latch in Breeze, mixing and dropout, sensor freshness, virtual sensors, fight
 * detection and suspect lookup, calibration sweeps, and the watchdog. Tests feed hand-made
 * readings and clock values, so each expected number can be traced by hand, most of them from the
 * 30 °C → 20 %, 70 °C → 100 % curve that Channel builds.
 */
using System.Collections.Concurrent;

namespace NorviNex.Tests;

/// <summary>The rules that the jobs rest on: Breeze, freshness, virtual sensors, fights, calibration, the watchdog.</summary>
public class RuleTests
{
    /// <summary>A channel on a 30 °C → 20 %, 70 °C → 100 % curve, with no slew, floor or spin-up.</summary>
    private static ChannelConfig Channel() => new()
    {
        Mix = new MixConfig { Sources = { new MixSource { SensorId = "a" } } },
        Curve = new CurveConfig { Points = { new CurvePoint { TempC = 30, PwmPct = 20 }, new CurvePoint { TempC = 70, PwmPct = 100 } } },
        Slew = new SlewConfig { TauAttackSec = 0, TauReleaseSec = 0 },
        Output = new OutputConfig { MinStartPct = 0, SpinupTicks = 0 },
    };

    /// <summary>
    /// Runs one 0.25 s Breeze tick on a single reading, fresh unless told otherwise; the state
    /// carries over between calls.
    /// </summary>
    private static double Tick(ChannelConfig ch, BreezeState st, double tempC, bool fresh = true) =>
        Breeze.Tick(new BreezeInput { Channel = ch, Sources = new[] { new SensorReading(tempC, fresh) }, Dt = 0.25 }, st);

    [Fact]
    public void CurveInterpolatesClampsAndStepsHoldTheLowerPoint()
    {
        var curve = Channel().Curve;
        // 50 °C lies halfway between the points, so 20 + 0.5 × 80 = 60; outside the curve the duty
        // clamps to the end points, and steps keep the lower point's 20.
        Assert.Equal(60, Breeze.LookupCurve(curve, 50), 6);
        Assert.Equal(20, Breeze.LookupCurve(curve, 10));
        Assert.Equal(100, Breeze.LookupCurve(curve, 90));
        curve.Type = "steps";
        Assert.Equal(20, Breeze.LookupCurve(curve, 50));
    }

    [Fact]
    public void SlewLimitsRiseAndFallByRateOrTau()
    {
        var rate = new SlewConfig { Mode = "rate", UpRatePctPerSec = 10, DownRatePctPerSec = 4 };
        // Arguments run target, then current: 10 %/s over 0.5 s lets 50 rise to 55, 4 %/s lets it
        // fall to 48, and a target within one step, 51, is reached at once.
        Assert.Equal(55, Breeze.Slew(rate, 100, 50, 0.5));
        Assert.Equal(48, Breeze.Slew(rate, 0, 50, 0.5));
        Assert.Equal(51, Breeze.Slew(rate, 51, 50, 0.5));
        var tau = new SlewConfig { TauAttackSec = 1 };
        // With dt and tau both 1, the output covers 1 − e^(−1) of the gap of 100; an alphaAttack
        // of 0.5 replaces that factor and gives 50.
        Assert.Equal(100 * (1 - Math.Exp(-1)), Breeze.Slew(tau, 100, 0, 1), 6);
        Assert.Equal(50, Breeze.Slew(tau, 100, 0, 1, alphaAttack: 0.5), 6);
    }

    [Fact]
    public void GateStopsBelowTheStopEdgeAndBoostsASpinUp()
    {
        var ch = Channel();
        ch.Output = new OutputConfig { StopPct = 15, MinStartPct = 25, SpinupBoostPct = 50, SpinupTicks = 2 };
        var st = new BreezeState();
        // 10 % is under the 15 % stop edge, so the output is 0 and the state marks the fan as
        // stopped.
        Assert.Equal(0, Breeze.GateOutput(ch, 10, st, dropout: false));
        Assert.False(st.Running);
        // From stop, 30 % is boosted to 50 % for the two spin-up ticks and then passes as 30; a
        // later 20 % lies above the stop edge but under the 25 % start minimum, so it comes out as
        // 25.
        Assert.Equal(new[] { 50.0, 50, 30, 25 },
            new[] { 30.0, 30, 30, 20 }.Select(pwm => Breeze.GateOutput(ch, pwm, st, dropout: false)));
        var capped = new BreezeInput { Channel = ch, Sources = new[] { new SensorReading(30, true) }, Dt = 0.25, NoiseBudgetCeilingPct = 90 };
        var spin = new BreezeState();
        // The curve's 20 % at 30 °C under a 90 % ceiling still gets two boosted ticks and then 25.
        Assert.Equal(new[] { 50.0, 50, 25 }, Enumerable.Range(0, 3).Select(_ => Breeze.Tick(capped, spin)));   // a ceiling gates once a tick
        ch.Output.StopPct = 30;
        ch.Gust = new GustConfig { Enabled = true };
        Assert.Equal(0, Tick(ch, new BreezeState(), 20));   // the curve's 20 % is under the stop edge, gust or not
    }

    [Fact]
    public void EmergencyLatchesUntilTheClearHysteresis()
    {
        var ch = Channel();
        ch.Emergency = new EmergencyConfig { TempC = 60, PwmPct = 95, ClearHystC = 5 };
        var st = new BreezeState();
        // 50 °C is under the 60 °C trigger, so the plain curve gives 60. At 60 the 95 % latches
        // and holds at 57; at 55 = 60 − 5 it clears, and the curve gives 20 + 25 × 2 = 70.
        Assert.Equal(60, Tick(ch, st, 50), 6);
        Assert.Equal(95, Tick(ch, st, 60));
        Assert.Equal(95, Tick(ch, st, 57));
        Assert.Equal(70, Tick(ch, st, 55), 6);
    }

    [Fact]
    public void DropoutFallsBackAndTheMixSkipsStaleSources()
    {
        var ch = Channel();
        ch.DropoutFallbackPct = 45;
        // A single stale source counts as a dropout and yields the 45 % fallback.
        Assert.Equal(45, Tick(ch, new BreezeState(), 50, fresh: false));

        ch.Mix = new MixConfig
        {
            Op = "weighted",
            Sources = { new MixSource { Weight = 1 }, new MixSource { Weight = 3, OffsetC = 10 }, new MixSource { Weight = 5 } },
        };
        // The weighted mix skips the stale 99: (1 × 40 + 3 × (60 + 10)) / 4 = 62.5; min picks 40
        // over the offset 70.
        var readings = new[] { new SensorReading(40, true), new SensorReading(60, true), new SensorReading(99, false) };
        Assert.True(Breeze.ComputeMix(ch, readings, out var mixed));
        Assert.Equal(62.5, mixed, 6);
        ch.Mix.Op = "min";
        Assert.True(Breeze.ComputeMix(ch, readings, out mixed));
        Assert.Equal(40, mixed);
    }

    [Fact]
    public void FreshnessNeedsARecentRefreshAndMovingContent()
    {
        var f = new FreshnessTracker();
        // With 2000 as the limit, an unknown sensor is not fresh; updated at 1000, it is fresh at
        // 2500 (1500 ms old) and not at 3500 (2500 ms old); a NaN value counts as not present.
        Assert.False(f.Evaluate("hw", 40, 2000, 0).Fresh);
        f.MarkUpdate("hw", true, 1000);
        Assert.True(f.Evaluate("hw", 40, 2000, 2500).Fresh);
        Assert.False(f.Evaluate("hw", 40, 2000, 3500).Fresh);
        Assert.False(f.Evaluate("hw", double.NaN, 2000, 1500).Present);

        // A judgeable signature that stays 1 from 1000 to 32 000 leaves the sensor not fresh
        // despite a new update; a changed signature restores it, and a non-judgeable one is judged
        // by its updates alone.
        f.ObserveContent("hw", 1, judgeable: true, 1000);
        f.MarkUpdate("hw", true, 32_000);
        Assert.False(f.Evaluate("hw", 40, 2000, 32_000).Fresh);
        f.ObserveContent("hw", 2, judgeable: true, 32_000);
        Assert.True(f.Evaluate("hw", 40, 2000, 32_000).Fresh);
        f.ObserveContent("still", 1, judgeable: false, 0);
        f.MarkUpdate("still", true, 40_000);
        Assert.True(f.Evaluate("still", 40, 2000, 40_000).Fresh);

        // 40.0 and 40.5 must give different signatures.
        ContentSignature a = default, b = default;
        a.Add(40.0);
        b.Add(40.5);
        Assert.NotEqual(a.Value, b.Value);
    }

    [Fact]
    public void VirtualSensorsCombineTheirSourcesAndCarryStaleMissingAndInvalid()
    {
        static FreshValue Read(string id, int staleAfterMs) => id switch
        {
            "a" => new FreshValue(40, true, true),
            "b" => new FreshValue(70, true, true),
            "old" => new FreshValue(90, false, true),
            _ => FreshValue.Missing,
        };
        var set = LogicalSet.Compile(new List<VirtualSensor>
        {
            new() { Id = "vs:avg", Op = "avg", Inputs = { "a", "b" } },
            new() { Id = "vs:delta", Op = "delta", Inputs = { "b", "a" } },
            new() { Id = "vs:nested", Inputs = { "vs:avg", "a" } },
            new() { Id = "vs:stale", Inputs = { "a", "old" } },
            new() { Id = "vs:missing", Inputs = { "a", "gone" } },
            new() { Id = "vs:x", Inputs = { "vs:y" } },
            new() { Id = "vs:y", Inputs = { "vs:x" } },
            new() { Id = "no prefix", Inputs = { "a" } },
        });
        // avg(40, 70) = 55 and delta b − a = 30. With no op, nested gives 55 from 55 and 40, and
        // stale gives 90 from 40 and a stale 90, keeping the Stale state. A missing input makes
        // the result missing, x and y feed each other and are invalid as a cycle, and an id
        // without the vs: prefix is badId.
        var r = set.Evaluate(Read, 0);
        Assert.Equal((LogicalState.Ok, 55.0), (r["vs:avg"].State, r["vs:avg"].Value));
        Assert.Equal(30, r["vs:delta"].Value);
        Assert.Equal(55, r["vs:nested"].Value);
        Assert.Equal((LogicalState.Stale, 90.0), (r["vs:stale"].State, r["vs:stale"].Value));
        Assert.Equal(FreshValue.Missing, r["vs:missing"].ToFresh());
        Assert.Equal((LogicalState.Invalid, "cycle"), (r["vs:x"].State, r["vs:x"].Why));
        Assert.Equal("badId", r["no prefix"].Why);
    }

    [Fact]
    public void AFightStartsOnAFullWindowAndClearsAfterAgreement()
    {
        var w = new FightWindow();
        // MinOutSamples − 1 readings of 70 against a command of 20 start nothing; the next one
        // fills the window and starts a fight.
        for (int i = 0; i < FightLogic.MinOutSamples - 1; i++)
            Assert.Equal(FightTransition.None, FightLogic.Step(w, 20, 70, i, 1));
        Assert.Equal(FightTransition.Started, FightLogic.Step(w, 20, 70, 11, 1));
        // Agreement from 100 ms on clears the fight only at 5100, 5000 ms later; 22 against 20
        // counts as agreeing.
        Assert.Equal(FightTransition.None, FightLogic.Step(w, 20, 20, 100, 1));
        Assert.Equal(FightTransition.None, FightLogic.Step(w, 20, 22, 5_099, 1));
        Assert.Equal(FightTransition.Cleared, FightLogic.Step(w, 20, 22, 5_100, 1));
        Assert.False(FightLogic.IsOut(120, 95));

        // Of four running table entries, two are suspects for the GPU control and one for the
        // board control.
        var running = new[] { "OpenRGB", "iCUE", "MSIAfterburner", "FanControl" }
            .Select(n => Conflictors.Table.First(e => e.Name == n)).ToList();
        Assert.Equal(new[] { "FanControl", "MSIAfterburner" }, Conflictors.SuspectsFor("/gpu-nvidia/0/control/0", running));
        Assert.Equal(new[] { "FanControl" }, Conflictors.SuspectsFor("/lpc/nct6798d/control/0", running));
    }

    [Fact]
    public void CalibrationFindsStartAndStopDutiesOfAFanWithHysteresis()
    {
        int duty = 0;
        bool spinning = false, released = false;
        // This fan starts from rest at 40 %, keeps turning down to 20 %, and gives 15 rpm per
        // percent while it turns.
        var target = new SweepTarget
        {
            Id = "c",
            Set = d => duty = d,
            Release = () => released = true,
            Rpm = () => (spinning = duty >= (spinning ? 20 : 40)) ? duty * 15 : 0,
        };
        // Ten steps of 10 % with no dwell find a start at 40 and a stop at 10, the step where the
        // turning fan halts; at 30 %, 450 = 30 × 15 is a reading the fan gives only while
        // spinning, and Release must be called at the end.
        var r = CalibrationBatch.Run(new[] { target }, 10, 0, () => { }, (_, _) => false, CancellationToken.None)["c"];
        Assert.True(r.DrivesFan);
        Assert.Equal(40, r.StartDuty);
        Assert.Equal(10, r.StopDuty);
        Assert.Equal(450, r.RpmCurve.Single(p => p.DutyPct == 30).Rpm);
        Assert.True(released);
    }

    [Fact]
    public void WatchdogTripsOnceOnAStaleLoopAndOnAHangUpOnlyWhenOptedIn()
    {
        // The watchdog reads age on its own thread, so both sides go through Interlocked.
        long age = 0;
        var trips = new ConcurrentQueue<string>();
        using var hal = new Hal();
        using var watchdog = new Watchdog(hal, () => Interlocked.Read(ref age), (reason, _) => trips.Enqueue(reason));
        watchdog.Configure(1000, false);
        watchdog.Start();
        // At age 0 under the 1000 ms limit nothing trips; at 5000 it trips once and does not
        // repeat while the loop stays stale.
        Thread.Sleep(400);
        Assert.Empty(trips);
        Interlocked.Exchange(ref age, 5000);
        EngineProcess.WaitFor(() => trips.Count == 1, "the stale trip");
        Thread.Sleep(600);
        Assert.Equal(new[] { "stale" }, trips);

        Interlocked.Exchange(ref age, 0);
        // A hang-up with revert off trips nothing, but opting in afterwards trips on that earlier
        // hang-up.
        watchdog.SetConnected(true);
        watchdog.SetConnected(false);
        Thread.Sleep(400);
        Assert.Single(trips);
        watchdog.Configure(1000, true);
        EngineProcess.WaitFor(() => trips.Count == 2, "the disconnect trip");
        Assert.Equal("disconnect", trips.Last());
    }
}
