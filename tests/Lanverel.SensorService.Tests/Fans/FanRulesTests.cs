using Lanverel.SensorService.Diagnostics;
using Lanverel.SensorService.Fans.Calibration;
using Lanverel.SensorService.Fans.Control;
using Lanverel.SensorService.Fans.Pairing;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Lanverel.SensorService.Tests.Fans;

/// <summary>The rules fan control rests on, through the parts the engine calls.</summary>
public sealed class FanRulesTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "lanverel-fans-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    private static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    private static FanChannelConfig Curve(params (double T, int D)[] points) => new()
    {
        ChannelId = "sys/0",
        Mode = FanChannelMode.Curve,
        Points = points.Select(p => new FanCurvePoint(p.T, p.D)).ToArray(),
        TemperatureSmoothingSeconds = 0,
        MaxRampPercentPerSecond = 0,
        MaxRampDownPercentPerSecond = 0,
    };

    [Theory]
    // between points: interpolated; under the floor: the floor; the emergency: full speed
    [InlineData(55.0, 20, false, 50)]
    [InlineData(30.0, 35, false, 35)]
    [InlineData(40.0, 20, true, 100)]
    public void CurveEvaluatesWithFloorAndEmergency(double tempC, int floor, bool emergency, int duty)
    {
        var config = Curve((40, 30), (70, 70));
        var decision = FanCurve.Evaluate(config, new FanCurveState(), tempC, 900, floor, emergency, T0);
        Assert.Equal(duty, decision.DutyPercent);
    }

    [Fact]
    public void StoppedFanGetsAKickThenFullSpeed()
    {
        var config = Curve((40, 30), (70, 70)) with { SpinUpDutyPercent = 60, SpinUpMilliseconds = 1000 };
        var state = new FanCurveState();
        var kick = FanCurve.Evaluate(config, state, 40, 0, 20, false, T0);
        var raise = FanCurve.Evaluate(config, state, 40, 0, 20, false, T0.AddSeconds(2));
        Assert.True(kick.SpinUpActive);
        Assert.Equal(60, kick.DutyPercent);
        Assert.True(raise.RaiseActive);
        Assert.Equal(100, raise.DutyPercent);
        // It turns again: the stall teaches a stop floor above the duty it stopped at.
        FanCurve.Evaluate(config, state, 40, 700, 20, false, T0.AddSeconds(4));
        Assert.True(state.StopFloorPercent >= 35);
    }

    [Fact]
    public void CaseFansTakeTheWarmestCalibratedCaseFloor()
    {
        static FanControlChannel Ch(string id, string label) =>
            new(id, label, "chip", true, 40, 800, false, false, null, null, true, false, null, false, false);
        var channels = new[] { Ch("c/0", "CPU Fan"), Ch("c/1", "System Fan 1"), Ch("c/2", "System Fan 2") };
        var calibrations = new Dictionary<string, FanControlEngine.CalibrationFacts>
        {
            ["c/1"] = new(new FanCalibration { ChannelId = "c/1", HoldDutyPercent = 35, MeasuredUtc = T0 }, null),
        };
        var (floors, source, cpuSide) = FanControlEngine.FloorsFor(channels, calibrations, _ => true, 20);
        Assert.Equal(20, floors["c/0"].Percent);
        Assert.Equal(35, floors["c/2"].Percent);
        Assert.Equal("c/1", source!.ChannelId);
        Assert.Contains("c/0", cpuSide);
    }

    [Theory]
    [InlineData(150, false)]
    [InlineData(60, true)]
    public void ValidatorRefusesADutyOutOfRange(int duty, bool fit)
    {
        var config = new FanControlConfig
        {
            Enabled = true,
            Channels = [new FanChannelConfig { ChannelId = "c/1", Mode = FanChannelMode.Manual, ManualDutyPercent = duty }],
        };
        Assert.Equal(fit, FanControlConfigValidator.ValidateSaid(config) is null);
    }

    [Fact]
    public void PairingRunFindsEachOutputsFanAcrossIndexes()
    {
        // Output 0 drives the fan on tach 1 and output 1 the fan on tach 0; output 2 is a pump.
        var board = new SimulatedFans();
        board.Outputs.Add(new() { Id = "c/0", Label = "Fan #1", TachOf = "c/1", RpmAt = SimulatedFans.CaseFan });
        board.Outputs.Add(new() { Id = "c/1", Label = "Fan #2", TachOf = "c/0", RpmAt = SimulatedFans.CaseFan });
        board.Outputs.Add(new() { Id = "c/2", Label = "Fan #3", TachOf = "c/2", RpmAt = d => 2000 + 7.5 * (d - 40) });
        board.Settle();
        var run = new PairingRun(["c/0", "c/1", "c/2"]);
        var at = T0;
        for (var i = 0; i < 1000 && !run.Finished; i++)
        {
            foreach (var action in run.Step(at, board.Channels()))
            {
                if (action.Kind == PairingActionKind.Raise) board.Write(action.OutputId, PairingRules.RaiseDutyPercent);
                else board.HandBack(action.OutputId);
            }
            board.Advance(PairingRules.Step);
            at += PairingRules.Step;
        }
        Assert.True(run.Finished);
        var tachs = run.Outcomes.ToDictionary(o => o.OutputId, o => o.TachId);
        Assert.Equal("c/1", tachs["c/0"]);
        Assert.Equal("c/0", tachs["c/1"]);
        // The pump barely rises from a fast baseline: its signature says pump.
        var pump = run.Outcomes.Single(o => o.OutputId == "c/2");
        Assert.Equal(PairingOutcomeKind.Paired, pump.Kind);
        var output = new FanPairingOutput
        {
            OutputId = "c/2", Outcome = PairingOutcomeToken.Paired, TachId = pump.TachId,
            BaselineRpm = pump.BaselineRpm, RaisedRpm = pump.RaisedRpm,
        };
        Assert.Equal("signature", PumpSignature.HintFor(output, "Fan #3"));

        // The pair map shows each output the speed of the fan it drives.
        var map = FanPairMap.From(new FanPairingResult
        {
            FinishedUtc = at, RulesVersion = PairingRules.Version,
            Outputs = run.Outcomes.Select(o => new FanPairingOutput
            {
                OutputId = o.OutputId, Outcome = PairingOutcomeToken.Of(o.Kind), TachId = o.TachId,
                BaselineRpm = o.BaselineRpm, RaisedRpm = o.RaisedRpm,
            }).ToArray(),
        });
        var raw = board.Channels();
        var shown = map.Apply(raw);
        Assert.Equal(raw.Single(c => c.ChannelId == "c/1").Rpm, shown.Single(c => c.ChannelId == "c/0").Rpm);
    }

    [Fact]
    public void CalibrationWalksDownToWhereTheFanStops()
    {
        var board = new SimulatedFans();
        board.Outputs.Add(new()
        {
            Id = "c/1", Label = "Fan #2", TachOf = "c/1", RpmAt = SimulatedFans.CaseFan,
            StopDuty = 30, StartDuty = 40,
        });
        board.Settle();
        var machine = new FanPairingMachine { BoardVendor = "V", BoardModel = "M", BiosVersion = "1", Chips = ["NCT6799D"] };
        var run = new CalibrationRun("c/1", "c/1", 20, machine);
        var at = T0;
        for (var i = 0; i < 4000 && !run.Finished && !run.Aborted; i++)
        {
            foreach (var action in run.Step(at, board.Channels()[0]))
            {
                if (action.Kind == CalibrationActionKind.Write) board.Write("c/1", action.DutyPercent);
                else board.HandBack("c/1");
            }
            board.Advance(PairingRules.Step);
            at += PairingRules.Step;
        }
        Assert.True(run.Finished, run.AbortReason);
        var result = run.Result!;
        Assert.Equal(30, result.HoldDutyPercent);
        Assert.Equal(29, result.StopDutyPercent);
        Assert.True(result.StartDutyPercent >= 40);
        Assert.Equal(30, result.FloorFor(20));
        Assert.True(result.Machine!.Matches(machine));
    }

    [Fact]
    public void StoresKeepWhatWasSaved()
    {
        var store = new FanControlStore(NullLogger.Instance, _dir, _ => true, _ => false);
        var config = new FanControlConfig { Enabled = true, Channels = [new FanChannelConfig { ChannelId = "sys/0", Mode = FanChannelMode.Curve, Points = [new(40, 30), new(70, 70)] }] };
        var before = store.SettingsGeneration;
        store.SaveSettings(config);
        Assert.Equal(before + 1, store.SettingsGeneration);
        var reader = new FanControlStore(NullLogger.Instance, _dir, _ => true, _ => false);
        var read = reader.Load();
        Assert.Null(reader.LoadProblem);
        Assert.True(read.Enabled);
        Assert.Equal(FanChannelMode.Curve, read.Channels.Single().Mode);
        Assert.Equal(70, read.Channels.Single().Points[1].DutyPercent);

        var machine = new FanPairingMachine { BoardVendor = "V", BoardModel = "M", BiosVersion = "1", Chips = ["NCT6799D"] };
        var pairing = new PairingStore(NullLogger.Instance, _dir, _ => true);
        var first = new FanPairingResult { FinishedUtc = T0, RulesVersion = 5, Outputs = [new() { OutputId = "c/0", Outcome = "paired", TachId = "c/0" }] };
        var second = first with { FinishedUtc = T0.AddHours(1) };
        pairing.SaveResult(machine, first);
        pairing.SaveResult(machine, second);
        pairing.SaveStopFloor(machine, "c/0", 30);
        var reread = new PairingStore(NullLogger.Instance, _dir, _ => true);
        Assert.Equal(second.FinishedUtc, reread.For(machine).Result!.FinishedUtc);
        Assert.Equal(30, reread.For(machine).StopFloors["c/0"]);
        Assert.Equal("machine_changed", reread.For(machine with { BiosVersion = "2" }).Stale);
        Assert.False(reread.RevertResult(machine, first.FinishedUtc, T0).Ok);
        Assert.True(reread.RevertResult(machine, second.FinishedUtc, T0).Ok);
        Assert.Equal(first.FinishedUtc, reread.For(machine).Result!.FinishedUtc);

        store.Delete();
        Assert.False(File.Exists(store.FilePath));
    }

    [Fact]
    public void BrakeStandsAfterTwoSelfRestartsAndLiftsAfterADay()
    {
        var path = Path.Combine(_dir, "brake.json");
        var brake = new FanControlBrake(NullLogger.Instance, path);
        Assert.False(brake.RecordSelfRestart(T0));
        Assert.True(brake.RecordSelfRestart(T0.AddMinutes(3)));
        var restarted = new FanControlBrake(NullLogger.Instance, path);
        Assert.Equal(((DateTime?)T0.AddMinutes(3), false), restarted.AtStart(T0.AddMinutes(4)));
        Assert.Equal(((DateTime?)T0.AddMinutes(3), true), restarted.AtStart(T0.AddDays(2)));
        Assert.Null(new FanControlBrake(NullLogger.Instance, path).Since);
    }

    [Fact]
    public void ResumeIsSeenWhenTheClocksPart()
    {
        var detector = new ResumeDetector();
        Assert.False(detector.Observe(1_000, 1_000));
        Assert.False(detector.Observe(3_000, 3_000));
        Assert.True(detector.Observe(65_000, 5_000));
        Assert.Equal((5_000L, 65_000L), detector.SleepThisTick);
        var sleep = new SleepAttribution();
        sleep.NoteSleep(5_000, 65_000);
        Assert.True(sleep.EndedBySleep("window_gone", 0, 66_000));
        Assert.False(sleep.EndedBySleep("write_refused", 0, 66_000));
    }
}
