/*
 * Records one run at a time into one of two SQLite run stores, picked once per run from the
 * licence. While a run is active, sampler sweeps and capture frame points are converted onto the
 * run's timeline from its qpc anchor. They are buffered per metric and lane as delta-encoded
 * chunks and written at 128 points, on each ten-second worker tick and at stop. One lock guards
 * all run state; Stop, summaries, retention and compaction run after it is released. Every ingest
 * and tick checks the byte, on-disk and duration caps and ends the run by id, so a stale cap
 * cannot end a newer run.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Lanverel.SensorService.Fps.Capture;
using Lanverel.SensorService.Licensing;
using Lanverel.SensorService.Sampling;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Fps;

/// <summary>
/// The run recorder records hardware readings and frame points of a run into an SQLite run database, and owns and prunes that database.
///
/// It subscribes to <see cref="SensorSampler.SampleReady"/> and <see cref="SensorSampler.FastSampleReady"/>: for as long as a run is
/// active, each reading becomes a point stamped on the run's timeline. Frame points arrive through <see cref="IFpsRunSink"/>.
/// </summary>
internal sealed class RunRecorder : BackgroundService, IFpsRunSink
{
    /// Cap on how long one run records before it ends itself (<see cref="RunDurationCap"/>, default <see cref="DefaultRunDurationCap"/>).
    public static readonly TimeSpan DefaultRunDurationCap = TimeSpan.FromHours(6);
    /// How often pending points are flushed to the store and the caps are checked.
    private static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(10);
    /// How far a point may lie before the run's anchor or past its duration cap and still be kept.
    internal static readonly TimeSpan PointWindowMargin = TimeSpan.FromMinutes(10);
    /// <summary>
    /// RunEnded ignores any run whose trigger is not TriggerPresent, this one included; such a run
    /// ends only through Stop, StopBy, ClearClarity or a cap.
    /// </summary>
    public const string TriggerManual = "manual";
    /// <summary>Set by the tracker when a captured program's surface first presents a frame. Ends when it goes quiet.</summary>
    public const string TriggerPresent = "present";
    /// <summary>Lane of the slow hardware sweep's points.</summary>
    public const string LaneSlow = "slow";
    /// <summary>Lane of the fast hardware sweep's points, recorded only in control runs.</summary>
    public const string LaneFast = "fast";
    /// <summary>Lane of a capture's frame points.</summary>
    public const string LaneFrame = "frame";
    /// <summary>A run in Clarity's store: cleared when the service starts and when its owner's session closes.</summary>
    public const string RateClarity = "clarity";
    /// <summary>A run in the control store: kept within retention and the byte cap.</summary>
    public const string RateControl = "control";
    /// Floor on the interval between a Clarity run's slow hardware points.
    public const int ClarityMinIntervalMs = 1000;
    /// Keep-most-recent: how many runs of one game the control store retains by default.
    public const int RunsPerGame = 20;

    /// Least number of runs per game that retention keeps, whatever the store's setting.
    public const int MinRetention = 1;

    /// Most runs per game that retention keeps, whatever the store's setting.
    public const int MaxRetention = 200;

    /// Backstop on the store: when a run ends it sheds the oldest kept run until the file is back under it.
    public const long MaxBytes = 2147483648L; // ~2 GiB

    /// Most metric names one run records - well past any real sensor set, so the rest is runaway input.
    public const int MaxMetricsPerRun = 1024;

    /// Cap on the bytes one run records across all its metrics; once reached, the run ends - same as its duration cap.
    public const long DefaultRunByteCap = 512L * 1024 * 1024;

    /// Cap on the Clarity store's size: a Clarity run ends once the store reaches it, and no new Clarity run starts beyond it.
    public const long DefaultClarityByteCap = 1024L * 1024 * 1024;

    /// The subfolder of the FPS folder holding the control tier's store.
    public const string KeptFolder = "runs";

    /// The subfolder of the FPS folder holding the Clarity tier's store.
    public const string ClarityFolder = "clarity";

    private readonly ILogger _logger;
    /// <summary>
    /// Null when no sampler is present: ExecuteAsync then subscribes to nothing, and Start anchors
    /// the run on the qpc clock and the current time.
    /// </summary>
    private readonly SensorSampler? _sampler;
    /// <summary>
    /// Called once per Start; that single result fixes both the run's hardware rate and the store
    /// it records into.
    /// </summary>
    private readonly Func<bool> _controlLicensed;
    /// <summary>
    /// Defaults to Stopwatch.GetTimestamp and anchors a run only when the sampler has no latest
    /// sample.
    /// </summary>
    private readonly Func<long> _qpcNow;
    /// <summary>
    /// Called on each present-triggered start to stamp the run's owner, which StopBy and
    /// ClearClarity later compare against.
    /// </summary>
    private readonly Func<RunOwner?> _consoleOwner;
    private readonly string _keptDir;
    private readonly string _clarityDir;
    /// <summary>
    /// Guards the active run and store, the byte counters, the slow throttle, the chunks and both
    /// name collections. Sampler events, capture callbacks, the worker tick and API calls all take
    /// it.
    /// </summary>
    private readonly object _lock = new();
    private RunInfo? _active;
    private RunStore? _activeStore; // the run's own store: a tier switch reroutes only runs that start afterwards
    private long _activeBytes; // what the active run has recorded: the DefaultRunByteCap budget, read under the lock
    /// <summary>
    /// With the default caps, a Clarity run whose store held 300 MiB at start ends once its counted
    /// bytes reach 724 MiB (300 + 724 = 1024).
    /// </summary>
    private long _storeBytesAtStart; // the store's file before this run's first write: the base of the on-disk caps
    /// <summary>
    /// long.MinValue means no slow point yet, so a Clarity run's first slow sample is always kept.
    /// </summary>
    private long _lastSlowMs = long.MinValue; // run time the last slow hardware sample was recorded at
    /// <summary>
    /// One open chunk per metric and lane, reused after each flush and cleared only when a run
    /// starts.
    /// </summary>
    private readonly Dictionary<(string MetricId, string Lane), Chunk> _chunks = new();
    /// <summary>
    /// Counts toward MaxMetricsPerRun; present.* ids and frame-lane ids are never added, so they
    /// are not limited by it.
    /// </summary>
    private readonly HashSet<string> _named = new(StringComparer.Ordinal); // names already written as metrics
    private readonly List<RunMetric> _namedPending = new(); // new hardware names, handed to the store on the next flush
    /// <summary>
    /// A full chunk of 128 points adds 1024 bytes to the run budget, before its row overhead.
    /// </summary>
    internal const int BytesPerPoint = 8; // one int delta plus one float
    internal const int RowOverheadBytes = 64; // a chunk's fixed per-flush cost: its metric + lane strings and row
    private const int ChunkPoints = 128; // points per chunk before it is written

    /// <summary>
    /// The tiered stores are owned here. <see cref="Kept"/> holds the control licence's runs; <see cref="Clarity"/> holds Clarity's.
    /// Which one a run is recorded into is decided once, when the run starts, from the licence then.
    /// </summary>
    public RunStore Kept { get; }
    public RunStore Clarity { get; }

    /// <summary>
    /// Wires the recorder to the licence gate and attaches it as <paramref name="capture"/>'s run sink.
    /// </summary>
    /// <param name="logger">Typed for the container; the behaviour lives on the <see cref="ILogger"/> chain.</param>
    /// <param name="sampler">
    /// The source of hardware samples, or none where it is absent.
    /// </param>
    /// <param name="gate">The licence gate: picks each run's rate and the store its points go to.</param>
    /// <param name="capture">The capture supervisor this sink is attached to: its tracker reports runs through <see cref="IFpsRunSink"/>.</param>
    public RunRecorder(ILogger<RunRecorder> logger, SensorSampler? sampler, LicenseGate gate, CaptureSupervisor capture)
        : this(logger, sampler, () => gate.Current.ControlLicensed, FpsSettings.DefaultDirectoryPath)
        => capture.Sink = this;

    /// <summary>
    /// Longest a run is recorded before it ends itself. Init only.
    /// </summary>
    internal TimeSpan RunDurationCap { get; init; } = DefaultRunDurationCap;

    /// <summary>Most bytes one run records across all its metrics. Init only.</summary>
    internal long RunByteCap { get; init; } = DefaultRunByteCap;

    /// <summary>Most bytes the Clarity store may hold. Init only.</summary>
    internal long ClarityByteCap { get; init; } = DefaultClarityByteCap;

    /// <summary>The run clock, in Unix milliseconds. Init only.</summary>
    internal Func<long> UtcNowMs { get; init; } = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // Test seams: the licence gate, the qpc clock a run without hardware is anchored on and the console session's owner.
    internal RunRecorder(ILogger logger, SensorSampler? sampler, Func<bool> controlLicensed, string fpsDir, Func<string, bool>? secure = null, Func<long>? qpcNow = null, Func<RunOwner?>? consoleOwner = null)
    {
        _logger = logger;
        _sampler = sampler;
        _controlLicensed = controlLicensed;
        _qpcNow = qpcNow ?? Stopwatch.GetTimestamp;
        _consoleOwner = consoleOwner ?? SessionUser.ConsoleOwner;
        // Both stores live under the same FPS folder, each in its own subfolder; nothing is opened
        // here.
        _keptDir = Path.Combine(fpsDir, KeptFolder);
        _clarityDir = Path.Combine(fpsDir, ClarityFolder);
        Kept = new RunStore(logger, secure);
        Clarity = new RunStore(logger, secure);
    }

    /// <summary>The run being recorded, or null. Read under the recorder lock.</summary>
    public RunInfo? Active { get { lock (_lock) return _active; } }

    /// <summary>True while the active run is recorded into the control store.</summary>
    public bool ActiveIsKept { get { lock (_lock) return _active != null && ReferenceEquals(_activeStore, Kept); } }

    /// <summary>Opens the Clarity store and clears it; a store that will not open is left as it is.</summary>
    internal void OpenClarityEmpty()
    {
        // A failed open skips the clear; Start tries to open the store again when the next Clarity
        // run begins.
        if (!Clarity.Open(_clarityDir)) { return; }
        Clarity.ClearAll();
    }

    /// <summary>
    /// The store a run records into, chosen by the licence at its start (the control tier gets the kept store). The control
    /// store is opened on first use rather than at service start.
    /// </summary>
    public RunStore StoreForTier(bool controlLicensed)
    {
        if (!controlLicensed) { return Clarity; }
        // The open result is not checked here; Start re-checks IsOpen, retries, and refuses with
        // store_unavailable if it still fails.
        if (!Kept.IsOpen) { Kept.Open(_keptDir); }
        return Kept;
    }

    /// <summary>Opens the Clarity store empty before the worker starts; a failure is logged, not thrown.</summary>
    public override Task StartAsync(CancellationToken cancellationToken)
    {
        // Caught so that a store failure does not keep base.StartAsync, and with it the worker
        // loop, from running.
        try { OpenClarityEmpty(); }
        catch (Exception ex) { _logger.LogWarning(ex, "FPS: Clarity's run store not cleared at start"); }
        return base.StartAsync(cancellationToken);
    }

    /// <summary>The capture tracker saw a captured program's surface start presenting frames: start a present run for the console session's owner.</summary>
    public void RunStarted(FpsGame game, long qpc)
    {
        var outcome = Start(TriggerPresent, game.Title, game.Exe, _consoleOwner());
        if (!outcome.Ok)
        {
            // A refusal is only logged; while another run is active, later frame points from this
            // capture go into that run.
            _logger.LogInformation("FPS: \"{Title}\" ({Exe}) is drawing; not recorded: {Code}", game.Title, game.Exe, outcome.Code);
        }
    }

    /// <summary>One capture's frame counters for the run in progress, on the capture clock.</summary>
    public void FramePoints(IReadOnlyList<(long Qpc, string MetricId, float Value)> points)
        => IngestPoints(LaneFrame, points);

    /// <summary>A captured game's surface went quiet; end the run only when it was a present run.</summary>
    public void RunEnded(string reason)
    {
        long id;
        lock (_lock)
        {
            // The trigger check takes the lock, but Stop takes it again itself, so the lock is
            // released before the call.
            if (_active?.Trigger != TriggerPresent) { return; }
            id = _active.Id;
        }
        Stop(reason, id);
    }

    /// <summary>
    /// A captured game's window changed: name the active present run after the new title. Ignores unchanged or missing names.
    /// </summary>
    public void RunRetitled(string title)
    {
        // Clean returns null for a title it rejects; such a title leaves the label unchanged.
        string? label = SessionTitle.Clean(title);
        if (label is null) { return; }
        lock (_lock)
        {
            // Only present runs are renamed, and an equal label skips the store write.
            if (_active?.Trigger != TriggerPresent || _activeStore is null || _active.Label == label) { return; }
            _activeStore.SetLabel(_active.Id, label);
            // The store is written first, then the in-memory record is replaced with a copy that
            // carries the new label.
            _active = _active with { Label = label };
            _logger.LogInformation("FPS run {Id} is \"{Label}\"", _active.Id, label);
        }
    }

    /// <summary>
    /// Begins a new run under a stated trigger;
    /// refuses (never throws) when one is already active, the store failed to open, or the Clarity store is full.
    /// The hardware rate is read from the licence and recorded on the run, never switchable mid-run.
    /// </summary>
    public RunStartOutcome Start(string trigger, string? label, string? gameExe = null, RunOwner? owner = null)
    {
        bool control = _controlLicensed(); // read once: the run's rate and its store are one decision, not two reads that could disagree
        RunStore store = StoreForTier(control);
        if (!store.IsOpen)
        {
            // Covers a failed lazy open in StoreForTier or a Clarity store that did not open at
            // start; the refusal carries the store's last failure text.
            if (!store.Open(control ? _keptDir : _clarityDir)) { return RunStartOutcome.Refused("store_unavailable", "the run store is not open (" + store.LastOpenFailure + ")"); }
        }
        long onDisk = store.ApproxFileBytes(); // the store's file size before this run: the base its on-disk caps are measured from
        // Only Clarity's store has a size cap at start; the control store is bounded by retention instead.
        if (!control && onDisk >= ClarityByteCap) { return RunStartOutcome.Refused("store_full", "Clarity's runs fill their store: delete one, or close the app to clear them"); }

        // Store choice and the size check ran without the lock; only the active-run check and the
        // state reset are inside it.
        lock (_lock)
        {
            if (_active is not null) { return RunStartOutcome.Refused("already_active", $"run {_active.Id} is being recorded"); }

            _activeBytes = 0;
            _storeBytesAtStart = onDisk;
            // Anchor to the latest sample when there is one; otherwise - no hardware present - the start moment alone anchors
            // the run. Points are stamped anchorUnixMs + (qpc - anchorQpc) in milliseconds from then on.
            var latest = _sampler?.Latest?.Sample;
            // Worked example: an anchor at unix 1,000 ms, qpc 5,000,000 and 10,000,000 Hz puts a
            // later point at qpc 5,250,000 on 1,000 + round(250,000 × 1000 / 10,000,000) = 1,025
            // ms.
            long unixMs = latest?.UnixMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long qpc = latest?.QpcTicks ?? _qpcNow();
            long freq = latest?.QpcFrequencyHz ?? Stopwatch.Frequency;
            // The duration cap is measured from this clock reading, while point stamps are
            // measured from the anchor.
            long startMs = UtcNowMs();
            // The hardware rate is decided here and stored on the run: a control run records the fast sweep's interval,
            // a Clarity run the slow sweep's, never faster than ClarityMinIntervalMs.
            string hardwareRate = control ? RateControl : RateClarity;
            // For example, with a 250 ms slow interval a Clarity run records max(1000, 250) = 1000
            // ms; with no sampler it falls back to 1000 ms as well.
            int hardwareIntervalMs = control
                ? (int)(_sampler?.FastInterval.TotalMilliseconds ?? SensorSampler.DefaultFastInterval.TotalMilliseconds)
                : Math.Max(ClarityMinIntervalMs, (int)(_sampler?.CurrentInterval.TotalMilliseconds ?? 1000));
            string? name = SessionTitle.Clean(label);
            long id = store.StartRun(startMs, unixMs, qpc, freq, trigger, name, gameExe, hardwareRate, hardwareIntervalMs, owner);
            _active = new RunInfo(id, startMs, null, unixMs, qpc, freq, trigger, name, gameExe, null, hardwareRate, hardwareIntervalMs, 0, owner);
            _activeStore = store;
            // Chunks, names and the slow throttle from the previous run are dropped so nothing
            // carries into this one.
            _chunks.Clear();
            _named.Clear();
            _namedPending.Clear();
            _lastSlowMs = long.MinValue;
            _logger.LogInformation("FPS run {Id} started ({Trigger}, {Rate}{Label})", id, trigger, hardwareRate, name is null ? "" : $", \"{name}\"");
            return RunStartOutcome.Started(_active);
        }
    }

    /// <summary>
    /// Ends the active run, if any: flushes the pending chunks, closes it, stores its summary (so history needs nothing derived),
    /// then prunes the control store's runs beyond <see cref="Retention"/>. Returns the ended run, or null.
    /// With <paramref name="onlyId"/> the stop is conditional: only the run with that id ends, so a cap that fired for a run
    /// already stopped and replaced ends nothing; a mismatch returns null with the new run untouched.
    /// </summary>
    public RunInfo? Stop(string reason = "stopped", long? onlyId = null)
    {
        RunInfo ended;
        RunStore store;
        int removed;
        lock (_lock)
        {
            if (_active is null || _activeStore is null) { return null; }
            // A cap or StopBy that captured an id ends nothing when another run has already taken
            // that run's place.
            if (onlyId is { } id && _active.Id != id) { return null; }
            // Pending chunks and names are written before EndRun, so the closed run holds every
            // point that was accepted.
            FlushAllLocked();
            long endMs = UtcNowMs();
            _activeStore.EndRun(_active.Id, endMs, reason);
            ended = _active with { EndedUnixMs = endMs, EndReason = reason };
            store = _activeStore;
            // From here on samples and points are no-ops, so nothing more is written to the ended
            // run while its summary is built outside the lock.
            _active = null;
            _activeStore = null;
        }
        // A summary failure is logged and does not undo the stop; retention and compaction still
        // run.
        try { store.StoreSummary(RunSummary.Summarise(store, ended, 24000000)); }
        catch (Exception ex) { _logger.LogWarning(ex, "FPS run {Id}: summary not kept", ended.Id); }
        // Only the control store is pruned by run count: Clarity's runs are bounded by its size cap and cleared at start.
        removed = ReferenceEquals(store, Kept) ? ApplyRetention() : 0;
        // Compaction failure is logged only; the ended run is still returned.
        try { store.CompactIfWorthIt(); }
        catch (Exception ex) { _logger.LogWarning(ex, "FPS run store not compacted"); }
        // For example, a run started at 0 ms and ended at 90,000 ms logs "after 90 s".
        _logger.LogInformation("FPS run {Id} ended ({Reason}) after {Seconds:N0} s{Removed}",
            ended.Id, reason, (ended.EndedUnixMs!.Value - ended.StartedUnixMs) / 1000.0, removed > 0 ? $"; {removed} older run(s) retired" : "");
        return ended;
    }

    /// <summary>Stops the active run if <paramref name="caller"/> owns it; refuses otherwise. No run from anyone else ends early.</summary>
    public RunInfo? StopBy(RunOwner? caller, out string? refusal)
    {
        long id;
        lock (_lock)
        {
            if (_active is null) { refusal = "no_active"; return null; }
            RunOwner? owner = _active.Owner;
            // A run with no owner cannot be stopped through StopBy by any caller.
            if (owner is null || !owner.Is(caller)) { refusal = "not_owner"; return null; }
            id = _active.Id;
        }
        refusal = null;
        // The id captured under the lock makes this stop conditional, because the lock is released
        // before Stop.
        var ended = Stop("stopped", id);
        if (ended is null) { refusal = "no_active"; } // raced to another stop (or the run's own cap, or a clear) between the guard and here
        return ended;
    }

    /// <summary>Keep-most-recent count for <paramref name="store"/>'s runs per game (unset means <see cref="RunsPerGame"/>), clamped to [<see cref="MinRetention"/>, <see cref="MaxRetention"/>].</summary>
    public static int Retention(RunStore store) => Math.Clamp(store.GetRetention() ?? RunsPerGame, MinRetention, MaxRetention);

    /// <summary>Prunes every game's runs in the control store beyond <see cref="Retention"/>, oldest first; returns how many were removed.</summary>
    public int ApplyRetention()
    {
        // When the control store has not been opened yet, this returns 0 without opening it.
        if (!Kept.IsOpen) { return 0; }
        // The count comes from Retention: unset gives 20, a stored 0 is raised to 1, and 500 is
        // lowered to 200; MaxBytes is passed alongside it.
        return Kept.RetainPerGame(Retention(Kept), MaxBytes);
    }

    /// <summary>
    /// Ends <paramref name="owner"/>'s Clarity run, if it is the active one, and drops that owner's Clarity runs, for a session
    /// that closed. Wipes the Clarity store when nothing is left in it and no run is recording there.
    /// </summary>
    public void ClearClarity(RunOwner owner)
    {
        int deleted;
        lock (_lock)
        {
            // Only a Clarity run owned by the closing session is dropped. Its pending chunks and
            // names are discarded rather than flushed, and no EndRun is written.
            if (_active is not null && ReferenceEquals(_activeStore, Clarity) && owner.Is(_active.Owner))
            {
                _active = null;
                _activeStore = null;
                _chunks.Clear();
                _namedPending.Clear();
            }
            // Runs as well when no active run matched, removing every stored Clarity run of that
            // owner.
            deleted = Clarity.DeleteRunsOf(owner);
            // The store may only be wiped when no run records into it and no other session's run is left in it.
            bool empty = !ReferenceEquals(_activeStore, Clarity) && Clarity.CountRuns() == 0;
            AfterEmptyCheck?.Invoke(); // runs under the same recorder lock as the empty check
            // The check and the wipe share the lock, and an active run is only set under it, so no
            // run can start recording into Clarity between them.
            if (empty) { Clarity.WipeIfEmpty(); }
        }
        _logger.LogInformation("FPS: {Count} Clarity run(s) cleared (the app of session {Session} closed)", deleted, owner.Session);
    }

    /// <summary>Invoked in <see cref="ClearClarity"/> after the empty check, still under the recorder lock.</summary>
    internal Action? AfterEmptyCheck { get; set; }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (_sampler != null)
        {
            // Subscribed only while the worker runs; the handlers run on the sampler's threads and
            // take the recorder lock.
            _sampler.SampleReady += OnSlowSample;
            _sampler.FastSampleReady += OnFastSample;
        }
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Cancellation returns straight into the finally block, which closes the active
                // run.
                try { await Task.Delay(FlushInterval, stoppingToken); }
                catch (OperationCanceledException) { return; }
                lock (_lock) { FlushAllLocked(); } // pending points are bounded by the flush interval, not just the chunk size
                // Caps are checked on every tick too, so a run that receives no points still ends at its duration cap.
                EndIfCapped();
            }
        }
        finally
        {
            // Unsubscribed first, so no sample arrives while the final run is closed and the
            // stores are disposed.
            if (_sampler != null) { _sampler.SampleReady -= OnSlowSample; _sampler.FastSampleReady -= OnFastSample; }
            // An unconditional stop with reason service_stopping; a failure is logged so both
            // stores are still disposed.
            try { Stop("service_stopping"); }
            catch (Exception ex) { _logger.LogWarning(ex, "FPS run close at shutdown failed"); }
            // Disposed only after the final stop has written its summary and retention has run.
            Kept.Dispose();
            Clarity.Dispose();
        }
    }

    /// <summary>
    /// Sampler event: one slow sweep of hardware; a bundle without a sample or readings is skipped.
    /// </summary>
    private void OnSlowSample(BundleResult bundle)
    {
        // A bundle without a sample or readings records nothing and skips the cap check as well.
        if (bundle.Sample is null || bundle.Readings is null) { return; }
        Ingest(bundle.Sample, bundle.Readings, LaneSlow);
    }

    /// <summary>
    /// Sampler event: one fast sweep of hardware, recorded only in <see cref="RateControl"/> runs (see <see cref="Ingest"/>).
    /// </summary>
    private void OnFastSample(FastLaneResult fast)
    {
        if (fast.Sample is null) { return; }
        Ingest(fast.Sample, fast.Readings, LaneFast);
    }

    /// <summary>
    /// Turns one sample's readings into run points. <paramref name="lane"/> tags them and picks the rate policy: the slow lane
    /// is throttled to <see cref="ClarityMinIntervalMs"/> for a Clarity run and recorded whole for a control run; the fast lane
    /// is ignored outside a control run. Readings that are not ok or not finite are skipped, as are <c>present.</c> names when
    /// registering metrics.
    /// </summary>
    internal void Ingest(SampleInfo sample, SensorReadingResult[] readings, string lane)
    {
        lock (_lock)
        {
            var run = _active;
            if (run is null) { return; }
            // The run's own rate decides the policy, not the current licence, so a tier change
            // mid-run does not alter it.
            bool control = run.HardwareRate == RateControl;
            if (lane == LaneFast && !control) { return; }
            // The sample's qpc stamp converted onto the run's timeline.
            long t = run.AnchorUnixMs + (long)Math.Round((sample.QpcTicks - run.AnchorQpcTicks) * 1000.0 / run.QpcFrequencyHz);
            if (lane == LaneSlow && !control)
            {
                // The throttle applies per sample, not per reading. Slow samples at 1,000, 1,700
                // and 2,050 ms keep 1,000, drop 1,700 (700 < 1000) and keep 2,050.
                if (_lastSlowMs != long.MinValue && t - _lastSlowMs < ClarityMinIntervalMs) { return; }
                _lastSlowMs = t;
            }
            foreach (var reading in readings)
            {
                // Skips readings whose status is not "ok", whose value is null, or whose value is
                // NaN or infinite.
                if (reading.Status != "ok" || reading.Value is not { } v || !float.IsFinite(v)) { continue; }
                // present.* series are not registered as hardware metrics; a new name past the metric cap drops its point.
                if (!reading.Id.StartsWith("present.", StringComparison.Ordinal) && !_named.Contains(reading.Id))
                {
                    if (_named.Count >= MaxMetricsPerRun) { continue; } // a metric queues its point only when its name is recorded too
                    _named.Add(reading.Id);
                    // The name is marked as recorded now, so a failed AddMetrics write at flush is
                    // not retried for this run.
                    _namedPending.Add(new RunMetric(reading.Id, reading.Kind, reading.Unit, reading.Label));
                }
                AddPointLocked(run.Id, (reading.Id, lane), t, v);
            }
        }
        // Checked after the lock is released, because EndIfCapped takes the lock and Stop runs
        // outside it.
        EndIfCapped();
    }

    /// <summary>
    /// A capture's own points for the active run, stamped on the capture clock and converted onto the run's timeline
    /// under <paramref name="lane"/>. Non-finite values are skipped.
    /// </summary>
    public void IngestPoints(string lane, IReadOnlyList<(long Qpc, string MetricId, float Value)> points)
    {
        lock (_lock)
        {
            var run = _active;
            if (run is null) { return; }
            foreach (var (qpc, metricId, v) in points)
            {
                // Frame metric ids are never registered through _named, so MaxMetricsPerRun does
                // not limit them.
                if (!float.IsFinite(v)) { continue; }
                // The point's qpc stamp converted onto the run's timeline.
                long t = run.AnchorUnixMs + (long)Math.Round((qpc - run.AnchorQpcTicks) * 1000.0 / run.QpcFrequencyHz);
                AddPointLocked(run.Id, (metricId, lane), t, v);
            }
        }
        // Frame points can fill the byte budget too, so each batch is followed by a cap check.
        EndIfCapped();
    }

    /// <summary>
    /// The run's byte budget is spent, or - for a Clarity run - the store's size plus what the run recorded reaches the Clarity cap. Caller holds the lock.
    /// </summary>
    private bool OverByteCapLocked() => _activeBytes >= RunByteCap || (ReferenceEquals(_activeStore, Clarity) && _storeBytesAtStart + _activeBytes >= ClarityByteCap);

    /// <summary>
    /// The store's file has grown by the run's byte cap since the run started, or - for a Clarity run - has reached the Clarity cap. Caller holds the lock.
    /// </summary>
    private bool OverOnDiskLocked()
    {
        // Without a store there is no run to measure, so this check never fires in that case.
        if (_activeStore is null) { return false; }
        long onDisk = _activeStore.ApproxFileBytes();
        // With the default 512 MiB cap, a store of 100 MiB at start ends the run once the file
        // reaches 612 MiB, whatever the counted bytes say.
        if (onDisk - _storeBytesAtStart >= RunByteCap) { return true; }
        return ReferenceEquals(_activeStore, Clarity) && onDisk >= ClarityByteCap;
    }

    /// <summary>
    /// Ends the run if a cap is spent: its size cap (counted or on disk) or its duration cap.
    /// </summary>
    internal void EndIfCapped()
    {
        string reason; long id;
        lock (_lock)
        {
            // Evaluated under the lock; the stop itself runs after release, guarded by the run's
            // id.
            var capped = CapReasonLocked();
            if (capped is null) { return; }
            reason = capped;
            // CapReasonLocked returns null when no run is active, so _active is set here.
            id = _active!.Id;
        }
        _logger.LogWarning("FPS run {Id} reached its limit ({Reason}) and ends", id, reason);
        // The id guard lets a run that was stopped and replaced after the lock was released
        // survive this stop.
        Stop(reason, id);
    }

    /// <summary>The cap that is spent: <c>size_cap</c>, <c>duration_cap</c>, or <c>null</c> while the run may keep recording. Caller holds the lock.</summary>
    private string? CapReasonLocked()
    {
        if (_active is null) { return null; }
        // Size is checked before duration, so when both are spent the reason is size_cap.
        if (OverByteCapLocked() || OverOnDiskLocked()) { return "size_cap"; }
        // With the default cap this fires once 21,600,000 ms have passed since the run's start.
        if (UtcNowMs() - _active.StartedUnixMs >= (long)RunDurationCap.TotalMilliseconds) { return "duration_cap"; }
        return null;
    }

    /// <summary>
    /// Buffers one point into its metric and lane chunk as an int millisecond offset from the
    /// chunk's start, rebasing or flushing the chunk when the offset would not fit, and writing the
    /// chunk once it holds ChunkPoints points.
    /// </summary>
    private void AddPointLocked(long runId, (string MetricId, string Lane) key, long tMs, float value)
    {
        if (OverByteCapLocked()) { return; } // budget spent: keep the prefix, drop the tail, and let EndIfCapped end the run
        // A point stamped far before the run's anchor or far past its duration cap is dropped: it would open a gap the
        // 32-bit delta encoding cannot hold. PointWindowMargin is the slack allowed on either side.
        if (_active is { } run &&
            (tMs < run.AnchorUnixMs - (long)PointWindowMargin.TotalMilliseconds || tMs > run.AnchorUnixMs + (long)RunDurationCap.TotalMilliseconds + (long)PointWindowMargin.TotalMilliseconds))
        {
            // With the default cap, a point stamped at anchor + t is kept only when -600,000 ≤ t ≤
            // 22,200,000 ms.
            return;
        }
        // Points are counted when accepted; row overhead is counted separately when their chunk is
        // flushed.
        _activeBytes += BytesPerPoint;

        if (!_chunks.TryGetValue(key, out var c)) { _chunks[key] = c = new Chunk { StartMs = tMs }; }
        // After a flush StartMs is long.MinValue, so an emptied chunk is restamped at its next
        // point.
        if (c.Deltas.Count == 0) { c.StartMs = tMs; }

        long delta = tMs - c.StartMs;
        // A point older than the chunk's start: move the start back to it and shift the kept deltas forward by the same
        // amount, as long as every shifted delta still fits an int. Otherwise the chunk is flushed and restarted below.
        if (delta < 0)
        {
            // For example, a chunk starting at 5,000 with deltas [0, 40, 90] that gets a point at
            // 4,980 shifts by 20 to [20, 60, 110] and starts at 4,980. Deltas in a chunk are
            // therefore not sorted.
            long shift = -delta;
            var span = CollectionsMarshal.AsSpan(c.Deltas);
            bool fits = true;
            foreach (var d in span) { if (d + shift > int.MaxValue) { fits = false; break; } }
            if (fits)
            {
                for (int i = 0; i < span.Length; i++) { span[i] = (int)(span[i] + shift); }
                c.StartMs = tMs;
                delta = 0;
            }
        }
        // Still negative means the shift would overflow an int; above int.MaxValue means the point
        // lies more than about 24.8 days past the chunk's start.
        if (delta < 0 || delta > int.MaxValue)
        {
            // The existing points are written under their old start before the chunk restarts at
            // this point.
            FlushChunkLocked(runId, key, c);
            c.StartMs = tMs;
            delta = 0;
        }
        c.Deltas.Add((int)delta);
        c.Values.Add(value);
        // A full chunk is written straight away, so one chunk holds at most ChunkPoints points in
        // memory.
        if (c.Deltas.Count >= ChunkPoints) { FlushChunkLocked(runId, key, c); }
    }

    private void FlushAllLocked()
    {
        if (_active is null || _activeStore is null) { return; }
        // Emptied chunks stay in the dictionary to be reused by later points of the same metric
        // and lane.
        foreach (var (key, chunk) in _chunks) { FlushChunkLocked(_active.Id, key, chunk); }
        if (_namedPending.Count > 0)
        {
            // ToArray hands the store a copy, because the list is cleared right after the call.
            try { _activeStore.AddMetrics(_active.Id, _namedPending.ToArray()); }
            catch (Exception ex) { _logger.LogWarning(ex, "FPS run {Id}: hardware names not written", _active.Id); }
            _namedPending.Clear();
        }
    }

    private void FlushChunkLocked(long runId, (string MetricId, string Lane) key, Chunk chunk)
    {
        // An empty chunk writes nothing and adds nothing to the budget.
        if (chunk.Deltas.Count == 0 || _activeStore is null) { return; }
        // The budget counts the whole chunk as written: its row stores the metric and lane strings beside the arrays.
        _activeBytes += RowOverheadBytes + Encoding.UTF8.GetByteCount(key.MetricId) + Encoding.UTF8.GetByteCount(key.Lane);
        // The spans point into the lists' backing arrays, which stay valid because the lists are
        // cleared only after the call returns.
        try { _activeStore.AppendChunk(runId, key.MetricId, key.Lane, chunk.StartMs, CollectionsMarshal.AsSpan(chunk.Deltas), CollectionsMarshal.AsSpan(chunk.Values)); }
        catch (Exception ex) { _logger.LogWarning(ex, "FPS run chunk write failed ({Metric}/{Lane})", key.MetricId, key.Lane); }
        // Cleared even when the write failed, so those points are dropped instead of written
        // twice.
        chunk.Deltas.Clear();
        chunk.Values.Clear();
        chunk.StartMs = long.MinValue; // reset so the next point's "empty chunk" branch stamps a fresh StartMs
    }

    /// <summary>
    /// Test seam: flushes pending points immediately, normally deferred to <see cref="ExecuteAsync"/>'s next tick.
    /// </summary>
    internal void FlushNow() { lock (_lock) FlushAllLocked(); }

    /// <summary>
    /// One buffered row: a start time plus parallel lists, where Deltas[i] is the millisecond
    /// offset of Values[i] from StartMs.
    /// </summary>
    private sealed class Chunk
    {
        public long StartMs;
        public readonly List<int> Deltas = new(ChunkPoints);
        public readonly List<float> Values = new(ChunkPoints);
    }
}
