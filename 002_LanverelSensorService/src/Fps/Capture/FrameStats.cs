/*
 * Immutable positional record holding one snapshot of frame-pacing figures, where nullable members
 * let a figure be absent rather than zero.
 */
namespace Lanverel.SensorService.Fps.Capture;

/// <summary>
/// Trailing parameters are optional: omitted latency fields and FramesOver stay null, FramesOverMs
/// becomes 50 and SinceArrivalMs 0.
/// </summary>
internal sealed record FrameStats(
    double FpsDisplayed,
    double FpsPresented,
    double FpsGenerated,
    double? MedianMs,
    double? P99Ms,
    double? Low1PctFps,
    double? Low01PctFps,
    double? GpuBusyMs,
    int Dropped,
    int? Late,
    PresentMode Mode,
    int ApplicationFrames,
    double WindowSeconds,
    double AgeMs,
    double? DisplayLatencyMedianMs = null,
    double? DisplayLatencyP99Ms = null,
    double? DisplayLatencyNowMs = null,
    double? PcLatencyNowMs = null,
    int? FramesOver = null,
    int FramesOverMs = 50,
    double SinceArrivalMs = 0);
