/*
 * The contract a sensor source fulfils: one call per kind of reading, plus default members that a
 * source without timing or a fast lane can leave as they are.
 */
using System.Diagnostics;
using Lanverel.SensorService.Lhm;
using Lanverel.SensorService.Fans.Control;

namespace Lanverel.SensorService;

internal interface ISnapshotProvider
{
    BundleResult ReadBundle();

    SmartDiskResult[] QuerySmart();

    CpuBoostResult QueryCpuBoost();

    MemorySpdResult QueryMemorySpd();

    FanSnapshotResult QueryFanSnapshot();

    SystemInfoResult QuerySystemSpecs(string clientUserSid);

    // the bundle and the monotonic timestamp it was sampled at; the default stamps just before the read.
    public BundleResult ReadBundle(out long sampledAtQpc)
    {
        // Stamped before the read, so it marks when sampling began, in Stopwatch ticks rather than
        // wall-clock time.
        sampledAtQpc = Stopwatch.GetTimestamp();
        return ReadBundle();
    }

    // the fast lane's readings and the moment they were taken; the default is a provider with no fast lane,
    // which returns null.
    public FastLaneResult ReadFastLane(out long sampledAtQpc)
    {
        sampledAtQpc = Stopwatch.GetTimestamp();
        return null!;
    }

    // the timings of the last read; null for providers that do not measure them.
    public ReadTiming? LastReadTiming => null;

    /// <summary>Composes the fan snapshot from the LHM fans. Default returns them unchanged.</summary>
    public FanSnapshotResult ComposeFanSnapshot(FanSnapshotResult lhmFans) => lhmFans;
}
