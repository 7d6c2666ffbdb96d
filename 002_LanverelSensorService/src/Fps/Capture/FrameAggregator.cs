/*
 * Collects present events in a list kept in ascending presentation time and turns them on demand
 * into frame-rate, frame-time percentile, low, dropped, late, frames-over and latency figures, and
 * then into sensor readings. Capture code feeds events through Add, optionally with a separate
 * arrival time. Stats prunes the list to the window before computing, and Readings calls Stats,
 * then marks figures unavailable or stalled. The event list, the last arrival time, the late-frame
 * pace tracker with its stamps and the mark of how far frame times have been judged all persist
 * across calls, and Reset clears them. Strip builds a worst-gap-per-bucket view of the same
 * events.
 */
namespace Lanverel.SensorService.Fps.Capture;

/// <summary>
/// The shared core feeding the FPS/frametime readings: presents of every kind in, statistics
/// out. Everything is in QPC ticks; statistics are over a rolling window (absolute, never a
/// fraction of the elapsed run). Kept separate so the capture drivers only normalize raw data
/// into <see cref="PresentEvent"/>s and this owns the maths, tested without threads or sensor timing.
/// </summary>
/// <remarks>
/// Not thread-safe: call it from one thread at a time.
/// </remarks>
internal sealed class FrameAggregator
{
    /// <summary>
    /// The lows need this many frame times: with exactly 100, the 1% low averages the single
    /// slowest frame time, and with exactly 1000, the 0.1% low does the same.
    /// </summary>
    public const int MinFramesFor1Pct = 100;
    public const int MinFramesFor01Pct = 1000;

    private readonly long _qpcHz;
    /// <summary>
    /// The window lengths are converted to ticks once, with truncation; at 10 MHz a 10 s window is
    /// 100,000,000 ticks and a 1 s rate window is 10,000,000 ticks.
    /// </summary>
    private readonly long _windowTicks;
    private readonly long _rateWindowTicks;
    /// <summary>
    /// The two-second stall limit in ticks, compared in Readings against the time since the last
    /// arrival.
    /// </summary>
    private readonly long _staleTicks;
    private readonly double _windowSeconds;
    private readonly double _rateWindowSeconds;
    /// <summary>
    /// Called on every threshold lookup rather than cached, so the current value is used each time.
    /// </summary>
    private readonly Func<int> _framesOverMs;

    /// <summary>
    /// How long without a newly arrived event before the rate and "now" latency figures are
    /// reported as stalled rather than held at their last value.
    /// </summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Held in ascending PresentQpc order: Add preserves that order and Prune trims from the front,
    /// so index 0 is the oldest event and ^1 is the newest.
    /// </summary>
    private readonly List<PresentEvent> _events = [];
    /// <summary>
    /// Taken from the most recently added event, which may be an out-of-order or dropped straggler
    /// rather than the newest by time.
    /// </summary>
    private PresentMode _mode = PresentMode.Unknown;
    /// <summary>
    /// Reset does not clear this, so it counts stragglers over the aggregator's whole life.
    /// </summary>
    private long _stragglers;
    /// <summary>
    /// long.MinValue means nothing has arrived. Stats takes the maximum of this and the newest
    /// presentation time, so the newest event stands in until a later arrival is recorded.
    /// </summary>
    private long _lastArrivalQpc = long.MinValue;
    /// <summary>
    /// Each completed frame time is passed to Observe once. A true result marks that frame late,
    /// and CanJudge decides whether a late count is reported at all.
    /// </summary>
    private readonly LatePace _pace = new();
    /// <summary>
    /// Presentation stamps of frames judged late; Stats drops those older than the window.
    /// </summary>
    private readonly List<long> _lateStamps = [];
    /// <summary>
    /// The highest PresentQpc already passed to _pace, so repeated Stats calls over the same events
    /// never judge a frame twice.
    /// </summary>
    private long _judgedUpTo = long.MinValue;

    public FrameAggregator(long qpcFrequencyHz, double windowSeconds = 10, double rateWindowSeconds = 1,
        Func<int>? framesOverMs = null)
    {
        // Read per compute, so a changed threshold counts within a couple of seconds. Defaults to 50 ms.
        _framesOverMs = framesOverMs ?? (() => 50);
        // The rate window must be positive and no longer than the full window, because rate
        // figures are drawn from events the full window retains.
        if (qpcFrequencyHz <= 0) throw new ArgumentOutOfRangeException(nameof(qpcFrequencyHz));
        if (windowSeconds <= 0) throw new ArgumentOutOfRangeException(nameof(windowSeconds));
        if (rateWindowSeconds <= 0 || rateWindowSeconds > windowSeconds)
            throw new ArgumentOutOfRangeException(nameof(rateWindowSeconds));
        _qpcHz = qpcFrequencyHz;
        _windowSeconds = windowSeconds;
        _rateWindowSeconds = rateWindowSeconds;
        _windowTicks = (long)(windowSeconds * qpcFrequencyHz);
        _rateWindowTicks = (long)(rateWindowSeconds * qpcFrequencyHz);
        _staleTicks = (long)(StaleAfter.TotalSeconds * qpcFrequencyHz);
    }

    public double WindowSeconds => _windowSeconds;
    public int EventCount => _events.Count;
    public long Stragglers => _stragglers;

    /// <summary>
    /// The QPC timestamp of the newest event held — the live edge of the last presenting
    /// activity, or <c>null</c> when nothing has been received. Only valid on the thread that
    /// feeds the aggregator.
    /// </summary>
    public long? LatestQpc => _events.Count == 0 ? null : _events[^1].PresentQpc;

    /// <summary>
    /// Records an event. Expected order is non-decreasing QPC (events arrive in completion
    /// order off a single monotonic queue); a late straggler — older than the newest held
    /// event but still inside the window — is inserted in place rather than appended, so a
    /// single reordered event can't poison the rate windows. Anything older than the window
    /// is dropped and counted as a straggler.
    /// </summary>
    public void Add(PresentEvent e) => Add(e, e.PresentQpc);

    /// <summary>
    /// Records an event that carries its own QPC <paramref name="arrivedQpc"/> — when <em>we</em>
    /// saw it, as distinct from the event's presentation time. Separating the two is what lets a
    /// figure go stale on a <em>capture</em> hiccup: judged on presentation time alone, a stuck
    /// driver read yields no events at all, so the last one would count as liveness forever.
    /// <see cref="Add(PresentEvent)"/> uses the presentation time as the arrival time.
    /// </summary>
    public void Add(PresentEvent e, long arrivedQpc)
    {
        // Set before the straggler check, so even an event that is then dropped updates the
        // reported mode.
        _mode = e.Mode;

        // This is the common path: an in-order or equal-stamp event is appended. Only this path
        // advances the arrival time, and the comparison keeps that time from moving backwards;
        // inserted stragglers never count as liveness.
        if (_events.Count == 0 || e.PresentQpc >= _events[^1].PresentQpc)
        {
            _events.Add(e);
            if (arrivedQpc > _lastArrivalQpc) _lastArrivalQpc = arrivedQpc;
            return;
        }

        // Such an event would be pruned anyway. With a 10 s window and the newest event at 50 s,
        // an event at 39 s is counted here and discarded.
        if (e.PresentQpc < _events[^1].PresentQpc - _windowTicks)
        {
            _stragglers++;
            return;
        }

        // Walks back from the last slot until the predecessor is no later than the new stamp. With
        // stamps 10, 20, 30 and a new 15, i goes from 2 to 1 and the list becomes 10, 15, 20, 30.
        // An event earlier than every held stamp lands at index 0.
        var i = _events.Count - 1;
        while (i > 0 && _events[i - 1].PresentQpc > e.PresentQpc) i--;
        _events.Insert(i, e);
    }

    /// <summary>
    /// Trims events that have aged out of the window, measured from the newest event.
    /// </summary>
    public void Prune()
    {
        if (_events.Count == 0) return;
        // The cutoff is measured from the newest event, not from the clock, so a paused game keeps
        // its last window until newer events arrive. An event exactly at the cutoff is kept.
        var cutoff = _events[^1].PresentQpc - _windowTicks;
        var drop = 0;
        while (drop < _events.Count && _events[drop].PresentQpc < cutoff) drop++;
        if (drop > 0) _events.RemoveRange(0, drop);
    }

    /// <summary>
    /// A fixed-width strip of bucket width <paramref name="bucketMs"/>, anchored at the newest
    /// event, spanning the most recent <paramref name="buckets"/> buckets (oldest first). Only
    /// completed application frames are counted; a bucket's value is the largest gap between
    /// consecutive such frames ending in it, or <c>null</c> when none ends there.
    /// </summary>
    public FrameStrip? Strip(int bucketMs = 100, int buckets = 100)
    {
        if (_events.Count == 0 || bucketMs <= 0 || buckets <= 0) return null;
        // Kept as a double so a width that is not a whole number of ticks doesn't accumulate
        // rounding; 100 ms at 10 MHz is 1,000,000 ticks.
        var bucketTicks = bucketMs * _qpcHz / 1000.0;
        var newest = _events[^1].PresentQpc;
        var maxGapMs = new double?[buckets];
        long prev = 0;
        var hasPrev = false;
        foreach (var e in _events)
        {
            // prev follows completed frames even outside the strip's span, so the oldest bucket
            // still gets the true gap from the frame before it.
            if (e.Type != FrameType.Completed) continue;
            // Equal stamps produce no gap but still advance prev.
            if (hasPrev && e.PresentQpc > prev)
            {
                // Truncation places the newest frame at age 0, the last slot. At 10 MHz with 100
                // ms buckets, a frame 250 ms before the newest has age 2 and goes to slot buckets
                // − 3.
                var age = (int)((newest - e.PresentQpc) / bucketTicks);
                if (age < buckets)
                {
                    var slot = buckets - 1 - age;
                    var gapMs = (e.PresentQpc - prev) * 1000.0 / _qpcHz;
                    // An empty slot takes the first gap; later gaps replace it only when larger.
                    if (maxGapMs[slot] is not double g || gapMs > g) maxGapMs[slot] = gapMs;
                }
            }
            prev = e.PresentQpc;
            hasPrev = true;
        }
        return new FrameStrip(bucketMs, maxGapMs);
    }

    /// <summary>
    /// Drops the retained events, late-frame state and arrival time, so the figures start
    /// empty after a capture restart.
    /// </summary>
    public void Reset()
    {
        _events.Clear();
        _mode = PresentMode.Unknown;
        _pace.Reset();
        _lateStamps.Clear();
        // Clearing the judged mark lets the next events be judged afresh against the reset pace
        // tracker.
        _judgedUpTo = long.MinValue;
        _lastArrivalQpc = long.MinValue;
    }

    /// <summary>The frames-over threshold at the operator's chosen value, falling back to 50 ms
    /// when reading the value throws or the value is out of range.</summary>
    private int FramesOverThreshold()
    {
        int ms;
        // Any exception from the callback falls back to 50. A value that
        // FpsSettings.IsFramesOverMs rejects also falls back to 50.
        try { ms = _framesOverMs(); } catch { ms = 50; }
        return FpsSettings.IsFramesOverMs(ms) ? ms : 50;
    }

    /// <summary>
    /// Statistics as of <paramref name="nowQpc"/>, or <c>null</c> until at least one event is
    /// held. The window is absolute: it is the trailing <see cref="WindowSeconds"/> capped by
    /// how long events have actually been seen, so a young session's figures aren't diluted by
    /// a window the data doesn't cover. Rates are over the trailing rate window. The lows need
    /// a trustworthy tail, so a window holding fewer than <see cref="MinFramesFor1Pct"/> frame
    /// times reports 1% as <c>null</c>, and fewer than <see cref="MinFramesFor01Pct"/> reports
    /// 0.1% as <c>null</c>. Median and p99 are reported once any frame time is held. Only
    /// completed application frames contribute frame times, GPU busy and the presented rate.
    /// </summary>
    public FrameStats? Stats(long nowQpc)
    {
        // Pruning first means everything below sees only windowed events. Pruning never removes
        // the newest event, so null comes back only when nothing is held.
        Prune();
        if (_events.Count == 0) return null;

        var newest = _events[^1].PresentQpc;
        // The rate window is anchored at the newest presentation, not at nowQpc, so a paused
        // source keeps its last rate. Staleness is reported separately through the arrival age.
        var rateCutoff = newest - _rateWindowTicks;

        var dropped = 0;
        var frames = 0;
        double gpuBusySum = 0;
        var presentStamps = new List<long>();
        var displayStamps = new List<long>();
        var frameTimes = new List<double>();
        long lastPresented = 0;
        var havePresented = false;
        long latestDisplay = 0;
        foreach (var e in _events)
        {
            // Dropped events are counted over the whole window, and only non-dropped events can
            // set the newest display time.
            if (e.Dropped) dropped++;
            else if (e.DisplayQpc > latestDisplay) latestDisplay = e.DisplayQpc;

            if (e.Type == FrameType.Completed)
            {
                frames++;
                gpuBusySum += e.GpuBusyMs;
                // A frame time is the gap between consecutive completed frames. The first
                // completed frame in the window has none, and equal stamps are skipped. Completed
                // frames at 0 and 166,667 ticks at 10 MHz give 16.67 ms.
                if (havePresented && e.PresentQpc > lastPresented)
                {
                    var ft = (e.PresentQpc - lastPresented) * 1000.0 / _qpcHz;
                    frameTimes.Add(ft);
                    // Each frame time is judged once, oldest first; late ones are stamped for trimming.
                    if (e.PresentQpc > _judgedUpTo)
                    {
                        _judgedUpTo = e.PresentQpc;
                        if (_pace.Observe(ft, out _)) _lateStamps.Add(e.PresentQpc);
                    }
                }
                lastPresented = e.PresentQpc;
                havePresented = true;

                // Strictly after the cutoff, so the presented rate covers exactly the trailing
                // rate window.
                if (e.PresentQpc > rateCutoff) presentStamps.Add(e.PresentQpc);
            }
        }

        var windowCutoff = newest - _windowTicks;
        // Late stamps age out with the window, so the late count spans the same frames as the
        // frame times.
        _lateStamps.RemoveAll(q => q < windowCutoff);

        // Display-side figures use a rate window anchored at the newest displayed frame.
        var displayCutoff = latestDisplay - _rateWindowTicks;
        var generatedStamps = new List<long>();
        var displayLatencies = new List<double>();
        var recentDisplayLatencies = new List<double>();
        var recentPcLatencies = new List<double>();
        foreach (var e in _events)
        {
            // A zero DisplayQpc means there is no display time. Every displayed type counts toward
            // the displayed rate, and generated frames are also collected separately.
            if (!e.Dropped && e.DisplayQpc > displayCutoff && e.DisplayQpc > 0)
            {
                displayStamps.Add(e.DisplayQpc);
                if (e.Type == FrameType.Generated) generatedStamps.Add(e.DisplayQpc);
            }
            // Display latency runs from CPU start to display, for frames that were neither dropped
            // nor repeated. Median and p99 use the whole window, while "now" uses only the display
            // rate window.
            if (!e.Dropped && e.Type != FrameType.Repeated && e.CpuStartQpc > 0 && e.DisplayQpc > e.CpuStartQpc)
            {
                var latencyMs = (e.DisplayQpc - e.CpuStartQpc) * 1000.0 / _qpcHz;
                displayLatencies.Add(latencyMs);
                if (e.DisplayQpc > displayCutoff) recentDisplayLatencies.Add(latencyMs);
            }
            // PC latency needs a PC start stamp before display and is collected only for the
            // recent display window.
            if (!e.Dropped && e.Type != FrameType.Repeated && e.PcStartQpc > 0 && e.DisplayQpc > e.PcStartQpc
                && e.DisplayQpc > displayCutoff)
                recentPcLatencies.Add((e.DisplayQpc - e.PcStartQpc) * 1000.0 / _qpcHz);
        }
        // Events are ordered by presentation time, so display stamps may be out of order.
        // RateFromStamps needs the first and last stamps to be the extremes.
        displayStamps.Sort();
        generatedStamps.Sort();
        // With 3 s of events held and a 10 s window, the window span reported is 3 s.
        var heldSeconds = (double)(newest - _events[0].PresentQpc) / _qpcHz;
        var windowSpan = Math.Min(_windowSeconds, heldSeconds);
        var framesOverMs = FramesOverThreshold();

        int? framesOver = null;
        double? median = null, p99 = null, low1 = null, low01 = null;
        if (frameTimes.Count > 0)
        {
            var over = 0;
            // Only frame times strictly above the threshold count; a frame time exactly equal to
            // it does not.
            foreach (var t in frameTimes) if (t > framesOverMs) over++;
            framesOver = over;

            var sorted = frameTimes.ToArray();
            Array.Sort(sorted);
            median = Percentile(sorted, 0.5);
            p99 = Percentile(sorted, 0.99);
            // A tail too small to trust stays null, and Readings shows it as window_short.
            if (sorted.Length >= MinFramesFor1Pct) low1 = LowFps(sorted, 0.01);
            if (sorted.Length >= MinFramesFor01Pct) low01 = LowFps(sorted, 0.001);
        }

        double? latencyMedian = null, latencyP99 = null;
        if (displayLatencies.Count > 0)
        {
            var sorted = displayLatencies.ToArray();
            Array.Sort(sorted);
            latencyMedian = Percentile(sorted, 0.5);
            latencyP99 = Percentile(sorted, 0.99);
        }

        double? displayLatencyNow = null;
        if (recentDisplayLatencies.Count > 0)
        {
            var sorted = recentDisplayLatencies.ToArray();
            Array.Sort(sorted);
            displayLatencyNow = Percentile(sorted, 0.5);
        }

        double? pcLatencyNow = null;
        if (recentPcLatencies.Count > 0)
        {
            var sorted = recentPcLatencies.ToArray();
            Array.Sort(sorted);
            pcLatencyNow = Percentile(sorted, 0.5);
        }

        // GPU busy is the mean over completed frames only.
        double? gpuBusy = frames > 0 ? gpuBusySum / frames : null;
        // The late count stays null until the pace tracker can judge, rather than reporting a
        // misleading zero.
        int? late = !_pace.CanJudge ? null : _lateStamps.Count;
        // The two age figures are time since the newest presentation and time since the later of
        // the last arrival and the newest presentation, both clamped at zero for a nowQpc that
        // lags the data.
        return new FrameStats(
            RateFromStamps(displayStamps),
            RateFromStamps(presentStamps),
            RateFromStamps(generatedStamps),
            median,
            p99,
            low1,
            low01,
            gpuBusy,
            dropped,
            late,
            _mode,
            frames,
            windowSpan,
            Math.Max(0L, nowQpc - newest) * 1000.0 / _qpcHz,
            latencyMedian,
            latencyP99,
            displayLatencyNow,
            pcLatencyNow,
            framesOver,
            framesOverMs,
            Math.Max(0L, nowQpc - Math.Max(_lastArrivalQpc, newest)) * 1000.0 / _qpcHz);
    }

    /// <summary>
    /// Converts the statistics to sensor readings, so capture is browsed and alerted on like
    /// any other sensor. A stalled or idle source makes the rate figures unavailable with a
    /// reason rather than frozen at their last value.
    /// </summary>
    public SensorReadingResult[] Readings(long nowQpc, string? unavailableReason = null, double? costPercent = null)
    {
        // A caller-supplied reason skips Stats entirely, so no pruning or late-frame judging
        // happens on that call.
        var stats = unavailableReason == null ? Stats(nowQpc) : null;
        if (stats == null)
        {
            // Reaching here without a reason means no events are held.
            var reason = unavailableReason ?? "not_presenting";
            var framesOverMs = FramesOverThreshold();
            // These are the same ids in the same order as the live array, so consumers see a fixed
            // set. The unavailable flag reads 1 and the threshold reading stays ok.
            return
            [
                Unavailable("present.0.fps.displayed", "rate", "fps", reason, "Displayed FPS"),
                Unavailable("present.0.fps.presented", "rate", "fps", reason, "Presented FPS"),
                Unavailable("present.0.fps.generated", "rate", "fps", reason, "Generated FPS"),
                Unavailable("present.0.frametime.median", "duration", "ms", reason, "Frametime median"),
                Unavailable("present.0.frametime.p99", "duration", "ms", reason, "Frametime p99"),
                Unavailable("present.0.low.1pct", "rate", "fps", reason, "1% low"),
                Unavailable("present.0.low.0_1pct", "rate", "fps", reason, "0.1% low"),
                Unavailable("present.0.window", "duration", "s", reason, "Statistics window"),
                Unavailable("present.0.gpu_busy", "duration", "ms", reason, "GPU busy"),
                Unavailable("present.0.dropped", "count", "", reason, "Dropped frames"),
                Unavailable("present.0.late", "count", "", reason, "Late frames"),
                Unavailable("present.0.frames.over", "count", "frames", reason, FramesOverLabel(framesOverMs)),
                FramesOverMsReading(framesOverMs, reason),
                Unavailable("present.0.mode", "level", "", reason, "Present mode"),
                Unavailable("present.0.latency.display.median", "duration", "ms", reason, "Display latency median"),
                Unavailable("present.0.latency.display.p99", "duration", "ms", reason, "Display latency p99"),
                Unavailable("present.0.latency.display.now", "duration", "ms", reason, "Display latency now"),
                Unavailable("present.0.latency.pc.now", "duration", "ms", reason, "PC latency now"),
                CostReading(costPercent, reason),
                Ok("present.0.unavailable", "flag", "", 1, "Frame data unavailable", reason),
            ];
        }

        // The arrival age is converted back to ticks and compared with the stall limit. At 10 MHz,
        // 2500 ms is 25,000,000 ticks, which exceeds 20,000,000, so the source is stalled. Only
        // the three rates and the two "now" latencies are gated.
        bool stalled = stats.SinceArrivalMs * _qpcHz / 1000.0 > _staleTicks;
        return
        [
            stalled
                ? Unavailable("present.0.fps.displayed", "rate", "fps", "stalled", "Displayed FPS")
                : Ok("present.0.fps.displayed", "rate", "fps", (float)stats.FpsDisplayed, "Displayed FPS"),
            stalled
                ? Unavailable("present.0.fps.presented", "rate", "fps", "stalled", "Presented FPS")
                : Ok("present.0.fps.presented", "rate", "fps", (float)stats.FpsPresented, "Presented FPS"),
            stalled
                ? Unavailable("present.0.fps.generated", "rate", "fps", "stalled", "Generated FPS")
                : Ok("present.0.fps.generated", "rate", "fps", (float)stats.FpsGenerated, "Generated FPS"),
            Optional("present.0.frametime.median", "duration", "ms", stats.MedianMs, "Frametime median", "window_short"),
            Optional("present.0.frametime.p99", "duration", "ms", stats.P99Ms, "Frametime p99", "window_short"),
            Optional("present.0.low.1pct", "rate", "fps", stats.Low1PctFps, "1% low", "window_short"),
            Optional("present.0.low.0_1pct", "rate", "fps", stats.Low01PctFps, "0.1% low", "window_short"),
            Ok("present.0.window", "duration", "s", (float)stats.WindowSeconds, "Statistics window"),
            Optional("present.0.gpu_busy", "duration", "ms", stats.GpuBusyMs, "GPU busy", "window_short"),
            Ok("present.0.dropped", "count", "", stats.Dropped, "Dropped frames"),
            Optional("present.0.late", "count", "", stats.Late is { } l ? l : null, "Late frames", "window_short"),
            Optional("present.0.frames.over", "count", "frames", stats.FramesOver is { } f ? f : null,
                FramesOverLabel(stats.FramesOverMs), "window_short"),
            FramesOverMsReading(stats.FramesOverMs),
            Ok("present.0.mode", "level", "", (int)stats.Mode, "Present mode"),
            Optional("present.0.latency.display.median", "duration", "ms", stats.DisplayLatencyMedianMs, "Display latency median", "window_short"),
            Optional("present.0.latency.display.p99", "duration", "ms", stats.DisplayLatencyP99Ms, "Display latency p99", "window_short"),
            // The "now" latencies are gated on stalled too: a last sample held forever would invite
            // threshold alerts at a number the game isn't producing anymore.
            stalled ? Unavailable("present.0.latency.display.now", "duration", "ms", "stalled", "Display latency now")
                : Optional("present.0.latency.display.now", "duration", "ms", stats.DisplayLatencyNowMs, "Display latency now", "window_short"),
            stalled ? Unavailable("present.0.latency.pc.now", "duration", "ms", "stalled", "PC latency now")
                : Optional("present.0.latency.pc.now", "duration", "ms", stats.PcLatencyNowMs, "PC latency now", "no_pc_latency_markers"),
            CostReading(costPercent, "capture_off"),
            Ok("present.0.unavailable", "flag", "", 0, "Frame data unavailable"),
        ];
    }

    /// <summary>
    /// The label carries the current threshold, so a changed setting is visible in the reading's
    /// name.
    /// </summary>
    private static string FramesOverLabel(int ms) => $"Frames over {ms} ms";

    /// <summary>
    /// The threshold is always reported as ok, even beside unavailable figures, with any reason
    /// attached.
    /// </summary>
    private static SensorReadingResult FramesOverMsReading(int ms, string? reason = null) =>
        Ok("present.0.frames.over.ms", "threshold", "ms", ms, "Frames over threshold", reason);

    /// <summary>
    /// Capture cost depends only on whether a percentage was supplied; it becomes unavailable with
    /// the given reason otherwise.
    /// </summary>
    private static SensorReadingResult CostReading(double? percent, string reasonIfMissing) =>
        percent is { } p ? Ok("present.0.cost", "load", "%", (float)p, "Capture cost")
                         : Unavailable("present.0.cost", "load", "%", reasonIfMissing, "Capture cost");

    // Stamps sorted ascending: with two or more, the rate is the number of intervals over the
    // span between the first and last stamp; with fewer, it is the count over the rate window.
    private double RateFromStamps(List<long> stamps)
    {
        // Sixty-one displayed stamps spanning exactly 1 s give 60 intervals, so 60 fps.
        if (stamps.Count >= 2)
        {
            var spanTicks = stamps[^1] - stamps[0];
            // All stamps equal gives a span of zero, which is reported as 0 rather than dividing
            // by zero.
            return spanTicks <= 0 ? 0.0 : (stamps.Count - 1) * (double)_qpcHz / spanTicks;
        }
        // With a 1 s rate window, one stamp gives 1 fps and none gives 0.
        return stamps.Count / _rateWindowSeconds;
    }

    /// <summary>Linear interpolation between order statistics of an ascending array.</summary>
    internal static double Percentile(double[] sorted, double p)
    {
        // Callers never pass an empty array. For five values at p 0.99, the rank is 3.96, so the
        // result is sorted[3] plus 0.96 of the step to sorted[4].
        if (sorted.Length == 1) return sorted[0];
        var rank = p * (sorted.Length - 1);
        var low = (int)Math.Floor(rank);
        var high = Math.Min(low + 1, sorted.Length - 1);
        var fraction = rank - low;
        return sorted[low] + (sorted[high] - sorted[low]) * fraction;
    }

    /// <summary>
    /// The 1%/0.1% "low" figure: fps = 1000 / mean of the slowest
    /// ceil(n × fraction) frame times (the PresentMon / CapFrameX convention).
    /// </summary>
    internal static double LowFps(double[] sorted, double fraction)
    {
        // At least one frame time is always averaged. For 250 frame times at 1%, ceil(2.5) = 3
        // slowest are averaged.
        var count = Math.Max(1, (int)Math.Ceiling(sorted.Length * fraction));
        double sum = 0;
        for (var i = sorted.Length - count; i < sorted.Length; i++) sum += sorted[i];
        var meanMs = sum / count;
        // A non-positive mean yields 0 instead of infinity.
        return meanMs <= 0 ? 0.0 : 1000.0 / meanMs;
    }

    /// <summary>
    /// Every reading carries the source "capture" and the device "present/0"; only the status,
    /// value and reason vary.
    /// </summary>
    private static SensorReadingResult Ok(string id, string kind, string unit, float value, string label, string? reason = null)
        => new(id, kind, unit, "ok", value, reason, "capture", "present/0", label);

    private static SensorReadingResult Unavailable(string id, string kind, string unit, string reason, string label)
        => new(id, kind, unit, "unavailable", null, reason, "capture", "present/0", label);

    // A figure that may not be computable yet: its value when present, otherwise unavailable
    // with the given reason.
    private static SensorReadingResult Optional(string id, string kind, string unit, double? value,
        string label, string reasonIfMissing)
        => value is { } v ? Ok(id, kind, unit, (float)v, label)
                          : Unavailable(id, kind, unit, reasonIfMissing, label);
}
