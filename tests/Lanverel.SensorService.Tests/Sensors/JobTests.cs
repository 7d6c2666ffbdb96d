/*
 * Runs the sensor jobs against LhmSnapshotProvider as the service does, with assertions tied to
 * the hardware that provider reports: an NVIDIA discrete GPU, a board chip at /lpc/it8688e, and
 * fans with live tachs. Each test builds its own provider and disposes it at the end. The last
 * test runs the EC-RAM diagnostics service's start and stop with the driver reported absent.
 */
using Lanverel.SensorService.Fans.Control;
using Lanverel.SensorService.Lhm;
using Lanverel.SensorService.Sampling;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Lanverel.SensorService.Tests.Sensors;

/// <summary>The sensor jobs as the service runs them, on the stand-in machine file's PC.</summary>
public sealed class JobTests
{
    [Fact]
    public void Snapshot_carries_the_machine_files_readings_adapters_and_fans()
    {
        using var provider = new LhmSnapshotProvider(NullLogger<LhmSnapshotProvider>.Instance);
        var sampler = new SensorSampler(provider, new ClientPresence(), NullLogger<SensorSampler>.Instance);

        // One pass at the present-client interval fills Latest, so it is read without waiting on a
        // background loop.
        sampler.SamplePass(SensorSampler.PresentInterval);
        BundleResult bundle = sampler.Latest!;

        Assert.Equal(("CPU Package", "live"), (bundle.Cpu.SensorName, bundle.Cpu.Status));
        Assert.Contains(bundle.Readings!, r => r.Id == "cpu.0.package.temperature" && r.Status == "ok");
        Assert.Contains(bundle.Gpus, g => g.Vendor == "nvidia" && g.Class == "dgpu");
        Assert.NotEmpty(bundle.Storage);
        Assert.True(bundle.Fans!.TotalFans > 0);
    }

    [Fact]
    public void Fan_snapshot_lists_the_board_chips_fans()
    {
        using var provider = new LhmSnapshotProvider(NullLogger<LhmSnapshotProvider>.Instance);

        FanSnapshotResult fans = provider.QueryFanSnapshot();

        // The total must equal the fans summed over the groups, so no fan is counted outside a
        // group.
        Assert.Equal(fans.Groups.Sum(g => g.Fans.Length), fans.TotalFans);
        var board = Assert.Single(fans.Groups, g => g.Fans.Any(f => f.Id.StartsWith("/lpc/")));
        Assert.All(board.Fans, f => Assert.True(f.Rpm > 0));
    }

    [Fact]
    public void A_duty_written_through_the_provider_moves_its_tach_on_the_next_passes()
    {
        using var provider = new LhmSnapshotProvider(NullLogger<LhmSnapshotProvider>.Instance);
        // Each call reads a fresh bundle, so the two reads after the write are successive passes.
        float? Rpm() => provider.ReadBundle().Readings!.Single(r => r.Id == "board.0.fan.2.rpm").Value;
        float? before = Rpm();

        // The duty is written at 100 with no reassert. The tach must rise on each of the next two
        // reads, and then the fan is handed back to automatic control.
        FanWriteResult write = provider.SetDuty("/lpc/it8688e/0/1", 100, reassert: false);
        float? first = Rpm();
        float? second = Rpm();

        Assert.True(write.Ok, write.FailureReason);
        Assert.True(first > before && second > first, $"{before} {first} {second}");
        Assert.True(provider.RestoreAuto("/lpc/it8688e/0/1").Ok);
    }

    [Fact]
    public void Cpu_boost_samples_the_core_clocks_under_load()
    {
        using var provider = new LhmSnapshotProvider(NullLogger<LhmSnapshotProvider>.Instance);

        CpuBoostResult boost = provider.QueryCpuBoost();

        Assert.True(boost.Available, boost.FailureReason);
        Assert.Equal("scalar-1", boost.CpuLoad);
        Assert.True(boost.SampleCount > 0);
        Assert.NotEmpty(boost.PerCoreMhz);
        // The assertions require a peak clock at least as high as the sustained one.
        Assert.True(boost.PeakObservedMhz >= boost.SustainedMhz);
    }

    [Fact]
    public async Task Ec_ram_capture_in_a_test_build_reports_what_the_driver_answers()
    {
        var service = new EcRamDiagnosticsService(NullLogger<EcRamDiagnosticsService>.Instance,
            familyOn: true, driverPresent: () => false);
        Assert.Equal("starting", service.Diagnostics().Reason);

        await service.StartAsync(CancellationToken.None);
        var until = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < until && service.Diagnostics().Reason == "starting")
            await Task.Delay(20);
        await service.StopAsync(CancellationToken.None);

        // The stand-in machine has no EC-RAM driver, so the capture names that and reads nothing.
        Assert.Equal(("unavailable", "no_driver"), (service.Diagnostics().Status, service.Diagnostics().Reason));
    }
}
