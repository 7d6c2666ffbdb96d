using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

#nullable disable

namespace Lanverel.SensorService.Capture
{
    // The capture slice's testable core: a source, the detector, the aggregator, and a pump,
    // with none of the host's service plumbing -- so the pump can be driven deterministically
    // and fed fixture frames. FrameCaptureService wraps this: timed polling, contributor
    // registration, licence gating.
    //
    // Single-threaded by the host's contract: Start/Pump/Stats/Stop/Dispose on the consumer's
    // one thread. The events fire inside the detector's Tick; subscribing code must
    // not re-enter the host.
    internal sealed class FrameCaptureHost : IDisposable
    {
        private readonly IPresentSource _source;
        private readonly PresentingProcessDetector _detector;
        private readonly FrameAggregator _aggregator;
        private readonly ILogger _logger;
        private bool _started;
        private long _framesSeen;
        private long _framesForActive;

        // Own cost (not the game's): managed CPU time per one-second bucket plus the consumer
        // worker's kernel+user time -- see CostPercent.
        private readonly long _qpcHz;
        private readonly int _costWindowSeconds;
        private readonly List<CostBucket> _costBuckets = new();
        private TimeSpan _consumerCpuAtLast;
        private bool _consumerCpuKnown;
        private double _managedSeconds;
        private long _costFirstQpc = long.MinValue;

        public FrameCaptureHost(
            IPresentSource source,
            long qpcFrequencyHz,
            Func<int, bool> isEligible,
            ILogger logger = null,
            double windowSeconds = 10)
        {
            _source = source;
            _logger = logger;
            _qpcHz = qpcFrequencyHz;
            // The cost window rounds to whole seconds, at least one: 0.4 s gives 1, 10 s gives 10.
            _costWindowSeconds = Math.Max(1, (int)Math.Round(windowSeconds));
            _detector = new PresentingProcessDetector(qpcFrequencyHz, isEligible);
            // A windowSeconds below 1 makes the aggregator's constructor throw, since the rate
            // window may not exceed it.
            _aggregator = new FrameAggregator(qpcFrequencyHz, windowSeconds, rateWindowSeconds: 1);
            _detector.SessionStarted += OnSessionStarted;
            _detector.SessionEnded += OnSessionEnded;
        }

        public int? ActivePid => _detector.ActivePid;
        public string Unavailable => _source.Unavailable;
        public long FramesSeen => _framesSeen;

        // Events for the active process only; FramesSeen also counts every other presenting
        // process.
        public long FramesForActive => _framesForActive;

        // Session boundaries for the presenting process -- the service points one session
        // recorder at these (separate from the aggregator's own window reset).
        public event Action<int, long> SessionStarted;
        public event Action<int, long> SessionEnded;

        // True when the source actually started; false (with the reason on Unavailable) on a
        // machine where capture cannot run.
        public bool Start()
        {
            if (_started) return true;
            // A second Start while running returns true without touching the source or the cost
            // state.
            _started = _source.Start();
            if (!_started)
                _logger?.LogInformation("Frame capture not started: {Reason}", _source.Unavailable);
            else
            {
                // A (re)start is a fresh cost cycle -- the numbers measure one run.
                _costBuckets.Clear();
                _consumerCpuKnown = false;
                _managedSeconds = 0;
                _costFirstQpc = long.MinValue;
            }
            return _started;
        }

        // The capture's own load in percent of one core, averaged over the cost window:
        // (managed CPU + the consumer worker's kernel+user time) / wall time. null until two
        // buckets exist.
        public double? CostPercent
        {
            get
            {
                if (!_started || _costBuckets.Count < 2) return null;

                // The newest bucket is partial -- its CPU is counted but its span is not yet
                // complete -- so the average spans the COMPLETE buckets only.
                var complete = _costBuckets.Count - 1;
                double cpu = 0;
                for (int i = 0; i < complete; i++) cpu += _costBuckets[i].CpuSeconds;
                var span = _costBuckets[complete].Second - _costBuckets[0].Second;
                if (span <= 0) return null;

                return 100.0 * cpu / span;
            }
        }

        // Book one pump's own cost: the managed CPU the pump and the detector cost, and the
        // consumer worker's CPU delta.
        private void AccountCost(long nowQpc, long managedStart)
        {
            _managedSeconds += (Stopwatch.GetTimestamp() - managedStart)
                / (double)Stopwatch.Frequency;

            double externalDelta = 0;
            if (_source.ConsumerCpu() is { } cpu)
            {
                // The first reading only sets the baseline; a counter that goes backwards adds 0,
                // not a negative.
                if (_consumerCpuKnown) externalDelta = Math.Max(0, (cpu - _consumerCpuAtLast).TotalSeconds);
                _consumerCpuAtLast = cpu;
                _consumerCpuKnown = true;
            }

            if (_costFirstQpc == long.MinValue) _costFirstQpc = nowQpc;
            // Integer division into whole seconds since the first pump: 25,000,000 ticks at 10 MHz
            // is second 2.
            var second = (nowQpc - _costFirstQpc) / _qpcHz;
            var bucket = _costBuckets.Count > 0 ? _costBuckets[^1] : null;
            if (bucket is null || bucket.Second != second)
            {
                bucket = new CostBucket { Second = second };
                _costBuckets.Add(bucket);

                // Keep only the cost window's worth of buckets.
                _costBuckets.RemoveAll(b => b.Second < second - _costWindowSeconds);
            }
            // _managedSeconds also carries any Readings time booked since the last pump.
            bucket.CpuSeconds += externalDelta + _managedSeconds;
            _managedSeconds = 0;
        }

        public void Stop()
        {
            if (!_started) return;
            _source.Stop();
            _started = false;

            // A session in progress ends with capture, so its readings do not linger after the
            // source went quiet.
            if (_detector.ActivePid is { } pid) _detector.ProcessExited(pid);
            // The window is cleared here whatever the detector did, so a later start begins empty.
            _aggregator.Reset();
        }

        // Drains once, routes events to the detector and the active-process aggregator, then
        // promotes/retires sessions. Returns the count drained this tick.
        public int Pump(long nowQpc)
        {
            if (!_started) return 0;  // a stopped source drains zero by contract; don't call it

            // Managed CPU for the cost readout, measured from here to AccountCost.
            var costStart = Stopwatch.GetTimestamp();
            // Both buffers are reused, so LastActiveFrames holds only the latest pump's frames.
            lastDrained.Clear();
            lastActiveFrames.Clear();

            var drained = _source.Drain(lastDrained);
            _framesSeen += drained;

            // ActivePid is read once, so a change inside this loop does not redirect the rest of
            // the batch.
            var active = _detector.ActivePid;
            foreach (var e in lastDrained)
            {
                _detector.Observe(e);
                if (active is { } p && e.ProcessId == p)
                {
                    _aggregator.Add(e);
                    lastActiveFrames.Add(e);
                    _framesForActive++;
                }
            }

            // Session events fire in here, after this batch reached the aggregator; their handlers
            // reset it.
            _detector.Tick(nowQpc);
            AccountCost(nowQpc, costStart);
            return drained;
        }

        private readonly List<PresentEvent> lastDrained = new(4096);
        private readonly List<PresentEvent> lastActiveFrames = new(1024);

        // The last Pump's active-process events -- the raw material the session recorder logs.
        public IReadOnlyList<PresentEvent> LastActiveFrames => lastActiveFrames;

        public void ProcessExited(int pid) => _detector.ProcessExited(pid);

        // The presenting process's frame readings. When capture is off, offReason, if given,
        // names why ahead of the source's own reason.
        public SensorReadingResult[] Readings(long nowQpc, string offReason = null)
        {
            if (!_started)
                return _aggregator.Readings(nowQpc, offReason ?? _source.Unavailable ?? "capture_off");

            // Building the readings is capture work too: its time is booked into the next cost
            // bucket.
            var t = Stopwatch.GetTimestamp();
            // Not presenting still carries the cost reading while capture runs.
            var readings = _detector.ActivePid is null
                ? _aggregator.Readings(nowQpc, unavailableReason: "not_presenting", costPercent: CostPercent)
                : _aggregator.Readings(nowQpc, costPercent: CostPercent);
            // Added after CostPercent was read, so this time shows in the next pump's bucket.
            _managedSeconds += (Stopwatch.GetTimestamp() - t) / (double)Stopwatch.Frequency;
            return readings;
        }

        // The presenting process's raw statistics -- the full-precision form of the same window.
        // null when nothing is presenting.
        public FrameStats Stats(long nowQpc)
            => _detector.ActivePid is null ? null : _aggregator.Stats(nowQpc);

        private void OnSessionStarted(int pid, long qpc)
        {
            // Reset before subscribers hear of the session, so its statistics start empty.
            _aggregator.Reset();
            _framesForActive = 0;
            _logger?.LogInformation("Presenting process {Pid} qualified; session starts", pid);
            SessionStarted?.Invoke(pid, qpc);
        }

        private void OnSessionEnded(int pid, long qpc)
        {
            _logger?.LogInformation("Presenting process {Pid} stopped; session ends", pid);
            SessionEnded?.Invoke(pid, qpc);
            // Reset after subscribers ran, so they see the ending session's window.
            _aggregator.Reset();
        }

        public void Dispose()
        {
            Stop();
            _detector.SessionStarted -= OnSessionStarted;
            _detector.SessionEnded -= OnSessionEnded;
            // Stop ran above while the handlers were still attached.
            _source.Dispose();
        }

        // One second's own cost, accumulated by Pump: managed CPU plus the consumer worker delta.
        private sealed class CostBucket
        {
            public long Second;
            public double CpuSeconds;
        }
    }
}
