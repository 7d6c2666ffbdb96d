/*
 * Keeps a ring buffer of recent frametimes and judges each new one against their median. A late
 * frame is kept out of the buffer so it does not pull the median up. After more than
 * ReBaselineAfter late frames in a row, each further late frame is kept and treated as on-pace.
 */
namespace Lanverel.SensorService.Fps.Capture;

/// <summary>Judges each frametime against the median of the recent on-pace frames: a frame is late when it takes more than the late factor times the median and at least the minimum excess longer. Late frames stay out of the window, unless so many come in a row that the pace itself has changed and the window takes them as the new baseline.</summary>
internal sealed class LatePace
{
    private readonly StutterOptions _o;
    /// <summary>
    /// Ring buffer of kept frametimes; _head is the next slot and _filled how many are valid,
    /// starting from index 0.
    /// </summary>
    private readonly double[] _window;
    private readonly double[] _sorted;
    private readonly int _minToJudge;
    private int _filled;
    private int _head;
    private int _consecutiveLate;

    public LatePace(StutterOptions? options = null)
    {
        _o = options ?? StutterOptions.Default;
        _window = new double[_o.WindowFrames];
        _sorted = new double[_o.WindowFrames];
        // With the default 120-frame window this is 30; small windows still wait for at least 8
        // frames.
        _minToJudge = Math.Max(8, _o.WindowFrames / 4);
    }

    /// <summary>Frames the window must hold before any frame is judged.</summary>
    public int MinFramesToJudge => _minToJudge;
    /// <summary>Late frames in a row after which they count as the new pace.</summary>
    public int ReBaselineAfter => _minToJudge;
    public bool CanJudge => _filled >= _minToJudge;

    public void Reset()
    {
        // The old values stay in the buffer but are never read, since only the first _filled slots
        // are copied.
        _filled = 0;
        _head = 0;
        _consecutiveLate = 0;
    }

    /// <summary>True when the frame is late against the window's median, which is handed out (0 while too few frames are known).</summary>
    public bool Observe(double frametimeMs, out double medianMs)
    {
        var late = false;
        medianMs = 0;
        if (_filled >= _minToJudge)
        {
            var count = _filled;
            Array.Copy(_window, _sorted, count);
            // Sorting a copy leaves the ring's order intact.
            Array.Sort(_sorted, 0, count);
            // An even count averages the middle two: with 30 frames this is the mean of the sorted
            // 15th and 16th values.
            medianMs = count % 2 == 1
                ? _sorted[count / 2]
                : (_sorted[count / 2 - 1] + _sorted[count / 2]) / 2;
            // Both tests must hold: at a 16.7 ms median, 40 ms is late; at a 2 ms median, 5 ms is
            // over twice the median but only 3 ms above it, so not late.
            late = frametimeMs > medianMs * _o.LateFactor && frametimeMs - medianMs >= _o.MinExcessMs;
        }
        var keep = !late;
        if (late)
        {
            _consecutiveLate++;
            // Strictly greater: with the threshold at 30, the 31st late frame in a row is kept.
            // Each later one is kept too, until an on-pace frame zeroes the count.
            if (_consecutiveLate > ReBaselineAfter)
            {
                // The pace itself has changed: the slow frames are the new normal.
                keep = true;
                late = false;
            }
        }
        else
        {
            _consecutiveLate = 0;
        }
        if (keep)
        {
            _window[_head] = frametimeMs;
            // Once the buffer is full, the oldest value is overwritten.
            _head = (_head + 1) % _o.WindowFrames;
            if (_filled < _o.WindowFrames)
                _filled++;
        }
        return late;
    }
}
