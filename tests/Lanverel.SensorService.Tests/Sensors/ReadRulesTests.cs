/*
 * Checks the sensor layer's read rules without hardware, by calling its static helpers directly.
 * The rules are which CPU temperature sensor is preferred, how a hardware kind, index, sensor type
 * and name map to a reading id, and how boost clocks are summed up from clock samples. They also
 * cover how a held pass reports the GPU rows it last saw, and how a bus chip's readability follows
 * each observed wait. ChipReadability keeps its state per chip path across calls, so its test uses
 * a path of its own.
 */
using Lanverel.SensorService.Lhm;
using LibreHardwareMonitor.Hardware;
using Xunit;

namespace Lanverel.SensorService.Tests.Sensors;

public sealed class ReadRulesTests
{
    [Theory]
    [InlineData(new[] { "Core #1", "Core Max", "CPU Package" }, "CPU Package")]
    [InlineData(new[] { "Core #1", "Core (Tctl)", "Core (Tdie)" }, "Core (Tdie)")]
    [InlineData(new[] { "Core #1 Distance to TjMax", "CPU Core #2", "Core Max" }, "Core Max")]
    [InlineData(new[] { "Core #1 Distance to TjMax", "Ambient" }, null)]
    public void Cpu_temperature_takes_the_best_ranked_sensor(string[] names, string? expected)
    {
        // Every candidate gets the same value of 50, so only the name can decide which sensor
        // wins.
        var best = SensorBundleReader.BestCpuSensor(names.Select(n => (n, (float?)50f)));

        // A null result means no name qualified; neither a "Distance to TjMax" sensor nor
        // "Ambient" is taken as the CPU temperature.
        Assert.Equal(expected, best?.Name);
    }

    [Theory]
    [InlineData(HardwareType.Cpu, SensorType.Clock, "Core #2", "cpu.0.core.2.clock")]
    [InlineData(HardwareType.Cpu, SensorType.Load, "CPU Core #2 Thread #1", "cpu.0.core.2.thread.1.load")]
    [InlineData(HardwareType.GpuNvidia, SensorType.Clock, "GPU Memory", "gpu.0.clock.memory")]
    [InlineData(HardwareType.Cpu, SensorType.Clock, "Bus Speed", "cpu.0.bus.clock")]
    [InlineData(HardwareType.Cpu, SensorType.Clock, "Mystery", null)]
    public void Catalogue_maps_sensor_names_to_ids(HardwareType hardware, SensorType type, string name, string? id)
    {
        // Hardware index 0 appears as the ".0." segment of each id, and a name the catalogue does
        // not know ("Mystery") maps to null.
        Assert.Equal(id, SensorCatalogue.MapId(hardware, 0, type, name));
    }

    [Fact]
    public void Cpu_boost_peak_is_the_highest_clock_and_sustained_averages_the_settled_half()
    {
        // Four samples of two cores each. Peak is the maximum over all of them (5000). The settled
        // half is the last two samples, whose per-core means are 4300 and 4700, averaging 4500.
        float[][] samples = [[4000, 4900], [4100, 5000], [4400, 4600], [4200, 4800]];

        var result = CpuBoostReader.FromSamples(samples);

        Assert.True(result.Available);
        Assert.Equal(5000f, result.PeakObservedMhz);
        Assert.Equal(4500f, result.SustainedMhz);
        Assert.Equal([4300f, 4700f], result.PerCoreMhz);
        Assert.Equal(4, result.SampleCount);
        // No samples at all gives the no_clock_sensors failure, and a null first argument to
        // Measure gives lhm_unavailable.
        Assert.Equal("no_clock_sensors", CpuBoostReader.FromSamples([]).FailureReason);
        Assert.Equal("lhm_unavailable", CpuBoostReader.Measure(null, new object()).FailureReason);
    }

    [Fact]
    public void A_held_pass_sends_the_last_read_gpu_rows_as_withheld()
    {
        var memory = new PassMemory();
        SensorReadingResult Row(string id) => new(id, "temperature", "C", "ok", 60, null, "lhm", "/gpu/0", id);
        memory.RememberGpu([Row("gpu.0.temperature.core"), Row("cpu.0.package.temperature")]);

        // The held pass passes only a CPU row, and only the remembered gpu. row is added back. The
        // result is that CPU row plus one GPU row, with no second copy of the CPU row.
        var held = memory.WithGpuHeld([Row("cpu.0.package.temperature")], "gpu_resetting");

        var gpu = Assert.Single(held, r => r.Id.StartsWith("gpu."));
        Assert.Equal(("unavailable", (float?)null, "gpu_resetting"), (gpu.Status, gpu.Value, gpu.Reason));
        Assert.Equal(2, held.Length);
    }

    [Fact]
    public void A_bus_chip_reads_busy_or_failed_only_while_its_pass_leaves_it_so()
    {
        // The chip path is used only by this test, so the shared per-path state seen here is not
        // touched by other tests.
        const string chip = "/lpc/it8689e/test";

        // A wait value of 2 marks the chip busy; the next two calls show that a later pass
        // replaces that state rather than adding to it.
        ChipReadability.ObserveBusWait(chip, "IT8689E", 2);
        Assert.Equal(ChipReadability.ChipBusy, ChipReadability.ChipReason(chip));
        ChipReadability.ObserveBusWait(chip, "IT8689E", 0, new IOException());
        Assert.Equal(ChipReadability.ChipReadFailed, ChipReadability.ChipReason(chip));
        // A clean pass with no exception clears the reason, so ChipReason returns null.
        ChipReadability.ObserveBusWait(chip, "IT8689E", 0);
        Assert.Null(ChipReadability.ChipReason(chip));
    }
}
