/*
 * Exercises the fan-control rules the engine relies on: curve evaluation, case floors, config
 * validation, pairing and calibration runs against the provider's board, pump hints, saved
 * settings and pairings, the restart brake, and sleep detection. The board-driven tests apply each
 * step's actions themselves and advance a fixed clock by PairingRules.Step, so no real waiting
 * happens. Store tests write into a folder for each test, which Dispose removes.
 */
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
    /// <summary>
    /// A GUID-named temp folder for each test instance, so saved files never mix between tests.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "lanverel-fans-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>
    /// A fixed UTC instant, so every time-based expectation is repeatable.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Smoothing and both ramp limits are zero, so the expected duties below can be the curve
    /// values themselves.
    /// </summary>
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
        // Between (40,30) and (70,70), 55 °C is half way: 30 + 0.5 × 40 = 50. At 30 °C the curve
        // gives 30, which is lifted to the floor of 35. An emergency gives 100 whatever the
        // temperature.
        var config = Curve((40, 30), (70, 70));
        var decision = FanCurve.Evaluate(config, new FanCurveState(), tempC, 900, floor, emergency, T0);
        Assert.Equal(duty, decision.DutyPercent);
    }

    [Fact]
    public void StoppedFanGetsAKickThenFullSpeed()
    {
        var config = Curve((40, 30), (70, 70)) with { SpinUpDutyPercent = 60, SpinUpMilliseconds = 1000 };
        var state = new FanCurveState();
        // A reading of 0 at T0 gets the 60 % kick; two seconds later, past the 1000 ms kick, the
        // fan still reads 0 and is driven at 100.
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
        // Only the id and label differ between the three channels; every other field is the same.
        static FanControlChannel Ch(string id, string label) =>
            new(id, label, "chip", true, 40, 800, false, false, null, null, true, false, null, false, false);
        var channels = new[] { Ch("c/0", "CPU Fan"), Ch("c/1", "System Fan 1"), Ch("c/2", "System Fan 2") };
        var calibrations = new Dictionary<string, FanControlEngine.CalibrationFacts>
        {
            ["c/1"] = new(new FanCalibration { ChannelId = "c/1", HoldDutyPercent = 35, MeasuredUtc = T0 }, null),
        };
        // Only c/1 has a calibration, with a hold of 35. The uncalibrated case fan c/2 takes that
        // 35 and names c/1 as its source. The CPU fan keeps the default 20 and is listed on the
        // CPU side.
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
        // ValidateSaid returns null for a valid config: 60 % passes and 150 % does not.
        Assert.Equal(fit, FanControlConfigValidator.ValidateSaid(config) is null);
    }

    [Fact]
    public void PairingRunFindsEachOutputsFanAcrossIndexes()
    {
        // The stand-in machine's board: output 2 drives the fan on tach 3 and output 3 the fan on
        // tach 2; output 4 is a pump the board already runs at full speed.
        using var board = new LhmSnapshotProvider(NullLogger<LhmSnapshotProvider>.Instance);
        // Only outputs that are both controllable and on the board take part in pairing.
        var outputs = board.EnumerateChannels().Where(c => c.Controllable && c.OnBoard).Select(c => c.ChannelId).ToArray();
        var run = new PairingRun(outputs);
        var at = T0;
        // The 2000-step cap ends a run that never finishes, so the assert below reports its abort
        // reason instead of hanging.
        for (var i = 0; i < 2000 && !run.Finished && !run.Aborted; i++)
        {
            foreach (var action in run.Step(at, board.EnumerateChannels(true)))
            {
                // A Raise action drives the output at PairingRules.RaiseDutyPercent with reassert
                // set; any other action hands the output back to automatic control.
                var written = action.Kind == PairingActionKind.Raise
                    ? board.SetDuty(action.OutputId, PairingRules.RaiseDutyPercent, true)
                    : board.RestoreAuto(action.OutputId);
                Assert.True(written.Ok, written.FailureReason);
            }
            at += PairingRules.Step;
        }
        Assert.True(run.Finished, run.AbortReason);
        var outcomes = run.Outcomes.ToDictionary(o => o.OutputId);
        // Output 0 drives its own tach, outputs 2 and 3 are crossed, and output 4 is reported as
        // already near full.
        Assert.Equal("/lpc/it8688e/0/0", outcomes["/lpc/it8688e/0/0"].TachId);
        Assert.Equal("/lpc/it8688e/0/3", outcomes["/lpc/it8688e/0/2"].TachId);
        Assert.Equal("/lpc/it8688e/0/2", outcomes["/lpc/it8688e/0/3"].TachId);
        Assert.Equal(PairingOutcomeKind.AlreadyNearFull, outcomes["/lpc/it8688e/0/4"].Kind);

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
        var raw = board.EnumerateChannels(false);
        // Apply shows each output with the reading of the tach it was paired to, so output 2
        // carries tach 3's rpm.
        var shown = map.Apply(raw);
        Assert.Equal(raw.Single(c => c.ChannelId == "/lpc/it8688e/0/3").Rpm, shown.Single(c => c.ChannelId == "/lpc/it8688e/0/2").Rpm);
    }

    [Fact]
    public void PairingRunRaisesAnOutputAfterAReadingGoesQuiet()
    {
        // Controllable channels get a duty of 40 and the others none.
        static FanControlChannel Channel(string id, bool controllable, int? rpm) =>
            new(id, id, "chip", controllable, controllable ? 40 : null, rpm, false, null, null, null, true, false, null, false, false);
        var run = new PairingRun(["o/0"]);
        var at = T0;
        var raised = false;
        // The second reading answers twice, then reads nothing for the rest of the run.
        for (var i = 0; i < 80 && !raised; i++, at += PairingRules.Step)
        {
            // o/1 reads 800 on the first two steps and nothing afterwards; the run must still
            // raise o/0 within 80 steps.
            var actions = run.Step(at, [Channel("o/0", true, 1000), Channel("o/1", false, i < 2 ? 800 : null)]);
            raised = actions.Any(a => a.Kind == PairingActionKind.Raise && a.OutputId == "o/0");
        }
        Assert.True(raised, run.AbortReason);
    }

    [Theory]
    // a pump barely rises from a fast baseline; a case fan nearly doubles; the board's name alone
    [InlineData(2000, 2300, "Fan #5", "signature")]
    [InlineData(820, 1536, "Fan #1", null)]
    [InlineData(820, 1536, "PUMP", "board_name")]
    public void PumpIsToldBySignatureOrName(int baseline, int raised, string label, string? hint)
    {
        var output = new FanPairingOutput
        {
            OutputId = "c/2", Outcome = PairingOutcomeToken.Paired, TachId = "c/2",
            BaselineRpm = baseline, RaisedRpm = raised,
        };
        // A rise from 2000 to 2300 is 15 % from a fast baseline and is hinted as a pump by its
        // signature. A rise from 820 to 1536 nearly doubles and gets no hint, unless the label
        // itself says PUMP.
        Assert.Equal(hint, PumpSignature.HintFor(output, label));
    }

    [Fact]
    public void CalibrationWalksDownToWhereTheFanStops()
    {
        // Fan #2 of the stand-in machine stops under 25 %.
        const string id = "/lpc/it8688e/0/1";
        using var board = new LhmSnapshotProvider(NullLogger<LhmSnapshotProvider>.Instance);
        var machine = FanPairingMachine.Of(board.DescribeMachine());
        var run = new CalibrationRun(id, id, 20, machine);
        var at = T0;
        for (var i = 0; i < 4000 && !run.Finished && !run.Aborted; i++)
        {
            // Each step sees only this channel's fresh reading; Write actions set the duty they
            // carry, and any other action restores automatic control.
            foreach (var action in run.Step(at, board.EnumerateChannels(true).Single(c => c.ChannelId == id)))
            {
                var written = action.Kind == CalibrationActionKind.Write
                    ? board.SetDuty(id, action.DutyPercent, true)
                    : board.RestoreAuto(id);
                Assert.True(written.Ok, written.FailureReason);
            }
            at += PairingRules.Step;
        }
        Assert.True(run.Finished, run.AbortReason);
        var result = run.Result!;
        // The fan holds at 25 % and stops at 24 %, so 25 is both the hold and the start duty, and
        // a floor of 20 is raised to 25.
        Assert.Equal(25, result.HoldDutyPercent);
        Assert.Equal(24, result.StopDutyPercent);
        Assert.Equal(25, result.StartDutyPercent);
        Assert.Equal(25, result.FloorFor(20));
        // The result records the machine it was measured on, and that record matches the machine
        // the run was built with.
        Assert.True(result.Machine!.Matches(machine));
    }

    [Fact]
    public void StoresKeepWhatWasSaved()
    {
        var store = new FanControlStore(NullLogger.Instance, _dir, _ => true, _ => false);
        var config = new FanControlConfig { Enabled = true, Channels = [new FanChannelConfig { ChannelId = "sys/0", Mode = FanChannelMode.Curve, Points = [new(40, 30), new(70, 70)],
            TempSource = FanTempSource.Sensors, SourceIds = ["cpu.0.package.temperature"] }] };
        var before = store.SettingsGeneration;
        // Each save raises SettingsGeneration by exactly one.
        store.SaveSettings(config);
        Assert.Equal(before + 1, store.SettingsGeneration);
        // The stored numbers stay those of the first release: Curve 2, a sensors source 1.
        Assert.Contains("\"tempSource\": 1,", File.ReadAllText(store.FilePath));
        Assert.Contains("\"mode\": 2,", File.ReadAllText(store.FilePath));
        // A second store on the same folder reads the file back with no load problem.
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
        // Two results are saved for the same machine; the later save becomes the current one.
        pairing.SaveResult(machine, second);
        pairing.SaveStopFloor(machine, "c/0", 30);
        var reread = new PairingStore(NullLogger.Instance, _dir, _ => true);
        Assert.Equal(second.FinishedUtc, reread.For(machine).Result!.FinishedUtc);
        Assert.Equal(30, reread.For(machine).StopFloors["c/0"]);
        // A different BIOS version marks the kept pairing as stale, with the reason
        // machine_changed.
        Assert.Equal("machine_changed", reread.For(machine with { BiosVersion = "2" }).Stale);
        // Reverting with the first result's finish time is refused; with the current result's time
        // it succeeds, and the earlier result is current again.
        Assert.False(reread.RevertResult(machine, first.FinishedUtc, T0).Ok);
        Assert.True(reread.RevertResult(machine, second.FinishedUtc, T0).Ok);
        Assert.Equal(first.FinishedUtc, reread.For(machine).Result!.FinishedUtc);

        // Delete removes the settings file itself.
        store.Delete();
        Assert.False(File.Exists(store.FilePath));
    }

    [Fact]
    public void BrakeStandsAfterTwoSelfRestartsAndLiftsAfterADay()
    {
        var path = Path.Combine(_dir, "brake.json");
        var brake = new FanControlBrake(NullLogger.Instance, path);
        // The first self-restart does not set the brake; a second one three minutes later does.
        Assert.False(brake.RecordSelfRestart(T0));
        Assert.True(brake.RecordSelfRestart(T0.AddMinutes(3)));
        var restarted = new FanControlBrake(NullLogger.Instance, path);
        // A new instance reads the brake from the file: a minute later it still stands, and two
        // days on it reports lifted. After that, another instance sees no brake at all.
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
        // The two clocks move together until the third call, where one jumps 62000 ms and the
        // other only 2000, so a resume is reported with the sleep placed from 5000 to 65000.
        Assert.True(detector.Observe(65_000, 5_000));
        Assert.Equal((5_000L, 65_000L), detector.SleepThisTick);
        var sleep = new SleepAttribution();
        sleep.NoteSleep(5_000, 65_000);
        // A noted sleep covering the end is blamed only for some end reasons: window_gone counts
        // and write_refused does not.
        Assert.True(sleep.EndedBySleep("window_gone", 0, 66_000));
        Assert.False(sleep.EndedBySleep("write_refused", 0, 66_000));
    }
}
