/*
 * Turns drained frames into timestamped chart points for four lanes: app frametime, GPU busy time,
 * dropped frames, and the interval and kind of each displayed frame. It keeps two separate
 * timelines, the last application present and the last display time, so each instance measures
 * intervals only within its own frame sequence.
 */
namespace Lanverel.SensorService.Fps.Capture;

/// <summary>The shared per-frame lane data of the history strip: frametime, GPU busy time, dropped frames and display intervals, tagged with the frame's QPC time. Shared by the session strip and the window strip, each with its own instance: the flip interval is computed from consecutive on-screen frames of one timeline.</summary>
internal sealed class FrameLaneWriter(long qpcFrequencyHz)
{
    /// <summary>
    /// Only a positive frequency is accepted, so the millisecond conversions below never divide by
    /// zero.
    /// </summary>
    private readonly long _qpcHz = qpcFrequencyHz is > 0 ? qpcFrequencyHz : throw new ArgumentOutOfRangeException(nameof(qpcFrequencyHz));
    private bool _haveApp, _haveDisplay;
    private long _lastAppPresentQpc, _lastDisplayQpc;

    /// <summary>Forgets both timelines — a new sample window or a new presenter.</summary>
    public void Reset() => _haveApp = _haveDisplay = false;

    /// <summary>Adds one drain's worth of frames: the app frametime between consecutive app presents (none for the chain's first frame, whose cadence is unknown), GPU busy time at its own app present, the flip interval between consecutive frames on the display (dropped frames excluded), and each displayed frame's kind at its display time.</summary>
    public void Append(IReadOnlyList<PresentEvent> frames, List<(long TimeQpc, string Id, float Value)> points)
    {
        foreach (var e in frames)
        {
            if (e.Type == FrameType.Application)
            {
                // Example: at 10,000,000 Hz, presents 166,667 ticks apart give 16.67 ms. A present
                // no later than the previous one adds no point but still becomes the new baseline.
                if (_haveApp && e.PresentQpc > _lastAppPresentQpc)
                    points.Add((e.PresentQpc, "present.0.frame.frametime", (float)((e.PresentQpc - _lastAppPresentQpc) * 1000.0 / _qpcHz)));
                _lastAppPresentQpc = e.PresentQpc;
                _haveApp = true;
                // A call with no GPU packet reports no busy time, not zero: taking the loss as "no GPU work" would chart an unmeasured stretch as a real zero.
                if (e.GpuBusyMs > 0)
                    points.Add((e.PresentQpc, "present.0.frame.gpu_busy", (float)e.GpuBusyMs));
            }
            if (e.Dropped)
            {
                // Dropped frames never flip: tagged with the present that sent them, outside the interval chain.
                points.Add((e.PresentQpc, "present.0.frame.dropped", 1f));
                continue;
            }
            // A frame with no display time is not in the display chain, so it neither ends an
            // interval nor starts one.
            if (e.DisplayQpc <= 0)
                continue;
            if (_haveDisplay && e.DisplayQpc > _lastDisplayQpc)
                points.Add((e.DisplayQpc, "present.0.frame.display_interval", (float)((e.DisplayQpc - _lastDisplayQpc) * 1000.0 / _qpcHz)));
            _lastDisplayQpc = e.DisplayQpc;
            _haveDisplay = true;
            // Records the frame type's numeric value as the point.
            points.Add((e.DisplayQpc, "present.0.frame.type", (float)e.Type));
        }
    }
}
