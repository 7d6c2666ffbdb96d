using Lanverel.SensorService.Fans.Control;
using Lanverel.SensorService.Fans.Pairing;
using Lanverel.SensorService.Licensing;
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

    /// <summary>The simulated board behind the provider's fan surface.</summary>
    private sealed class Board : ISnapshotProvider, IFanControlSurface
    {
        public readonly SimulatedFans Fans = new();
        /// <summary>A chip that keeps a fan manual whatever is handed back.</summary>
        public bool Stuck { get; init; }

        public BundleResult ReadBundle() => throw new IOException("no sensors in this test");
        public SmartDiskResult[] QuerySmart() => throw new NotSupportedException();
        public CpuBoostResult QueryCpuBoost() => throw new NotSupportedException();
        public MemorySpdResult QueryMemorySpd() => throw new NotSupportedException();
        public FanSnapshotResult QueryFanSnapshot() => throw new NotSupportedException();
        public Lhm.SystemInfoResult QuerySystemSpecs(string clientUserSid) => throw new NotSupportedException();

        public FanControlMachine DescribeMachine() => new("Vendor", "Board", ["NCT6799D"], "1.0", ["NCT6799D 0xD428 @ 0x2E"]);
        public FanControlChannel[] EnumerateChannels(bool refresh = true) => Fans.Channels();
        public BoardChipNote[] DescribeChips() => [];
        public FanWriteResult SetDuty(string channelId, int dutyPercent, bool reassert)
        {
            Fans.Write(channelId, dutyPercent);
            return FanWriteResult.Success;
        }
        public FanWriteResult RestoreAuto(string channelId)
        {
            if (Stuck) return FanWriteResult.Fail("handback_unconfirmed");
            Fans.HandBack(channelId);
            return FanWriteResult.Success;
        }
        public FanWriteResult ResendHandBack(string channelId) => RestoreAuto(channelId);
        public FanHandBack[] RestoreAllAuto() =>
            Fans.Outputs.Where(o => o.Manual).Select(o => new FanHandBack(o.Id, RestoreAuto(o.Id))).ToArray();
    }

    private FanControlEngine Engine(Board board, Action<string>? terminate = null, Func<(long, long)>? clocks = null) =>
        new(NullLogger<FanControlEngine>.Instance, _gate,
            new FanControlStore(NullLogger.Instance, _dir, _ => true, _ => false), board,
            new PairingStore(NullLogger.Instance, _dir, _ => true), null, new FanControlBrake(NullLogger.Instance, Path.Combine(_dir, "brake.json")))
        {
            Terminate = terminate ?? (_ => throw new InvalidOperationException("terminated")),
            ReadClocks = clocks ?? (() => (Environment.TickCount64, Environment.TickCount64)),
        };

    private static Board TwoFans(bool stuck = false)
    {
        var board = new Board { Stuck = stuck };
        board.Fans.Outputs.Add(new() { Id = "c/0", Label = "CPU Fan", TachOf = "c/0", RpmAt = SimulatedFans.CaseFan });
        board.Fans.Outputs.Add(new() { Id = "c/1", Label = "System Fan", TachOf = "c/1", RpmAt = SimulatedFans.CaseFan });
        board.Fans.Settle();
        return board;
    }

    [Fact]
    public void UnlicensedPassPublishesTheBlockWithTheBoardsChannels()
    {
        var engine = Engine(TwoFans());
        engine.Tick();
        var status = engine.Status;
        Assert.False(status.ControlLicensed);
        Assert.Equal("not_licensed", status.BlockReason);
        Assert.Equal("Vendor", status.BoardVendor);
        Assert.Equal(new[] { "c/0", "c/1" }, status.Channels.Select(c => c.ChannelId));
        Assert.All(status.Channels, c => Assert.True(c.Rpm > 400));
        Assert.All(status.Channels, c => Assert.Equal(FanChannelMode.Auto, c.ActiveMode));
        Assert.Equal("not_licensed", engine.StartPairing().Refused);
        Assert.Equal("not_licensed", engine.StartCalibration("c/0").Refused);
        Assert.Equal("not_licensed", engine.TakeBack("c/0").Code);
    }

    [Fact]
    public void FanHeldAfterItsHandBackEndsTheService()
    {
        // A fan left under software control that the chip will not let go of: the unlicensed pass
        // hands it back, and three read-backs later the service is ended and the brake noted.
        var board = TwoFans(stuck: true);
        board.Fans.Write("c/1", 60);
        string? ended = null;
        var engine = Engine(board, message => ended = message);
        for (var i = 0; i < 4 && ended is null; i++) engine.Tick();
        Assert.Contains("c/1", ended);
    }

    [Fact]
    public void StalledTickWhileHoldingEscalates()
    {
        var board = TwoFans(stuck: true);
        board.Fans.Write("c/1", 60);
        long now = 1_000;
        string? ended = null;
        var engine = Engine(board, message => ended = message, () => (now, now));
        engine.Tick();
        engine.CheckWatchdog();
        Assert.Null(ended);
        now += FanControlWatchdog.StallLimitMs;
        engine.CheckWatchdog();
        Assert.Contains("has not completed", ended);
    }
}
