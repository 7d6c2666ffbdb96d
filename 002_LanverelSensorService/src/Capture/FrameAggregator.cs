using System;
using System.Collections.Generic;

#nullable disable

namespace Lanverel.SensorService.Capture
{
    // Rolling frame statistics over the last N seconds of PresentEvents, in QPC ticks.
    //
    // All the statistics are window statistics: an event older than the window drops out.
    internal sealed class FrameAggregator
    {
        // Minimum frames in the window before a tail percentile is shown at all. Below this, "the
        // 1% low" is the maximum of a handful of samples.
        public const int MinFramesFor1Pct = 100;
        /// <summary>
        /// 0.1% of 1000 frame times is a single frame, so below this the 0.1% low would only be the
        /// one worst interval.
        /// </summary>
        public const int MinFramesFor01Pct = 1000;

        private readonly long _qpcHz;
        private readonly long _windowTicks;
        private readonly long _rateWindowTicks;
        private readonly long _staleTicks;
        private readonly double _windowSeconds;
        private readonly double _rateWindowSeconds;
        /// <summary>
        /// Readings blank the three rates once AgeMs passes this, held as _staleTicks on the QPC
        /// clock.
        /// </summary>
        public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(2);

        private readonly List<PresentEvent> _events = new();
        private PresentMode _mode = PresentMode.Unknown;
        /// <summary>
        /// Reset leaves this alone, so it counts over the aggregator's whole life, not one session.
        /// </summary>
        private long _stragglers;

        // Late frames are judged by LatePace against the pace it reconstructs from the frame
        // times. The stamps of late frames are kept as long as the window spans them; Late is
        // null until the pace can judge.
        private readonly Forensics.LatePace _pace = new();
        private readonly List<long> _lateStamps = new();

        // Highest presented-gap end already fed to the pace. Stats walks the whole window on every
        // call, and re-feeding an old pair would count its late frame again each time.
        private long _judgedUpTo = long.MinValue;

        /// <summary>
        /// The rate window must fit inside the full window. At a 10 MHz counter, 10 s is
        /// 100,000,000 ticks and 1 s is 10,000,000.
        /// </summary>
        public FrameAggregator(long qpcFrequencyHz, double windowSeconds = 10, double rateWindowSeconds = 1)
        {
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

        // Frames that arrived more than one window behind the newest already recorded. The hook's
        // queue is single-writer and monotonic, so this should stay 0: when the consumer wedges,
        // the first frames out of the backlog are ancient, and carrying them in would make the
        // tail percentiles describe the wedge rather than the link. Counted, not hidden -- a
        // nonzero value is itself worth surfacing.
        public long Stragglers => _stragglers;

        // Newest PresentQpc accepted. Null when no event is held.
        public long? LatestQpc => _events.Count == 0 ? null : _events[^1].PresentQpc;

        public void Add(PresentEvent e)
        {
            // The mode follows the latest event handed in, even one then rejected as a straggler.
            _mode = e.Mode;

            // Behind the newest event: more than one window behind is a straggler, counted and
            // not kept.
            if (_events.Count > 0 && e.PresentQpc < _events[^1].PresentQpc)
            {
                // At 10 MHz with a 10 s window, an event more than 100,000,000 ticks behind the
                // newest is a straggler.
                if (e.PresentQpc < _events[^1].PresentQpc - _windowTicks)
                {
                    _stragglers++;
                    return;
                }

                // Within the lag guard but behind the tail: insert at its place in the
                // PresentQpc order, so the first/last sample span stays honest.
                int i = _events.Count - 1;
                while (i > 0 && _events[i - 1].PresentQpc > e.PresentQpc) i--;
                // The walk stops at the first predecessor not later than e, so e lands after any
                // equal stamp and the list stays ascending. Prune's front scan and the tail
                // lookups depend on that order.
                _events.Insert(i, e);
                return;
            }

            _events.Add(e);
        }

        // Drop events older than the window.
        public void Prune()
        {
            if (_events.Count == 0) return;

            // The cutoff hangs off the newest event, not the current time: a stream that stops
            // keeps its window until newer events arrive. An event exactly on the cutoff is kept.
            long cutoff = _events[^1].PresentQpc - _windowTicks;
            int n = 0;
            while (n < _events.Count && _events[n].PresentQpc < cutoff) n++;
            if (n > 0) _events.RemoveRange(0, n);
        }

        public void Reset()
        {
            _events.Clear();
            _mode = PresentMode.Unknown;
            _pace.Reset();
            _lateStamps.Clear();
            _judgedUpTo = long.MinValue;
        }

        // nowQpc is read by the caller on the same clock as PresentQpc, so the age does not
        // depend on this machine's wall clock agreeing with anything -- QPC is one system-wide
        // counter. null when the window holds no events.
        public FrameStats Stats(long nowQpc)
        {
            // Pruning first means every statistic below sees only the window.
            Prune();
            if (_events.Count == 0) return null;

            // The rate windows end at the last frame, not at nowQpc: the clock keeps
            // moving after the frames stop, so "frames in the last second" measured against the
            // current instant falls to zero a fraction of a second after the last one. Anchoring
            // at the last frame reports the rate it actually sustained -- the freeze case reports
            // how fast the app was displaying, rather than a reassuring zero.
            var tailQpc = _events[^1].PresentQpc;
            long windowStart = tailQpc - _rateWindowTicks;

            int dropped = 0, present = 0;
            // Frame intervals are measured between successive application frames, dropped or not.
            var presentQpcInWindow = new List<long>();
            var displayedQpcInWindow = new List<long>();
            var frameTimesMs = new List<double>();
            double gpuBusy = 0;
            // The first application frame opens no interval, so N application frames give at most
            // N-1 frame times, and equal stamps give none.
            long prevPresentQpc = 0;
            bool havePrevPresent = false;
            long maxDisplayQpc = 0;

            foreach (var e in _events)
            {
                if (e.Dropped) dropped++;
                else if (e.DisplayQpc > maxDisplayQpc) maxDisplayQpc = e.DisplayQpc;
                // Frame times, GPU busy and the presented rate come from application frames only.
                if (e.Type == FrameType.Application)
                {
                    present++;
                    gpuBusy += e.GpuBusyMs;

                    if (havePrevPresent && e.PresentQpc > prevPresentQpc)
                    {
                        // At 10 MHz, a gap of 166,667 ticks is 16.67 ms.
                        var frameTimeMs = (e.PresentQpc - prevPresentQpc) * 1000.0 / _qpcHz;
                        frameTimesMs.Add(frameTimeMs);

                        // Once per interval, not once per call: an interval ending at or behind
                        // the fed frontier was judged already or arrived late, and feeding it after
                        // a later one would rebase the pace backwards.
                        if (e.PresentQpc > _judgedUpTo)
                        {
                            _judgedUpTo = e.PresentQpc;
                            if (_pace.Observe(frameTimeMs, out _)) _lateStamps.Add(e.PresentQpc);
                        }
                    }

                    prevPresentQpc = e.PresentQpc;
                    havePrevPresent = true;

                    if (e.PresentQpc > windowStart) presentQpcInWindow.Add(e.PresentQpc);
                }
            }

            // Late is a full-window count: stamps older than the window drop out.
            long windowCutoff = tailQpc - _windowTicks;
            // Same cutoff as Prune, so Late and the frame times cover the same span.
            _lateStamps.RemoveAll(q => q < windowCutoff);

            // Displayed frames: the ones not dropped, in the rate window ending at the newest
            // display time. A dropped frame never reached the screen.
            long displayWindowStart = maxDisplayQpc - _rateWindowTicks;
            var generatedQpcInWindow = new List<long>();
            foreach (var e in _events)
            {
                if (!e.Dropped && e.DisplayQpc > displayWindowStart && e.DisplayQpc > 0)
                {
                    displayedQpcInWindow.Add(e.DisplayQpc);
                    if (e.Type == FrameType.Generated) generatedQpcInWindow.Add(e.DisplayQpc);
                }
            }

            // Display times need not follow PresentQpc order, and RateFromStamps takes its span
            // from the first and last entries.
            displayedQpcInWindow.Sort();
            generatedQpcInWindow.Sort();

            // The span actually held, capped at the nominal window: just after a (re)start it is
            // shorter.
            var elapsedTicks = tailQpc - _events[0].PresentQpc;
            // 4 s of events held in a 10 s window reports 4; a full window reports 10 even if the
            // events span slightly more.
            var elapsedSeconds = Math.Min(_windowSeconds, elapsedTicks / (double)_qpcHz);

            double? median = null, p99 = null, low1 = null, low01 = null;
            // The low percentiles need MinFramesFor1Pct / MinFramesFor01Pct frame times: with
            // fewer, the tail is a handful of samples.
            if (frameTimesMs.Count > 0)
            {
                var sorted = frameTimesMs.ToArray();
                Array.Sort(sorted);

                // Linear interpolation, not nearest rank: a nearest-rank percentile can only land
                // on one of the discrete frame times.
                median = Percentile(sorted, 0.5);
                // Median and p99 are given from a single frame time up; only the low averages wait
                // for a minimum.
                p99 = Percentile(sorted, 0.99);

                if (sorted.Length >= MinFramesFor1Pct)
                    low1 = LowFps(sorted, 0.01);
                if (sorted.Length >= MinFramesFor01Pct)
                    low01 = LowFps(sorted, 0.001);
            }

            // Displayed, presented and generated FPS come from the stamps in their rate windows --
            // see RateFromStamps. Presented counts dropped frames too, so an occluded app still
            // calling Present reads a high Presented rate with Displayed near zero.
            double fpsDisplayed = RateFromStamps(displayedQpcInWindow);
            double fpsPresented = RateFromStamps(presentQpcInWindow);
            double fpsGenerated = RateFromStamps(generatedQpcInWindow);

            return new FrameStats(
                fpsDisplayed,
                fpsPresented,
                fpsGenerated,
                median,
                p99,
                low1,
                low01,
                present > 0 ? gpuBusy / present : null,
                dropped,
                _pace.CanJudge ? _lateStamps.Count : null,
                _mode,
                Frames: present,
                WindowSeconds: elapsedSeconds,
                AgeMs: Math.Max(0, nowQpc - tailQpc) * 1000.0 / _qpcHz);
        }

        // Readings are built from Stats(), not assembled ad hoc, so the readings and the
        // statistics cannot drift apart.
        //
        // costPercent, when given, is the capture's own load; without it the cost reading is
        // unavailable.
        public SensorReadingResult[] Readings(long nowQpc, string unavailableReason = null,
            double? costPercent = null)
        {
            // A given reason skips Stats entirely, so that call neither prunes nor feeds the pace.
            var stats = unavailableReason == null ? Stats(nowQpc) : null;
            if (stats == null)
            {
                var reason = unavailableReason ?? "not_presenting";
                // Both arrays list the same 14 ids in the same order; a reading added to one
                // belongs in the other.
                return new[]
                {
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
                    Unavailable("present.0.mode", "level", "", reason, "Present mode"),
                    CostReading(costPercent, reason),

                    // The flag itself is readable: 1 here, 0 when frame data is present.
                    Ok("present.0.unavailable", "flag", "", 1.0f, "Frame data unavailable", reason)
                };
            }

            // A stream silent for longer than StaleAfter reports its rates as stalled, even though
            // the window still holds old frames.
            var stale = stats.AgeMs * _qpcHz / 1000.0 > _staleTicks;

            return new[]
            {
                stale
                    ? Unavailable("present.0.fps.displayed", "rate", "fps", "stalled", "Displayed FPS")
                    : Ok("present.0.fps.displayed", "rate", "fps", (float)stats.FpsDisplayed, "Displayed FPS"),
                stale
                    ? Unavailable("present.0.fps.presented", "rate", "fps", "stalled", "Presented FPS")
                    : Ok("present.0.fps.presented", "rate", "fps", (float)stats.FpsPresented, "Presented FPS"),
                stale
                    ? Unavailable("present.0.fps.generated", "rate", "fps", "stalled", "Generated FPS")
                    : Ok("present.0.fps.generated", "rate", "fps", (float)stats.FpsGenerated, "Generated FPS"),
                Optional("present.0.frametime.median", "duration", "ms", stats.MedianMs, "Frametime median", "window_short"),
                Optional("present.0.frametime.p99", "duration", "ms", stats.P99Ms, "Frametime p99", "window_short"),
                Optional("present.0.low.1pct", "rate", "fps", stats.Low1PctFps, "1% low", "window_short"),
                Optional("present.0.low.0_1pct", "rate", "fps", stats.Low01PctFps, "0.1% low", "window_short"),
                Ok("present.0.window", "duration", "s", (float)stats.WindowSeconds, "Statistics window"),
                Optional("present.0.gpu_busy", "duration", "ms", stats.GpuBusyMs, "GPU busy", "window_short"),
                Ok("present.0.dropped", "count", "", stats.Dropped, "Dropped frames"),
                Optional("present.0.late", "count", "", stats.Late, "Late frames", "window_short"),
                Ok("present.0.mode", "level", "", (int)stats.Mode, "Present mode"),
                CostReading(costPercent, "capture_off"),
                Ok("present.0.unavailable", "flag", "", 0f, "Frame data unavailable")
            };
        }

        // Emitted on every path, so the reply always carries the cost reading; without a percent
        // it is unavailable with the given reason.
        private static SensorReadingResult CostReading(double? percent, string reasonIfMissing)
            => percent is { } p
                ? Ok("present.0.cost", "load", "%", (float)p, "Capture cost")
                : Unavailable("present.0.cost", "load", "%", reasonIfMissing, "Capture cost");

        // Frames per second over a window of stamps (sorted ascending).
        // Two or more: intervals divided by the span they cover. Fewer: the count over the
        // nominal rate window, so none at all reads 0.
        private double RateFromStamps(List<long> stamps)
        {
            if (stamps.Count >= 2)
            {
                var span = stamps[^1] - stamps[0];
                // 61 stamps spanning exactly 1 s give 60 intervals per second, so 60 fps.
                return span <= 0 ? 0 : (stamps.Count - 1) * (double)_qpcHz / span;
            }
            // One stamp in a 1 s rate window reads 1 fps.
            return stamps.Count / _rateWindowSeconds;
        }

        // Linear interpolation between closest ranks -- continuous in p, rather than stepping
        // between adjacent samples as p crosses one.
        private static double Percentile(double[] sorted, double p)
        {
            if (sorted.Length == 1) return sorted[0];
            // 5 samples at p = 0.99: pos 3.96, so 96% of the way from sorted[3] to sorted[4].
            var pos = p * (sorted.Length - 1);
            int lo = (int)Math.Floor(pos);
            int hi = Math.Min(lo + 1, sorted.Length - 1);
            double frac = pos - lo;
            return sorted[lo] + (sorted[hi] - sorted[lo]) * frac;
        }

        // The mean frame interval of the slowest `fraction` of frames, expressed as fps.
        // Ceil, so a fractional tail still counts a whole frame.
        private static double LowFps(double[] sorted, double fraction)
        {
            // 1000 frame times at 0.01 average the 10 slowest; 150 at 0.01 gives ceil(1.5) = 2.
            int n = Math.Max(1, (int)Math.Ceiling(sorted.Length * fraction));
            double sum = 0;
            for (int i = sorted.Length - n; i < sorted.Length; i++) sum += sorted[i];
            double meanMs = sum / n;
            // An all-zero tail reads 0 fps rather than dividing by zero.
            return meanMs > 0 ? 1000.0 / meanMs : 0;
        }

        private static SensorReadingResult Ok(string id, string kind, string unit, float value, string label, string reason = null)
            => new(id, kind, unit, "ok", value, reason, "capture", "present/0", label);

        private static SensorReadingResult Unavailable(string id, string kind, string unit, string reason, string label)
            => new(id, kind, unit, "unavailable", null, reason, "capture", "present/0", label);

        // A missing window statistic becomes an unavailable reading with the given reason -- the
        // 1% low at 10 frames is the worst frame, not "the 1%".
        private static SensorReadingResult Optional(string id, string kind, string unit, double? value, string label, string reasonIfMissing)
            => value is { } v ? Ok(id, kind, unit, (float)v, label) : Unavailable(id, kind, unit, reasonIfMissing, label);
    }
}
