namespace Lanverel.SensorService.Lhm;

/// <summary>
/// A board-chip recording: start and stop times, stop reason, duration, marks, ranges,
/// samples, curves, dumps and bursts.
/// </summary>
internal sealed record BoardChipRecording(
    int Id,
    string StartedAt,
    string StoppedAt,
    string StopReason,
    long DurationMs,
    System.Collections.Generic.IReadOnlyList<BoardChipMark> Marks,
    System.Collections.Generic.IReadOnlyList<BoardChipRangeInfo> Ranges,
    System.Collections.Generic.IReadOnlyList<BoardChipSample> Samples,
    System.Collections.Generic.IReadOnlyList<BoardChipSample> Curves,
    System.Collections.Generic.IReadOnlyList<BoardChipDump> Dumps,
    System.Collections.Generic.IReadOnlyList<BoardChipBurst> Bursts);
