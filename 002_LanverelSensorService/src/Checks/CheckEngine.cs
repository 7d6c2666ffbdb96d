using Lanverel.SensorService.Lhm;
using Lanverel.SensorService.Sampling;

namespace Lanverel.SensorService.Checks;

// The machine check run: the owned idle / CPU / GPU / recovery script, the rolling
// readings the summary runs over, and the endpoints a check driver uses to start,
// poll, mark and cancel it.
//
// While a check runs it holds a presence client and the CPU-load gate. Both are
// released exactly once when the script ends. A watchdog cancels the run when its
// driver stops asking after it.
//
// The CPU phase runs its planned span, but releases early once the CPU package
// temperature has stayed at or above the stop limit for enough samples. A CPU phase
// during which no package temperature was read runs its full length and ends with
// "cpu_temperature_unread".
internal sealed class CheckEngine : IDisposable
{
    public const string MarkBegin = "begin";
    public const string MarkEnd = "end";

    private readonly ILogger<CheckEngine> _logger;
    private readonly SensorSampler _sampler;
    private readonly ClientPresence? _presence;
    private readonly CpuLoadGate _gate;
    private readonly Func<ICpuLoad> _loadFactory;
    private readonly Func<int, PhasePlan[]?> _planFor;
    private readonly CheckTimings _timings;
    private readonly TimeProvider _clock;
    private readonly object _lock = new();

    private Run? _run;
    private long _nextRunId;
    private long _lastEndedTicks;
    private bool _disposed;

    public CheckEngine(ILogger<CheckEngine> logger, SensorSampler sampler, ClientPresence presence, CpuLoadGate gate)
        : this(logger, sampler, presence, gate, () => new AllCoreLoad(), CheckPlan.For, CheckTimings.Default) { }

    // Test seams; the public constructor above is the production construction path.
    internal CheckEngine(
        ILogger<CheckEngine> logger,
        SensorSampler sampler,
        ClientPresence presence,
        CpuLoadGate gate,
        Func<ICpuLoad> loadFactory,
        Func<int, PhasePlan[]?> planFor,
        CheckTimings timings)
    {
        _logger = logger;
        _sampler = sampler;
        _presence = presence;
        _gate = gate;
        _loadFactory = loadFactory;
        _planFor = planFor;
        _timings = timings;
        _clock = timings.Clock;
    }

    // True while a started check has not ended yet.
    public bool IsRunning
    {
        get { lock (_lock) return _run?.State == "running"; }
    }

    // POST /check/start. Validates the length, refuses while another check runs, inside the
    // cooldown, or while a CPU load run holds the gate, otherwise takes the gate and starts the
    // script on a background task.
    public CheckStartOutcome Start(int minutes)
    {
        var plan = _planFor(minutes);
        if (plan is null)
            return CheckStartOutcome.Refused("bad_length", "the check runs for 3, 5 or 15 minutes");

        Run run;
        long now;
        lock (_lock)
        {
            // Each refusal below returns before the gate is taken, so only a started run ever owns
            // it, and RunAsync releases it.
            if (_disposed)
                return CheckStartOutcome.Refused("unavailable", "the service is stopping");
            if (_run?.State == "running")
                return CheckStartOutcome.Refused("busy", "a machine check is already running");
            // Zero means no check has ended since the engine was built, so there is no cooldown
            // yet.
            if (_lastEndedTicks != 0)
            {
                var wait = _clock.GetElapsedTime(_lastEndedTicks);
                if (wait < _timings.Cooldown)
                {
                    // Rounds up so the hint never says 0 while the cooldown still holds: 12.3 s
                    // left gives 13.
                    var retryIn = (long)Math.Ceiling((_timings.Cooldown - wait).TotalSeconds);
                    return CheckStartOutcome.Refused(
                        "cooldown",
                        $"the last check ended moments ago; retry in ~{retryIn}s",
                        retryIn);
                }
            }
            if (!_gate.TryEnter())
                return CheckStartOutcome.Refused("busy", "a CPU load test is already running");

            now = _clock.GetTimestamp();
            run = new Run
            {
                Id = ++_nextRunId,
                Minutes = minutes,
                Plan = plan,
                StartTicks = now,
                StartedUnixMs = _clock.GetUtcNow().ToUnixTimeMilliseconds(),
                LastPollTicks = now,
            };
            // Set before the script starts so OnSample, Status and the markers see the new run
            // from its first bundle.
            _run = run;
            // Started inside the lock, so a second Start can't slip in before _run is set.
            run.Task = Task.Run(() => RunAsync(run));
        }

        _logger.LogInformation("Machine check {Id} started: {Minutes} minutes", run.Id, minutes);
        return CheckStartOutcome.Started;
    }

    // GET /check/status. Reading it while a check runs marks the driver alive for the
    // abandoned watchdog; `result` is in it once the check has ended.
    public CheckStatusResult Status()
    {
        lock (_lock)
        {
            var run = _run;
            if (run is null)
                return new CheckStatusResult("idle");

            // Only a running check counts as being watched. Reading an ended check's status never
            // touches its poll time.
            if (run.State == "running")
                run.LastPollTicks = _clock.GetTimestamp();

            // Progress is in plan seconds since the current phase began. With a 1 s plan second
            // and 42.37 s elapsed it reads 42.4.
            var progress = run.Phase is null
                ? null
                : (double?)Math.Round(_clock.GetElapsedTime(run.PhaseStartTicks).TotalSeconds / _timings.PlanSecond.TotalSeconds, 1);
            // CpuStopUnwatched turns true in the CPU phase once at least CpuStopSamples bundles in
            // a row (minimum 1) carried no CPU package temperature.
            return new(
                run.State,
                run.Id,
                run.Minutes,
                run.Plan,
                run.Phase,
                progress,
                run.AwaitingGpu,
                run.EndReason,
                run.Result)
            {
                CpuStopUnwatched = run.Phase == "cpu" && run.CpuUnreadStreak >= Math.Max(1, _timings.CpuStopSamples),
            };
        }
    }

    // POST /check/gpu_load/{begin,end}: the GPU load phase's markers: `begin` releases the phase
    // to start the GPU load; `end` ends its span early. Refused outside the check or at the
    // wrong phase.
    public CheckMarkOutcome MarkGpu(string mark)
    {
        lock (_lock)
        {
            var run = _run;
            if (run is null || run.State != "running")
                return CheckMarkOutcome.Refused("not_running", "no machine check is running");
            run.LastPollTicks = _clock.GetTimestamp();
            if (mark == MarkBegin)
            {
                if (!run.AwaitingGpu)
                    return CheckMarkOutcome.Refused("not_awaiting_gpu", "the check is not waiting for the GPU load");
                // TrySetResult lets a repeated `begin` be accepted as a no-op until the GPU phase
                // clears AwaitingGpu.
                run.GpuBegin.TrySetResult();
                return CheckMarkOutcome.Accepted;
            }
            if (mark != MarkEnd)
                return CheckMarkOutcome.Refused("bad_request", "mark is \"begin\" or \"end\"");
            if (!run.GpuRunning)
                return CheckMarkOutcome.Refused("no_gpu_phase", "the GPU phase is not running");
            // A repeated `end` is harmless for the same reason.
            run.GpuEnd.TrySetResult();
            return CheckMarkOutcome.Accepted;
        }
    }

    // POST /check/cancel: aborts a running check, waits briefly for it to end, then returns
    // its final status.
    public async Task<CheckStatusResult> CancelAsync()
    {
        Run? run;
        lock (_lock)
        {
            run = _run;
            if (run is null || run.State != "running")
                run = null;
            else
                run.CancelReason ??= "cancelled";
        }
        if (run is not null)
        {
            CancelRun(run);
            var task = run.Task;
            if (task is not null)
                await Task.WhenAny(task, Task.Delay(_timings.CancelWait)).ConfigureAwait(false);
        }
        return Status();
    }

    private static void CancelRun(Run run)
    {
        // RunAsync disposes the source once it finishes, so a cancel racing that disposal lands
        // here.
        try { run.Cts.Cancel(); }
        catch (ObjectDisposedException) { /* the run already ended and disposed its source */ }
    }

    // The script, start to summary. Owns the gate and the presence client from here on; both
    // are released exactly once, in the finally.
    private async Task RunAsync(Run run)
    {
        var ct = run.Cts.Token;
        // Linked to the run token, so the watchdog stops on a cancel or when the finally cancels
        // it.
        using var helpers = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _presence?.Enter();
        _sampler.SampleReady += OnSample;
        var watchdog = WatchdogAsync(run, helpers.Token);
        string? endReason = null;
        string state;
        try
        {
            foreach (var phase in run.Plan)
            {
                // Cancellation is also checked between phases, so a cancel that lands between two
                // phases starts no new one.
                ct.ThrowIfCancellationRequested();
                switch (phase.Phase)
                {
                    case "gpu":
                        await RunGpuPhaseAsync(run, phase, ct).ConfigureAwait(false);
                        break;
                    case "cpu":
                        await CpuPhaseAsync(run, phase, ct).ConfigureAwait(false);
                        break;
                    default:
                        await TimedPhaseAsync(run, phase, ct).ConfigureAwait(false);
                        break;
                }
            }
            state = "finished";
        }
        catch (OperationCanceledException)
        {
            state = "cancelled";
            // CancelReason is written under the lock by Cancel, the watchdog and Dispose, so it is
            // read under it too.
            lock (_lock) { endReason = run.CancelReason ?? "cancelled"; }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Machine check {Id} failed", run.Id);
            state = "failed";
            endReason = ex.Message;
        }
        finally
        {
            // Unsubscribing first means no bundle is appended while the summary is built.
            _sampler.SampleReady -= OnSample;
            helpers.Cancel();
            // The watchdog is awaited so it can't cancel the run after this point or touch Cts
            // after the disposal below.
            try { await watchdog.ConfigureAwait(false); }
            catch (OperationCanceledException) { /* cancelled above */ }
            _presence?.Leave();
            // The gate opens before Finish. Until Finish sets the state, Start still refuses this
            // run as busy.
            _gate.Exit();
        }

        // Finish runs after both releases, so IsRunning turns false only once the gate is free.
        Finish(run, state, endReason);
        run.Cts.Dispose();
    }

    // A phase timed by its plan span alone: stamp the phase, wait the span, close the window.
    private async Task TimedPhaseAsync(Run run, PhasePlan phase, CancellationToken ct)
    {
        var startS = BeginPhase(run, phase.Phase);
        try
        {
            // Delays go through the engine's TimeProvider, so an injected clock drives every span.
            await Task.Delay(PlanSpan(phase.Seconds), _clock, ct).ConfigureAwait(false);
            EndPhase(run, phase, startS, reason: null);
        }
        catch (OperationCanceledException)
        {
            EndPhase(run, phase, startS, reason: "cancelled");
            throw;
        }
    }

    // The CPU load runs its plan span, or releases early when OnSample has seen the CPU
    // package temperature at or above the stop limit for enough samples in a row.
    private async Task CpuPhaseAsync(Run run, PhasePlan phase, CancellationToken ct)
    {
        var load = _loadFactory();
        try
        {
            // The load is started before the phase is stamped, so the CPU window opens with the
            // load already on.
            load.Start();
            var startS = BeginPhase(run, phase.Phase);
            try
            {
                var span = Task.Delay(PlanSpan(phase.Seconds), _clock, ct);
                var finished = await Task.WhenAny(span, run.CpuHot.Task).ConfigureAwait(false);
                // A cancelled delay also completes WhenAny. Checking the token first records a
                // cancel rather than a normal end, even if CpuHot was also set.
                ct.ThrowIfCancellationRequested();
                var hot = finished == run.CpuHot.Task;
                int reads;
                lock (_lock) reads = run.CpuTemperatureReads;
                // "Unread" needs both a full span and zero package readings. A hot stop always
                // wins.
                var unread = !hot && reads == 0;
                EndPhase(run, phase, startS, reason: hot ? "cpu_temperature_stop" : unread ? "cpu_temperature_unread" : null);
                if (hot)
                {
                    _logger.LogInformation("Machine check {Id}: CPU load stopped at {Limit} °C", run.Id, _timings.CpuStopC);
                    return;
                }
                if (unread)
                    _logger.LogWarning("Machine check {Id}: the CPU load ran without its {Limit} °C stop; no CPU package temperature was read during it", run.Id, _timings.CpuStopC);
            }
            catch (OperationCanceledException)
            {
                EndPhase(run, phase, startS, reason: "cancelled");
                throw;
            }
        }
        finally { load?.Dispose(); }
    }

    // The app drives the GPU load span: `begin` releases the phase to start the GPU load,
    // `end` says it stopped. Without a `begin` within the start timeout the phase is recorded
    // as not started; without an `end` within the planned span plus the grace it is recorded
    // as not ended.
    private async Task RunGpuPhaseAsync(Run run, PhasePlan phase, CancellationToken ct)
    {
        // Phase is set without opening a window. The window starts only at `begin`.
        lock (_lock)
        {
            run.Phase = phase.Phase;
            run.PhaseStartTicks = _clock.GetTimestamp();
            run.AwaitingGpu = true;
        }
        // A missing `begin` closes a zero-length window at the moment of the timeout.
        if (!await CompletesWithinAsync(run.GpuBegin.Task, _timings.GpuStartTimeout, ct).ConfigureAwait(false))
        {
            var beganS = SecondsSinceStart(run);
            lock (_lock)
            {
                run.AwaitingGpu = false;
                run.Windows.Add(new PhaseWindow(phase.Phase, phase.Seconds, beganS, beganS, "gpu_load_not_started"));
            }
            _logger.LogInformation("Machine check {Id}: the app did not start its GPU load", run.Id);
            return;
        }
        double startS;
        lock (_lock)
        {
            run.AwaitingGpu = false;
            run.GpuRunning = true;
            // The phase start is re-stamped at `begin`, so progress and the window count from the
            // GPU load, not from the wait.
            startS = BeginPhaseLocked(run, phase.Phase);
        }
        try
        {
            // For the 3-minute plan, 65 plan seconds plus GpuGrace.
            var endWait = PlanSpan(phase.Seconds) + _timings.GpuGrace;
            var reason = await CompletesWithinAsync(run.GpuEnd.Task, endWait, ct).ConfigureAwait(false) ? null : "gpu_load_not_ended";
            EndPhase(run, phase, startS, reason: reason);
        }
        catch (OperationCanceledException)
        {
            EndPhase(run, phase, startS, reason: "cancelled");
            throw;
        }
        finally
        {
            // Cleared on every exit path, so late `end` marks are refused.
            lock (_lock) { run.GpuRunning = false; }
        }
    }

    private async Task<bool> CompletesWithinAsync(Task task, TimeSpan timeout, CancellationToken ct)
    {
        var done = await Task.WhenAny(task, Task.Delay(timeout, _clock, ct)).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        return done == task;
    }

    // Cancels the run when its driver has stopped asking after it for AbandonAfter: the load
    // test must never keep stressing a machine nobody is watching. Status and mark calls
    // update LastPollTicks.
    private async Task WatchdogAsync(Run run, CancellationToken ct)
    {
        // Polls every AbandonAfter/4, capped at 1 s and at least one tick. 30 s gives 1 s; 2 s
        // gives 500 ms.
        var tick = TimeSpan.FromTicks(Math.Min(TimeSpan.FromSeconds(1).Ticks, Math.Max(1, _timings.AbandonAfter.Ticks / 4)));
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(tick, _clock, ct).ConfigureAwait(false);
            bool abandoned;
            lock (_lock)
            {
                // Strictly greater: a poll exactly AbandonAfter ago still counts as alive.
                abandoned = _clock.GetElapsedTime(run.LastPollTicks) > _timings.AbandonAfter;
                if (abandoned)
                    run.CancelReason ??= "abandoned";
            }
            if (abandoned)
            {
                _logger.LogWarning("Machine check {Id} abandoned: nothing asked after it for {Seconds} s", run.Id, _timings.AbandonAfter.TotalSeconds);
                CancelRun(run);
                return;
            }
        }
    }

    private double BeginPhase(Run run, string phase)
    {
        lock (_lock) return BeginPhaseLocked(run, phase);
    }

    private double BeginPhaseLocked(Run run, string phase)
    {
        run.Phase = phase;
        run.PhaseStartTicks = _clock.GetTimestamp();
        return SecondsSinceStart(run, run.PhaseStartTicks);
    }

    private void EndPhase(Run run, PhasePlan phase, double startS, string? reason)
    {
        // The end time is taken before the lock, so waiting for it doesn't stretch the window.
        var endS = SecondsSinceStart(run);
        lock (_lock) run.Windows.Add(new PhaseWindow(phase.Phase, phase.Seconds, startS, endS, reason));
    }

    private void Finish(Run run, string state, string? endReason)
    {
        lock (_lock)
        {
            run.State = state;
            run.EndReason = endReason;
            run.EndedUnixMs = _clock.GetUtcNow().ToUnixTimeMilliseconds();
            run.Phase = null;
            run.AwaitingGpu = false;
            // Samples are dropped once summarised. Seen, Windows and the summary stay with the
            // run.
            run.Result = CheckSummary.Summarise(run.Minutes, run.StartedUnixMs, run.EndedUnixMs, run.Seen.Values, run.Samples, run.Windows);
            run.Samples.Clear();
            // The cooldown runs from here, after the summary, not from the start of the run.
            _lastEndedTicks = _clock.GetTimestamp();
        }
        _logger.LogInformation("Machine check {Id} {State}{Reason}", run.Id, state, endReason is null ? "" : " (" + endReason + ")");
    }

    // Appends the kept readings of each sampler bundle to the running check and watches the
    // CPU package temperature during the CPU phase.
    private void OnSample(BundleResult bundle)
    {
        if (bundle.Sample is null || bundle.Readings is null)
            return;
        lock (_lock)
        {
            var run = _run;
            if (run is null || run.State != "running")
                return;
            // Stamped with the sample's own ticks, not the moment the bundle arrives.
            var ts = SecondsSinceStart(run, bundle.Sample.QpcTicks);
            float? cpuPackage = null;
            foreach (var reading in bundle.Readings)
            {
                if (!CheckReadings.IsKept(reading.Id))
                    continue;
                // TryAdd keeps the first metadata seen for each id.
                run.Seen.TryAdd(reading.Id, new CheckReadingInfo(reading.Id, reading.Kind, reading.Unit, reading.Label, reading.Source));
                // A non-ok status, a missing value, NaN or infinity is stored as a null value with
                // a reason, "no_reading" by default.
                var ok = reading.Status == "ok" && reading.Value is float v && float.IsFinite(v);
                run.Samples.Add(new CheckSample(ts, reading.Id, ok ? reading.Value : null, ok ? null : reading.Reason ?? "no_reading"));
                if (ok && CheckReadings.IsCpuPackageTemperature(reading.Id))
                    cpuPackage = Math.Max(cpuPackage ?? float.MinValue, reading.Value!.Value);
            }
            if (run.Phase == "cpu")
            {
                if (cpuPackage is float hottest)
                {
                    run.CpuTemperatureReads++;
                    run.CpuUnreadStreak = 0;
                    // Any cooler reading resets the hot streak. A bundle with no package
                    // temperature leaves it unchanged.
                    run.CpuHotStreak = hottest >= _timings.CpuStopC ? run.CpuHotStreak + 1 : 0;
                    // Max(1, …) means a zero or negative setting still needs one hot sample.
                    if (run.CpuHotStreak >= Math.Max(1, _timings.CpuStopSamples))
                        run.CpuHot.TrySetResult();
                }
                else
                {
                    run.CpuUnreadStreak++;
                }
            }
        }
    }

    private TimeSpan PlanSpan(int seconds) => _timings.PlanSecond * seconds;

    private double SecondsSinceStart(Run run) => SecondsSinceStart(run, _clock.GetTimestamp());

    private double SecondsSinceStart(Run run, long ticks) =>
        (double)(ticks - run.StartTicks) / _clock.TimestampFrequency / _timings.PlanSecond.TotalSeconds;

    public void Dispose()
    {
        Run? run;
        lock (_lock)
        {
            // A second Dispose does nothing.
            if (_disposed) return;
            _disposed = true;
            run = _run?.State == "running" ? _run : null;
            if (run is not null)
                run.CancelReason ??= "service_stopping";
        }
        if (run is null) return;
        CancelRun(run);
        // A bounded blocking wait. A run still going after CancelWait is left to end on its own.
        try { run.Task?.Wait(_timings.CancelWait); }
        catch { /* the run logs its own failure */ }
    }

    // One check: the appended samples, the closed phase windows, and the summary once the
    // run has ended. Guarded by the engine lock; the GPU markers and the CPU stop release the
    // script through the completion sources below.
    private sealed class Run
    {
        public readonly List<CheckSample> Samples = new();
        public readonly Dictionary<string, CheckReadingInfo> Seen = new(StringComparer.Ordinal);
        public readonly List<PhaseWindow> Windows = new();
        public readonly CancellationTokenSource Cts = new();
        /// <summary>
        /// Continuations run asynchronously because these sources are completed under _lock, so the
        /// script never resumes inline while the lock is held.
        /// </summary>
        public readonly TaskCompletionSource GpuBegin =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource CpuHot =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource GpuEnd =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public required long Id { get; init; }
        public required int Minutes { get; init; }
        public required PhasePlan[] Plan { get; init; }
        public required long StartTicks { get; init; }
        public required long StartedUnixMs { get; init; }
        public long EndedUnixMs { get; set; }
        public string? EndReason { get; set; }
        public string? CancelReason { get; set; }
        public string State { get; set; } = "running";
        public string? Phase { get; set; }
        public long PhaseStartTicks { get; set; }
        public bool AwaitingGpu { get; set; }
        public bool GpuRunning { get; set; }
        public long LastPollTicks { get; set; }
        public int CpuHotStreak { get; set; }
        public int CpuTemperatureReads { get; set; }
        public int CpuUnreadStreak { get; set; }
        public CheckResult? Result { get; set; }
        public Task? Task { get; set; }
    }
}
