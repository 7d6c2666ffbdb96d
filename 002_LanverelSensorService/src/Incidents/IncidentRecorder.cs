/*
 * Runs as a hosted background service that turns sensor samples and raised triggers into stored
 * incidents. Sample and alert callbacks arrive on other threads and only add items to concurrent
 * queues. A pump every half second drains those queues on one thread. It feeds frames to the
 * engine, runs the throttle, GPU reset and driver-change watches, and saves every case the engine
 * finishes. Recording opens the store lazily when the directory callback yields a path, and it
 * stops when that callback yields null. Clear requests, heartbeats and expiry are all handled
 * inside the pump.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Incidents;

/// <summary>
/// The incident file. Records only while CONTROL is licensed and history is not paused.
/// Memory + WAL stay in the user's history dir, not Program Files.
/// </summary>
internal sealed class IncidentRecorder : BackgroundService
{
    /// <summary>
    /// Each queued sample or trigger waits at most about this long, plus the pump's own work,
    /// before the engine sees it.
    /// </summary>
    private static readonly TimeSpan PumpEvery = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Compared against the pump's Unix-millisecond clock, as is ExpireEveryMs; PauseCheckEveryMs
    /// is compared against Environment.TickCount64 instead.
    /// </summary>
    private const long HeartbeatEveryMs = 30_000;
    private const long PauseCheckEveryMs = 5_000;
    private const long ExpireEveryMs = 60L * 60 * 1000;

    private readonly ILogger? _logger;
    private readonly IncidentEngine _engine;
    private readonly IncidentStore _store;
    private readonly ThrottleWatch _throttle;
    private readonly ThrottleVerdict _verdict;
    private readonly Func<string?> _recordingDir;
    private readonly Func<string> _cutShortNote;
    private readonly Func<long?> _keepMs;
    private readonly Func<bool> _paused;
    private readonly Func<long> _sleptMs;

    private readonly Lanverel.SensorService.Sampling.SensorSampler? _sampler;
    private readonly Lanverel.SensorService.Alerts.AlertService? _alerts;
    private readonly GpuResetWatch _gpuReset = new();
    private readonly HardwareErrorWatch? _hardwareErrors;
    private readonly GpuDriverChangeWatch _gpuDriverChange = new();

    /// <summary>
    /// Each entry keeps its arrival time and the sleep counter read at arrival, so a batch drained
    /// later can still tell whether the machine slept between two samples.
    /// </summary>
    private readonly ConcurrentQueue<(BundleResult bundle, long atMs, long sleptMs)> _samples = new();
    private readonly ConcurrentQueue<IncidentTrigger> _triggers = new();
    /// <summary>
    /// Starting at long.MinValue / 2 makes the first "now - last &gt;= interval" check true without
    /// overflow: 1_700_000_000_000 minus it is about 4.6e18, below long.MaxValue, while
    /// long.MinValue would wrap negative.
    /// </summary>
    private long _lastHeartbeat = long.MinValue / 2;
    private long _lastExpire = long.MinValue / 2;
    private bool _recording;
    private long? _lastSleptMs;
    private string? _nextMemoryBegins;
    /// <summary>
    /// Clear sets this from any thread and Pump swaps it back to 0, so several clears before one
    /// pump are handled once.
    /// </summary>
    private int _clearRequested; // 1 = drain this store after the pump’s sample work

    /// <summary>
    /// The service's recorder: records into the history directory while Control is licensed and
    /// history is open and not paused, keeps incidents as long as history keeps its samples, and
    /// takes its triggers from the sampler, the alert rules and the hardware-error log.
    /// </summary>
    public IncidentRecorder(
        ILogger<IncidentRecorder> logger,
        Lanverel.SensorService.Licensing.LicenseGate gate,
        Lanverel.SensorService.History.HistoryStore history,
        Lanverel.SensorService.Sampling.SensorSampler sampler,
        Lanverel.SensorService.Alerts.AlertService alerts)
        : this(logger, ProductionDir(gate, history, out var paused), () => KeepMs(history), IncidentOptions.Default,
            paused: paused, sleptMs: SleptSinceBoot)
    {
        _sampler = sampler;
        _alerts = alerts;
        _hardwareErrors = new HardwareErrorWatch(Raise, logger);
    }

    internal IncidentRecorder(
        ILogger? logger,
        Func<string?> recordingDir,
        Func<long?> keepMs,
        IncidentOptions options,
        Func<string>? cutShortNote = null,
        Func<bool>? paused = null,
        Func<long>? sleptMs = null)
    {
        _logger = logger;
        // Absent callbacks fall back to fixed defaults: no sleep, never paused, and
        // "cut_short_paused" as the stop note.
        _sleptMs = sleptMs ?? (() => 0L);
        _recordingDir = recordingDir;
        _cutShortNote = cutShortNote ?? (() => "cut_short_paused");
        _paused = paused ?? (() => false);
        _keepMs = keepMs;
        _engine = new IncidentEngine(options);
        _store = new IncidentStore(options, logger);
        _throttle = new ThrottleWatch(options);
        _verdict = new ThrottleVerdict(options);
    }

    /// <summary>Mutations (clear, config reload) — the service pump uses this so everything
    /// touching the store runs on one thread.</summary>
    public IncidentStore Store => _store;

    /// <summary>Limits for the snapshot and future mutations.</summary>
    public IncidentOptions Options => _engine.Options;

    /// <summary>Still-open engine cases for the snapshot counters (writer thread owns mutations).</summary>
    internal IncidentEngine Engine => _engine;

    public bool Recording => _recording;

    public ThrottleHeldResult[] ThrottleHeld => _verdict.Held;

    /// <summary>The time slept since boot: how far the clock that counts through a sleep is ahead of the one that stops.</summary>
    private static long SleptSinceBoot()
    {
        var (tickMs, qpcMs) = Lanverel.SensorService.Diagnostics.ResumeDetector.ReadSystemClocks();
        return tickMs - qpcMs;
    }

    /// <summary>The history directory while CONTROL is licensed, history is open and
    /// recording is not paused; null otherwise.</summary>
    private static Func<string?> ProductionDir(
        Lanverel.SensorService.Licensing.LicenseGate gate,
        Lanverel.SensorService.History.HistoryStore history,
        out Func<bool> isPaused)
    {
        // Cache the pause flag for a few seconds — GetPaused is its own round-trip to the store.
        var checkedAt = long.MinValue / 2;
        // The cached flag and its timestamp live in the closure, so they persist between calls;
        // the directory delegate reaches them through the same delegate as isPaused.
        var paused = false;
        Func<bool> pausedNow = () =>
        {
            if (!gate.Current.ControlLicensed || !history.IsOpen)
            {
                // Unlicensed or closed history counts as not paused, so Pump does not mark the
                // next start as "resumed_recently" for those reasons.
                return false;
            }

            var now = Environment.TickCount64;
            // With a 5_000 ms window, calls at 0, 3_000 and 6_000 ms read the store at 0 and 6_000
            // only; the initial timestamp forces the first read.
            if (now - checkedAt >= PauseCheckEveryMs)
            {
                checkedAt = now;
                // A failed read counts as not paused and is cached for the rest of that window.
                try { paused = history.GetPaused(); } catch { paused = false; }
            }
            return paused;
        };
        isPaused = pausedNow;

        // The && chain only asks isPaused once the licence and open history are confirmed.
        return () => gate.Current.ControlLicensed && history.IsOpen && !pausedNow()
            ? history.DirectoryPath
            : null;
    }

    /// <summary>null = disabled.</summary>
    private static long? KeepMs(Lanverel.SensorService.History.HistoryStore history)
    {
        try
        {
            // A keep of 86_400 seconds becomes 86_400_000 ms; a null from HistoryKeep.Seconds
            // leaves expiry off.
            return Lanverel.SensorService.History.HistoryKeep.Seconds(history.GetKeep()) is { } s
                ? s * 1000L
                : null;
        }
        catch
        {
            return null;
        }
    }

    public void OnSample(BundleResult bundle)
    {
        // Falls back to the current wall-clock time when the bundle carries no sample.
        var atMs = bundle.Sample?.UnixMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // Runs on the sampler's thread and only enqueues, leaving engine state to the pump; the
        // sleep counter is read now, not at pump time.
        _samples.Enqueue((bundle, atMs, SleptNow()));
        // Runs after the enqueue, so a verdict failure is logged without losing the sample or
        // throwing into the sampler's event.
        try { _verdict.Observe(bundle, atMs); }
        catch (Exception ex) { _logger?.LogWarning(ex, "throttle verdict failed on a sample"); }
    }

    private long SleptNow()
    {
        try { return _sleptMs(); }
        catch { return 0L; }
    }

    /// <summary>
    /// Safe to call from any thread; the next pump hands these to the engine after all queued
    /// samples.
    /// </summary>
    public void Raise(IncidentTrigger trigger) => _triggers.Enqueue(trigger);

    /// <summary>Clears the stored incidents; the pump cuts the open case short on its next run.</summary>
    public int Clear()
    {
        // The flag is set before the store is cleared, so the next pump also drops queued samples
        // and cuts the open case short.
        Interlocked.Exchange(ref _clearRequested, 1);
        return _store.ClearAll();
    }

    /// <summary>
    /// Turns a fired alert rule into an incident trigger.
    /// </summary>
    private void OnRuleFired(string ruleId, string label, long atMs, JsonObject rule, string unit)
        => Raise(new IncidentTrigger("alert", "alert:" + ruleId, atMs, RuleId: ruleId, Label: label,
            Rule: rule, Unit: unit));

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (_sampler is not null)
        {
            // Handlers are attached only when a source is present and are detached in the finally
            // block.
            _sampler.SampleReady += OnSample;
        }

        if (_alerts is not null)
        {
            _alerts.RuleFired += OnRuleFired;
        }

        _hardwareErrors?.Start();

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    Pump(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "incident recorder tick failed");
                }

                // On shutdown, the cancelled delay throws OperationCanceledException, which the
                // empty catch absorbs.
                await Task.Delay(PumpEvery, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            if (_sampler is not null)
            {
                _sampler.SampleReady -= OnSample;
            }

            if (_alerts is not null)
            {
                _alerts.RuleFired -= OnRuleFired;
            }

            _hardwareErrors?.Dispose();

            try
            {
                // Runs after the handlers are detached, so no new samples arrive during the final
                // flush.
                Stop();
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "incident recorder did not stop cleanly");
            }
        }
    }

    /// <summary>One loop iteration. Internal so tests can drive the whole recorder.</summary>
    internal void Pump(long nowMs)
    {
        // Re-evaluated every pump, so a licence change, history closing or a pause takes effect
        // within one pump interval.
        var dir = _recordingDir();

        if (dir is null)
        {
            if (_recording)
            {
                StopRecording(_cutShortNote());
            }

            if (_paused())
            {
                // Only a pause sets "resumed_recently"; otherwise the note StopRecording left
                // ("restarted_recently"), or null, stays.
                _nextMemoryBegins = "resumed_recently";
            }

            // Dropping the sleep baseline means the first sample after resuming is never marked as
            // slept across.
            _lastSleptMs = null;
            while (_samples.TryDequeue(out _)) { }
            while (_triggers.TryDequeue(out _)) { }
            return;
        }

        // Zero file activity when off — memory + WAL opens happen only with a valid licence.
        if (!_recording && !StartRecording(dir, nowMs))
        {
            // When the directory is missing or the store will not open, queued samples and
            // triggers stay queued and are retried next pump.
            return;
        }

        if (Interlocked.Exchange(ref _clearRequested, 0) == 1)
        {
            // Runs only once the store is open; samples queued before the clear are discarded and
            // the sleep baseline reset.
            _engine.CutShort("cut_short_paused", "cleared_recently");
            _lastSleptMs = null;
            while (_samples.TryDequeue(out _)) { }
            _engine.LateRepeats.Clear(); // DB is empty; no orphan rows to correct
        }

        while (_samples.TryDequeue(out var item))
        {
            var frame = _engine.FrameOf(item.bundle, item.atMs);
            // Sleep-bridge: a second or more of sleep since the last sample marks the frame.
            var slept = _lastSleptMs is { } last && item.sleptMs - last >= 1000L;
            _lastSleptMs = item.sleptMs;
            SaveAll(_engine.Add(frame, slept));
            // The watches see each sample in arrival order, after its frame has gone to the
            // engine.
            foreach (var trigger in _throttle.Observe(item.bundle, item.atMs))
            {
                _engine.Trigger(trigger);
            }

            if (_gpuReset.Observe(item.bundle, item.atMs) is { } reset)
            {
                _engine.Trigger(reset);
            }

            if (_gpuDriverChange.Observe(item.bundle, item.atMs) is { } change)
            {
                _engine.Trigger(change);
            }

        }

        while (_triggers.TryDequeue(out var t))
        {
            _engine.Trigger(t);
        }

        // Tick can finish cases on time alone, for example after samples stop arriving, so its
        // result is saved as well.
        SaveAll(_engine.Tick(nowMs));

        // A row that outlived its case corrects the banked summary through its key.
        foreach (var (rowKey, file) in _engine.LateRepeats)
        {
            _store.AddRepeat(rowKey, file);
        }

        // Cleared after forwarding, so each late repeat reaches the store once.
        _engine.LateRepeats.Clear();

        if (nowMs - _lastHeartbeat >= HeartbeatEveryMs)
        {
            _lastHeartbeat = nowMs;
            _store.Heartbeat(nowMs);
        }

        if (nowMs - _lastExpire >= ExpireEveryMs)
        {
            _lastExpire = nowMs;
            // With a keep of 604_800_000 ms, the store expires incidents before nowMs -
            // 604_800_000; this runs at most hourly, and on the first pump straight away.
            if (_keepMs() is { } cutoff)
            {
                _store.Expire(nowMs - cutoff);
            }
        }
    }

    private bool StartRecording(string historyDir, long nowMs)
    {
        if (!Directory.Exists(historyDir) || !_store.Open(historyDir))
        {
            return false;
        }

        _recording = true;
        _lastHeartbeat = nowMs; // Open wrote the first one

        // Defaults to "started_recently" unless a pause or stop left a note; the note is consumed
        // here.
        _engine.MemoryBegins(_nextMemoryBegins ?? "started_recently");
        _nextMemoryBegins = null;
        _engine.Remember(_store.List(), nowMs);

        // A previous end of 0 or less still triggers a restart, but with no chain time.
        if (_store.BeginRun(nowMs) is { } previousEnd)
        {
            // A previous run is on record: trigger a restart, chained to where that run ended.
            _engine.Trigger(new IncidentTrigger("serviceRestart", "service-restart", nowMs,
                    ChainedToMs: previousEnd <= 0 ? null : previousEnd));
        }

        return true;
    }

    private void StopRecording(string note)
    {
        // CutShort returns the records it finished, and the next start is labelled
        // "restarted_recently".
        var finished = _engine.CutShort(note);

        // Very next start says how the actual startup looked.
        _nextMemoryBegins = "restarted_recently";
        var dir = _store.DirectoryPath;

        // Finished records are saved only if the directory still exists; the run is ended and the
        // store closed either way.
        if (dir is not null && Directory.Exists(dir))
        {
            SaveAll(finished);
        }

        _store.EndRun();
        _store.Close();
        _recording = false;
    }

    /// <summary>Final flush when the service stops. A no-op while nothing is in flight.</summary>
    internal void Stop(long? nowMs = null)
    {
        if (!_recording)
        {
            return;
        }

        // The final pump drains the queues. If the directory is now null, that pump has already
        // stopped recording, hence the second check.
        Pump(nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        if (_recording)
        {
            StopRecording("cut_short_stopping");
        }
    }

    private void SaveAll(List<IncidentRecord> finished)
    {
        foreach (var record in finished)
        {
            var saved = _store.Save(record);

            // Only successful saves are logged; a negative result passes silently.
            if (saved >= 0)
            {
                _logger?.LogInformation(
                    "incident {Id} recorded: {Triggers} trigger(s), {Samples} samples",
                    record.Meta.Id, record.Meta.Triggers.Count, record.Meta.SampleCount);
            }
        }
    }
}
