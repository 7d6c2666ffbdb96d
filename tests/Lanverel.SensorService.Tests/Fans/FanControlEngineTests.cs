using Lanverel.SensorService.Fans.Control;
using Lanverel.SensorService.Fans.Pairing;
using Lanverel.SensorService.Licensing;
using Lanverel.SensorService.Sampling;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Lanverel.SensorService.Tests.Fans;

/// <summary>
/// The control pass as the service runs it: no Control licence on this machine, so it stands
/// down; the licence is never made to pass.
/// </summary>
public sealed class FanControlEngineTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "lanverel-fanengine-" + Guid.NewGuid().ToString("N"));
    private readonly LicenseGate _gate = new(NullLogger.Instance);

    public void Dispose()
    {
        _gate.Dispose();
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>A chip that keeps one fan at a fixed speed under software control whatever is handed back.</summary>
    private sealed class StuckBoard : ISnapshotProvider, IFanControlSurface
    {
        public BundleResult ReadBundle() => throw new IOException("no sensors in this test");
        public SmartDiskResult[] QuerySmart() => throw new NotSupportedException();
        public CpuBoostResult QueryCpuBoost() => throw new NotSupportedException();
        public MemorySpdResult QueryMemorySpd() => throw new NotSupportedException();
        public FanSnapshotResult QueryFanSnapshot() => throw new NotSupportedException();
        public Lhm.SystemInfoResult QuerySystemSpecs(string clientUserSid) => throw new NotSupportedException();

        public FanControlMachine DescribeMachine() => new("Vendor", "Board", ["NCT6799D"], "1.0", ["NCT6799D 0xD428 @ 0x2E"]);
        public FanControlChannel[] EnumerateChannels(bool refresh = true) =>
            [new("c/1", "System Fan", "Nuvoton NCT6799D", true, 60, 1100, true, true, null, null, true, false, null, false, false)];
        public BoardChipNote[] DescribeChips() => [];
        public FanWriteResult SetDuty(string channelId, int dutyPercent, bool reassert) => FanWriteResult.Success;
        public FanWriteResult RestoreAuto(string channelId) => FanWriteResult.Fail("handback_unconfirmed");
        public FanWriteResult ResendHandBack(string channelId) => RestoreAuto(channelId);
        public FanHandBack[] RestoreAllAuto() => [new FanHandBack("c/1", RestoreAuto("c/1"))];
    }

    /// <summary>
    /// Temperatures come from the sampler, as Program.cs joins them; one that never sampled keeps
    /// the test off the bundle reader, which allows one pass at a time in the process.
    /// </summary>
    private FanControlEngine Engine(ISnapshotProvider board, Action<string>? terminate = null, Func<(long, long)>? clocks = null,
        SensorSampler? sampler = null, ILogger<FanControlEngine>? logger = null) =>
        new(logger ?? NullLogger<FanControlEngine>.Instance, _gate,
            new FanControlStore(NullLogger.Instance, _dir, _ => true, _ => false), board,
            new PairingStore(NullLogger.Instance, _dir, _ => true),
            sampler ?? new SensorSampler(board, new ClientPresence(), NullLogger<SensorSampler>.Instance),
            new FanControlBrake(NullLogger.Instance, Path.Combine(_dir, "brake.json")))
        {
            Terminate = terminate ?? (_ => throw new InvalidOperationException("terminated")),
            ReadClocks = clocks ?? (() => (Environment.TickCount64, Environment.TickCount64)),
        };

    /// <summary>Keeps what the engine logs.</summary>
    private sealed class KeptLog : ILogger<FanControlEngine>
    {
        public readonly System.Collections.Concurrent.ConcurrentQueue<string> Lines = new();
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            Lines.Enqueue(formatter(state, exception));
    }

    [Fact]
    public async Task SuspendThenResumeOnThePowerFileReachTheEngineThroughPowerNotifications()
    {
        var log = new KeptLog();
        var power = new PowerNotifications(Engine(new StuckBoard(), logger: log), NullLogger<PowerNotifications>.Instance);
        var events = LibreHardwareMonitor.StandIn.StandInMachine.Section("power")!["events"]!.GetValue<string>();
        string[] Heard() => log.Lines.Where(l => l.StartsWith("Windows")).ToArray();
        await power.StartAsync(default);
        try
        {
            File.AppendAllText(events, "suspend\nresume\n");
            for (int i = 0; i < 100 && Heard().Length < 2; i++) await Task.Delay(100);
        }
        finally
        {
            await power.StopAsync(default);
        }
        Assert.Equal(["Windows is suspending", "Windows woke from sleep"], Heard());
    }

    [Fact]
    public void UnlicensedPassPublishesTheBlockWithTheBoardsChannels()
    {
        // The stand-in machine's board, through the provider Program.cs gives the engine.
        using var provider = new LhmSnapshotProvider(NullLogger<LhmSnapshotProvider>.Instance);
        var engine = Engine(provider);
        engine.Tick();
        var status = engine.Status;
        Assert.False(status.ControlLicensed);
        Assert.Equal("not_licensed", status.BlockReason);
        Assert.Equal("Gigabyte", status.BoardVendor);
        var board = status.Channels.Where(c => c.ChannelId.StartsWith("/lpc/it8688e/0/")).ToArray();
        Assert.Equal(5, board.Length);
        Assert.All(board, c => Assert.True(c.Rpm > 0));
        Assert.All(board, c => Assert.Equal(("not_licensed", FanChannelMode.Auto), (c.BlockReason, c.ActiveMode)));
        Assert.Equal("not_licensed", engine.StartPairing().Refused);
        Assert.Equal("not_licensed", engine.StartCalibration("/lpc/it8688e/0/0").Refused);
        Assert.Equal("not_licensed", engine.TakeBack("/lpc/it8688e/0/0").Code);
    }

    [Fact]
    public void PairedChannelsReadOnTheBusWithTheirBlock()
    {
        // A pairing kept for the stand-in machine makes Fan #1 controllable; its readings join
        // the sampler's bundle, unavailable for the licence. The sampler reads the mock provider,
        // so this pass does not meet another test's pass on the stand-in machine.
        using var provider = new LhmSnapshotProvider(NullLogger<LhmSnapshotProvider>.Instance);
        new PairingStore(NullLogger.Instance, _dir, _ => true).SaveResult(FanPairingMachine.Of(provider.DescribeMachine()),
            new FanPairingResult
            {
                FinishedUtc = DateTime.UtcNow, RulesVersion = PairingRules.Version,
                Outputs = [new() { OutputId = "/lpc/it8688e/0/0", Outcome = PairingOutcomeToken.Paired, TachId = "/lpc/it8688e/0/0", DeviceClass = "fan" }],
            });
        var sampler = new SensorSampler(new MockSnapshotProvider(), new ClientPresence(), NullLogger<SensorSampler>.Instance);
        var engine = Engine(provider, sampler: sampler);
        _ = new FanControlReadings(engine, sampler);
        engine.Tick();
        sampler.SamplePass(SensorSampler.PresentInterval);
        var target = Assert.Single(sampler.Latest!.Readings!, r => r.Id == "fan.1.duty.target");
        Assert.Equal(("unavailable", "not_licensed"), (target.Status, target.Reason));
        Assert.DoesNotContain(sampler.Latest.Readings!, r => r.Id == "fan.2.duty.target");
    }

    [Fact]
    public void FanHeldAfterItsHandBackEndsTheService()
    {
        // A fan left under software control that the chip will not let go of: the unlicensed pass
        // hands it back, and three read-backs later the service is ended.
        string? ended = null;
        var engine = Engine(new StuckBoard(), message => ended = message);
        for (var i = 0; i < 4 && ended is null; i++) engine.Tick();
        Assert.Contains("c/1", ended);
    }

    [Fact]
    public void StalledTickWhileHoldingEscalates()
    {
        // A duty written through the provider: the pass finds the fan held by software.
        using var provider = new LhmSnapshotProvider(NullLogger<LhmSnapshotProvider>.Instance);
        Assert.True(provider.SetDuty("/lpc/it8688e/0/1", 60, reassert: false).Ok);
        long now = 1_000;
        string? ended = null;
        var engine = Engine(provider, message => ended = message, () => (now, now));
        engine.Tick();
        engine.CheckWatchdog();
        Assert.Null(ended);
        now += FanControlWatchdog.StallLimitMs;
        engine.CheckWatchdog();
        Assert.Contains("has not completed", ended);
    }
}
