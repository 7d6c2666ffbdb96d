using System.Diagnostics;
using Lanverel.SensorService.Lhm;

namespace Lanverel.SensorService;

internal interface ISnapshotProvider
{
    BundleResult ReadBundle();
    SmartDiskResult[] QuerySmart();
    CpuBoostResult QueryCpuBoost();
    MemorySpdResult QueryMemorySpd();
    FanSnapshotResult QueryFanSnapshot();
    SystemInfoResult QuerySystemSpecs(string? clientUserSid);

    // Stopwatch.GetTimestamp() returns the raw QPC counter ticks — the cheapest monotonic clock
    // available in the CLR. Not for real time: only for (t1 - t0) / Frequency.
    public BundleResult ReadBundle(out long sampledAtQpc)
    {
        // The timestamp is taken before the read starts, so it marks the start of sampling rather
        // than its end.
        sampledAtQpc = Stopwatch.GetTimestamp();
        return ReadBundle();
    }

    // Default implementation so mock/test providers don't need to know about snapshot staleness.
    public FastLaneResult? ReadFastLane(out long sampledAtQpc)
    {
        // Null means this provider has no fast-lane data. The timestamp is still set because out
        // parameters must be assigned.
        sampledAtQpc = Stopwatch.GetTimestamp();
        return null;
    }

    // Last-read timing. Null on providers that don't track it.
    public ReadTiming? LastReadTiming => null;

    // Fold a GPU fallback set into the motherboard-only LHM fan snapshot. The default no-op returns
    // the snapshot untouched so mock/test providers need not know about the GPU source.
    public FanSnapshotResult? ComposeFanSnapshot(FanSnapshotResult? lhmFans) => lhmFans;
}

/// <summary>
/// TotalFans is stored rather than derived from Groups. Chips stays null unless the provider
/// supplies board chip notes.
/// </summary>
internal sealed record FanSnapshotResult(FanGroupResult[] Groups, int TotalFans, Fans.Control.BoardChipNote[]? Chips = null);

internal sealed record FanGroupResult(string Source, FanResult[] Fans);

internal sealed record FanResult(string Id, string? Label, int? Rpm, int? DutyPercent);

// Sentinel-shape result: Available=false with FailureReason for sensor-read failures; Available=true
// with rated/peak MHz populated when readings are present.
internal sealed record CpuBoostResult(
    bool Available,
    string? FailureReason,
    float? RatedBoostMhz,
    float? PeakObservedMhz,
    float? SustainedMhz,
    float[] PerCoreMhz,
    int SampleCount);
