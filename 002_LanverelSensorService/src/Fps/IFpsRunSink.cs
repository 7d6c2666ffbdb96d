using Lanverel.SensorService.Fps.Capture;

namespace Lanverel.SensorService.Fps;

/// <summary>Where frame capture reports a captured program's run: its start, its frame points, its end and a new title.</summary>
internal interface IFpsRunSink
{
    /// <summary>A captured program's surface started presenting frames at <paramref name="qpc"/>.</summary>
    void RunStarted(FpsGame game, long qpc);

    /// <summary>One pump's frame points, stamped on the capture clock.</summary>
    void FramePoints(IReadOnlyList<(long Qpc, string MetricId, float Value)> points);

    /// <summary>The captured program's surface went quiet.</summary>
    void RunEnded(string reason);

    /// <summary>The captured program's window reports a new title.</summary>
    void RunRetitled(string title);
}
