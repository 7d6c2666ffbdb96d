using Lanverel.SensorService.Fps.Capture;

namespace Lanverel.SensorService.Fps;

/// <summary>
/// A finished run's frame summary, worked out from its stored frame times with the live
/// aggregator's maths: interpolated median and p99, and the lows as 1000 / mean of the slowest
/// ceil(n × fraction) frame times, the 1 % low from 100 frames and the 0.1 % low from 1000.
/// </summary>
internal static class RunSummary
{
    /// <summary>Summarises <paramref name="ended"/> from the frame times <paramref name="store"/> holds for it.</summary>
    public static RunFrameSummary Summarise(RunStore store, RunInfo ended, int maxFrames)
    {
        var durationS = ((ended.EndedUnixMs ?? ended.StartedUnixMs) - ended.StartedUnixMs) / 1000.0;
        var frametimes = store.ReadFrametimes(ended.Id, maxFrames);
        if (frametimes is null)
            return new RunFrameSummary(ended.Id, 0, durationS, null, null, null, null, "too_many_frames");
        if (frametimes.Length == 0)
            return new RunFrameSummary(ended.Id, 0, durationS, null, null, null, null, "no_frames");

        var sorted = Array.ConvertAll(frametimes, f => (double)f);
        Array.Sort(sorted);
        return new RunFrameSummary(ended.Id, sorted.Length, durationS,
            FrameAggregator.Percentile(sorted, 0.5),
            FrameAggregator.Percentile(sorted, 0.99),
            sorted.Length >= FrameAggregator.MinFramesFor1Pct ? FrameAggregator.LowFps(sorted, 0.01) : null,
            sorted.Length >= FrameAggregator.MinFramesFor01Pct ? FrameAggregator.LowFps(sorted, 0.001) : null,
            null);
    }
}
