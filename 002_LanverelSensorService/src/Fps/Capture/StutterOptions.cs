/*
 * Settings for the late-frame judgement in LatePace, with Default matching the parameter defaults.
 */
namespace Lanverel.SensorService.Fps.Capture;

/// <summary>Tuning of the late-frame judgement: the number of recent on-pace frames the median is taken over, how many times the median a late frame must take, the least excess over the median in ms, and the gap within which late frames merge.</summary>
internal sealed record StutterOptions(int WindowFrames = 120, double LateFactor = 2, double MinExcessMs = 8, long MergeGapMs = 100)
{
    public static readonly StutterOptions Default = new(120, 2, 8, 100);
}
