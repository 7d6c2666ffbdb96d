namespace Lanverel.SensorService.Fps.Capture;

/// <summary>
/// A pre-binned view of the frame history: the frame timeline folded
/// (by WORST frame time, so a stutter survives the aggregation) into a coarse, fixed number of
/// buckets spanning "now" backwards.
/// </summary>
internal sealed record FrameStrip(int BucketMs, double?[] WorstMs);
