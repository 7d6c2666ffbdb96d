namespace Lanverel.SensorService.Fps;

/// <summary>
/// A finished run's frame figures, stored with the run: frame count, duration, median and p99 frame
/// time, 1 % and 0.1 % lows. A figure is null when the run has too few frames for it; Reason says
/// why there are no figures at all.
/// </summary>
internal sealed record RunFrameSummary(
    long SessionId,
    int Frames,
    double DurationS,
    double? MedianMs,
    double? P99Ms,
    double? Low1PctFps,
    double? Low01PctFps,
    string? Reason);
