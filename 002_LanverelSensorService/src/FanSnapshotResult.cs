/*
 * Immutable records carrying fan and CPU boost readings; nullable numbers mark values a sensor did
 * not report.
 */
using Lanverel.SensorService.Fans.Control;

namespace Lanverel.SensorService;

internal sealed record FanSnapshotResult(
    FanGroupResult[] Groups,
    int TotalFans,
    BoardChipNote[]? Chips = null);

internal sealed record FanGroupResult(string Source, FanResult[] Fans);

internal sealed record FanResult(string Id, string Label, int? Rpm, int? DutyPercent);

internal sealed record CpuBoostResult(
    bool Available,
    string? FailureReason,
    float? RatedBoostMhz,
    float? PeakObservedMhz,
    float? SustainedMhz,
    float[] PerCoreMhz,
    int SampleCount)
{
    /// <summary>
    /// Set only through an object initializer, outside the positional constructor.
    /// </summary>
    public string? CpuLoad { get; init; }
}
