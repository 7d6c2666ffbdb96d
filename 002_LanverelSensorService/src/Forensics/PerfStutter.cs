using System;
using System.Collections.Generic;

namespace Lanverel.SensorService.Forensics;

/// <summary>
///     Tunables for late-frame / stutter detection. Defaults are an internal baseline; treat like
///     <c>DriftThresholds</c>. If they ever need to be surfaced under
///     <c>PerformanceMonitoring:StutterCaptureOverlay:...</c>, add an options class then — kept internal now.
/// </summary>
internal sealed record StutterOptions(
    /// <summary>Rolling right-edge baseline length, in frames (120-frame window).</summary>
    int WindowFrames = 120,
    /// <summary>A frame is "late" when its frametime is more than this multiple of the window median.</summary>
    double LateFactor = 2.0,
    /// <summary>…and at least this many absolute milliseconds above that median (excess over median).</summary>
    double MinExcessMs = 8.0,
    /// <summary>
    ///     A late frame whose start (sample timestamp) is within this many ms plus its own frametime of the previous
    ///     late frame's start is coalesced into the same episode. See <see cref="StutterFinder.Episodes"/>.
    /// </summary>
    long MergeGapMs = 100L)
{
    public static readonly StutterOptions Default = new();
}

/// <summary>One frame flagged late by <see cref="LatePace"/>, with the window median it was judged against.</summary>
internal sealed record LateFrame(long TMs, double FrametimeMs, double MedianMs)
{
    /// <summary>
    /// Always at least MinExcessMs for a frame flagged by LatePace.
    /// </summary>
    public double ExcessMs => FrametimeMs - MedianMs;
}

/// <summary>A coalesced run of late frames (see <see cref="StutterOptions.MergeGapMs"/>).</summary>
internal sealed record StutterEpisode(long StartMs, long EndMs, int Frames, double PeakMs, double MedianMs)
{
    /// <summary>
    /// Clamped so the duration is never negative.
    /// </summary>
    public long DurationMs => Math.Max(0L, EndMs - StartMs);
}

/// <summary>
///     Pure stateful "is this frametime a late-frame spike?" detector, modelled on MangoHud's late-frame check,
///     with per-instance state and no clipping of the observed samples:
///     <list type="bullet">
///       <item>Window = <see cref="StutterOptions.WindowFrames"/> (120 frames, ~2 s at 60 FPS — more history for a stable
///             median).</item>
///       <item>Factor = <see cref="StutterOptions.LateFactor"/> = 2.0 AND a <see cref="StutterOptions.MinExcessMs"/> = 8 ms
///             extra-time floor (without it, a steady 120 FPS scene is ~8 ms frametimes — matching "2× median" by natural
///             noise after a brief idle burst). <b>Both</b> conditions must hold; either failing → not late.</item>
///       <item>An accepted frame enters the window at its raw value, not clipped, so the median adapts at the
///             real pace.</item>
///       <item>Re-baseline-after-consecutive-late (<see cref="ReBaselineAfter"/>): if many consecutive samples flag
///             late, the "baseline" is too wrong (a sustained pacing shift, not a transient stutter) and we absorb
///             them into the window instead of calling them stutter — preserves the signal at dormant idle where
///             frametimes can jump 16 ms → 200 ms and that's just a GPU clock change, not a jitter.</item>
///     </list>
/// </summary>
internal sealed class LatePace
{
    private readonly StutterOptions _o;
    private readonly double[] _window;
    private readonly double[] _sorted;
    private readonly int _minToJudge;          // below this many accepted samples, no early-call (median unstable)
    private int _filled;                       // accepted samples currently in the window
    private int _head;                         // next write index
    private int _consecutiveLate;              // re-baseline counter

    public LatePace(StutterOptions options = null)
    {
        _o = options ?? StutterOptions.Default;
        _window = new double[_o.WindowFrames];
        _sorted = new double[_o.WindowFrames];
        // Defaults to 120 / 4 = 30; any window under 32 frames uses 8. A window shorter than 8
        // frames can never fill to this count, so nothing is ever flagged.
        _minToJudge = Math.Max(8, _o.WindowFrames / 4); // don't flag until the median has enough data
    }

    /// <summary>The number of accepted samples below which <see cref="Observe"/> will never flag (median is unstable).</summary>
    public int MinFramesToJudge => _minToJudge;
    /// <summary>The number of consecutive late flags after which the detector re-baselines instead of flagging (= <c>_minToJudge</c>).</summary>
    public int ReBaselineAfter => _minToJudge;
    /// <summary>True once at least <see cref="MinFramesToJudge"/> accepted samples are in the window (so Observe will judge).</summary>
    public bool CanJudge => _filled >= _minToJudge;

    /// <summary>Forget all state (use when the frametime series is replaced — a new Reflex/PresentMon session).</summary>
    public void Reset()
    {
        // The buffers are not cleared. Stale values are never read, because the median only reads
        // the first _filled slots.
        _filled = 0;
        _head = 0;
        _consecutiveLate = 0;
    }

    /// <summary>
    ///     Judges one frametime. <paramref name="medianMs"/> is the window median the verdict was measured against
    ///     (useful for reports); it is only meaningful when <see cref="CanJudge"/> was true before this call, otherwise
    ///     it is 0. Returns true only when the frame is late by <em>both</em> <see cref="StutterOptions.LateFactor"/> and
    ///     <see cref="StutterOptions.MinExcessMs"/>; a late frame is then ABSENT from the window (so it can't drag the
    ///     baseline up) while an accepted frame is kept at its raw value (the median then tracks the real pace).
    /// </summary>
    public bool Observe(double frametimeMs, out double medianMs)
    {
        var late = false;
        // Stays 0 whenever fewer than MinFramesToJudge samples have been accepted.
        medianMs = 0.0;

        if (_filled >= _minToJudge)
        {
            // Only the first _filled slots are read. Until the window is full (and after Reset),
            // writes start at index 0 and fill contiguously, so this prefix is exactly the
            // accepted samples.
            var count = _filled;
            for (var i = 0; i < count; i++)
                _sorted[i] = _window[i];
            Array.Sort(_sorted, 0, count);
            // With an even count such as 30, this is the mean of sorted[14] and sorted[15].
            medianMs = count % 2 == 1
                ? _sorted[count / 2]
                : (_sorted[count / 2 - 1] + _sorted[count / 2]) / 2.0;

            // Both tests must pass. With median 8 ms, a 17 ms frame is late (17 > 16 and 9 ms
            // excess ≥ 8), but with median 4 ms a 9 ms frame is not (9 > 8, yet only 5 ms excess).
            late = frametimeMs > medianMs * _o.LateFactor && frametimeMs - medianMs >= _o.MinExcessMs;
        }

        var addToWindow = !late;
        if (late)
        {
            _consecutiveLate++;
            // The counter is reset only by a frame judged on time, so once past the threshold
            // every further late frame is absorbed, not flagged. With the default 120-frame window
            // the limit is 30: the first 30 consecutive late frames are reported and the 31st
            // onward enter the window.
            if (_consecutiveLate > ReBaselineAfter)
            {
                // A sustained run of "late" frames is the NEW normal, not a stutter: re-baseline by treating them as
                // in-window. This is what a GPU clock change at dormant idle looks like.
                addToWindow = true;
                late = false;
            }
        }
        else
        {
            _consecutiveLate = 0;
        }

        if (addToWindow)
        {
            _window[_head] = frametimeMs; // raw — deliberately NOT clamped (see the note above)
            _head = (_head + 1) % _o.WindowFrames;
            // Once the window is full, _filled stays at WindowFrames and each write overwrites the
            // oldest sample at _head.
            if (_filled < _o.WindowFrames) _filled++;
        }

        return late;
    }
}

/// <summary>
///     Pure stutter verdicts: <see cref="FindLateFrames"/> runs the <see cref="LatePace"/> detector over one
///     <see cref="Series"/>; <see cref="Episodes"/> coalesces nearby late frames; <see cref="Find"/> composes both.
///     Fully deterministic: identical input ⇒ identical output, no clock, no I/O.
/// </summary>
internal static class StutterFinder
{
    public static List<LateFrame> FindLateFrames(Series frametime, StutterOptions options = null)
    {
        var late = new List<LateFrame>();
        // A fresh detector per call, so no window state carries over between series.
        var detector = new LatePace(options);
        var points = frametime.Points;
        for (var i = 0; i < points.Count; i++)
            if (detector.Observe(points[i].Value, out var m))
                late.Add(new LateFrame(points[i].TMs, points[i].Value, m));
        return late;
    }

    /// <summary>
    ///     Coalesce consecutive late frames into episodes. A late frame joins the current episode when its start is
    ///     no later than <c>last.TMs + MergeGapMs + frametimeMs</c>, where <c>last</c> is the episode's latest frame and
    ///     <c>frametimeMs</c> is the joining frame's own frametime; otherwise it starts a new episode.
    ///     Episode.PeakMs/MedianMs are the max frametime and the median at the FIRST frame of the run.
    ///     Empty input ⇒ empty output.
    /// </summary>
    public static List<StutterEpisode> Episodes(IReadOnlyList<LateFrame> late, StutterOptions options = null)
    {
        var o = options ?? StutterOptions.Default;
        var eps = new List<StutterEpisode>();
        if (late.Count == 0) return eps;

        var start = late[0].TMs;
        var last = late[0].TMs; // last accepted LateFrame TMs in the current run
        var count = 1;
        var peak = late[0].FrametimeMs;
        var med = late[0].MedianMs;
        for (var i = 1; i < late.Count; i++)
        {
            var f = late[i];
            // Assumes late frames are in ascending time order, as FindLateFrames emits them. The
            // frametime is truncated toward zero: with the previous frame at 1000 ms, a 45.7 ms
            // frame at 1145 ms joins (145 ≤ 100 + 45).
            if (f.TMs - last <= o.MergeGapMs + (long)f.FrametimeMs)
            {
                last = f.TMs;
                count++;
                if (f.FrametimeMs > peak) peak = f.FrametimeMs;
                // med stays = the first frame's median (the run's baseline)
            }
            else
            {
                // EndMs is the start of the run's last late frame, not its end, so a one-frame
                // episode has a duration of 0.
                eps.Add(new StutterEpisode(start, last, count, peak, med));
                start = last = f.TMs;
                count = 1;
                peak = f.FrametimeMs;
                // Each new run takes its baseline from its own first frame.
                med = f.MedianMs;
            }
        }

        eps.Add(new StutterEpisode(start, last, count, peak, med));
        return eps;
    }

    /// <summary><see cref="FindLateFrames"/> composed with <see cref="Episodes"/> using the same <paramref name="options"/>.</summary>
    public static List<StutterEpisode> Find(Series frametime, StutterOptions options = null)
        => Episodes(FindLateFrames(frametime, options), options);
}
