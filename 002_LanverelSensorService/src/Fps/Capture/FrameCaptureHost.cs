/*
 * Runs frame capture for one sampling instance. Each Pump drains every present the source has
 * queued and feeds all of them to the presenting-process detector. Only the active presenter's
 * presents made while it is the front window reach the aggregator. Readings, Stats and Strip read
 * the aggregator at the caller's timestamp; Readings can turn a stall into in_background and, when
 * switched on, appends the other-programs CPU reading. Detector session events reset the
 * aggregator and the per-session frame count before subscribers are told. Pump and Readings do
 * nothing until Start succeeds, and both time themselves so the host's own cost fills one-second
 * buckets.
 */
using Lanverel.SensorService.Fps.Capture;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace Lanverel.SensorService.Fps.Capture;

/// <summary>The frame-capture pipeline for one sampling instance: takes presents off the frame-data
/// source, finds the fullscreen app, and turns its presents into FPS-domain readings. Owned by
/// the service; each instance creates and disposes its own.</summary>
internal sealed class FrameCaptureHost : IDisposable
{
    private readonly IPresentSource _source;
    private readonly PresentingProcessDetector _detector;
    private readonly FrameAggregator _aggregator;
    private readonly ILogger? _logger;
    /// <summary>
    /// Set only by a successful source Start and cleared by Stop; it gates Pump, Readings, Strip
    /// and CostPercent.
    /// </summary>
    private bool _started;
    private long _framesSeen;
    /// <summary>
    /// Counts frames handed to the aggregator since the current session started; OnSessionStarted
    /// zeroes it.
    /// </summary>
    private long _framesForActive;
    private readonly long _qpcHz;
    // Capture cost: the share of one core the host consumes, kept in one-second buckets over the rolling window.
    private readonly int _costWindowSeconds;
    /// <summary>
    /// Consumer CPU total at the last measurement; the next measurement charges only the difference
    /// from it.
    /// </summary>
    private TimeSpan _consumerCpuAtLast;
    private bool _consumerCpuKnown;
    /// <summary>
    /// Managed time spent in Pump and Readings that has not yet been put in a bucket; Readings adds
    /// to it and the next AccountCost folds it in.
    /// </summary>
    private double _managedSeconds;
    private readonly Func<int, bool> _inBackground;
    private bool _behind;
    /// <summary>
    /// Survives across pumps while the app is behind, so the first counted present after it returns
    /// resets the aggregator exactly once.
    /// </summary>
    private bool _resumePending;
    /// <summary>
    /// Presents older than this QPC time are not counted; zero while a session has not been behind.
    /// </summary>
    private long _frontSinceQpc;
    private readonly List<CostBucket> _costBuckets = [];
    /// <summary>
    /// MinValue means no pump has been costed since Start; the first AccountCost makes its own
    /// timestamp second zero.
    /// </summary>
    private long _costFirstQpc = long.MinValue;
    private sealed class CostBucket
    {
        public long Second;
        public double CpuSeconds;
    }
    /// <summary>The share of one core the current sampling instance consumed over the recent window — unknown until two buckets exist or while capture is stopped.</summary>
    public double? CostPercent
    {
        get
        {
            if (!_started || _costBuckets.Count < 2)
                return null;
            // Over whole buckets only: the newest bucket is still filling and is left out.
            var whole = _costBuckets.Count - 1;
            double sum = 0;
            for (var i = 0; i < whole; i++)
                sum += _costBuckets[i].CpuSeconds;
            // Example: buckets at seconds 3, 4 and 5 holding 0.02, 0.03 and 0.01 s; the last is
            // left out, sum 0.05 over width 2 gives 2.5 %.
            var width = _costBuckets[whole].Second - _costBuckets[0].Second;
            return width > 0 ? 100.0 * sum / width : null;
        }
    }
    /// <summary>Folds the consumer's CPU since the last measurement into the current bucket along with the managed time measured since the last measurement, keeping a fixed number of one-second buckets.</summary>
    private void AccountCost(long nowQpc, long managedStart)
    {
        // Measured from the caller's start stamp, so this includes the drain and detection work of
        // the pump itself.
        _managedSeconds += (double)(Stopwatch.GetTimestamp() - managedStart) / Stopwatch.Frequency;
        double cpuSeconds = 0;
        // Everything the consumer did counts: the compaction Pump does is only part of a present's cost.
        if (_source.ConsumerCpu() is { } consumer)
        {
            // The first reading after Start only sets the baseline, and a negative difference is
            // clamped to zero.
            if (_consumerCpuKnown)
                cpuSeconds = Math.Max(0, (consumer - _consumerCpuAtLast).TotalSeconds);
            _consumerCpuAtLast = consumer;
            _consumerCpuKnown = true;
        }
        _costFirstQpc = _costFirstQpc == long.MinValue ? nowQpc : _costFirstQpc;
        // Integer division gives whole seconds since the first pump: with 10,000,000 Hz and
        // 25,000,000 ticks elapsed, this is second 2.
        var second = (nowQpc - _costFirstQpc) / _qpcHz;
        if (_costBuckets.Count <= 0 || _costBuckets[^1].Second != second)
        {
            _costBuckets.Add(new CostBucket { Second = second });
            // Keeps seconds second − window through second: with a 10 s window at second 15,
            // seconds 5–15 stay, so up to 11 buckets. A second with no pump gets no bucket but
            // still widens CostPercent's width, counting as zero.
            _costBuckets.RemoveAll(b => b.Second < second - _costWindowSeconds);
        }
        _costBuckets[^1].CpuSeconds += cpuSeconds + _managedSeconds;
        _managedSeconds = 0;
    }
    public event Action<int, long>? SessionStarted;
    public event Action<int, long>? SessionEnded;

    public FrameCaptureHost(IPresentSource source, long qpcFrequencyHz, Func<int, bool> isEligible,
        ILogger? logger = null, double windowSeconds = 10, ICpuTimes? cpuTimes = null, bool? otherCpu = null,
        Func<int>? framesOverMs = null, Func<int, bool>? isAlive = null, Func<int, bool>? inBackground = null)
    {
        _source = source;
        _logger = logger;
        _qpcHz = qpcFrequencyHz;
        // The window is rounded to whole seconds and kept at one at least: 0.4 becomes 1, 10.6
        // becomes 11.
        _costWindowSeconds = Math.Max(1, (int)Math.Round(windowSeconds));
        _detector = new PresentingProcessDetector(qpcFrequencyHz, isEligible, 20, 3, 5,
            isAlive, 600);
        _inBackground = inBackground ?? (_ => false);
        _aggregator = new FrameAggregator(qpcFrequencyHz, windowSeconds, 1, framesOverMs);
        _detector.SessionStarted += OnSessionStarted;
        _detector.SessionEnded += OnSessionEnded;
        // `otherCpu` is `off` in tests: the environment must not be read when constructed directly.
        if ((otherCpu ?? OtherProgramsCpu.SwitchedOn))
        {
            // A times source is created, and later disposed, only when none is passed in; a
            // passed-in source is never disposed here.
            cpuTimes ??= _ownedTimes = new WindowsCpuTimes();
            _others = new OtherProgramsCpu(cpuTimes, qpcFrequencyHz);
            _logger?.LogInformation("{Id} recorded: {Var} is on", "present.0.cpu.others", OtherProgramsCpu.EnvVar);
        }
    }
    private readonly OtherProgramsCpu? _others;
    private readonly WindowsCpuTimes? _ownedTimes;

    public int? ActivePid => _detector.ActivePid;
    /// <summary>True while nothing counts as the app — paused or behind another window.</summary>
    public bool Paused => _detector.Paused || _behind;
    /// <summary>True while the app is not the front window — its presents cannot be the session's frame stream.</summary>
    public bool Behind => _behind;
    /// <summary>True when the app returned to front and its first front-window present reset the aggregator during the last pump. Belongs to the pump that reports it: the next pump starts from a clean slate.</summary>
    public bool ResumedThisPump { get; private set; }
    /// <summary>Set when the source could not start.</summary>
    public string? Unavailable => _source.Unavailable;
    public long FramesSeen => _framesSeen;       // everything the source yielded
    public long FramesForActive => _framesForActive; // the active presenter's, banked this session

    public bool Start()
    {
        if (_started)
            return true;
        // A repeat Start is a no-op; a failed one leaves the host stopped and logs the source's
        // reason.
        _started = _source.Start();
        if (!_started)
        {
            _logger?.LogInformation("Frame capture not started: {Reason}", _source.Unavailable);
            return false;
        }
        // Cost state starts over on every successful Start, so buckets from an earlier run never
        // mix into CostPercent.
        _costBuckets.Clear();
        _consumerCpuKnown = false;
        _managedSeconds = 0;
        _costFirstQpc = long.MinValue;
        return _started;
    }

    public void Stop()
    {
        if (!_started)
            return;
        _source.Stop();                              // also wakes the pump blocked in Poll()
        _started = false;
        // The active presenter is handed to the detector as exited.
        if (_detector.ActivePid is int activePid)
            _detector.ProcessExited(activePid);
        _aggregator.Reset();
    }

    /// <summary>The frames the last pump attributed to the active presenter, ascending by presentation time — what the session file persists. Only meaningful after a Pump.</summary>
    public IReadOnlyList<PresentEvent> LastActiveFrames => _activeFrames;
    /// <summary>The session file sees a PID exit through its own snapshot refreshes on the sensor loop, before the frame pump runs.</summary>
    public void ProcessExited(int pid) => _detector.ProcessExited(pid);

    /// <summary>
    /// Both buffers are reused. LastActiveFrames returns this same list, so its content only lasts
    /// until the next pump clears it.
    /// </summary>
    private readonly List<PresentEvent> _drained = new(4096), _activeFrames = new(1024);
    /// <summary>Non-blocking: the presents that have arrived, counted; the service never waits on the source. Frames of the active presenter feed the aggregator.</summary>
    public int Pump(long nowQpc)
    {
        if (!_started)
            return 0;
        var managedStart = Stopwatch.GetTimestamp();
        _drained.Clear();
        _activeFrames.Clear();
        // Drain returns the number of presents it added; that count is the pump's return value and
        // grows FramesSeen.
        var drawnSeen = _source.Drain(_drained);
        _framesSeen += drawnSeen;
        // Read before this drain is observed: a session that starts during the loop below only
        // counts frames from the next pump.
        var pid = _detector.ActivePid;
        var wasBehind = _behind;
        // Detection sees every app's frames regardless of focus; only counting is focus-gated.
        _behind = pid != null && IsBehind(pid.Value);
        // Example: back at the front at nowQpc 5000, a drained present at 4900 was made while
        // behind and is skipped; one at 5100 counts.
        if (wasBehind && !_behind)
            // Back at the front: the first present out is where the session's frame stream picks up.
            _frontSinceQpc = nowQpc;
        // The flag outlives the pump: the first counted present after being behind resets the aggregator.
        if (_behind)
            _resumePending = true;
        ResumedThisPump = false;
        foreach (var e in _drained)
        {
            _detector.Observe(e);                    // presents from every process feed detection
            if (pid != null && e.ProcessId == pid && !_behind && e.PresentQpc >= _frontSinceQpc)
            {
                // Counted only while the app is the front window, and only presents from the moment
                // it came back to the front.
                if (_resumePending && !ResumedThisPump)
                {
                    _aggregator.Reset();             // back at the front after a pause — the resting period never counts
                    ResumedThisPump = true;
                    _resumePending = false;
                }
                _aggregator.Add(e, nowQpc);
                _activeFrames.Add(e);
                _framesForActive++;
            }
        }
        // Tick runs after every present of the drain has been observed, and is told whether the
        // app is behind.
        _detector.Tick(nowQpc, _behind);
        // Costed last, so the pump's whole time, including detection and aggregation, lands in the
        // bucket of nowQpc.
        AccountCost(nowQpc, managedStart);
        return drawnSeen;
    }

    /// <summary>Current readings for whatever the FPS domain reports about the active presenter.
    /// Uses the pump's <paramref name="nowQpc"/> so the reported timestamps mean the same instant as
    /// the other domains. `capture_off` (or the given or source's reason) when the source stopped;
    /// `not_presenting` when capture runs but nothing presents; `in_background` for a stall while
    /// the app is behind.</summary>
    public SensorReadingResult[] Readings(long nowQpc, string? offReason = null)
    {
        if (!_started)
        {
            // The caller's reason wins over the source's, and capture_off is used only when
            // neither is given.
            var reason = offReason ?? _source.Unavailable ?? "capture_off";
            var readings = _aggregator.Readings(nowQpc, reason);
            return WithOthers(readings, nowQpc, null, reason);
        }
        var managedStart = Stopwatch.GetTimestamp();
        // No cost reading is passed while stopped; once running, the aggregator receives
        // CostPercent, which stays null until two buckets exist.
        var reading = _detector.ActivePid is not null
            ? _aggregator.Readings(nowQpc, null, CostPercent)
            : _aggregator.Readings(nowQpc, "not_presenting", CostPercent);
        // A stall while the app is behind is refined to `in_background`.
        if (_detector.ActivePid is int active)
            reading = InBackgroundIfSo(reading, active);
        reading = WithOthers(reading, nowQpc, _detector.ActivePid, null);
        // This time is not bucketed here; it waits in _managedSeconds for the next pump.
        _managedSeconds += (double)(Stopwatch.GetTimestamp() - managedStart) / Stopwatch.Frequency;
        return reading;
    }

    /// <summary>True while the focus check says the app is behind another window. False on any
    /// error — the caller's whole loop must not fail on a foreground query.</summary>
    private bool IsBehind(int pid)
    {
        try
        {
            return _inBackground(pid);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>`stalled` → `in_background` while the focus check says the app is behind — the freeze is then a background window, not a draw pause. The check counts as false on any error.</summary>
    private SensorReadingResult[] InBackgroundIfSo(SensorReadingResult[] readings, int pid)
    {
        // The focus check runs only when some reading is stalled; otherwise the same array is
        // returned unchanged.
        if (Array.TrueForAll(readings, r => r.Reason != "stalled"))
            return readings;
        bool background;
        try
        {
            background = _inBackground(pid);
        }
        catch
        {
            background = false;
        }
        if (!background)
            return readings;
        var refined = new SensorReadingResult[readings.Length];
        for (var i = 0; i < readings.Length; i++)
            refined[i] = readings[i].Reason == "stalled" ? readings[i] with { Reason = "in_background" } : readings[i];
        return refined;
    }

    /// <summary>Adds the other-programs reading when the experiment is on, its availability following the capture session. The readings are copied into a new array.</summary>
    private SensorReadingResult[] WithOthers(SensorReadingResult[] readings, long nowQpc, int? pid, string? offReason)
    {
        if (_others is null)
            return readings;
        // The other-programs reading always goes last, after the aggregator's readings.
        var extended = new SensorReadingResult[readings.Length + 1];
        readings.CopyTo(extended, 0);
        extended[^1] = _others.Reading(nowQpc, pid, offReason);
        return extended;
    }

    /// <summary>The active presenter's stats since its session started, windowed — null when nothing presents.</summary>
    public FrameStats? Stats(long nowQpc)
        => _detector.ActivePid != null ? _aggregator.Stats(nowQpc) : null;

    /// <summary>The live samples of the windowed view, point times in the QPC domain. Null while capture is off or nothing presents: the caller falls back to the machine view.</summary>
    public FrameStrip? Strip()
        => _started && _detector.ActivePid != null
            ? _aggregator.Strip(100, 100)
            : null;

    private void OnSessionStarted(int pid, long qpc)
    {
        _resumePending = false;
        // Zero lets every present of the new presenter count until it has been behind.
        _frontSinceQpc = 0L;
        _aggregator.Reset();                     // nothing from an older presenter's history
        _framesForActive = 0;
        _logger?.LogInformation("Presenting process {Pid} qualified; session starts", pid);
        SessionStarted?.Invoke(pid, qpc);
    }
    private void OnSessionEnded(int pid, long qpc)
    {
        _logger?.LogInformation("Presenting process {Pid} stopped; session ends", pid);
        // Subscribers run before the reset, so the aggregator still holds the ending session's
        // frames while they run.
        SessionEnded?.Invoke(pid, qpc);
        _aggregator.Reset();
    }

    public void Dispose()
    {
        // Stop runs first so the source is stopped before it is disposed and the active session is
        // handed off as exited.
        Stop();
        _detector.SessionStarted -= OnSessionStarted;
        _detector.SessionEnded -= OnSessionEnded;
        _source.Dispose();
        _ownedTimes?.Dispose();
    }
}
