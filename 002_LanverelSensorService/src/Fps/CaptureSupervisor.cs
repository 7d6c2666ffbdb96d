/*
 * Runs frame capture for the service: a 10 Hz loop that starts the present source while the capture
 * switch is on, pumps it through the frame-capture host, publishes the present.0.* readings to the
 * sampler and reports the captured program's run to the run recorder: its start, its frame points,
 * a new window title and its end. The host is not thread-safe, so the loop and the verbs' reads of
 * stats and strip share one lock.
 */
using System.Diagnostics;
using Lanverel.SensorService.Fps.Capture;
using Lanverel.SensorService.Sampling;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Fps;

/// <summary>
/// The running capture boundary: polls the present source at 10 Hz, hands its events to
/// <see cref="FrameCaptureHost"/>, and surfaces the result to both consumers: live readings through
/// the sampler's contributor list, and runs through <see cref="Sink"/>.
/// </summary>
internal sealed class CaptureSupervisor : BackgroundService, IReadingContributor
{
    private static readonly TimeSpan PumpInterval = TimeSpan.FromMilliseconds(100);  // 10 Hz
    private static readonly TimeSpan StartRetry = TimeSpan.FromSeconds(30);           // a failed source start isn't retried per tick

    /// <summary>The end reason of a run whose program stopped presenting.</summary>
    public const string EndNotPresenting = "not_presenting";

    private readonly ILogger _logger;
    private readonly FpsSettings _settings;
    private readonly FrameCaptureHost _host;
    private readonly FrameLaneWriter _lane;
    private readonly long _qpcHz;
    private readonly object _lock = new();
    private readonly List<(long, string, float)> _points = new(2048);
    private SensorReadingResult[] _latest;
    private bool _started;
    private long _nextStartAttemptQpc = long.MinValue;
    private FpsGame? _game;

    public CaptureSupervisor(ILogger<CaptureSupervisor> logger, SensorSampler sampler, FpsSettings settings)
        : this(logger, sampler, settings,
            OperatingSystem.IsWindows() ? new NativePresentSource(logger) : new Lanverel.StandIn.PresentFileSource(),
            Stopwatch.Frequency)
    {
    }

    internal CaptureSupervisor(ILogger logger, SensorSampler? sampler, FpsSettings settings, IPresentSource source,
        long qpcFrequencyHz, Func<int, bool>? isAlive = null)
    {
        _logger = logger;
        _settings = settings;
        _qpcHz = qpcFrequencyHz;
        _lane = new FrameLaneWriter(qpcFrequencyHz);
        _host = new FrameCaptureHost(source, qpcFrequencyHz, ForegroundEligibility.Shared.IsEligible, logger,
            framesOverMs: () => _settings.FramesOverMs, isAlive: isAlive ?? IsAlive,
            inBackground: ForegroundEligibility.Shared.InBackground);
        _host.SessionStarted += OnSessionStarted;
        _host.SessionEnded += OnSessionEnded;
        // Readings exist before the first Tick, so Contribute never hands out null.
        _latest = _host.Readings(Stopwatch.GetTimestamp(), offReason: "capture_off");
        sampler?.RegisterContributor(this);
    }

    /// <summary>Where runs are reported; set by the run recorder.</summary>
    public IFpsRunSink? Sink { get; set; }

    /// <summary>True while the present source runs.</summary>
    public bool Running { get { lock (_lock) return _started; } }

    /// <summary>Why capture delivers nothing: capture_off while switched off, else the source's own reason (null while it runs).</summary>
    public string? Unavailable { get { lock (_lock) return !_settings.CaptureOn ? "capture_off" : _host.Unavailable; } }

    /// <summary>The program being captured, or null.</summary>
    public FpsGame? Game { get { lock (_lock) return _host.ActivePid is null ? null : _game; } }

    /// <summary>The captured program's live figures, or null while nothing presents.</summary>
    public FrameStats? Stats(long nowQpc) { lock (_lock) return _host.Stats(nowQpc); }

    /// <summary>The captured program's live strip, or null while capture is off or nothing presents.</summary>
    public FrameStrip? Strip() { lock (_lock) return _host.Strip(); }

    // Called from the sampler's thread: a cheap read of the last published readings.
    public SensorReadingResult[] Contribute(long qpcTicks) => Volatile.Read(ref _latest);

    /// <summary>One tick: follow the switch, pump, feed the run, publish.</summary>
    internal void Tick(long nowQpc)
    {
        lock (_lock)
        {
            var on = _settings.CaptureOn;
            if (!on && _started) StopCaptureLocked("capture was switched off");
            else if (on && !_started && nowQpc >= _nextStartAttemptQpc)
            {
                _started = _host.Start();
                if (_started) _logger.LogInformation("Frame capture on");
                else _nextStartAttemptQpc = nowQpc + (long)(StartRetry.TotalSeconds * _qpcHz);
            }

            if (_started)
            {
                _host.Pump(nowQpc);
                if (_host.ActivePid is not null && _host.LastActiveFrames.Count > 0 && Sink is { } sink)
                {
                    _points.Clear();
                    _lane.Append(_host.LastActiveFrames, _points);
                    if (_points.Count > 0) sink.FramePoints(_points);
                }
                if (_host.ActivePid is int pid) FollowTitleLocked(pid);
            }
            Volatile.Write(ref _latest, _host.Readings(nowQpc, on ? null : "capture_off"));
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            using var timer = new PeriodicTimer(PumpInterval);
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                // A failing tick is logged and the loop carries on at the next interval.
                try { Tick(Stopwatch.GetTimestamp()); }
                catch (Exception ex) { _logger.LogWarning(ex, "frame capture tick failed"); }
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            lock (_lock) StopCaptureLocked("the service is stopping");
        }
    }

    private void StopCaptureLocked(string why)
    {
        if (!_started) return;
        _host.Stop();
        _started = false;
        _logger.LogInformation("Frame capture off: {Why}", why);
    }

    // A window title the user's app reports for the captured program renames its run.
    private void FollowTitleLocked(int pid)
    {
        var title = SessionTitle.Clean(ForegroundEligibility.Shared.ReportedTitle(pid, DateTime.UtcNow));
        if (title is null || _game is null || _game.Pid != pid || _game.Title == title) return;
        _game = _game with { Title = title };
        Sink?.RunRetitled(title);
    }

    // Raised inside Pump, under the lock.
    private void OnSessionStarted(int pid, long qpc)
    {
        _lane.Reset();  // the run's frame lane starts at its own first frame
        _game = SessionTitle.GameFor(pid);
        Sink?.RunStarted(_game, qpc);
    }

    private void OnSessionEnded(int pid, long qpc) => Sink?.RunEnded(EndNotPresenting);

    private static bool IsAlive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }

    public override void Dispose()
    {
        _host.SessionStarted -= OnSessionStarted;
        _host.SessionEnded -= OnSessionEnded;
        _host.Dispose();
        base.Dispose();
    }
}
