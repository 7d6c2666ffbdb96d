/*
 * Records a history of machine readings on a five-second loop, but only while the licence allows
 * it. Licence changes drive the store's lifecycle: a valid licence opens it, a suspension closes
 * it, and a withdrawn licence deletes it. If opening fails, the next attempt is pushed back by
 * growing delays. Each tick appends OS CPU usage, OS memory load and, when the sampler has a new
 * snapshot, its CPU, fan and GPU readings. It also marks fan gaps and display sleep. A change
 * journal is then checked with any pending session mark and shown the snapshot. Compaction runs
 * about once an hour.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Lanverel.SensorService.Licensing;
using Lanverel.SensorService.Sampling;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.History;

/// <summary>
/// Every 5s it reads the SensorSampler's latest snapshot (it runs no collection
/// of its own), turns it into samples, adds CPU usage and memory load from the
/// OS, and appends one batch, so the store stays patchy when a reading or the
/// device is missing.
///
/// The store lifecycle follows the LicenseGate's transitions: a control-tier
/// licence opens the store and begins recording; a suspension closes the store
/// and stops recording but keeps the data; a licence that is gone deletes the
/// history. Paused skips recording without closing the store.
/// </summary>
internal sealed class Recorder : BackgroundService
{
    private static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Compared against Environment.TickCount64, which counts milliseconds, so changes to the wall
    /// clock do not move compaction.
    /// </summary>
    private static readonly TimeSpan CompactInterval = TimeSpan.FromHours(1);
    /// <summary>
    /// The bounds of the open back-off: the first retry waits 30 seconds and later waits double, up
    /// to 5 minutes.
    /// </summary>
    internal static readonly TimeSpan FirstOpenRetry = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan MaxOpenRetry = TimeSpan.FromMinutes(5);
    private readonly ILogger<Recorder> _logger;
    private readonly LicenseGate _gate;
    private readonly HistoryStore _store;
    private readonly SensorSampler _sampler;
    private readonly string _dataDir;
    /// <summary>
    /// Created lazily on the first tick and rebuilt after any failure; it is null until a counter
    /// could be made.
    /// </summary>
    private PerformanceCounter? _cpuCounter;
    /// <summary>
    /// Starts at 0, so the first tick compacts only once TickCount64 has passed one hour of uptime.
    /// </summary>
    private long _lastCompactTicks;
    /// <summary>
    /// The sampler sequence last turned into samples; -1 before any.
    /// </summary>
    private long _lastRecordedSeq = -1;
    /// <summary>
    /// MinValue means an open may be tried on the next tick; after a failure it holds the earliest
    /// retry time.
    /// </summary>
    private DateTime _nextOpenAttemptUtc = DateTime.MinValue;
    /// <summary>
    /// Zero means no failure is outstanding; otherwise it holds the last back-off delay, which is
    /// doubled on the next failure.
    /// </summary>
    private TimeSpan _openRetryDelay = TimeSpan.Zero;
    // the record of hardware changes, checked at the session marks (the recorder
    // starting, resuming and stopping) and observed on every fresh sample
    private readonly ChangeJournal _journal;
    /// <summary>
    /// The session mark ("start" or "resume") still to be passed to the journal, or null when none
    /// is pending.
    /// </summary>
    private string? _journalDue;
    /// <summary>
    /// Every board or laptop fan id reported since the recorder started; it only grows, and
    /// BoardFanStates updates it.
    /// </summary>
    private readonly HashSet<string> _fansSeen = new(StringComparer.Ordinal);
    /// <summary>
    /// Lets the first successful open be marked "start" and any later reopen "resume".
    /// </summary>
    private bool _openedBefore;

    // the GPU asleep state last marked in the store
    private bool? _gpuAsleepMarked;


    /// <summary>
    /// Reads the system memory status, including the physical memory load percentage.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "GlobalMemoryStatusEx")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

    // the recorded path: the live resolution's directory
    public Recorder(ILogger<Recorder> logger, LicenseGate gate, HistoryStore store,
        SensorSampler sampler) :
        this(
            logger,
            gate,
            store,
            sampler,
            LicenseGate.MachineDataDir,
            (IChangeIdentitySource?)null
        )
    {
    }

    /// <summary>
    /// Takes the data directory and identity source as parameters; without a source, the journal
    /// reads identities from RegistryIdentitySource.
    /// </summary>
    internal Recorder(
        ILogger<Recorder> logger,
        LicenseGate gate,
        HistoryStore store,
        SensorSampler sampler,
        string dataDir,
        IChangeIdentitySource? identities = null
    )
    {
        _logger = logger;
        _gate = gate;
        _store = store;
        _sampler = sampler;
        _dataDir = dataDir;
        _journal = new(store, identities ?? new RegistryIdentitySource(), logger);
    }

    /// <summary>
    /// Runs until the host stops. A tick that throws is logged and the loop carries on, so one
    /// failure never ends recording.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Subscribes before replaying the current snapshot, so a transition that happens between
        // the two is not lost.
        _gate.Changed += FollowLicence;
        try
        {
            // replay the state as of subscribing: the gate may validate before
            // the recorder is constructed and never flip afterward
            FollowLicence(_gate.Current);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // opening the store can fail before it exists; the guard sits in
                    // here so a bad start never kills the recorder for good, and the
                    // next 5s tick retries the open
                    TickOnce();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "recorder tick failed");
                }
                // A stop during this delay throws OperationCanceledException; the catch below
                // turns that into a normal return.
                await Task.Delay(SampleInterval, stoppingToken);
            }
            return;
        }
        catch (OperationCanceledException) { return; }
        finally
        {
            // Unsubscribes first, so a late licence change cannot close or delete the store while
            // the final check is running.
            _gate.Changed -= FollowLicence;
            CheckChangesAtStop();
        }
    }

    /// <summary>
    /// At stop, provided the store is still open and licensed and not paused, the
    /// journal is checked once more with the mark still due, or the stop mark.
    /// After the store has gone with the licence there is nowhere for the marks to go.
    /// </summary>
    private void CheckChangesAtStop()
    {
        try
        {
            // A pending "start" or "resume" mark takes the place of "stop", so a run that never
            // ticked unpaused still gets its session mark.
            if (!_gate.Current.ControlLicensed || !_store.IsOpen || _store.GetPaused()) return;
            var becauseOf = _journalDue ?? "stop";
            _journalDue = null;
            _journal.Check(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), becauseOf);
        }
        catch (Exception ex)
        {
            _logger.LogInformation("[changes] the check at stop failed: {Error}", ex.GetType().Name);
        }
    }

    /// <summary>
    /// Called once with the current state at startup and again on each gate change. Licensed opens
    /// the store. Otherwise it deletes the history if the licence is gone, or just closes the store
    /// if it is suspended.
    /// </summary>
    private void FollowLicence(LicenseSnapshot snapshot)
    {
        if (snapshot.ControlLicensed)
        {
            _logger.LogInformation("Control licence validated; recorder starting");
            // A fresh licence clears any back-off, so the open is attempted now rather than after
            // an earlier failure's delay.
            _openRetryDelay = TimeSpan.Zero;
            _nextOpenAttemptUtc = DateTime.MinValue;
            EnsureOpen();
            return;
        }

        // With no open store and no history directory, there is nothing to close or delete, so an
        // unlicensed machine logs nothing.
        if (!_store.IsOpen && !Directory.Exists(Path.Combine(_dataDir, "history")))
        {
            return;
        }
        // The gate decides from the reason whether the licence is withdrawn (delete the data) or
        // merely suspended (close and keep the data).
        if (LicenseGate.LicenceGone(snapshot.Reason))
        {
            _logger.LogInformation(
                "Control licence gone ({Reason}); recorder stopping and removing history",
                snapshot.Reason ?? "-"
            );
            _store.DeleteAllData(_dataDir);
        }
        else
        {
            _logger.LogWarning(
                "Control licence suspended ({Reason}); recorder stopping, history kept",
                snapshot.Reason ?? "-"
            );
            _store.Close();
        }
    }

    /// <summary>
    /// Tries to open the store. On success it clears the back-off, removes legacy sessions and
    /// queues the session mark. On failure, whether thrown or silent, it schedules the next try
    /// with NextOpenRetry and logs at Error the first time and at Information on repeats.
    /// </summary>
    private void EnsureOpen()
    {
        try
        {
            _store.Open(_dataDir);
            // Open may return without throwing and still leave the store closed; that case falls
            // through to the back-off after the try block.
            if (_store.IsOpen)
            {
                if (_openRetryDelay != TimeSpan.Zero)
                {
                    _logger.LogWarning("history store opened after an earlier failure; recording");
                }
                _openRetryDelay = TimeSpan.Zero;
                _nextOpenAttemptUtc = DateTime.MinValue;
                // Runs on every successful open, so sessions written before the move are removed
                // before any recording happens.
                RemoveLegacySessions(_store, _logger);
                // the marks for this run's look; the first open is the recorder's own start,
                // a following open is the recorder coming back without any licence moving
                _journalDue = _openedBefore ? "resume" : "start";
                _openedBefore = true;
                return;
            }
        }
        catch (Exception ex)
        {
            // Open gave up on its own and left the reason behind; the path is
            // taken straight from HistoryStore so it can never drift from what
            // was actually opened
            var reason = _store.LastOpenFailure ?? ex.GetType().Name;
            // Only the first failure in a run of failures logs at Error level; repeats drop to
            // Information so the log is not flooded.
            var first = _openRetryDelay == TimeSpan.Zero;
            _openRetryDelay = NextOpenRetry(_openRetryDelay);
            _nextOpenAttemptUtc = DateTime.UtcNow + _openRetryDelay;
            // The path reported is the one HistoryStore derives for this reason, not one built
            // here.
            var path = HistoryStore.FailurePath(_dataDir, reason);
            if (first)
            {
                _logger.LogError(ex,
                    "history store did not open ({Reason}, {Path}); nothing is recorded, the recorder tries again in {Delay} and then less often, and its status says why",
                    reason, path, _openRetryDelay);
            }
            else
            {
                _logger.LogInformation(
                    "history store still does not open ({Reason}, {Path}); next try in {Delay}",
                    reason, path, _openRetryDelay);
            }
            return;
        }
        // the store answered but left no reason behind, so the cause is as
        // unknown as a raised exception and the same back-off applies
        var fromMissing = _openRetryDelay == TimeSpan.Zero;
        // Same back-off as the exception path; "no_store" stands in for the reason when the store
        // recorded none.
        _openRetryDelay = NextOpenRetry(_openRetryDelay);
        _nextOpenAttemptUtc = DateTime.UtcNow + _openRetryDelay;
        var missingPath = HistoryStore.FailurePath(_dataDir, _store.LastOpenFailure ?? "no_store");
        if (fromMissing)
        {
            _logger.LogError(
                "history store did not open ({Reason}, {Path}); nothing is recorded, the recorder tries again in {Delay} and then less often, and its status says why",
                _store.LastOpenFailure ?? "no_store", missingPath, _openRetryDelay);
        }
        else
        {
            _logger.LogInformation(
                "history store still does not open ({Reason}, {Path}); next try in {Delay}",
                _store.LastOpenFailure ?? "no_store", missingPath, _openRetryDelay);
        }
    }

    /// <summary>
    /// Starting from Zero the delays are 30s, 60s, 120s, 240s, then 300s; doubling 240s gives 480s,
    /// which is capped at 300s and stays there.
    /// </summary>
    internal static TimeSpan NextOpenRetry(TimeSpan current) =>
        // exponential from thirty seconds up to five minutes
        current == TimeSpan.Zero
            ? FirstOpenRetry
            : TimeSpan.FromTicks(Math.Min((current * 2).Ticks, MaxOpenRetry.Ticks));

    // sessions recorded into Control's history before sessions moved to Clutch; a recorder
    // must never write into them. Removed once per open
    internal static int RemoveLegacySessions(HistoryStore store, ILogger logger)
    {
        // With the store closed there is nothing to clean, and it counts as zero removed.
        if (!store.IsOpen) return 0;
        try
        {
            // A failure here is logged and counted as zero, so opening still succeeds and
            // recording goes on.
            var removed = store.DeleteLegacySessions();
            if (removed > 0)
            {
                logger.LogInformation(
                    "removed {Count} sessions recorded into Control's history before sessions moved to Lanverel Clutch",
                    removed);
            }
            return removed;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex,
                "removing sessions left in Control's history failed; the recorder carries on");
            return 0;
        }
    }

    /// <summary>
    /// One recording step. It needs a licence and an open store, which it retries once the back-off
    /// has passed. It skips everything while paused. Otherwise it builds a batch from the OS
    /// counters and any new snapshot, appends it, writes the fan and sleep marks, runs the journal
    /// and compacts when an hour has passed.
    /// </summary>
    private void TickOnce()
    {
        if (!_gate.Current.ControlLicensed)
        {
            return;
        }

        // This is where the open is retried after a failure; until _nextOpenAttemptUtc passes, the
        // tick returns at the next check without trying.
        if (!_store.IsOpen && DateTime.UtcNow >= _nextOpenAttemptUtc)
        {
            EnsureOpen();
        }

        if (!_store.IsOpen)
        {
            return;
        }
        // Paused keeps the store open but records nothing: no row, no marks and no journal check.
        if (_store.GetPaused())
        {
            if (_journalDue is not null)
            {
                // A pending "start" becomes "resume", because recording effectively begins again
                // when the pause ends; if no mark is pending, none is created.
                _journalDue = "resume";
                // left open: the next unpaused tick checks the journal with the resume mark
            }
            return;
        }

        // Every write in this tick shares this one Unix-seconds timestamp.
        var tsUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var samples = new List<(string ProbeId, double Value)>(16);

        // Null on the first tick, which only primes the counter, and whenever the counter fails;
        // the sample is then simply left out.
        if (ReadCpuPercent() is double cpu)
        {
            samples.Add(("cpu-usage", cpu));
        }
        if (ReadMemoryLoadPercent() is double memory)
        {
            samples.Add(("memory-load", memory));
        }

        var bundle = _sampler.Latest;
        // The same snapshot is never turned into samples twice. A bundle without a sample counts
        // as -1, which matches the starting value, so such a bundle is not recorded before a real
        // sample has been.
        var seq = bundle?.Sample?.Seq ?? -1;
        FanStates? fanStates = null;
        if (bundle is not null && seq != _lastRecordedSeq)
        {
            _lastRecordedSeq = seq;
            foreach (var sample in BundleSamples(bundle))
            {
                samples.Add(sample);
            }

            // Fan states are built only for a new snapshot; a repeated one adds no gap marks.
            fanStates = BoardFanStates(bundle, _fansSeen);
        }

        // the tick row even when every metric is missing (asleep panel, no
        // device): ts_utc is the last-observed anchor stale depends on.
        _store.Append(tsUtc, samples);
        // fanStates is null when no new snapshot came or the snapshot had no readings list, and
        // then no fan marks are written.
        if (fanStates is not null)
        {
            _store.MarkReadingGaps(tsUtc, fanStates.Read, fanStates.Gaps);
        }

        if (bundle is not null)
        {
            // the display asleep, marked whenever it changes so a gap at night is told
            // apart from the machine being off
            var asleep = GpuAsleep(bundle);
            // _gpuAsleepMarked starts null, so the first bundle always writes a mark; after that,
            // only a change from awake to asleep or back writes one.
            if (asleep != _gpuAsleepMarked)
            {
                _store.MarkGpuAsleep(tsUtc, asleep);
                _gpuAsleepMarked = asleep;
            }
        }

        // the changes: a mark due now is checked first, then the latest
        // snapshot is observed
        try
        {
            // The mark is cleared before Check runs, so a check that throws is not repeated on the
            // next tick.
            if (_journalDue is { } due)
            {
                _journalDue = null;
                _journal.Check(tsUtc, due);
            }
            // The journal is shown every bundle, including repeated ones; the samples above use
            // only new snapshots.
            if (bundle is not null) _journal.Observe(bundle, tsUtc);
        }
        catch (Exception ex)
        {
            // the record of changes stays behind, and nothing recorded depended on it
            _logger.LogInformation("[changes] the journal's look failed: {Error}", ex.GetType().Name);
        }

        var nowTicks = Environment.TickCount64;
        // For example, with the last compaction at 1,000 ms, the next one comes once TickCount64
        // reaches 3,601,000 or more.
        if (nowTicks - _lastCompactTicks >= (long)CompactInterval.TotalMilliseconds)
        {
            _lastCompactTicks = nowTicks;
            _store.Compact(tsUtc);
        }
    }

    // the CPU fans the board and the laptop vendor report; GPU fans keep GpuResult.FanRpm
    internal static bool IsBoardFan(SensorReadingResult reading) =>
        reading.Kind == "fan" && reading.Unit == "rpm" &&
        (reading.Id.StartsWith("board.", StringComparison.Ordinal) ||
         reading.Id.StartsWith("laptop.", StringComparison.Ordinal));

    /// <summary>Samples for the board's CPU fans: the enumerated fan readings,
    /// laptops included. The fan id is the series id.</summary>
    internal static IEnumerable<(string ProbeId, double Value)> BoardFanSamples(BundleResult bundle)
    {
        var readings = bundle.Readings;
        if (readings is null)
        {
            yield break;
        }
        foreach (var reading in readings)
        {
            // Keeps only readings with status "ok" and a finite, non-negative value; anything else
            // adds no sample.
            if (!IsBoardFan(reading) || reading is not { Status: "ok" } || reading.Value is not { } rpm ||
                !float.IsFinite(rpm) || rpm < 0)
            {
                continue;
            }
            yield return (reading.Id, rpm);
        }
    }

    /// <summary>
    /// What a tick says about every board and laptop fan at once: the readings to
    /// record, and a note on each one that is not where it is supposed to be. Built
    /// whole here so the tick row goes in even when a tach stops, which are the
    /// moments worth telling apart from a fan that slowed down.
    ///
    /// "seen" is every id that reported since the tick the record was started at, so
    /// a tach Clutch stops running is told apart from one the board never had.
    /// </summary>
    internal static FanStates? BoardFanStates(BundleResult bundle, HashSet<string> seen)
    {
        // Example: seen holds board.fan1 and board.fan2. This bundle has board.fan1 ok at 1200 and
        // laptop.fan3 with status "error" and no reason. Read is then [board.fan1]. The gaps are
        // laptop.fan3 as no_reading and board.fan2 as not_published. Seen gains laptop.fan3.
        var readings = bundle.Readings;
        if (readings is null)
        {
            return null;
        }
        var read = new List<string>();
        var gap = new Dictionary<string, string>(StringComparer.Ordinal);
        var now = new HashSet<string>(StringComparer.Ordinal);
        foreach (var reading in readings)
        {
            if (!IsBoardFan(reading))
            {
                continue;
            }
            // Every fan present in this bundle counts as reported, even when it gives no usable
            // value.
            now.Add(reading.Id);
            if (reading is { Status: "ok" } && reading.Value is { } rpm && float.IsFinite(rpm) && rpm >= 0)
            {
                read.Add(reading.Id);
            }
            else if (reading.Status == "ok")
            {
                // Status "ok" but with a missing, non-finite or negative value gives no_reading.
                gap[reading.Id] = ReasonNoValue;
            }
            else
            {
                // the reason Clutch gave, so the dashboard can say which kind of
                // nothing this was
                gap[reading.Id] = string.IsNullOrEmpty(reading.Reason) ? ReasonNoValue : reading.Reason;
            }
        }
        // a fan that reported earlier and is not here any more
        foreach (var id in seen)
        {
            // A fan that was seen before and is now absent gets not_published. Absent fans are
            // checked after the present ones and win for that id.
            if (!now.Contains(id))
            {
                gap[id] = ReasonNotReported;
            }
        }
        // Added only after the comparison, so a fan appearing for the first time is never marked
        // missing in the same tick.
        seen.UnionWith(now);
        return new FanStates(read, gap);
    }

    /// <summary>And why it is missing: Clutch did not report it at all, or it did and there
    /// was nothing to give.</summary>
    internal const string ReasonNotReported = "not_published";
    /// <summary>
    /// Both strings are stored as gap reasons, so changing them changes what already recorded marks
    /// mean.
    /// </summary>
    internal const string ReasonNoValue = "no_reading";

    /// <summary>
    /// One tick's fan picture: what was read, and why anything else was not.
    /// </summary>
    internal sealed record FanStates(List<string> Read, Dictionary<string, string> Gaps);

    // the display asleep or resting: the GPU's own readings are left out as a hole,
    // so the night at the monitor is told apart from the machine having been off
    internal static bool GpuHeldAsleep(BundleResult bundle) =>
        bundle.Gpu?.FailureReason is "gpu_asleep" or "gpu_resting";

    /// <summary>
    /// Only "gpu_asleep" is marked in the store; "gpu_resting" also suppresses the GPU samples but
    /// is not marked as asleep.
    /// </summary>
    internal static bool GpuAsleep(BundleResult bundle) => bundle.Gpu?.FailureReason == "gpu_asleep";

    /// <summary>
    /// The GPU to record: Control's single pick (gpu.0.*) first, else the
    /// strongest adapter that reported a reading, projected onto a GpuResult.
    /// </summary>
    private static GpuResult? StrongestGpu(BundleResult bundle)
    {
        // The primary GPU wins whenever it has a load or a temperature; adapters are considered
        // only when it has neither.
        var gpu = bundle.Gpu;
        if (gpu is not null && (gpu.LoadPct is not null || gpu.TemperatureC is not null))
        {
            return gpu;
        }
        GpuAdapterResult? best = null;
        foreach (var candidate in bundle.Gpus)
        {
            if (candidate.LoadPct is null && candidate.TemperatureC is null)
            {
                continue;
            }
            // The comparison is strict, so on equal TierScore the earliest adapter in the list is
            // kept.
            if (best is null || candidate.TierScore > best.TierScore)
            {
                best = candidate;
            }
        }
        // The adapter is mapped into the GpuResult shape field by field, with the final argument
        // set to null.
        return best is null
            ? null
            : new GpuResult(
                best.Name,
                best.Status,
                best.LoadPct,
                best.TemperatureC,
                best.VramUsedMb,
                best.VramTotalMb,
                best.PowerW,
                best.CoreClockMhz,
                best.MemoryClockMhz,
                best.FanRpm,
                best.FailureReason,
                null
            );
    }

    /// <summary>
    /// One bundle turned into the per-tick samples: the CPU temperature while the
    /// CPU probe is live, the package power, the effective clock, the board fans,
    /// and, unless the GPU is held asleep, the load, temperature, core clock and
    /// fan of the strongest GPU.
    /// </summary>
    internal static IEnumerable<(string ProbeId, double Value)> BundleSamples(BundleResult bundle)
    {
        // the CPU temperature, while the CPU probe is live
        if (bundle.Cpu.Status == "live" && bundle.Cpu.ValueCelsius is float temperature)
        {
            yield return ("cpu-temperature", temperature);
        }

        // Power and clock do not depend on the CPU temperature probe's status; each is yielded
        // whenever its value exists.
        if (bundle.CpuPower?.PackagePowerW is float power)
        {
            yield return ("cpu-power", power);
        }

        // cpu.0.clock.effective (the derived actual core clock)
        if (EffectiveCpuClockMhz(bundle) is double effectiveClock)
        {
            yield return ("cpu-frequency", effectiveClock);
        }

        // board.* and laptop.* CPU fans, enumerated by id
        foreach (var fan in BoardFanSamples(bundle))
        {
            yield return fan;
        }

        // Held-asleep gate: the display is off and the driver has taken the GPU's temperature
        // and load with it. Nothing is recorded for the GPU: a value held since the moment it
        // sleeps would paint the night at the same value as the evening, so what is left is a
        // hole on every curve it drew and the GPU gap marker saying why. The board and CPU keep
        // recording; only the display's own picture stops.
        if (GpuHeldAsleep(bundle))
        {
            // Stops the sequence before any GPU value, while the CPU and fan samples already
            // yielded are still recorded.
            yield break;
        }

        // gpu.0.* full series (cross-vendor)
        var gpu = StrongestGpu(bundle);
        // Each GPU metric is yielded on its own, so a GPU that reports only some of them leaves
        // holes only in the others.
        if (gpu?.LoadPct is float gpuLoad)
        {
            yield return ("gpu-usage", gpuLoad);
        }

        if (gpu?.TemperatureC is float gpuTemperature)
        {
            yield return ("gpu-temperature", gpuTemperature);
        }

        if (gpu?.CoreClockMhz is float gpuClock)
        {
            yield return ("gpu-core-clock", gpuClock);
        }

        if (gpu?.FanRpm is float gpuFan)
        {
            yield return ("gpu-fan", gpuFan);
        }
    }

    /// <summary>
    /// Looked up by exact ordinal match on the reading id.
    /// </summary>
    private const string EffectiveCpuClockReadingId = "cpu.0.clock.effective";

    /// <summary>
    /// The effective CPU clock reading's value, as reported.
    /// </summary>
    private static double? EffectiveCpuClockMhz(BundleResult bundle)
    {
        var readings = bundle.Readings;
        if (readings is null)
        {
            return null;
        }
        foreach (var reading in readings)
        {
            // the first reading with the id decides
            if (reading.Id != EffectiveCpuClockReadingId)
            {
                continue;
            }

            // Only the first reading with this id counts; if it is not "ok" or has no value, the
            // result is null even when a later reading has the same id.
            if (reading is { Status: "ok", Value: { } hertz })
            {
                return hertz;
            }
            return null;
        }
        return null;
    }

    /// <summary>
    /// CPU usage on the OS counter:
    /// "Processor Information / % Processor Utility",
    /// falling back to "Processor / % Processor Time" (legacy counter sets).
    /// </summary>
    private double? ReadCpuPercent()
    {
        // Returns null while the counter is missing, while it is being primed, or after it fails.
        // The next call tries to build the counter again.
        try
        {
            if (_cpuCounter is null)
            {
                _cpuCounter = CreateCpuCounter();
                if (_cpuCounter is null)
                {
                    return null;
                }
                // the very first tick only primes the counter's rate window
                _cpuCounter.NextValue();
                // The first NextValue of a rate counter has no earlier sample to compare with, so
                // the first tick returns nothing.
                return null;
            }
            // The counter value is clamped into the 0 to 100 range before it is returned.
            return Math.Clamp((double)_cpuCounter.NextValue(), 0f, 100f);
        }
        catch (Exception)
        {
            // a broken counter is dropped and created again on a later tick
            _cpuCounter?.Dispose();
            _cpuCounter = null;
            return null;
        }
    }

    private static PerformanceCounter? CreateCpuCounter()
    {
        try
        {
            // Uses the "Processor Information" counter set first and falls back to "Processor";
            // returns null if neither can be created.
            return new PerformanceCounter(
                "Processor Information",
                "% Processor Utility",
                "_Total",
                readOnly: true
            );
        }
        catch (Exception)
        {
            try
            {
                return new PerformanceCounter(
                    "Processor",
                    "% Processor Time",
                    "_Total",
                    readOnly: true
                );
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Sequential layout matches the native structure, so the fields must stay in this order and
    /// keep these types.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    private static double? ReadMemoryLoadPercent()
    {
        // The native call requires dwLength to be set to the structure's size before it is made.
        var status = new MEMORYSTATUSEX
        {
            dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>(),
        };
        if (!GlobalMemoryStatusEx(ref status))
        {
            return null;
        }
        // dwMemoryLoad is the percentage of physical memory in use, from 0 to 100.
        return (double)status.dwMemoryLoad;
    }

    public override void Dispose()
    {
        // The lazily created counter is the only native resource this class holds besides what the
        // base class owns.
        _cpuCounter?.Dispose();
        base.Dispose();
    }
}
