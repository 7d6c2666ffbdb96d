namespace Lanverel.SensorService.Capture;

/// <summary>
/// Turns confirmed presents into frame-lane points. Pure: no file I/O, so
/// the same code serves live capture and replayed input.
/// </summary>
internal sealed class FrameLaneWriter
{
    private readonly long _qpcHz;

    private bool _haveApp;
    private long _lastAppPresentQpc;      // pairs App events only
    private bool _haveDisplay;
    private long _lastDisplayQpc;

    public FrameLaneWriter(long qpcFrequencyHz)
    {
        // A zero frequency would make in_ms divide by zero.
        if (qpcFrequencyHz <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(qpcFrequencyHz));
        }
        _qpcHz = qpcFrequencyHz;
    }

    /// <summary>
    /// Start of a run: the first frame after an idle gap measures nothing
    /// real, so intervals are only formed from consecutive samples.
    /// </summary>
    public void Reset()
    {
        // Both chains start over, so the next App frame and the next displayed frame only set
        // baselines.
        _haveApp = _haveDisplay = false;
    }

    /// <summary>
    /// The present.0.frame lane: frametime (interval between App presents),
    /// GPU busy, dropped frames, display interval and the frame-type code.
    /// </summary>
    public void Append(IReadOnlyList<PresentEvent> frames, List<(long Qpc, string Key, float Value)> points)
    {
        foreach (var f in frames)
        {
            if (f.Type == FrameType.App)
            {
                // Equal or earlier ticks form no interval, yet they still become the new baseline
                // below.
                if (_haveApp && f.PresentQpc > _lastAppPresentQpc)
                {
                    points.Add((f.PresentQpc, "present.0.frame.frametime",
                        (float)in_ms(f.PresentQpc - _lastAppPresentQpc)));
                }
                _lastAppPresentQpc = f.PresentQpc;
                _haveApp = true;

                // Zero means no GPU data, so nothing is published for that frame.
                if (f.GpuBusyMs > 0)
                {
                    points.Add((f.PresentQpc, "present.0.frame.gpu_busy", (float)f.GpuBusyMs));
                }
            }

            // A dropped frame never moves the display baseline, so the next interval spans the
            // drop.
            if (f.Dropped)
            {
                points.Add((f.PresentQpc, "present.0.frame.dropped", 1f));
            }
            else if (f.DisplayQpc > 0)
            {
                // display intervals chain displayed frames of any type
                if (_haveDisplay && f.DisplayQpc > _lastDisplayQpc)
                {
                    points.Add((f.DisplayQpc, "present.0.frame.display_interval",
                        (float)in_ms(f.DisplayQpc - _lastDisplayQpc)));
                }
                _lastDisplayQpc = f.DisplayQpc;
                _haveDisplay = true;

                // published only for frames that reached the display
                points.Add((f.DisplayQpc, "present.0.frame.type", (float)f.Type));
            }
        }
    }

    /// <summary>
    /// At 10,000,000 Hz, 166,667 ticks give 16.667 ms.
    /// </summary>
    private double in_ms(long ticksBetween) => ticksBetween * 1000.0 / _qpcHz;
}
