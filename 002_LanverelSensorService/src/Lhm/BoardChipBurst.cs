namespace Lanverel.SensorService.Lhm;

/// <summary>
/// Burst of samples keyed by a mark number.
/// </summary>
internal sealed record BoardChipBurst(
    int Mark,
    System.Collections.Generic.IReadOnlyList<BoardChipBurstSample> Samples);

/// <summary>
/// One burst sample: monotonic timestamp, wall-clock time, flag and the A01 and CF8 readings.
/// </summary>
internal sealed record BoardChipBurstSample(long QpcUs, string At, string Flag, string A01, string Cf8);
