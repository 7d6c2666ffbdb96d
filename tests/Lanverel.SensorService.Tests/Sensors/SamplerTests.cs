/*
 * Exercises SensorSampler through a provider whose reads can be made to throw and through stub
 * contributors. One test drives SamplePass by hand to check sequence numbers and interval, the
 * merging of contributor rows into the bundle, and that a throwing contributor or SampleReady
 * handler does not stop the others. It also checks that a failed read keeps the last good bundle
 * as Latest. The other test runs the sampler as a hosted service and checks that client presence
 * switches the interval and that both slow and fast samples get published.
 */
using Lanverel.SensorService.Sampling;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Lanverel.SensorService.Tests.Sensors;

public sealed class SamplerTests
{
    /// <summary>A provider whose next bundle the test decides; a null bundle makes the read throw.</summary>
    private sealed class ScriptedProvider : ISnapshotProvider
    {
        /// <summary>
        /// The mock supplies every result; only ReadBundle can be made to fail.
        /// </summary>
        private readonly MockSnapshotProvider _mock = new();
        /// <summary>
        /// Each ReadBundle call dequeues one entry, and true makes it throw IOException; once the
        /// queue is empty, reads go to the mock.
        /// </summary>
        public Queue<bool> Fails { get; } = new();
        public BundleResult ReadBundle() =>
            Fails.TryDequeue(out bool fail) && fail ? throw new IOException("bus") : _mock.ReadBundle();
        public SmartDiskResult[] QuerySmart() => _mock.QuerySmart();
        public CpuBoostResult QueryCpuBoost() => _mock.QueryCpuBoost();
        public MemorySpdResult QueryMemorySpd() => _mock.QueryMemorySpd();
        public FanSnapshotResult QueryFanSnapshot() => _mock.QueryFanSnapshot();
        public Lhm.SystemInfoResult QuerySystemSpecs(string clientUserSid) => _mock.QuerySystemSpecs(clientUserSid);
    }

    /// <summary>
    /// Returns whatever the delegate gives on each pass; the tick count is ignored.
    /// </summary>
    private sealed class Contributor(Func<SensorReadingResult[]> rows) : IReadingContributor
    {
        public SensorReadingResult[] Contribute(long qpcTicks) => rows();
    }

    private static SensorReadingResult Row(string id) => new(id, "duty", "%", "ok", 40, null, "fan-control", null, null);

    [Fact]
    public void Each_pass_takes_the_next_seq_and_a_failed_read_keeps_the_last_sample()
    {
        var provider = new ScriptedProvider();
        var sampler = new SensorSampler(provider, new ClientPresence(), NullLogger<SensorSampler>.Instance);
        // A contributor that always throws, registered first, so the test can see the second
        // contributor's row still reach the bundle.
        sampler.RegisterContributor(new Contributor(() => throw new InvalidOperationException()));
        sampler.RegisterContributor(new Contributor(() => [Row("fan.cpu.duty.target")]));
        var seen = new List<long>();
        // A handler that throws is attached before the recording one; the recorded sequence
        // numbers show the second still runs.
        sampler.SampleReady += _ => throw new InvalidOperationException();
        sampler.SampleReady += b => seen.Add(b.Sample!.Seq);

        provider.Fails.Enqueue(false);
        provider.Fails.Enqueue(false);
        // The third pass's read throws; the first two succeed.
        provider.Fails.Enqueue(true);
        for (int i = 0; i < 3; i++) sampler.SamplePass(TimeSpan.FromSeconds(1));

        // Only the two good passes reach the handlers, numbered 0 and 1; the failed pass publishes
        // nothing.
        Assert.Equal([0L, 1L], seen);
        BundleResult latest = sampler.Latest!;
        // Latest still holds the bundle from the second pass, with the one-second interval given
        // to SamplePass stored as 1000 ms.
        Assert.Equal(1, latest.Sample!.Seq);
        Assert.Equal(1000, latest.Sample.IntervalMs);
        Assert.Contains(latest.Readings!, r => r.Id == "fan.cpu.duty.target");
        // The bundle carries both the contributor's fan row and the provider's own CPU row.
        Assert.Contains(latest.Readings!, r => r.Id == "cpu.0.package.temperature");
    }

    [Fact]
    public async Task Running_sampler_publishes_slow_and_fast_samples_while_a_client_is_present()
    {
        var presence = new ClientPresence();
        var sampler = new SensorSampler(new MockSnapshotProvider(), presence, NullLogger<SensorSampler>.Instance);
        // With no client entered, the sampler runs at its idle interval; Enter switches it to the
        // present interval at once.
        Assert.Equal(SensorSampler.IdleInterval, sampler.CurrentInterval);
        presence.Enter();
        Assert.Equal(SensorSampler.PresentInterval, sampler.CurrentInterval);

        await sampler.StartAsync(CancellationToken.None);
        try
        {
            var until = DateTime.UtcNow.AddSeconds(20);
            // Polls for up to 20 seconds until a slow sample with Seq of at least 1 and a fast
            // sample both exist; a null Seq makes the comparison false, so the null checks keep
            // the loop going.
            while (DateTime.UtcNow < until && (sampler.Latest?.Sample?.Seq < 1 || sampler.Latest is null || sampler.LatestFast is null))
                await Task.Delay(50);
        }
        finally
        {
            await sampler.StopAsync(CancellationToken.None);
            // Leave balances the earlier Enter on the shared presence object.
            presence.Leave();
        }

        Assert.True(sampler.Latest!.Sample!.Seq >= 1);
        Assert.NotNull(sampler.LatestFast!.Sample);
    }
}
