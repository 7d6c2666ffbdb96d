/*
 * Tests the check engine running a plan through its phases with a counting CPU load and shortened
 * timings, and the summary statistics built from recorded samples. Nothing samples on its own in
 * these tests, so WaitFor runs the sampler by hand, one pass per loop, before each status read.
 */
using Lanverel.SensorService.Checks;
using Lanverel.SensorService.Sampling;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Lanverel.SensorService.Tests.Alerts;

public sealed class ChecksTests
{
    /// <summary>
    /// Counts calls so the test can see that the engine started the load once and disposed it once.
    /// </summary>
    private sealed class CountingLoad : ICpuLoad
    {
        public int Started, Disposed;
        public void Start() => Started++;
        public void Dispose() => Disposed++;
    }

    private static async Task<CheckStatusResult> WaitFor(CheckEngine engine, Func<CheckStatusResult, bool> done, SensorSampler sampler)
    {
        // Bounded by the wall clock, not by a count of passes, so a loaded machine only makes it slower.
        for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until;)
        {
            // Sampling before reading the status gives the running phase fresh readings on every
            // loop.
            sampler.SamplePass(TimeSpan.FromMilliseconds(10));
            var status = engine.Status();
            if (done(status)) return status;
            await Task.Delay(10);
        }
        throw new TimeoutException("the check did not get there");
    }

    [Fact]
    public async Task A_check_runs_its_phases_takes_the_GPU_mark_and_ends_on_cancel()
    {
        var sampler = new SensorSampler(new MockSnapshotProvider(), new ClientPresence(), NullLogger<SensorSampler>.Instance);
        var gate = new CpuLoadGate();
        var load = new CountingLoad();
        // One plan second lasts 100 ms and there is no cooldown; with 5 seconds per phase and 10
        // for gpu, the four phases take 25 plan seconds, about 2.5 s, plus the wait for the GPU
        // marks.
        var timings = CheckTimings.Default with { PlanSecond = TimeSpan.FromMilliseconds(100), Cooldown = TimeSpan.Zero };
        var plan = CheckPlan.For(3)!.Select(p => p with { Seconds = p.Phase == "gpu" ? 10 : 5 }).ToArray();
        using var engine = new CheckEngine(NullLogger<CheckEngine>.Instance, sampler, new ClientPresence(), gate,
            () => load, m => m == 3 ? plan : null, timings);

        Assert.Equal("idle", engine.Status().State);
        // The plan factory only has a plan for length 3, so length 4 is refused with "bad_length";
        // a second start while running gives "busy".
        Assert.Equal("bad_length", engine.Start(4).Code);
        Assert.True(engine.Start(3).Ok);
        Assert.Equal("busy", engine.Start(3).Code);
        // An "end" mark is refused before any "begin" has been accepted.
        Assert.False(engine.MarkGpu("end").Ok);

        await WaitFor(engine, s => s.AwaitingGpu, sampler);
        // "begin" is sent only once the engine reports it is awaiting the GPU.
        Assert.True(engine.MarkGpu("begin").Ok);
        await WaitFor(engine, s => s.Phase == "gpu" && !s.AwaitingGpu, sampler);
        Assert.True(engine.MarkGpu("end").Ok);
        var done = await WaitFor(engine, s => s.State != "running", sampler);

        Assert.Equal("finished", done.State);
        Assert.Equal(new[] { "idle", "cpu", "gpu", "recovery" }, done.Result!.Phases.Select(p => p.Phase));
        var cpu = done.Result.Phases[1].Readings.Single(r => r.Id == "cpu.0.package.temperature");
        Assert.True(cpu.Samples > 0);
        Assert.Equal(42f, cpu.Typical);
        Assert.Equal((1, 1), (load.Started, load.Disposed));
        // After the run the CPU load gate is free again; Exit releases it so later runs can enter.
        Assert.True(gate.TryEnter());
        gate.Exit();

        Assert.True(engine.Start(3).Ok);
        var cancelled = await engine.CancelAsync();
        Assert.Equal("cancelled", cancelled.State);
        Assert.Equal("cancelled", cancelled.EndReason);
    }

    [Fact]
    public void The_summary_gives_first_highest_last_median_and_checkpoints_and_says_why_nothing_was_read()
    {
        var samples = new List<CheckSample>();
        // Values cycle 40 to 46 over t = 0 to 65, so there are 66 samples: start 40 at t = 0,
        // highest 46, end 42 because 65 mod 7 is 2.
        for (var t = 0; t <= 65; t++) samples.Add(new CheckSample(t, "cpu.0.package.temperature", 40 + t % 7, null));
        samples.Add(new CheckSample(3, "gpu.0.temperature", null, "gpu_asleep"));
        samples.Add(new CheckSample(70, "cpu.0.package.temperature", 99, null)); // outside the window
        var readings = new[]
        {
            new CheckReadingInfo("cpu.0.package.temperature", "temperature", "C", "CPU Package", "lhm"),
            new CheckReadingInfo("gpu.0.temperature", "temperature", "C", "GPU", "lhm"),
        };

        var result = CheckSummary.Summarise(3, 1, 2, readings, samples, [new PhaseWindow("cpu", 60, 0, 65, null)]);

        var phase = Assert.Single(result.Phases);
        Assert.Equal(65, phase.MeasuredS);
        var cpu = phase.Readings[0];
        // Typical is the median: 40, 41 and 42 appear 10 times each and 43 nine times, so the 33rd
        // and 34th sorted values are both 43.
        Assert.Equal((66, 40f, 46f, 42f, 43f), (cpu.Samples, cpu.Start, cpu.Highest, cpu.End, cpu.Typical));
        Assert.Equal(new[] { 30, 60, 65 }, cpu.Checkpoints.AtS);
        Assert.Equal(new[] { 11, 11, 11 }, cpu.Checkpoints.Samples);
        var gpu = phase.Readings[1];
        // The GPU has only a withheld sample, so it counts zero samples, has no typical value and
        // carries the reason through.
        Assert.Equal((0, (float?)null, "gpu_asleep"), (gpu.Samples, gpu.Typical, gpu.Reason));
        // With an even count the median is the mean of the middle pair: (42 + 44) / 2 = 43.
        Assert.Equal(43f, CheckSummary.Typical([40f, 42f, 44f, 46f]));
        Assert.True(CheckReadings.IsKept("fan.cpu.rpm") && CheckReadings.IsKept("cpu.0.load.total") && !CheckReadings.IsKept("fan.cpu.duty"));
        Assert.True(CheckReadings.IsCpuPackageTemperature("cpu.1.package.temperature"));
        // A name with a suffix after "temperature" is not counted as the package temperature.
        Assert.False(CheckReadings.IsCpuPackageTemperature("cpu.0.package.temperature.tjmax"));
    }
}
