using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Lanverel.SensorService.Licensing;
using Lanverel.SensorService.Forensics;
using Lanverel.SensorService.Sampling;
using Lanverel.SensorService.Sessions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

#nullable disable

namespace Lanverel.SensorService.Capture
{
    /// <summary>
    /// The running capture boundary: polls the present source at 10 Hz, hands its events to
    /// <see cref="FrameCaptureHost"/>, and surfaces the result to both consumers -- live
    /// readings through the sampler's contributor list, and sessions through the session
    /// recorder.
    ///
    /// Gate: capture runs only while a process other than the desktop's own holds GPU load like
    /// a game AND the machine carries a Clutch licence; without either, the host idles and
    /// reports its readings as unavailable.
    /// </summary>
    internal sealed class FrameCaptureService : BackgroundService, IReadingContributor
    {
        private static readonly TimeSpan PumpInterval = TimeSpan.FromMilliseconds(100);  // 10 Hz
        private static readonly TimeSpan IdleStop = TimeSpan.FromSeconds(15);             // quiet this long without a session → capture off
        private static readonly TimeSpan StartRetry = TimeSpan.FromSeconds(30);           // a failed source start isn't retried per tick

        /// <summary>The GPU-load pre-signal: when some process holds this much GPU load for
        /// <see cref="PreSignalSamples"/> slow samples in a row, capture starts BEFORE
        /// presentation is detected.</summary>
        public const float PreSignalLoadPct = 20f;
        /// <summary>
        /// Two hot samples in a row; one quiet sample in between restarts the count.
        /// </summary>
        public const int PreSignalSamples = 2;

        /// <summary>Processes that never count as a game however much GPU they hold: the
        /// desktop, the shell, this product and web views.</summary>
        private static readonly string[] NotCandidates = { "dwm", "explorer", "lanverel", "msedgewebview2" };

        private readonly ILogger _logger;
        private readonly SensorSampler _sampler;
        private readonly SessionRecorder _sessions;
        private readonly FrameCaptureHost _host;
        private readonly long _qpcHz;

        /// <summary>
        /// Tests substitute a delegate; production reads the licence gate's current state.
        /// </summary>
        private readonly Func<bool> _clutchLicensed;
        private int _candidateStreak;
        private bool _wanted;
        private DateTime _lastWantedUtc;

        private bool _started;
        private bool _licensed;
        private bool _licenceLogged;
        private SensorReadingResult[] _latest;
        private readonly FrameLaneWriter _lane;
        private readonly object _gate = new();   // guards _wanted / _candidateStreak / _lastWantedUtc: Tick (consumer thread) reads, ObserveProcessLoad (sampler thread) writes
        private DateTime _nextStartAttemptUtc = DateTime.MinValue;

        internal FrameCaptureService(
            ILogger logger,
            SensorSampler sampler,
            SessionRecorder sessions,
            IPresentSource source,
            Func<int, bool> isEligible,
            Func<bool> clutchLicensed,
            long? qpcFrequencyHz = null)
        {
            _logger = logger;
            _sampler = sampler;
            _sessions = sessions;
            _clutchLicensed = clutchLicensed;
            // Defaults to the Stopwatch frequency, matching the Stopwatch.GetTimestamp ticks that
            // ExecuteAsync passes to Tick.
            _qpcHz = qpcFrequencyHz ?? Stopwatch.Frequency;
            // The .frp lane owns its own zero: its times run from its first sample. Reset on
            // session start, not construction -- a session begins when capture does.
            _lane = new FrameLaneWriter(_qpcHz);
            _host = new FrameCaptureHost(source, _qpcHz, isEligible, logger);
            _host.SessionStarted += OnSessionStarted;
            _host.SessionEnded += OnSessionEnded;
            // Readings exist before the first Tick, so Contribute never hands out null.
            _latest = _host.Readings(Stopwatch.GetTimestamp(), offReason: "capture_off");
            // Registered here, so the sampler may call Contribute before ExecuteAsync runs.
            _sampler.RegisterContributor(this);
        }

        // The gate's state, surfaced for observability: "nothing started" is otherwise
        // indistinguishable from "a process never qualified".
        public bool CaptureRunning => _started;
        public bool ClutchLicensed => _licensed;
        public int? ActivePid => _host.ActivePid;

        // Why capture is not delivering: "capture_off" without a licence, else the source's own
        // reason.
        public string Unavailable => _licensed ? _host.Unavailable : "capture_off";

        // Called from the sampler's thread: this must stay a cheap read of the last published
        // readings.
        public SensorReadingResult[] Contribute(long qpcTicks) => Volatile.Read(ref _latest);

        /// <summary>
        /// The pre-signal: called on each slow sample with the per-process GPU load.
        /// <see cref="PreSignalSamples"/> hot samples in a row set the wish for capture; the
        /// streak is what separates a game from a short burst.
        /// </summary>
        internal void ObserveProcessLoad(IReadOnlyDictionary<uint, float> processGpu, DateTime nowUtc)
        {
            var hot = false;
            foreach (var (pid, load) in processGpu)
            {
                // The load test comes first, so the process lookup in IsExcluded is paid only for
                // hot entries; one qualifying process is enough.
                if (load < PreSignalLoadPct) continue;
                if (IsExcluded((int)pid)) continue;
                hot = true;
                break;
            }

            lock (_gate)
            {
                if (hot)
                {
                    _candidateStreak++;
                    // The streak keeps climbing past the threshold; every further hot sample moves
                    // _lastWantedUtc forward, which pushes back the IdleStop lapse.
                    if (_candidateStreak >= PreSignalSamples)
                    {
                        _wanted = true;
                        _lastWantedUtc = nowUtc;
                    }
                }
                else
                {
                    _candidateStreak = 0;

                    // A quiet sample does not clear the wish at once: a brief gap should not stop
                    // capture. It lapses after IdleStop without a hot sample, and never while a
                    // session is active.
                    if (_wanted && _host.ActivePid is null && nowUtc - _lastWantedUtc > IdleStop)
                    {
                        _wanted = false;
                    }
                }
            }
        }

        /// <summary>
        /// One tick of the lifecycle: licence check, start/stop capture, pump, publish. Pure
        /// over its inputs (injectable time) so it is testable a decision at a time; the host
        /// wrapper just calls it every <see cref="PumpInterval"/>.
        /// </summary>
        internal void Tick(long nowQpc, DateTime nowUtc)
        {
            bool wanted;
            // One snapshot drives the whole tick, so a sampler write mid-tick cannot split a
            // decision.
            lock (_gate) { wanted = _wanted; }

            // Read every tick, so losing the licence mid-session stops capture at once.
            var licensed = _clutchLicensed();
            // Logged on the first tick and on each change, not every tick.
            if (licensed != _licensed || !_licenceLogged)
            {
                _licensed = licensed;
                _licenceLogged = true;
                _logger.LogInformation(licensed
                    ? "Frame capture available: a Clutch licence is present on this machine"
                    : "Frame capture held off: no Clutch licence on this machine");
            }

            // Licence loss is checked first, so an unlicensed tick never starts capture.
            if (_started && !licensed) StopCapture("the Clutch licence has gone");
            else if (licensed && wanted && !_started && nowUtc >= _nextStartAttemptUtc)
            {
                _started = _host.Start();

                // A failed source start is retried after StartRetry, not every tick.
                if (_started)
                {
                    // Reset here and again on session start.
                    _lane.Reset();  // a new session's lane starts at its own zero
                    _logger.LogInformation("Frame capture on: a process is drawing like a game");
                }
                else _nextStartAttemptUtc = nowUtc + StartRetry;
            }
            else if (!wanted && _started && _host.ActivePid is null)
            {
                // Graceful end of the signal: quiet for the idle threshold with no session in
                // progress.
                StopCapture("nothing has drawn like a game for a while");
            }

            if (_started)
            {
                // Runs in the same tick as a successful start, so a new source drains at once.
                _host.Pump(nowQpc);

                // The active process's frames go to the recording session through the frame lane.
                if (_host.ActivePid is not null && _host.LastActiveFrames.Count > 0)
                    IngestFrames(_host.LastActiveFrames);
            }

            // Without a licence the readings say capture_off; otherwise a stopped source's own
            // reason rides out.
            Volatile.Write(ref _latest, _host.Readings(nowQpc, licensed ? null : "capture_off"));
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The sampler's slow sample (on its own thread) feeds the pre-signal -- separate
            // from this 100 ms capture loop.
            _sampler.SampleReady += OnSlowSample;
            try
            {
                using var timer = new PeriodicTimer(PumpInterval);
                while (await timer.WaitForNextTickAsync(stoppingToken))
                {
                    // A failing tick is logged and the loop carries on at the next interval.
                    try { Tick(Stopwatch.GetTimestamp(), DateTime.UtcNow); }
                    catch (Exception ex) { _logger.LogWarning(ex, "frame capture tick failed"); }
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                _sampler.SampleReady -= OnSlowSample;
                // Runs on cancellation and on any other exit, so the source never outlives the
                // loop.
                StopCapture("the service is stopping");
            }
        }

        private void OnSlowSample(BundleResult bundle)
        {
            // Runs on the sampler thread; the pre-signal's own state is locked, and an exception
            // here must not break the sampler.
            try { ObserveProcessLoad(bundle.ProcessGpu, DateTime.UtcNow); }
            catch (Exception ex) { _logger.LogDebug(ex, "pre-signal evaluation failed"); }
        }

        private void StopCapture(string why = "the service is stopping")
        {
            if (!_started) return;
            _host.Stop();
            _started = false;
            // Logged, so stopping a healthy capture leaves a trace rather than an absence.
            _logger.LogInformation("Frame capture off: {Why}", why);
        }

        // Tied to the presenting process's own session lifecycle.
        private void OnSessionStarted(int pid, long qpc)
        {
            _lane.Reset();  // the session's lane zero coincides with its first sample

            var label = ProcessLabel(pid);
            var outcome = _sessions.Start(trigger: "present", label: label);
            if (outcome.Ok)
                _logger.LogInformation("Session {Id} recording \"{Label}\" (pid {Pid})",
                    outcome.Session.Id, label, pid);
            else
                _logger.LogInformation(
                    "\"{Label}\" (pid {Pid}) is presenting; not recorded: {Code}", label, pid, outcome.Code);
        }

        private void OnSessionEnded(int pid, long qpc)
        {
            // Only a session the present trigger began is stopped here; any other active session
            // is left running.
            if (_sessions.Active?.Trigger == "present") _sessions.Stop();
        }

        private readonly List<(long, string, float)> _points = new(2048);

        private void IngestFrames(IReadOnlyList<PresentEvent> frames)
        {
            // With no active recording (for example, when the recorder refused to start one), the
            // frames are not kept.
            if (_sessions.Active is null) return;
            _points.Clear();
            _lane.Append(frames, _points);  // the exact full-rate lane
            if (_points.Count > 0)
                _sessions.IngestPoints("frame", _points);
        }

        private static bool IsExcluded(int pid)
        {
            try
            {
                using var proc = Process.GetProcessById(pid);
                var name = proc.ProcessName;  // extension-less: "dwm", "explorer"
                foreach (var excluded in NotCandidates)
                    if (string.Equals(name, excluded, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
            catch { return true; }  // process gone between sample and lookup: not a candidate
        }

        private static string ProcessLabel(int pid)
        {
            try
            {
                using var proc = Process.GetProcessById(pid);
                return proc.ProcessName;
            }
            catch { return $"pid {pid}"; }
        }

        public override void Dispose()
        {
            // Detached first, so the Stop inside the host's Dispose no longer reaches the session
            // recorder.
            _host.SessionStarted -= OnSessionStarted;
            _host.SessionEnded -= OnSessionEnded;
            _host.Dispose();
            base.Dispose();
        }
    }
}
