/*
 * Reads CPU and GPU temperatures and the fan channels every tick, then either steps a running Find
 * my fans or calibration walk or runs ordinary control, and publishes one status object that the
 * public request methods and the browser's polls read. Two locks split the work: _tickLock
 * serialises whole ticks and every start, stop, take-back, mark or revert request, while
 * _stateLock guards the short-lived shared collections and statuses so a status read never waits
 * for a tick. Every path that stops holding fans goes through RestoreAuto or RestoreAllAuto and
 * records any hand-back the chip did not confirm; later ticks read those back and end the process
 * if the chip keeps a fan manual. A separate watchdog thread checks that ticks keep completing
 * while any fan is held and escalates the same way.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Lanverel.SensorService.Diagnostics;
using Lanverel.SensorService.Fans.Calibration;
using Lanverel.SensorService.Fans.Pairing;
using Lanverel.SensorService.Licensing;
using Lanverel.SensorService.Sampling;
using Microsoft.Extensions.Hosting;

namespace Lanverel.SensorService.Fans.Control;

// Drives the headers whose mode is not Auto, once every tick. Rules the inputs do not get
// to bend:
//   - 90 °C on the hottest of CPU and GPU overrides everything: full speed until the
//     hottest part has been below 85 °C for 10 s. A reading that goes quiet during the
//     emergency for three ticks ends it and hands the fans back to the board.
//   - A temperature sample older than the freshness budget does not count as a read.
//   - Find my fans and calibration each run alone; while one runs, ordinary control stands
//     down and every fan it does not drive is with the board.
//   - A hand-back that the chip does not confirm within a few ticks ends the service, so
//     the driver hands every fan back to the board.
internal sealed partial class FanControlEngine : BackgroundService
{
    /// <summary>
    /// IsEmergency compares the hotter of the two readings with &gt;=, so exactly 90.0 °C already
    /// trips it, and both wizards refuse to start or abort on the same test.
    /// </summary>
    private const double EmergencyTempC = 90.0;
    // The emergency is an override, not a verdict: it is held at least this long once the
    // hottest part is back down, then the fan goes back to whatever the user has set.
    internal const double EmergencyReleaseTempC = 85.0;
    /// <summary>
    /// Counted in the tick clock's milliseconds passed to StepEmergency, and the count restarts
    /// whenever a reading is back at or above 85 °C or goes missing. With 2 s ticks and the first
    /// cool tick at 0 ms, ticks at 2, 4, 6 and 8 s still hold, and the tick at 10 000 ms releases.
    /// </summary>
    internal const long EmergencyReleaseHoldMs = 10_000;

    // Consecutive ticks during the emergency with a reading it was holding on gone before
    // the emergency is taken to have lost its readings and the fans go back to the board.
    internal const int MaxMissedTempReads = 3;

    // Ticks a hand-back may stay unconfirmed by the chip before the service is ended so the
    // driver hands every fan back to the board.
    internal const int MaxUnconfirmedHandBackTicks = 3;

    // Neither wizard starts, and calibration does not start, while CPU or GPU load is above this.
    internal const double PairingMaxLoadPercent = 30.0;
    // A temperature sample older than this is stale and is not a read.
    internal const long MaxSampleAgeMs = 5000;
    // The floor the driver must enforce before fan control trusts it.
    internal const int RequiredDriverFloorPercent = 20;
    /// <summary>
    /// The reason written to the ledger by LogEmergencyEnded when StepEmergency gives up after
    /// MaxMissedTempReads quiet ticks.
    /// </summary>
    internal const string EmergencyLostReason = "temperature unreadable during the hold";

    /// <summary>
    /// Also spaces the hand-back read-backs during a run, whose ticks come faster, and is the unit
    /// of the wizards' blind budget: three of them, so 6 s without any CPU or GPU temperature.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ForeignScanInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// One budget shared by both helper threads in Escalate, not one second each.
    /// </summary>
    private static readonly TimeSpan EscalationLogWait = TimeSpan.FromSeconds(1);
    // How long a running window may go between polls before the browser tab that started it
    // is taken to have gone, and the run ends.
    internal static readonly TimeSpan PairingPollTimeout = TimeSpan.FromSeconds(5);
    // How often a run rescans for another writer once it is under way.
    internal static readonly TimeSpan PairingForeignScanInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Matched against a channel's header name and label joined by a space. The word boundaries
    /// keep the short all-in-one pattern from firing inside longer words, and the whitespace run
    /// lets both spaced and joined spellings of water cooling match.
    /// </summary>
    private static readonly Regex CpuSideName = new("cpu|\\baio\\b|pump|liquid|water\\s*cool",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Any on-board channel matching this means the CPU header is named, and CpuSide then adds no
    /// unnamed paired fan.
    /// </summary>
    private static readonly Regex CpuName = new("cpu",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A total CPU load reading id, for example cpu.0.load.total; several CPUs fold to their
    /// highest value in Snapshot.
    /// </summary>
    private static readonly Regex CpuTotalLoad = new("^cpu\\.\\d+\\.load\\.total$", RegexOptions.Compiled);
    /// <summary>
    /// The per-engine 3D load of a GPU, with or without a trailing engine index, for example
    /// gpu.0.d3d.3d.load or gpu.1.d3d.3d.2.load; Snapshot prefers it over the core load.
    /// </summary>
    private static readonly Regex Gpu3dLoad = new("^gpu\\.\\d+\\.d3d\\.3d(\\.\\d+)?\\.load$", RegexOptions.Compiled);
    private static readonly Regex GpuCoreLoad = new("^gpu\\.\\d+\\.load\\.core$", RegexOptions.Compiled);

    private readonly object _stateLock = new();     // guards the collections below, _status, the statuses and the emergency
    /// <summary>
    /// Code that needs both locks takes _tickLock first and _stateLock inside it, and only for
    /// short sections.
    /// </summary>
    private readonly object _tickLock = new();      // serialises Tick / ReleaseAll

    private readonly FanControlBrake _brake;  // the restart brake: a repeat self-restart within its window keeps control off until it is switched on again
    private bool _brakeRead;               // whether the brake has been read this service start
    private long _brakeSeenGeneration;     // the settings generation already applied: the brake lifts only when control is switched genuinely from off to on
    private readonly Dictionary<string, FanCurveState> _curveStates = new(StringComparer.Ordinal);  // per-fan curve state
    private readonly Dictionary<string, int> _missedTempReads = new(StringComparer.Ordinal);  // consecutive ticks with no temperature, per channel
    private readonly HashSet<string> _commanded = new(StringComparer.Ordinal);  // commands succeeded on these ids this run; cleared on release
    // Every channel driven or sent a duty since the service started: the take-back of a
    // fixed speed left by another program is only ever sent for these.
    private readonly HashSet<string> _takenThisRun = new(StringComparer.Ordinal);
    // Channels whose take-back the user has asked for; consumed by the next handover attempt.
    private readonly HashSet<string> _consent = new(StringComparer.Ordinal);
    // Channels given a one-off handover attempt this run; forgotten once the chip reads the
    // channel as not manual again. Never persisted.
    private readonly HashSet<string> _handoverTried = new(StringComparer.Ordinal);
    // Channels whose saved-but-not-applied setting the user applied this run.
    private readonly HashSet<string> _appliedThisRun = new(StringComparer.Ordinal);
    private readonly HashSet<string> _savedNotApplied = new(StringComparer.Ordinal);
    /// <summary>
    /// Replaced whole, never mutated in place, so a reader that copies the reference under
    /// _stateLock holds a consistent status.
    /// </summary>
    private FanControlStatus _status = new();
    private readonly FanWriteVerifier _verifier = new();
    /// <summary>
    /// Cleared on every full release and per channel on ReleaseChannel, so no channel carries a
    /// pending re-assert across a hand-back.
    /// </summary>
    private readonly HashSet<string> _reassert = new(StringComparer.Ordinal);
    private readonly ResumeDetector _resume = new();  // tick-gap detection for sleep/resume
    // Channels handed back to the board whose hand-back the chip has not confirmed yet,
    // read back at every tick until it has.
    private readonly Dictionary<string, PendingHandBack> _handBacks = new(StringComparer.Ordinal);
    /// <summary>
    /// Fed from two threads: the tick calls TickStarting, Arm and TickCompleted, while the watchdog
    /// thread asks Stalled.
    /// </summary>
    private readonly FanControlWatchdog _watchdog = new();
    /// <summary>
    /// 0 until Escalate runs; the exchange to 1 lets exactly one caller go on to end the process.
    /// </summary>
    private int _escalated;  // Interlocked; set once
    /// <summary>
    /// Gathers suspend and resume notifications and tick-gap sleeps so an aborted run can be
    /// renamed as the sleep that caused it.
    /// </summary>
    private readonly SleepAttribution _sleep = new();
    private int _limitBlindTicks = MaxMissedTempReads;  // consecutive ticks with no CPU/GPU temperature

    // Per-channel out-of-band verdicts, keyed by channel id.
    private readonly Dictionary<string, string> _overridden =
        new(StringComparer.Ordinal);
    /// <summary>
    /// The config object the verdicts in _overridden were worked out for; RecordDriven moves this
    /// reference to the replacement config so the verdicts stay attached.
    /// </summary>
    private FanControlConfig? _overriddenFor;

    /// <summary>
    /// Reset for a channel whenever ReleaseChannel hands it back.
    /// </summary>
    private readonly FanTachFollower _follower = new();
    // The running-window state, applied by the tick; _tickLock serialises every change.
    private FanPairingStatus _pairingStatus = FanPairingStatus.Idle;
    /// <summary>
    /// Non-null exactly while Find my fans runs; Tick checks it first, so a pairing run takes the
    /// tick over calibration and ordinary control.
    /// </summary>
    private PairingRun? _pairing;
    private DateTime _pairingStartedUtc;
    private DateTime _pairingPolledAt;           // interval clock; refreshed by the browser's polls
    private DateTime? _pairingBlindSinceAt;      // first tick no temperature read this pass; abort past the budget
    private DateTime _pairingConfirmedAt;        // last re-check of what the driver handed back unconfirmed
    private bool _pairingHolding;                // latest PairingRun.Holding
    // The pairing result in use and the result it was built from.
    private FanPairMap _pairMap = FanPairMap.Empty;
    /// <summary>
    /// Compared by reference in PairingInUse, so the pair map is rebuilt only when the store hands
    /// back a different result object.
    /// </summary>
    private FanPairingResult? _pairMapFrom;

    // Calibration: the second wizard, run by the tick exactly like the pairing one.
    private FanCalibrationStatus _calibrationStatus = FanCalibrationStatus.Idle;
    /// <summary>
    /// Non-null exactly while a calibration walk runs; cleared before any hand-back so a re-entered
    /// end is a no-op.
    /// </summary>
    private CalibrationRun? _calibration;
    // The identity the running walk was started against; its stored stop floor is cleared
    // under it when the walk finishes.
    private FanPairingMachine? _calibrationMachine;
    private DateTime _calibrationStartedUtc;
    private DateTime _calibrationPolledAt;       // interval clock; refreshed by the browser's polls
    private DateTime? _calibrationBlindSinceAt;  // first blind tick, past the budget the walk gives up
    private DateTime _calibrationConfirmedAt;    // last re-check of what the driver handed back unconfirmed
    private bool _calibrationHolding;            // latest CalibrationRun.Holding

    // The stop floors already stored, per channel, seeded once from the pairing store.
    private Dictionary<string, int>? _storedFloors;

    /// <summary>
    /// True while ordinary control is driving; ReleaseAllLocked logs the release only then and
    /// clears it, and WalkReadsChips reads the chips whenever it is set.
    /// </summary>
    private bool _driving;
    /// <summary>
    /// The tick-clock millisecond a run started, compared by SleepAttribution against the sleep
    /// times.
    /// </summary>
    private long _runStartedAtMs;
    /// <summary>
    /// The last run that ended for a reason a sleep can cause, kept so a suspend noticed later can
    /// rename it.
    /// </summary>
    private EndedRun? _lastEnded;

    /// <summary>
    /// Maximum count 1: several start or take-back requests before the next wait collapse into one
    /// early wake, and the extra Release throws SemaphoreFullException, which callers swallow.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);

    // Seams for the hot paths the unit tests cannot otherwise reach: Terminate is the
    // process exit, kept out so a test can drive Escalate directly.
    internal Func<DriverFanCapabilities> ProbeCapabilities { get; init; } = DriverCapabilities.Probe;
    internal Func<bool> EcRamDriverOutdated { get; init; } = Lhm.ChipReadability.EcRamDriverOutdated;
    internal Func<bool> DriverRestartOwed { get; init; } =
        () => Driver.LanverelDriverInstaller.RestartOwed;
    /// <summary>
    /// True only when the gate for that chip kind is open, such a chip was seen, and the library
    /// reports no control for it.
    /// </summary>
    internal Func<bool> EcRamControlMissing { get; init; } = () =>
        ChipFamilies.EcRamGateOpen
        && Lhm.ChipReadability.EcRamChipSeen
        && !LibreHardwareMonitor.Hardware.EcRamControl.Available;
    internal Func<ForeignWriterDetector.Finding> ScanForeignWriters { get; init; } = ForeignWriterDetector.Scan;
    internal Func<DateTime> UtcNow { get; init; } = () => DateTime.UtcNow;
    internal Func<(long TickMs, long QpcTicks)> ReadClocks { get; init; } = ResumeDetector.ReadSystemClocks;
    /// <summary>
    /// Environment.FailFast ends the process at once, without finally blocks or host shutdown, so
    /// the release in ExecuteAsync does not run on this path.
    /// </summary>
    internal Action<string> Terminate { get; init; } = message => Environment.FailFast(message);
    internal TimeSpan WatchdogPollInterval { get; init; } = TimeSpan.FromSeconds(1);

    private readonly ILogger<FanControlEngine> _logger;
    private readonly LicenseGate _gate;
    private readonly FanControlStore _store;
    private readonly ISnapshotProvider _provider;
    private readonly Pairing.PairingStore _pairingStore;
    private readonly Sampling.SensorSampler? _sampler;
    /// <summary>
    /// The last foreign-writer scan, shared by the wizards' refusal and abort checks and shown in
    /// the status; an advisory finding never blocks.
    /// </summary>
    private ForeignWriterDetector.Finding _foreign = ForeignWriterDetector.Finding.None;
    private DateTime _lastForeignScanAt = DateTime.MinValue;
    private bool _softwareHeld;             // some channel is held by software right now

    private bool _markerPruned;                 // saved-settings list reconciled against the driver's store, once per service start
    private bool _limitHasRead;    // some CPU/GPU temperature has been read this service run
    private int _ticksBeforeFirstRead;  // ticks this service start; nothing limit-blind is said in the first few
    private bool _limitBlindLogged;       // the blind-limit episode is currently in the ledger
    private EmergencyEpisode? _emergency;   // guarded by _stateLock
    // What the emergency was holding its distance with when its readings went: the fans
    // stay with the board until those readings come back.
    private LostReadings? _emergencyLost;

    // NeedCpu and NeedGpu are the readings the emergency was holding its distance with;
    // Announced is whether the emergency had been announced.
    private sealed record LostReadings(bool NeedCpu, bool NeedGpu, bool Announced);

    /// <summary>
    /// When no sampler is given, temperatures come from _provider.ReadBundle on each read and
    /// always count as fresh; when no brake is given, FanControlBrake.InMemory supplies one.
    /// </summary>
    public FanControlEngine(ILogger<FanControlEngine> logger, LicenseGate gate, FanControlStore store,
        ISnapshotProvider provider, Pairing.PairingStore pairingStore,
        Sampling.SensorSampler? sampler = null, FanControlBrake? brake = null)
    {
        _logger = logger; _gate = gate; _store = store; _provider = provider;
        _pairingStore = pairingStore;
        _sampler = sampler;
        _brake = brake ?? FanControlBrake.InMemory(logger);
    }

    /// <summary>
    /// Lets a test say whether the sampler has read; when null, WalkReadsChips checks whether the
    /// sampler holds a latest bundle.
    /// </summary>
    internal Func<bool>? SamplerHasRead { get; init; }

    // The running window's clock, driven by the interval clock so a wall-clock change
    // stretches nothing. The browser's polls read it to see whether the tab is still there.
    private DateTime IntervalNow() => IntervalClock.At(ReadClocks().TickMs);

    /// <summary>
    /// Returns the last published status, which keeps the same reference until the next publish.
    /// </summary>
    public FanControlStatus Status { get { lock (_stateLock) return _status; } }

    /// <summary>
    /// Null when the provider cannot control fans; every caller treats null as no control: runs
    /// refuse or abort as driver_absent and requests answer unavailable.
    /// </summary>
    private IFanControlSurface? Surface => _provider as IFanControlSurface;

    // ----------------------------------------------------------- calibration

    private Dictionary<string, CalibrationFacts> CalibrationsFor(FanControlConfig config, FanControlMachine machine)
    {
        // Builds one entry per configured channel calibration: either the calibration in use, or
        // null with the reason it is stale. FloorsFor and the published status read these entries,
        // so a stale calibration never sets a floor.
        var identity = FanPairingMachine.Of(machine);
        var facts = new Dictionary<string, CalibrationFacts>(StringComparer.Ordinal);
        // A missing calibration list reads as empty.
        foreach (var entry in config.Calibrations ?? Array.Empty<FanChannelCalibration>())
        {
            var calibration = entry?.Result;
            // Entries with no result or no channel id are skipped silently rather than marked
            // stale.
            if (calibration is null || string.IsNullOrEmpty(entry!.ChannelId)) continue;
            string? stale = null;
            // Checked in order: any rules version other than 1, then an unknown or differing
            // machine identity, then a paired tach that differs from the one the walk measured.
            if (calibration.RulesVersion != 1) stale = "rules_changed";
            else if (!identity.Known || calibration.Machine is null || !calibration.Machine.Matches(identity)) stale = "machine_changed";
            else
            {
                // When nothing is paired for the channel, the tach check is skipped and the
                // calibration stays in use.
                var tach = _pairMap.TachOf(entry.ChannelId);
                if (tach != null && tach != calibration.TachId) stale = "tach_changed";
            }
            // A later entry for the same channel id overwrites an earlier one.
            facts[entry.ChannelId] = stale is null
                ? new CalibrationFacts(calibration, null)
                : new CalibrationFacts(null, stale);
        }
        return facts;
    }

    /// <summary>
    /// Each poll moves the poll clock forward; the walk aborts as window_gone once the clock is
    /// more than PairingPollTimeout past the last poll.
    /// </summary>
    public FanCalibrationStatus PollCalibration()
    {
        lock (_stateLock)
        {
            _calibrationPolledAt = IntervalNow();
            return _calibrationStatus;
        }
    }

    internal FanCalibrationStatus CalibrationStatus { get { lock (_stateLock) return _calibrationStatus; } }

    /// <summary>
    /// Runs the refusal checks under _tickLock, releases every fan, then creates the walk; the next
    /// tick, woken early, takes its first step.
    /// </summary>
    public FanCalibrationStatus StartCalibration(string channelId)
    {
        lock (_tickLock)
        {
            // The wall clock is kept only for display; all timing inside the run uses the interval
            // clock read next.
            var startedUtc = UtcNow();
            var at = IntervalNow();
            var refusal = CalibrationRefusalLocked(channelId, at, out var tach, out var floor, out var identity);
            if (refusal != null)
            {
                _logger.LogInformation("calibration of {Channel} not started: {Reason}", channelId, refusal);
                // A refusal is returned on a copy of the current status and never stored, so the
                // last run's outcome stays visible to the polls.
                lock (_stateLock) return _calibrationStatus with { ChannelId = channelId, Refused = refusal };
            }
            // Every fan goes back to the board before the walk, so only the channel being measured
            // is driven while it runs.
            ReleaseAllLocked("calibrating");
            _calibration = new CalibrationRun(channelId, tach, floor, identity);
            _calibrationMachine = identity;
            _calibrationBlindSinceAt = null;
            // Starting the read-back clock at now makes the first hand-back read-back wait a full
            // TickInterval.
            _calibrationConfirmedAt = at;
            NoteRunStarted();
            lock (_stateLock)
            {
                _calibrationStartedUtc = startedUtc;
                _calibrationPolledAt = at;
                _calibrationStatus = RunningStatus(_calibration, startedUtc);
            }
            _logger.LogInformation("calibration started on {Channel} (speed from {Tach}, floor {Floor} %)", channelId, tach, floor);
        }
        // Released outside _tickLock so the loop's early tick can take the lock as soon as this
        // method leaves it.
        try { _wake.Release(); }
        catch (SemaphoreFullException) { }
        lock (_stateLock) return _calibrationStatus;
    }

    /// <summary>
    /// A no-op when nothing runs; the current status is returned either way.
    /// </summary>
    public FanCalibrationStatus StopCalibration()
    {
        lock (_tickLock)
        {
            if (_calibration != null) EndCalibrationLocked("stopped");
        }
        lock (_stateLock) return _calibrationStatus;
    }

    /// <summary>
    /// Refuses while either wizard runs, because the stored calibration the walk would save could
    /// otherwise cross the revert.
    /// </summary>
    public FanCalibrationRevertResult RevertCalibration(string channelId, DateTime measuredUtc)
    {
        lock (_tickLock)
        {
            if (Surface == null)
                return FanCalibrationRevertResult.Refuse("unavailable", "fan control is not available on this install");
            if (!_gate.Current.ControlLicensed)
                return FanCalibrationRevertResult.Refuse("not_licensed", "no Control licence");
            if (_pairing != null || _calibration != null)
                return FanCalibrationRevertResult.Refuse("running", "a run is in progress");
            var result = _store.RevertCalibration(channelId, measuredUtc);
            if (result.Ok)
                _logger.LogInformation("calibration of {Channel} from {When:u} reverted", channelId, measuredUtc);
            return result;
        }
    }

    /// <summary>
    /// Checks, in order, that a run may start and fills the out values the walk needs; the first
    /// failing check returns its reason. The out values hold safe defaults on refusal, and the
    /// order matters because the foreign scan and pair-map refresh happen only once the driver
    /// passes.
    /// </summary>
    private string? CalibrationRefusalLocked(string channelId, DateTime at, out string tach, out int floor,
        out FanPairingMachine identity)
    {
        // Defaults returned on refusal: the tach is the channel itself, the floor is the required
        // minimum, and the identity is empty.
        tach = channelId;
        floor = RequiredDriverFloorPercent;
        identity = new FanPairingMachine();
        if (_pairing != null || _calibration != null) return "already_running";
        if (!_gate.Current.ControlLicensed) return "not_licensed";
        var caps = ProbeCapabilities();
        var driverBlock = DriverBlock(caps);
        if (driverBlock != null) return driverBlock;
        // The walk never goes below the larger of the driver's floor and the required 20 %; a
        // driver floor of 25 gives 25.
        floor = Math.Max(caps.DutyFloorPercent, RequiredDriverFloorPercent);
        // The scan also resets the rescan clock, so the run's first rescan comes
        // PairingForeignScanInterval after the start.
        _foreign = ScanForeignWriters();
        _lastForeignScanAt = at;
        if (_foreign.Found && !_foreign.Advisory) return "foreign_writer";
        var machine = Surface?.DescribeMachine() ?? new FanControlMachine(null, null, Array.Empty<string>(), null, null);
        identity = FanPairingMachine.Of(machine);
        if (!identity.Known) return "machine_unreadable";
        // Refreshes the pair map before Apply and TachOf read it.
        PairingInUse(machine);
        var channels = _pairMap.Apply(Surface?.EnumerateChannels(true) ?? Array.Empty<FanControlChannel>());
        var channel = channels.FirstOrDefault(c => c.ChannelId == channelId);
        if (channel is null) return "channel_not_found";
        if (!channel.Controllable) return channel.ChipNotDriven ? "chip_not_driven" : "channel_not_controllable";
        if (channel.Unreadable is { } unreadable) return unreadable;
        // The pairing gate refuses unpaired headers, marked pumps and headers that look like pumps
        // but are unconfirmed, by the same reasons PairGate gives.
        if (PairGate(channel).Item1 is { } gate) return gate;
        if (channel.Rpm is null) return "no_tach";
        tach = _pairMap.TachOf(channelId) ?? channelId;
        var temps = ReadTemperatures();
        if (Hotter(temps.Cpu, temps.Gpu) is not double hottest) return "no_temperature";
        bool inEmergency;
        lock (_stateLock) inEmergency = _emergency != null;
        // A walk needs a 10 °C margin below the emergency: the hottest part must read below 80 °C,
        // so 79.9 starts and 80.0 refuses as too_warm.
        if (inEmergency || IsEmergency(temps.Cpu, temps.Gpu) || hottest >= 80.0) return "too_warm";
        // A missing load compares false in C#'s lifted comparison, so an unreadable load never
        // blocks the start.
        if (temps.CpuLoad > PairingMaxLoadPercent || temps.GpuLoad > PairingMaxLoadPercent)
        {
            _logger.LogInformation("calibration: CPU load {Cpu} %, GPU load {Gpu} % ({From}), above {Max} %",
                temps.CpuLoad?.ToString("F0") ?? "-", temps.GpuLoad?.ToString("F0") ?? "-",
                temps.GpuLoadFrom ?? "none", PairingMaxLoadPercent);
            return "busy_machine";
        }
        return null;
    }

    /// <summary>
    /// One calibration tick: clocks and watchdog, channels through the pair map, a hand-back
    /// read-back at most every TickInterval, the abort checks, then the walk's own step. Each
    /// action is either a hand-back or a duty write, and the tick ends by publishing the status
    /// with every channel shown as calibrating.
    /// </summary>
    private void CalibrationTickLocked()
    {
        var run = _calibration!;
        var (tickMs, qpcTicks) = ReadClocks();
        // Marks the tick start for the watchdog before any chip access, so a hang inside this tick
        // counts as a stall.
        _watchdog.TickStarting(qpcTicks);
        // A large gap between the tick clock and the performance counter means the PC slept; that
        // ends the walk as resumed_from_sleep.
        var resumed = _resume.Observe(tickMs, qpcTicks);
        NoteSleepFromClocks();
        var at = IntervalClock.At(tickMs);
        var surface = Surface;
        var machine = surface?.DescribeMachine() ?? new FanControlMachine(null, null, Array.Empty<string>(), null, null);
        PairingInUse(machine);
        var channels = _pairMap.Apply(surface?.EnumerateChannels(true) ?? Array.Empty<FanControlChannel>());
        // Any channel still held by software keeps Holding true, so the watchdog stays armed even
        // when nothing of this run is commanded.
        lock (_stateLock) _softwareHeld = channels.Any(c => c.UnderSoftwareControl);
        // Run ticks come faster than TickInterval, so hand-backs are read back on the ordinary
        // cadence and the three-read limit in ConfirmHandBacks keeps its meaning.
        if (at - _calibrationConfirmedAt >= TickInterval)
        {
            ConfirmHandBacks(channels);
            _calibrationConfirmedAt = at;
        }
        var temps = ReadTemperatures();
        // The aborts are checked before stepping, so a hot, blind, unpolled or unlicensed tick
        // writes nothing more.
        var abort = CalibrationAbortLocked(at, resumed, temps, surface);
        if (abort != null)
        {
            EndCalibrationLocked(abort);
            PublishCalibrationStatusLocked(channels, temps);
            return;
        }
        // The channel may be missing this tick; Step receives null and decides.
        var channel = channels.FirstOrDefault(c => c.ChannelId == run.ChannelId);
        foreach (var action in run.Step(at, channel))
        {
            if (action.Kind == CalibrationActionKind.HandBack)
            {
                // A hand-back the chip does not confirm is tracked in _handBacks and read back on
                // later ticks.
                NoteHandBack(run.ChannelId, surface!.RestoreAuto(run.ChannelId));
            }
            else
            {
                // Arms the watchdog before the write, so a write that hangs is caught.
                _watchdog.Arm();
                var result = surface!.SetDuty(run.ChannelId, action.DutyPercent, true);
                // One refused write ends the whole walk and hands every fan back.
                if (!result.Ok)
                {
                    _logger.LogWarning("calibration: writing {Duty} % to {Channel} was refused ({Reason})",
                        action.DutyPercent, run.ChannelId, result.FailureReason);
                    EndCalibrationLocked("write_refused");
                    PublishCalibrationStatusLocked(channels, temps);
                    return;
                }
                // Recording the channel here makes it eligible for a later take-back of a fixed
                // speed another program leaves on it.
                lock (_stateLock) _takenThisRun.Add(run.ChannelId);
            }
        }
        // Aborted is checked before Finished, so a run that both finished and aborted on the same
        // step keeps nothing.
        if (run.Aborted)
        {
            EndCalibrationLocked(run.AbortReason ?? "stopped");
        }
        else if (run.Finished)
        {
            FinishCalibrationLocked(UtcNow());
        }
        else
        {
            lock (_stateLock)
            {
                _calibrationStatus = RunningStatus(run, _calibrationStartedUtc);
                _calibrationHolding = run.Holding;
            }
        }
        PublishCalibrationStatusLocked(channels, temps);
    }

    /// <summary>
    /// Checks in order: no surface, a sleep, the licence, the driver, an unpolled window, a
    /// non-advisory foreign writer, the emergency, the 80 °C margin, and finally a blind spell of
    /// three tick intervals.
    /// </summary>
    private string? CalibrationAbortLocked(DateTime at, bool resumed, TemperatureSnapshot temps, IFanControlSurface? surface)
    {
        if (surface == null) return "driver_absent";
        if (resumed) return "resumed_from_sleep";
        if (!_gate.Current.ControlLicensed) return "not_licensed";
        if (DriverBlock(ProbeCapabilities()) is { } driverBlock) return driverBlock;
        lock (_stateLock)
        {
            // Strictly more than PairingPollTimeout: a poll exactly 5 s ago still counts.
            if (at - _calibrationPolledAt > PairingPollTimeout) return "window_gone";
        }
        // The foreign scan reruns at most every PairingForeignScanInterval during the walk;
        // between rescans the cached finding decides.
        if (at - _lastForeignScanAt >= PairingForeignScanInterval)
        {
            _foreign = ScanForeignWriters();
            _lastForeignScanAt = at;
        }
        if (_foreign.Found && !_foreign.Advisory) return "foreign_writer";
        if (IsEmergency(temps.Cpu, temps.Gpu)) return "temperature_limit";
        if (Hotter(temps.Cpu, temps.Gpu) is double hottest)
        {
            // The same 80 °C margin as at the start, so the walk stops well before the emergency
            // would take the fans.
            if (hottest >= 80.0) return "temperature_limit";
            _calibrationBlindSinceAt = null;
        }
        else
        {
            // Holds the first blind tick only; with a first blind tick at 0 s, the tick at 6 s or
            // later aborts, and any readable tick in between resets the spell.
            _calibrationBlindSinceAt ??= at;
            if (at - _calibrationBlindSinceAt.Value >= TickInterval * MaxMissedTempReads) return "temperatures_quiet";
        }
        return null;
    }

    /// <summary>
    /// Ends the walk early: clears the run first so a repeat call returns at once, sends the
    /// hand-backs the run asks for, then sweeps every fan with RestoreAllAuto. A sweep that throws
    /// is logged and treated as no hand-backs, and the status keeps the table measured so far but
    /// saves nothing.
    /// </summary>
    private void EndCalibrationLocked(string reason)
    {
        var run = _calibration;
        if (run == null) return;
        _calibration = null;
        var actions = run.Abort(reason);
        // The run's own abort reason wins over the caller's, and ReasonForEnd may rename either to
        // resumed_from_sleep.
        var ended = ReasonForEnd(run.AbortReason ?? reason, false);
        var surface = Surface;
        if (surface != null)
        {
            foreach (var action in actions)
                NoteHandBack(run.ChannelId, surface.RestoreAuto(run.ChannelId));
            FanHandBack[] handBacks;
            try
            {
                handBacks = surface.RestoreAllAuto();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "restoring fans to automatic after a calibration run failed");
                handBacks = Array.Empty<FanHandBack>();
            }
            foreach (var handBack in handBacks)
                NoteHandBack(handBack.ChannelId, handBack.Result);
        }
        lock (_stateLock)
        {
            _calibrationHolding = false;
            _calibrationStatus = new FanCalibrationStatus
            {
                State = "aborted",
                ChannelId = run.ChannelId,
                AbortReason = ended,
                StepIndex = run.StepIndex,
                StepCount = run.StepCount,
                StartedUtc = _calibrationStartedUtc,
                EndedUtc = UtcNow(),
                Table = run.Table,
            };
        }
        // Remembered so a suspend noticed afterwards can rename this abort as the sleep.
        NoteRunEnded(false, ended, _calibrationStartedUtc);
        _logger.LogInformation("calibration of {Channel} ended early ({Reason}); the fan is back with the board and nothing was kept",
            run.ChannelId, ended);
    }

    /// <summary>
    /// Saves the finished walk stamped with the finish time, then drops the stop floor learnt while
    /// driving in all three places it lives: the curve state, the stored-floor cache and the
    /// pairing store. The new calibration's floor then governs, and the cache keeps matching the
    /// store.
    /// </summary>
    private void FinishCalibrationLocked(DateTime now)
    {
        var run = _calibration!;
        _calibration = null;
        var result = run.Result with { MeasuredUtc = now };
        _store.SaveCalibration(result);
        lock (_stateLock)
        {
            if (_curveStates.TryGetValue(run.ChannelId, out var state)) state.ClearStopFloor();
            _storedFloors?.Remove(run.ChannelId);
        }
        if (_calibrationMachine is { } identity)
            _pairingStore.ClearStopFloor(identity, run.ChannelId);
        _calibrationMachine = null;
        lock (_stateLock)
        {
            _calibrationHolding = false;
            _calibrationStatus = new FanCalibrationStatus
            {
                State = "finished",
                ChannelId = run.ChannelId,
                StepIndex = run.StepCount,
                StepCount = run.StepCount,
                StartedUtc = _calibrationStartedUtc,
                EndedUtc = now,
                Table = result.Table,
                Result = result,
            };
        }
        _logger.LogInformation("calibration of {Channel} finished: hold {Hold} %{AtFloor}, stop {Stop}, start {Start}, {Rows} rows",
            run.ChannelId, result.HoldDutyPercent, result.HeldAtFloor ? " (the floor)" : "",
            result.StopDutyPercent?.ToString() ?? "-", result.StartDutyPercent?.ToString() ?? "-",
            result.Table.Length);
    }

    /// <summary>
    /// The running status shows the walk's phase token, the duty being stepped, the latest rpm and
    /// the table so far.
    /// </summary>
    private static FanCalibrationStatus RunningStatus(CalibrationRun run, DateTime startedUtc) => new()
    {
        State = "running",
        ChannelId = run.ChannelId,
        Phase = run.PhaseToken,
        StepDutyPercent = run.StepDutyPercent,
        Rpm = run.LatestRpm,
        StepIndex = run.StepIndex,
        StepCount = run.StepCount,
        StartedUtc = startedUtc,
        Table = run.Table,
    };

    /// <summary>
    /// Reloads the config and probes the driver on every run tick, so the status shows current
    /// settings and driver state; every channel shows the calibrating block.
    /// </summary>
    private void PublishCalibrationStatusLocked(FanControlChannel[] channels, TemperatureSnapshot temps)
    {
        var machine = Surface?.DescribeMachine() ?? new FanControlMachine(null, null, Array.Empty<string>(), null, null);
        PublishBlockedStatus(_store.Load(), ProbeCapabilities(), machine,
            channels.Any(c => c.Controllable && c.OnBoard), PairingInUse(machine),
            _gate.Current.ControlLicensed, "calibrating", channels, temps,
            Surface?.DescribeChips() ?? Array.Empty<BoardChipNote>());
    }

    /// <summary>
    /// Seeds the stop-floor cache once per service start. The store is read outside _stateLock and
    /// the null check repeats inside it, so a racing caller cannot replace a cache already seeded;
    /// curve states created later are seeded in CurveStateFor.
    /// </summary>
    private void SeedStoredFloors(FanControlMachine machine)
    {
        lock (_stateLock)
        {
            if (_storedFloors != null) return;
        }
        var stored = _pairingStore.For(FanPairingMachine.Of(machine)).StopFloors;
        lock (_stateLock)
        {
            if (_storedFloors != null) return;
            _storedFloors = new Dictionary<string, int>(stored, StringComparer.Ordinal);
            foreach (var (channelId, percent) in _storedFloors)
            {
                if (_curveStates.TryGetValue(channelId, out var state)) state.SeedStopFloor(percent);
            }
        }
    }

    /// <summary>
    /// Collects, under _stateLock, every learnt stop floor that differs from the cache and updates
    /// the cache, then writes only those to the store outside the lock. With the cache holding a at
    /// 30 and curve states a at 30 and b at 25, only b is saved; nothing happens before the cache
    /// is seeded.
    /// </summary>
    private void PersistStopFloors(FanControlMachine machine)
    {
        List<(string ChannelId, int Percent)>? changed = null;
        lock (_stateLock)
        {
            if (_storedFloors == null) return;
            foreach (var (channelId, state) in _curveStates)
            {
                if (state.StopFloorPercent is not int percent) continue;
                if (_storedFloors.TryGetValue(channelId, out var stored) && stored == percent) continue;
                _storedFloors[channelId] = percent;
                (changed ??= new()).Add((channelId, percent));
            }
        }
        if (changed == null) return;
        var identity = FanPairingMachine.Of(machine);
        foreach (var (channelId, percent) in changed)
            _pairingStore.SaveStopFloor(identity, channelId, percent);
    }

    // ----------------------------------------------------------- the loop

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Subscribed before the first tick, so a licence lost at any time releases the fans.
        _gate.Changed += OnGateChanged;
        var watchdogStop = new ManualResetEventSlim(false);
        // A background thread, so it never keeps the process alive on its own.
        var watchdog = new Thread(() => WatchdogLoop(watchdogStop)) { IsBackground = true, Name = "fan-control-watchdog" };
        watchdog.Start();
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Every tick runs under _tickLock inside Tick, so requests and ticks never
                    // interleave.
                    Tick();
                }
                catch (Exception ex)
                {
                    // A tick that throws must not kill the service. It releases every header
                    // to firmware control so nothing is held that the loop has lost sight of.
                    _logger.LogWarning(ex, "fan control tick failed; releasing fans to firmware");
                    // After a throw, no pass that held a fan is still trusted; every fan goes back
                    // and the watchdog is told the tick completed with the current holding state.
                    ReleaseAll("tick_failed");
                    _watchdog.TickCompleted(ReadClocks().QpcTicks, Holding());
                }
                // While a run is on, the loop wakes on the run's own step; otherwise it waits
                // the ordinary tick interval. A start request wakes it early.
                bool running;
                // Read under _tickLock because a start request can set a run between the tick and
                // the wait.
                lock (_tickLock) running = _pairing != null || _calibration != null;
                // Returns early when a request releases _wake; cancellation throws
                // OperationCanceledException, which ends the loop through the catch below.
                await _wake.WaitAsync(running ? PairingRules.Step : TickInterval, stoppingToken);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            _gate.Changed -= OnGateChanged;
            // Runs on cancellation and on any other exit, so every fan is handed back while the
            // service is still alive to send it.
            ReleaseAll("service_stopping");   // synchronous, before the grace period ends
            watchdogStop.Set();
            // The watchdog is given at most 2 s to notice the stop; a background thread that
            // overruns does not block shutdown.
            watchdog.Join(TimeSpan.FromSeconds(2));
        }
    }

    // The watchdog thread: independent of the host and of the tick loop, which is its point.
    private void WatchdogLoop(ManualResetEventSlim stop)
    {
        // Wait returns true once stop is set, which ends the loop; otherwise it times out every
        // WatchdogPollInterval and checks.
        while (!stop.Wait(WatchdogPollInterval))
        {
            try { CheckWatchdog(); }
            catch (Exception) { /* the watchdog's own failure must not be the thing that ends the service */ }
        }
    }

    /// <summary>
    /// Stalled answers only while a tick has run too long with fans held; its value is divided by
    /// 1000 for the message.
    /// </summary>
    internal void CheckWatchdog()
    {
        if (_watchdog.Stalled(ReadClocks().QpcTicks) is not { } seconds) return;
        Escalate($"the fan-control tick has not completed for {seconds / 1000} s while Control holds a fan");
    }

    // The last resort: the service ends and the driver's disconnect handler returns every
    // header to the chip. Exactly once per process. The log write and the brake record
    // happen off this thread with a bounded wait: ending the process is the priority.
    private void Escalate(string why)
    {
        // A second caller, from the watchdog or a read-back, returns at once, so the process is
        // ended exactly once.
        if (Interlocked.Exchange(ref _escalated, 1) != 0) return;
        var message = "fan control: " + why + "; ending the sensor service so the driver hands every fan back to the board";
        // The time is taken before the helper threads start, so the brake records when the
        // escalation began.
        var at = UtcNow();
        var dropped = new Thread(() =>
        {
            try { _logger.LogCritical("{Message}", message); }
            catch (Exception) { /* the log may be unwritable: nothing else to do here */ }
        }) { IsBackground = true, Name = "fan-control-escalation-log" };
        var record = new Thread(() =>
        {
            try
            {
                if (_brake.RecordSelfRestart(at))
                    _logger.LogWarning("fan control has ended the sensor service twice within {Minutes} minutes; after this restart fan control stays off, every fan with the board, until it is switched on again",
                        (int)FanControlBrake.Window.TotalMinutes);
            }
            catch (Exception) { }
        }) { IsBackground = true, Name = "fan-control-escalation-record" };
        // One deadline for both joins: if the log join takes 700 ms of the 1 s, the record join
        // gets at most 300 ms, and a negative remainder waits zero.
        var waitTicks = Environment.TickCount64 + (long)EscalationLogWait.TotalMilliseconds;
        dropped.Start(); record.Start();
        dropped.Join(EscalationLogWait);
        record.Join(TimeSpan.FromMilliseconds(Math.Max(0, waitTicks - Environment.TickCount64)));
        // Runs whether or not the helpers finished; their threads die with the process.
        Terminate(message);
    }

    /// <summary>
    /// Fans count as held while any channel is commanded by this engine, awaits a hand-back
    /// confirmation, is held by software, or a wizard reports holding; the watchdog judges stalls
    /// only while this is true.
    /// </summary>
    private bool Holding()
    {
        lock (_stateLock)
            return _commanded.Count > 0 || _handBacks.Count > 0 || _softwareHeld
                || _pairingHolding || _calibrationHolding;
    }

    // A licence that no longer covers Control hands every fan back to firmware control.
    private void OnGateChanged(LicenseSnapshot snapshot)
    {
        // Runs on the thread that raises the licence event; ReleaseAll waits on _tickLock, so it
        // takes effect after any tick in progress.
        if (snapshot.ControlLicensed) return;
        _logger.LogInformation("Control licence gone ({Reason}); fans returning to firmware control", snapshot.Reason ?? "-");
        ReleaseAll("not_licensed");
    }

    // One tick: the brake is read once per service start, then whichever pass is active
    // runs - Find my fans, calibration, or ordinary control.
    internal void Tick()
    {
        // Exactly one pass runs per tick, pairing first, then calibration, then ordinary control,
        // and the watchdog hears the tick complete under the same lock.
        lock (_tickLock)
        {
            if (!_brakeRead) ReadBrakeAtStart();
            if (_pairing != null) PairingTickLocked();
            else if (_calibration != null) CalibrationTickLocked();
            else TickLocked();
            _watchdog.TickCompleted(ReadClocks().QpcTicks, Holding());
        }
    }

    private void ReadBrakeAtStart()
    {
        // Set first, so a throw further down does not make every tick read the brake again.
        _brakeRead = true;
        // The generation at start is the baseline, so an on switch saved before this start does
        // not lift a standing brake.
        _brakeSeenGeneration = _store.SettingsGeneration;
        var (lifted, switchedOn) = _brake.AtStart(UtcNow());
        if (switchedOn)
            _logger.LogWarning("the restart brake that switched fan control off at {Since:u} has stood a day; fan control runs again as set", lifted);
        else if (lifted is { } standingSince)
            _logger.LogWarning("fan control stays off, every fan with the board: it ended the sensor service twice within {Minutes} minutes to hand the fans back, the second time at {Since:u}; switching fan control on again lifts this", (int)FanControlBrake.Window.TotalMinutes, standingSince);
    }

    // Whether the brake still holds, given this tick's reading of the settings generation:
    // a genuine move from off to on lifts it. "Genuine" is read off the generation the store
    // advances on every write.
    private bool BrakeHolds(FanControlConfig config, long generation)
    {
        // Every call records the generation it saw. The brake holds unless the generation moved
        // and the config is now enabled: with 7 seen, a tick at 7 holds; a save enabling control
        // at 8 lifts it; a save at 8 with control off holds, and a later enabling save at 9 lifts
        // it.
        var previous = _brakeSeenGeneration;
        _brakeSeenGeneration = generation;
        if (_brake.Since is null) return false;
        if (generation == previous || !config.Enabled) return true;
        _brake.Lift();
        _logger.LogWarning("fan control was switched on again; the restart brake is lifted");
        return false;
    }

    private bool WalkReadsChips(bool cannotRun, bool resumed)
    {
        // The chips are read whenever control can run, a sleep was just seen, or ordinary control
        // is driving. Otherwise they are skipped only when the sampler has a reading and nothing
        // is held; with no sampler reading, or with any fan still held, they are read anyway.
        if (!cannotRun || resumed || _driving) return true;
        var holding = SamplerHasRead?.Invoke() ?? _sampler?.Latest is not null;
        return !holding || Holding();
    }

    // Why a channel the chip reports as not controllable is not: a graphics card's own
    // driver manages it, its chip has no driver on this machine, or nothing can drive it.
    internal static string? ChipsOwnBlock(FanControlChannel channel)
    {
        // A graphics vendor or product name in the channel's source, compared without case, wins;
        // otherwise a chip with no driver, and otherwise the channel is simply not controllable.
        if (channel.Controllable) return null;
        return channel.Source.Contains("nvidia", StringComparison.OrdinalIgnoreCase)
            || channel.Source.Contains("radeon", StringComparison.OrdinalIgnoreCase)
            || channel.Source.Contains("geforce", StringComparison.OrdinalIgnoreCase)
            || channel.Source.Contains("intel arc", StringComparison.OrdinalIgnoreCase)
            ? "gpu_vendor_managed"
            : channel.ChipNotDriven
                ? "chip_not_driven"
                : "channel_not_controllable";
    }

    internal static bool ChipHoldsEveryChannel(IReadOnlyList<FanControlChannel> channels)
    {
        // True only when at least one channel's chip has no driver and every other channel is
        // managed by a graphics driver. An empty list, or any controllable channel, gives false.
        var present = false;
        foreach (var ch in channels)
        {
            var block = ChipsOwnBlock(ch);
            if (block == "chip_not_driven") present = true;
            else if (block != "gpu_vendor_managed") return false;
        }
        return present;
    }

    /// <summary>
    /// TempC is the chosen temperature, Following names the reading it came from (null for an
    /// average or nothing), and Unavailable lists named sensor ids that did not read.
    /// </summary>
    internal readonly record struct SourceResolution(double? TempC, string? Following,
        string[]? Unavailable);

    /// <summary>
    /// CalibrationsFor sets exactly one of the two: the calibration in use, or the reason it is
    /// stale.
    /// </summary>
    internal readonly record struct CalibrationFacts(FanCalibration? InUse, string? Stale);

    /// <summary>
    /// The floor a channel is held at, with the calibrated case-side fan that raised it, or null
    /// when the channel's own floor stands.
    /// </summary>
    internal readonly record struct ChannelFloor(int Percent, FanFloorSource? From);

    /// <summary>
    /// Ticks counts read-backs that still found the channel manual; StandAside, once set by a
    /// foreign-writer release, stays set for the channel's pending entry.
    /// </summary>
    private readonly record struct PendingHandBack(int Ticks, bool StandAside);

    /// <summary>
    /// Enough of an aborted run to check later whether a sleep explains it and to find its status
    /// again by start time.
    /// </summary>
    private readonly record struct EndedRun(bool Pairing, string Reason, long StartedAtMs, long EndedAtMs, DateTime StartedUtc);

    // The temperature a channel's source picks, and what it followed. Nothing is
    // combined from more than one reading, except an average over named sensors.
    internal static SourceResolution ResolveSource(FanChannelConfig configured, TemperatureSnapshot temps)
    {
        // CPU and GPU pass their own reading through; Sensors reads the named ids; anything else
        // follows the hotter of CPU and GPU.
        switch (configured.TempSource)
        {
            case FanTempSource.Cpu: return new SourceResolution(temps.Cpu, "Cpu", null);
            case FanTempSource.Gpu: return new SourceResolution(temps.Gpu, "Gpu", null);
            case FanTempSource.Sensors:
                // A null id list reads as none, which resolves to no temperature.
                var ids = configured.SourceIds ?? Array.Empty<string>();
                var missing = new List<string>();
                double? hottest = null; string? hottestId = null; double total = 0; int found = 0;
                foreach (var id in ids)
                {
                    // Empty ids are ignored, not listed as missing.
                    if (string.IsNullOrEmpty(id)) continue;
                    if (!temps.ById.TryGetValue(id, out var t)) { missing.Add(id); continue; }
                    found++; total += t;
                    // Strictly greater, so among equal readings the first listed id is the one
                    // followed.
                    if (hottest is null || t > hottest.Value) { hottest = t; hottestId = id; }
                }
                string[]? miss = missing.Count > 0 ? missing.ToArray() : null;
                // With none of the ids reading, there is no temperature and the missing list is
                // returned.
                if (found == 0) return new SourceResolution(null, null, miss);
                // Average refuses to average a partial set while the hottest mode uses what reads.
                // For ids a at 40, b at 50 and c missing, Average gives no temperature and lists
                // c, while the hottest mode gives 50 from b and still lists c.
                return configured.SourceCombine switch
                {
                    FanSourceCombine.Average => miss is null
                        ? new SourceResolution(total / found, null, null)
                        : new SourceResolution(null, null, miss),
                    _ => new SourceResolution(hottest, hottestId, miss),
                };
            // Covers the hottest source and any value not named above; Following is null only when
            // neither CPU nor GPU reads.
            default:
                var h = Hotter(temps.Cpu, temps.Gpu);
                return new SourceResolution(h, h is null ? null
                    : SourceRead(FanTempSource.Hottest, (temps.Cpu, temps.Gpu)), null);
        }
    }

    // The behaviour token this header's mode resolved to. The emergency override and the
    // curve's transient states overrule the mode; otherwise the mode is its own token.
    internal static string BehaviourOf(FanChannelMode mode, bool emergency, FanCurveDecision d) =>
        emergency ? "emergency"
        : d.RaiseActive ? "restarting"
        : d.SpinUpActive ? "starting"
        : d.HysteresisHeld ? "holding"
        : d.RampLimited ? (d.DutyPercent >= d.CurveDutyPercent ? "easing_down" : "easing_up")
        : mode switch
        {
            FanChannelMode.Manual => "fixed",
            FanChannelMode.Trigger => d.TriggerLatched ? "triggered" : "idle",
            FanChannelMode.Sync => "synced",
            FanChannelMode.Target => d.TargetDirection > 0 ? "easing_up"
                : d.TargetDirection < 0 ? "easing_down" : "targeting",
            _ => "following",
        };

    // What a Sync header is driven by: the driven value of the header it watches, not that
    // header's own start kick. Null when the watched header is not worth following
    // (nothing configured, itself, itself a follower, blocked, or not among the readings
    // this pass), so the caller falls back to the channel's own driven value.
    internal static int? LeaderTarget(FanChannelConfig follower,
        IReadOnlyDictionary<string, FanChannelConfig> configById, IReadOnlyDictionary<string, FanChannelState> driven)
    {
        // Returns null for no leader, a leader that is the channel itself, or a leader that is
        // itself a Sync follower, so Sync never chains. A leader with no configuration entry still
        // passes that last check.
        var leader = follower.LeaderChannelId;
        if (string.IsNullOrEmpty(leader) || leader == follower.ChannelId) return null;
        if (configById.TryGetValue(leader, out var l) && l.Mode == FanChannelMode.Sync) return null;
        // A leader not among this pass's driven states gives null.
        if (!driven.TryGetValue(leader, out var ls)) return null;
        // A blocked leader gives null even when it has a target.
        var value = ls.BlockReason is null ? ls.TargetDutyPercent : null;
        if (value is not { } v) return null;
        // During the leader's spin-up kick, the follower takes the leader's curve duty rather than
        // the kick, falling back to the target when no curve duty exists.
        return ls.Behaviour == "starting" ? ls.CurveDutyPercent ?? ls.TargetDutyPercent : v;
    }

    // Which wheel a temperature source followed: the named wheels map to themselves,
    // the hottest names the warmer one (CPU on a tie).
    internal static string SourceRead(FanTempSource source, (double? Cpu, double? Gpu) temps) => source switch
    {
        FanTempSource.Cpu => "Cpu",
        FanTempSource.Gpu => "Gpu",
        _ => (temps.Gpu is double g && temps.Cpu is double c && g > c) ? "Gpu" : "Cpu",
    };

    /// <summary>
    /// Builds and publishes the status while control is blocked or a run is on: every channel shows
    /// as Auto with the block reason, its pairing, floors and calibration facts. The ordinary pass
    /// hands in the states it worked out as driven. The floors come from FloorsFor, so the
    /// published floors always match what control would use.
    /// </summary>
    private void PublishBlockedStatus(FanControlConfig config, DriverFanCapabilities caps,
        FanControlMachine machine, bool familyControllable, FanPairingState pairing, bool licensed,
        string? block, FanControlChannel[] channels, TemperatureSnapshot temps,
        BoardChipNote[] chips, IReadOnlyDictionary<string, FanChannelState>? driven = null)
    {
        var calibrations = CalibrationsFor(config, machine);
        // Never below 1 %, even when the driver reports no floor.
        var driverFloor = Math.Max(caps.DutyFloorPercent, 1);
        // The warmest calibrated fan that counts as the case side sets the floor for
        // every case-side fan on the board - see FloorsFor.
        var (floors, caseFanFloor, cpuSide) = FloorsFor(channels,
            calibrations, PairedWithAFan, driverFloor);
        // A standing restart brake shows control as off without touching the stored switch.
        var brake = _brake.Since;
        // The brake shows control as off without writing the stored switch, so lifting the brake
        // brings back the user's setting.
        var viewed = brake is not null ? config with { Enabled = false } : config;
        // During a run, the run's block replaces even a chip's own reason, so every channel reads
        // as pairing or calibrating.
        var run = block is "pairing" or "calibrating";
        var channelStates = channels.Select(ch =>
            driven != null && driven.TryGetValue(ch.ChannelId, out var drivenState)
                ? drivenState
                : ChannelBase(ch, config, calibrations, floors, cpuSide, driverFloor, run ? block : ChipsOwnBlock(ch) ?? block))
            .ToArray();
        // The whole status is swapped in one assignment under _stateLock.
        lock (_stateLock)
        _status = new FanControlStatus
        {
            ControlLicensed = licensed,
            DriverWriteCapable = caps.CanWriteFans,
            DriverStatus = caps.Status,
            DutyFloorPercent = Math.Max(caps.DutyFloorPercent, 1),
            // The PC's make and board, as the driver reported them.
            BoardVendor = machine.BoardVendor,
            BoardModel = machine.BoardModel,
            FamilyControllable = familyControllable,
            Chips = chips,
            PairedUtc = pairing.Result?.FinishedUtc,
            PairingStale = pairing.Stale,
            // The identity parts the machine did not report, when that is why the result is stale.
            PairingMachineUnreported = UnreportedParts(pairing, machine),
            // The foreign fan writer the last check found.
            ForeignWriter = _foreign.Name,
            Enabled = viewed.Enabled,
            ProfileName = config.ProfileName,
            BlockReason = block,
            EmergencyTempC = EmergencyTempC,
            Channels = channelStates,
            CaseFanFloor = caseFanFloor,
            TemperatureSources = temps.Options,
            CpuTempWithheld = temps.CpuWithheld,
            CpuTempProvider = temps.CpuProvider,
            ConfigProblem = _store.LoadProblem,
            ConfigProblemSay = _store.LoadProblemSay,
            // When the restart brake switched control off, if it still stands.
            RestartBrakeUtc = brake,
            Config = viewed,
        };
    }

    /// <summary>
    /// A channel as the status shows it with the board in charge: its pairing, floors and
    /// calibration facts, the given block reason, and Auto as its active mode.
    /// </summary>
    private FanChannelState ChannelBase(FanControlChannel ch, FanControlConfig config,
        IReadOnlyDictionary<string, CalibrationFacts> calibrations, Dictionary<string, ChannelFloor> floors,
        HashSet<string> cpuSide, int driverFloor, string? blockReason)
    {
        var gate = PairGate(ch);
        calibrations.TryGetValue(ch.ChannelId, out var cal);
        // FloorsFor fills an entry for every channel passed in, so this lookup does not miss.
        var floor = floors[ch.ChannelId];
        return new FanChannelState
        {
            ChannelId = ch.ChannelId,
            Label = ch.Label,
            Source = ch.Source,
            ConfiguredMode = config.Channels.FirstOrDefault(c => c.ChannelId == ch.ChannelId)?.Mode ?? FanChannelMode.Auto,
            ActiveMode = FanChannelMode.Auto,
            // A header the pairing gate refuses is not controllable at all.
            Controllable = ch.Controllable && gate.Item1 is null,
            BlockReason = blockReason,
            MeasuredDutyPercent = ch.MeasuredDutyPercent,
            Rpm = ch.Rpm,
            Unreadable = ch.Unreadable,
            DutyWithheld = ch.DutyWithheld,
            Header = ch.Header,
            DeviceClass = gate.Item2,
            Pairing = gate.Item3,
            TachShownOn = _pairMap.ClaimedBy(ch.ChannelId),
            // The paired tach's reading, or the header's own when nothing is paired.
            RpmReadingId = FanReadingIds.Of(_pairMap.TachOf(ch.ChannelId) ?? ch.ChannelId),
            CalibratedFloorPercent = cal.InUse?.FloorFor(driverFloor),
            CalibratedUtc = cal.InUse?.MeasuredUtc,
            CalibrationStale = cal.Stale,
            FloorPercent = floor.Percent,
            FloorFrom = floor.From,
            CpuSide = cpuSide.Contains(ch.ChannelId),
        };
    }

    // ----------------------------------------------------------- release and hand-back

    private void ReleaseAll(string reason)
    {
        // Takes _tickLock so a release from the licence event or the loop never runs inside a
        // tick.
        lock (_tickLock) ReleaseAllLocked(reason);
    }

    /// <summary>
    /// Ends any run first, each with its own hand-backs, then sweeps every fan with RestoreAllAuto,
    /// then clears every per-channel record and the emergency. Resetting the curve state and the
    /// commanded set means the next tick starts from nothing held.
    /// </summary>
    private void ReleaseAllLocked(string reason)
    {
        if (_pairing != null) EndPairingLocked(reason);
        if (_calibration != null) EndCalibrationLocked(reason);
        var surface = Surface;
        if (surface != null)
        {
            FanHandBack[] handBacks;
            try
            {
                handBacks = surface.RestoreAllAuto();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "restoring fans to automatic failed");
                handBacks = Array.Empty<FanHandBack>();
            }
            // Hand-backs made because another program writes the fans are marked to stand aside,
            // which lets HandoverDue still consider those channels.
            var standAside = reason == "foreign_writer";
            foreach (var handBack in handBacks)
                NoteHandBack(handBack.ChannelId, handBack.Result, standAside);
        }
        lock (_stateLock)
        {
            foreach (var state in _curveStates.Values) state.Reset();
            _missedTempReads.Clear();
            _commanded.Clear();
            _reassert.Clear();
            _verifier.ResetAll();
        }
        // The emergency is dropped with its lost-readings record, so the next tick starts from no
        // episode.
        EndEmergency(reason);
        if (_driving)
            _logger.LogInformation("fan control released to firmware ({Reason})", reason);
        _driving = false;
    }

    /// <summary>
    /// Compares the curve state before and after this tick and logs each new transition once: a
    /// spin-up kick that started, a full-speed raise that started after the kick failed, and a stop
    /// floor that changed.
    /// </summary>
    private void LogStallSteps(FanControlChannel channel, FanCurveState state, DateTime? kickBefore,
        DateTime? raiseBefore, double? stallDutyBefore, int? stopFloorBefore, double? commandedBefore, int kickMs)
    {
        // Formats a duty without decimals in the invariant culture, or a dash for no value.
        static string Pct(double? value) =>
            value is double v ? v.ToString("F0", CultureInfo.InvariantCulture) : "-";

        if (kickBefore is null && state.SpinUpStartedAt is not null)
            _logger.LogWarning("{Channel} read {Rpm} rpm while driven at {Commanded}% (chip reports {Measured}%, manual on chip {Manual}); a {Ms} ms kick",
                channel.ChannelId,
                channel.Rpm?.ToString(CultureInfo.InvariantCulture) ?? "no",
                Pct(commandedBefore),
                channel.MeasuredDutyPercent?.ToString(CultureInfo.InvariantCulture) ?? "-",
                channel.ManualOnChip?.ToString() ?? "unknown",
                kickMs);
        if (raiseBefore is null && state.RaiseStartedAt is not null)
            _logger.LogWarning("{Channel} still read {Rpm} rpm after the kick, at {Stall}% (chip reports {Measured}%, manual on chip {Manual}); full speed until it turns",
                channel.ChannelId,
                channel.Rpm?.ToString(CultureInfo.InvariantCulture) ?? "no",
                Pct(state.StallDuty),
                channel.MeasuredDutyPercent?.ToString(CultureInfo.InvariantCulture) ?? "-",
                channel.ManualOnChip?.ToString() ?? "unknown");
        if (state.StopFloorPercent is int floor && floor != stopFloorBefore)
            _logger.LogWarning("{Channel} turned again at {Rpm} rpm; never driven below {Floor}% from now (it stopped at {Stall}%, lowest seen turning {Lowest}%)",
                channel.ChannelId,
                channel.Rpm?.ToString(CultureInfo.InvariantCulture) ?? "no",
                floor,
                Pct(stallDutyBefore),
                Pct(state.LowestTurningDuty));
    }

    private void ReleaseChannel(IFanControlSurface surface, FanControlChannel channel, bool force = false)
    {
        // The curve and follower state are reset whether or not a hand-back is sent.
        CurveStateFor(channel.ChannelId).Reset();
        _follower.Reset(channel.ChannelId);
        lock (_stateLock)
        {
            _missedTempReads.Remove(channel.ChannelId);
            _reassert.Remove(channel.ChannelId);
        }
        bool commanded;
        lock (_stateLock) commanded = _commanded.Remove(channel.ChannelId);
        // Only a channel this engine commanded or one held by software is handed back, unless the
        // caller forces it.
        var held = commanded || channel.UnderSoftwareControl;
        if (!force && !held) return;
        var result = surface.RestoreAuto(channel.ChannelId);
        // For a forced release of a channel that was not held, an unconfirmed hand-back is not
        // tracked, so it can never escalate.
        if (!held && result.FailureReason == "handback_unconfirmed") return;
        NoteHandBack(channel.ChannelId, result);
    }

    /// <summary>
    /// A confirmed hand-back clears any pending entry. A failed one starts a pending entry at zero
    /// ticks, or keeps the existing count and only ORs in stand-aside, so repeated failures do not
    /// restart the countdown. Only the first failure is logged.
    /// </summary>
    private void NoteHandBack(string channelId, FanWriteResult result, bool standAside = false)
    {
        bool first;
        lock (_stateLock)
        {
            if (result.Ok)
            {
                _handBacks.Remove(channelId);
                return;
            }
            first = !_handBacks.TryGetValue(channelId, out var pending);
            _handBacks[channelId] = first
                ? new PendingHandBack(0, standAside)
                : pending with { StandAside = pending.StandAside || standAside };
        }
        if (first)
            _logger.LogWarning("{Channel} handed back to the board but not confirmed ({Reason}); reading the chip again, and ending the service if it is still not back within {Ticks} ticks",
                channelId, result.FailureReason, MaxUnconfirmedHandBackTicks);
    }

    /// <summary>
    /// Reads back every pending hand-back against this tick's channels: a channel gone from the
    /// list is dropped; one the chip reads as not manual, or unknown and not held by software, is
    /// confirmed; any other gains a tick. A pending entry that reaches MaxUnconfirmedHandBackTicks,
    /// for example the third read-back still manual, ends the process.
    /// </summary>
    private void ConfirmHandBacks(FanControlChannel[] channels)
    {
        List<string>? confirmed = null;
        List<string>? stuck = null;
        lock (_stateLock)
        {
            if (_handBacks.Count == 0) return;
            // Iterates a copy of the keys, since entries are removed and replaced inside the loop.
            foreach (var id in _handBacks.Keys.ToArray())
            {
                var channel = Array.Find(channels, c => c.ChannelId == id);
                if (channel is null)
                {
                    _handBacks.Remove(id);
                    continue;
                }
                if (channel.ManualOnChip == false || (channel.ManualOnChip is null && !channel.UnderSoftwareControl))
                {
                    _handBacks.Remove(id);
                    (confirmed ??= new()).Add(id);
                    continue;
                }
                var ticks = _handBacks[id].Ticks + 1;
                _handBacks[id] = _handBacks[id] with { Ticks = ticks };
                if (ticks >= MaxUnconfirmedHandBackTicks) (stuck ??= new()).Add(id);
            }
        }
        if (confirmed != null)
            _logger.LogInformation("{Channels} confirmed back with the board", string.Join(", ", confirmed));
        // Escalate runs after _stateLock is released, because it blocks for up to a second before
        // ending the process.
        if (stuck != null)
            Escalate($"{string.Join(", ", stuck)} still not back with the board {MaxUnconfirmedHandBackTicks} ticks after it was handed back");
    }

    private void LogLimitBlind(IReadOnlyList<FanChannelState> states, bool limitCanSee)
    {
        // Says nothing in the first three ticks of a start that has not yet read a temperature, so
        // the sampler's warm-up is not reported as blindness.
        if (!_limitHasRead && _ticksBeforeFirstRead < 3) return;
        var blind = states.Where(s => s.BlockReason == "limit_temp_unavailable").Select(s => s.ChannelId).ToArray();
        // The episode is logged once, when some channel first shows as limit-blind.
        if (blind.Length != 0 && !_limitBlindLogged)
        {
            _limitBlindLogged = true;
            _logger.LogWarning("no CPU or GPU temperature for {Ticks} ticks, so the emergency limit cannot see: {Channels} back to the board until one reads",
                MaxMissedTempReads, string.Join(", ", blind));
            return;
        }
        // The episode ends only when no channel is blind and the limit can see again.
        if (blind.Length == 0 && _limitBlindLogged && limitCanSee)
        {
            _limitBlindLogged = false;
            _logger.LogWarning("a CPU or GPU temperature reads again; fixed and following fans back to their own settings");
        }
    }

    private bool AnyCommanded()
    {
        lock (_stateLock) return _commanded.Count > 0;
    }

    /// <summary>
    /// True when any channel this engine commanded reads back a duty other than its last commanded
    /// duty. That duty is rounded to even, so 42.6 compares as 43 and 42.5 as 42.
    /// </summary>
    private bool ReadBackDisagrees(FanControlChannel[] channels)
    {
        lock (_stateLock)
        {
            foreach (var ch in channels)
            {
                if (_commanded.Contains(ch.ChannelId)
                    && _curveStates.TryGetValue(ch.ChannelId, out var state)
                    && state.LastCommandedDuty is double duty
                    && FanWriteVerifier.Disagrees(ch, (int)Math.Round(duty)))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Creates a channel's curve state on first use, seeded with its stored stop floor when the
    /// cache is already seeded.
    /// </summary>
    private FanCurveState CurveStateFor(string channelId)
    {
        lock (_stateLock)
        {
            if (_curveStates.TryGetValue(channelId, out var state)) return state;
            state = new FanCurveState();
            if (_storedFloors != null && _storedFloors.TryGetValue(channelId, out var floor))
                state.SeedStopFloor(floor);
            _curveStates[channelId] = state;
            return state;
        }
    }

    /// <summary>
    /// When one reading is missing the other is the answer; when both are, the result is null.
    /// </summary>
    private static double? Hotter(double? a, double? b) =>
        a.HasValue ? (b.HasValue ? Math.Max(a.Value, b.Value) : a) : b;

    /// <summary>
    /// A missing key counts from zero, so the first call returns 1.
    /// </summary>
    private static int Bump(Dictionary<string, int> counters, string key)
    {
        counters.TryGetValue(key, out var count);
        count++;
        counters[key] = count;
        return count;
    }

    /// <summary>
    /// All three driver safeguards are required: fail to automatic, a single writer, and a floor of
    /// at least 20 %.
    /// </summary>
    internal static bool HasEverySafeguard(DriverFanCapabilities caps) =>
        caps.FailToAuto && caps.SingleWriter && caps.DutyFloorPercent >= RequiredDriverFloorPercent;

    /// <summary>
    /// Manual on the chip, yet neither commanded by this engine, nor being handed back, nor held by
    /// software: some other program set it.
    /// </summary>
    private static bool HeldElsewhere(FanControlChannel channel, bool commandedBefore, bool handingBack) =>
        !commandedBefore && !handingBack && !channel.UnderSoftwareControl && channel.ManualOnChip == true;

    /// <summary>
    /// True when some channel another program holds at a fixed speed was taken by this engine this
    /// run and a take-back is owed: the user consented, or no attempt has been made yet. Channels
    /// awaiting their own hand-back confirmation are skipped unless that hand-back stands aside.
    /// </summary>
    private bool HandoverDue(FanControlChannel[] channels)
    {
        lock (_stateLock)
        {
            foreach (var ch in channels)
            {
                if (ch.ManualOnChip != true || ch.UnderSoftwareControl
                    || !_takenThisRun.Contains(ch.ChannelId) || _commanded.Contains(ch.ChannelId))
                    continue;
                if (_handBacks.TryGetValue(ch.ChannelId, out var pending) && !pending.StandAside) continue;
                if (_consent.Contains(ch.ChannelId) || !_handoverTried.Contains(ch.ChannelId)) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Forgets the attempt for channels that vanished or read as not manual, so a fixed speed left
    /// later gets one fresh attempt.
    /// </summary>
    private void ForgetConfirmedHandovers(FanControlChannel[] channels)
    {
        lock (_stateLock)
        {
            if (_handoverTried.Count == 0) return;
            _handoverTried.RemoveWhere(id =>
                Array.Find(channels, c => c.ChannelId == id) is not { } ch || ch.ManualOnChip == false);
        }
    }

    /// <summary>
    /// Reports a channel another program holds at a fixed speed and, when this engine took it this
    /// run and either consent is given or no attempt has been made yet, sends one take-back.
    /// Consent is consumed here whether or not an attempt follows.
    /// </summary>
    private FanChannelState ForeignManual(IFanControlSurface surface, FanControlChannel channel, FanChannelState baseState)
    {
        bool taken, attempt, consented;
        lock (_stateLock)
        {
            taken = _takenThisRun.Contains(channel.ChannelId);
            consented = _consent.Remove(channel.ChannelId);
            attempt = taken && (consented || !_handoverTried.Contains(channel.ChannelId));
        }
        if (attempt)
        {
            var result = SendTakeBack(surface, channel.ChannelId);
            var trigger = consented ? "an applied setting" : "found left behind";
            if (result.Ok)
            {
                _logger.LogWarning("{Channel} handed over ({Trigger}): another fan program left it at a fixed speed; the board's word from Lanverel's take of it is back on the chip and confirmed, and the fan is driven at its setting from the next tick",
                    channel.ChannelId, trigger);
                // On success the channel shows as Auto with no measured duty; it is driven at its
                // setting from the next tick.
                return baseState with { ActiveMode = FanChannelMode.Auto, MeasuredDutyPercent = null };
            }
            _logger.LogWarning("{Channel} left where it is ({Trigger}, not handed over): {Code} ({Message})",
                channel.ChannelId, trigger, result.Code, result.Message);
            lock (_stateLock)
            {
                // A busy bus leaves the channel untried, so the next tick tries again; any other
                // failure uses up the one attempt.
                if (result.Code != "bus_busy") _handoverTried.Add(channel.ChannelId);
                // Read again because SendTakeBack forgets the channel when nothing was kept or the
                // driver refused, and then no take-back is offered.
                taken = _takenThisRun.Contains(channel.ChannelId);
            }
        }
        return baseState with { ActiveMode = FanChannelMode.Auto, BlockReason = "foreign_manual", CanTakeBack = taken };
    }

    /// <summary>
    /// A channel showing a saved setting not yet applied is applied first; only otherwise is a real
    /// take-back sent. The two run in separate _tickLock sections.
    /// </summary>
    public FanTakeBackResult TakeBack(string channelId)
    {
        bool applied;
        lock (_tickLock) applied = ApplySavedLocked(channelId);
        if (applied)
        {
            _logger.LogWarning("{Channel}: saved setting put in force at the user's request; driven at it from the next tick", channelId);
            try { _wake.Release(); }
            catch (SemaphoreFullException) { }
            return FanTakeBackResult.Done;
        }
        FanTakeBackResult result;
        lock (_tickLock) result = TakeBackLocked(channelId);
        if (result.Ok)
            _logger.LogWarning("{Channel} taken back at the user's request: handed to the board with the board's word from Lanverel's last take of it, and driven at its setting from the next tick", channelId);
        else
            _logger.LogWarning("{Channel} not taken back at the user's request: {Code} ({Message})", channelId, result.Code, result.Message);
        return result;
    }

    /// <summary>
    /// Refuses in order: no surface, no licence, a foreign writer found by a fresh scan or in the
    /// last status, any other block, a channel not last shown as foreign_manual, a channel not
    /// taken this run, or one the live chip no longer shows held elsewhere.
    /// </summary>
    private FanTakeBackResult TakeBackLocked(string channelId)
    {
        var surface = Surface;
        if (surface == null) return FanTakeBackResult.Refuse("unavailable", "no fan-control surface on this machine");
        if (!_gate.Current.ControlLicensed) return FanTakeBackResult.Refuse("not_licensed", "no Control licence");
        var finding = ScanForeignWriters();
        if (finding.Found && !finding.Advisory)
            return FanTakeBackResult.Refuse("foreign_writer", finding.Name + " is running");
        FanControlStatus status;
        lock (_stateLock) status = _status;
        if (status.BlockReason == "foreign_writer")
            return FanTakeBackResult.Refuse("foreign_writer", (status.ForeignWriter ?? "another fan program") + " is running");
        if (status.BlockReason is { } block)
            return FanTakeBackResult.Refuse("blocked", "fan control is blocked (" + block + ")");
        var state = Array.Find(status.Channels, c => c.ChannelId == channelId);
        if (state?.BlockReason != "foreign_manual")
            return FanTakeBackResult.Refuse("not_foreign_manual", state is null ? "no such fan" : "not on a fixed speed set elsewhere");
        bool taken, commanded, handingBack;
        lock (_stateLock)
        {
            taken = _takenThisRun.Contains(channelId);
            commanded = _commanded.Contains(channelId);
            handingBack = _handBacks.TryGetValue(channelId, out var pending) && !pending.StandAside;
        }
        if (!taken)
            return FanTakeBackResult.Refuse("not_taken_this_run", "not taken since the service started, so no word of the board's is kept for it");
        // Read live, since the published status may be a tick old.
        var channel = Array.Find(surface.EnumerateChannels(true), c => c.ChannelId == channelId);
        if (channel is null || !HeldElsewhere(channel, commanded, handingBack))
            return FanTakeBackResult.Refuse("not_foreign_manual", "no longer on a fixed speed set elsewhere");
        return SendTakeBack(surface, channelId);
    }

    /// <summary>
    /// Resends the board's own setting kept from this engine's last take of the channel. Success
    /// resets the verifier and clears the attempt mark; each failure maps to a refusal code.
    /// </summary>
    private FanTakeBackResult SendTakeBack(IFanControlSurface surface, string channelId)
    {
        var result = surface.ResendHandBack(channelId);
        if (result.Ok)
        {
            if (result.Note == "duty_byte_refused")
                _logger.LogWarning("{Channel}: the driver refused the duty byte the board's curve starts from (under its floor); until Windows restarts, whenever this fan is with the board its curve starts from the duty Lanverel last set", channelId);
            _verifier.Reset(channelId);
            lock (_stateLock) _handoverTried.Remove(channelId);
            return FanTakeBackResult.Done;
        }
        switch (result.FailureReason)
        {
            case "isa_bus_busy":
                return FanTakeBackResult.Refuse("bus_busy", "another program held the fan controller; nothing was sent");
            case "handback_unconfirmed":
                return FanTakeBackResult.Refuse("not_confirmed", "sent, and the chip still reads a fixed speed");
            case "nothing_kept":
            case "driver_refused":
                // With nothing kept, or the driver refusing it, the channel stops counting as
                // taken, so no further take-back is offered or tried.
                lock (_stateLock) _takenThisRun.Remove(channelId);
                return FanTakeBackResult.Refuse("refused", result.FailureReason == "nothing_kept"
                    ? "no word of the board's kept for it"
                    : "the driver refused the board's word");
        }
        var reason = result.FailureReason ?? "unknown";
        return FanTakeBackResult.Refuse("failed", reason,
            new Said("fans.service.takeBack.failed", "sending it failed (" + reason + ")").With("reason", reason));
    }

    /// <summary>
    /// Compares every id present in either config; a side with no entry compares as a default
    /// config. A channel only in the new config with non-default settings counts as changed.
    /// </summary>
    internal static HashSet<string> ChangedChannels(FanControlConfig previous, FanControlConfig next)
    {
        var changed = new HashSet<string>(StringComparer.Ordinal);
        var ids = previous.Channels.Select(c => c.ChannelId)
            .Concat(next.Channels.Select(c => c.ChannelId))
            .Distinct(StringComparer.Ordinal);
        foreach (var id in ids)
        {
            var before = previous.Channels.FirstOrDefault(c => c.ChannelId == id) ?? new FanChannelConfig { ChannelId = id };
            var after = next.Channels.FirstOrDefault(c => c.ChannelId == id) ?? new FanChannelConfig { ChannelId = id };
            if (!SameSettings(before, after)) changed.Add(id);
        }
        return changed;
    }

    /// <summary>
    /// The arrays are compared element by element, because record equality compares array members
    /// by reference; the remaining members are compared with both arrays blanked.
    /// </summary>
    private static bool SameSettings(FanChannelConfig a, FanChannelConfig b) =>
        (a.Points ?? Array.Empty<FanCurvePoint>()).SequenceEqual(b.Points ?? Array.Empty<FanCurvePoint>())
        && (a.SourceIds ?? Array.Empty<string>()).SequenceEqual(b.SourceIds ?? Array.Empty<string>())
        && (a with { Points = Array.Empty<FanCurvePoint>(), SourceIds = Array.Empty<string>() })
            == (b with { Points = Array.Empty<FanCurvePoint>(), SourceIds = Array.Empty<string>() });

    // ----------------------------------------------------------- Find my fans

    public FanPairingStatus PollPairing()
    {
        // Each poll moves the poll clock; the run aborts as window_gone after PairingPollTimeout
        // without one.
        lock (_stateLock)
        {
            _pairingPolledAt = IntervalNow();
            return _pairingStatus;
        }
    }

    internal FanPairingStatus PairingStatus { get { lock (_stateLock) return _pairingStatus; } }

    /// <summary>
    /// Runs the refusal checks, releases every fan, and starts a run over the chosen outputs with
    /// the earlier result's matches for comparison; the early wake lets the next tick take the
    /// first step.
    /// </summary>
    public FanPairingStatus StartPairing()
    {
        lock (_tickLock)
        {
            var startedUtc = UtcNow();
            var at = IntervalNow();
            var refusal = PairingRefusalLocked(at, out var outputs, out var deferred);
            if (refusal != null)
            {
                _logger.LogInformation("Find my fans not started: {Reason}", refusal);
                // The refusal is returned on a copy of the current status and is not stored.
                lock (_stateLock) return _pairingStatus with { Refused = refusal };
            }
            ReleaseAllLocked("pairing");
            var machine = Surface?.DescribeMachine() ?? new FanControlMachine(null, null, Array.Empty<string>(), null, null);
            _pairing = new PairingRun(outputs,
                EarlierMatch.From(_pairingStore.For(FanPairingMachine.Of(machine)).Result), deferred);
            _pairingBlindSinceAt = null;
            _pairingConfirmedAt = at;
            NoteRunStarted();
            lock (_stateLock)
            {
                _pairingStartedUtc = startedUtc;
                _pairingPolledAt = at;
                _pairingStatus = RunningStatus(_pairing, startedUtc);
            }
            _logger.LogInformation("Find my fans started on {Count} outputs: {Outputs}; raised only after a system fan pairs: {Deferred}",
                outputs.Count, string.Join(", ", outputs), deferred.Count == 0 ? "none" : string.Join(", ", deferred));
        }
        try { _wake.Release(); }
        catch (SemaphoreFullException) { }
        lock (_stateLock) return _pairingStatus;
    }

    public FanPairingStatus StopPairing()
    {
        lock (_tickLock)
        {
            if (_pairing != null) EndPairingLocked("stopped");
        }
        lock (_stateLock) return _pairingStatus;
    }

    /// <summary>
    /// Picks the outputs and refuses in order: a run already on, no licence, the driver, a foreign
    /// writer, an unreadable machine, no output that can be raised now, no temperature, an
    /// emergency, or a busy machine. Unlike calibration there is no 80 °C margin; only the
    /// emergency refuses.
    /// </summary>
    private string? PairingRefusalLocked(DateTime at, out IReadOnlyList<string> outputs, out IReadOnlySet<string> deferred)
    {
        outputs = Array.Empty<string>();
        deferred = new HashSet<string>(StringComparer.Ordinal);
        if (_pairing != null || _calibration != null) return "already_running";
        if (!_gate.Current.ControlLicensed) return "not_licensed";
        if (DriverBlock(ProbeCapabilities()) is { } driverBlock) return driverBlock;
        _foreign = ScanForeignWriters();
        _lastForeignScanAt = at;
        if (_foreign.Found && !_foreign.Advisory) return "foreign_writer";
        var machine = Surface?.DescribeMachine() ?? new FanControlMachine(null, null, Array.Empty<string>(), null, null);
        if (!FanPairingMachine.Of(machine).Known) return "machine_unreadable";
        // Outputs the user marked as pumps are never raised.
        var pumps = PumpsMarked(machine);
        var channels = Surface?.EnumerateChannels(true) ?? Array.Empty<FanControlChannel>();
        var inUse = _pairingStore.For(FanPairingMachine.Of(machine)).Result;
        // Candidates are controllable on-board outputs that read and are not marked pumps.
        var candidates = channels
            .Where(c => c.Controllable && c.OnBoard && c.Unreadable == null && !pumps.ContainsKey(c.ChannelId))
            .ToArray();
        // Outputs that wait for the system fans are deferred unless a system fan on the same chip
        // is already paired in the result in use.
        deferred = candidates
            .Where(c => c.AfterSystemFans && !SystemFanPairedBeside(c.ChannelId, inUse, channels))
            .Select(c => c.ChannelId)
            .ToHashSet(StringComparer.Ordinal);
        // Waiting outputs go last, after every ordinary output.
        outputs = candidates.Where(c => !c.AfterSystemFans)
            .Concat(candidates.Where(c => c.AfterSystemFans))
            .Select(c => c.ChannelId)
            .ToArray();
        // Refuses when every output is deferred, including when there are no candidates at all:
        // two outputs both deferred gives 2 == 2.
        if (outputs.Count == deferred.Count) return "no_outputs";
        var temps = ReadTemperatures();
        if (Hotter(temps.Cpu, temps.Gpu) is null) return "no_temperature";
        bool inEmergency;
        lock (_stateLock) inEmergency = _emergency != null;
        if (inEmergency || IsEmergency(temps.Cpu, temps.Gpu)) return "temperature_limit";
        if (temps.CpuLoad > PairingMaxLoadPercent || temps.GpuLoad > PairingMaxLoadPercent)
        {
            _logger.LogInformation("Find my fans: CPU load {Cpu} %, GPU load {Gpu} % ({From}), above {Max} %",
                temps.CpuLoad?.ToString("F0") ?? "-", temps.GpuLoad?.ToString("F0") ?? "-",
                temps.GpuLoadFrom ?? "none", PairingMaxLoadPercent);
            return "busy_machine";
        }
        return null;
    }

    /// <summary>
    /// Checks in order: a driver needing an update or a restart, no driver, a read-only build,
    /// missing control for a seen chip, then missing safeguards; the first match names the block.
    /// </summary>
    private string? DriverBlock(DriverFanCapabilities caps)
    {
        if (caps.Status == "probe_unsupported" || EcRamDriverOutdated() || DriverRestartOwed()) return "driver_outdated";
        if (!caps.Present) return "driver_absent";
        if (!caps.CanWriteFans) return "driver_read_build";
        if (EcRamControlMissing()) return "driver_outdated";
        if (!HasEverySafeguard(caps)) return "driver_safeguards_missing";
        return null;
    }

    /// <summary>
    /// Like the calibration tick, but with the channels read raw: the pair map is applied only when
    /// the status is published. Each raise action writes 80 % to one output.
    /// </summary>
    private void PairingTickLocked()
    {
        var run = _pairing!;
        var (tickMs, qpcTicks) = ReadClocks();
        _watchdog.TickStarting(qpcTicks);
        var resumed = _resume.Observe(tickMs, qpcTicks);
        NoteSleepFromClocks();
        var at = IntervalClock.At(tickMs);
        var surface = Surface;
        var channels = surface?.EnumerateChannels(true) ?? Array.Empty<FanControlChannel>();
        lock (_stateLock) _softwareHeld = channels.Any(c => c.UnderSoftwareControl);
        if (at - _pairingConfirmedAt >= TickInterval)
        {
            ConfirmHandBacks(channels);
            _pairingConfirmedAt = at;
        }
        var temps = ReadTemperatures();
        var abort = PairingAbortLocked(at, resumed, temps, surface);
        if (abort != null)
        {
            EndPairingLocked(abort);
            PublishPairingStatusLocked(channels, temps);
            return;
        }
        foreach (var action in run.Step(at, channels))
        {
            if (action.Kind == PairingActionKind.HandBack)
            {
                NoteHandBack(action.OutputId, surface!.RestoreAuto(action.OutputId));
            }
            else
            {
                _watchdog.Arm();
                // A refused raise ends the whole run and hands every fan back.
                var result = surface!.SetDuty(action.OutputId, 80, true);
                if (!result.Ok)
                {
                    _logger.LogWarning("Find my fans: raising {Channel} was refused ({Reason})", action.OutputId, result.FailureReason);
                    EndPairingLocked("write_refused");
                    PublishPairingStatusLocked(channels, temps);
                    return;
                }
                // Raised outputs count as taken this run for later take-backs.
                lock (_stateLock) _takenThisRun.Add(action.OutputId);
            }
        }
        if (run.Finished)
        {
            FinishPairingLocked(UtcNow());
        }
        else
        {
            lock (_stateLock)
            {
                _pairingStatus = RunningStatus(run, _pairingStartedUtc);
                _pairingHolding = run.Holding;
            }
        }
        PublishPairingStatusLocked(channels, temps);
    }

    /// <summary>
    /// The calibration abort checks without the 80 °C margin: only the emergency stops the run on
    /// heat.
    /// </summary>
    private string? PairingAbortLocked(DateTime at, bool resumed, TemperatureSnapshot temps, IFanControlSurface? surface)
    {
        if (surface == null) return "driver_absent";
        if (resumed) return "resumed_from_sleep";
        if (!_gate.Current.ControlLicensed) return "not_licensed";
        if (DriverBlock(ProbeCapabilities()) is { } driverBlock) return driverBlock;
        lock (_stateLock)
        {
            if (at - _pairingPolledAt > PairingPollTimeout) return "window_gone";
        }
        if (at - _lastForeignScanAt >= PairingForeignScanInterval)
        {
            _foreign = ScanForeignWriters();
            _lastForeignScanAt = at;
        }
        if (_foreign.Found && !_foreign.Advisory) return "foreign_writer";
        if (IsEmergency(temps.Cpu, temps.Gpu)) return "temperature_limit";
        if (Hotter(temps.Cpu, temps.Gpu) is null)
        {
            _pairingBlindSinceAt ??= at;
            // Three tick intervals blind, 6 s, end the run; a readable tick resets the spell.
            if (at - _pairingBlindSinceAt.Value >= TickInterval * MaxMissedTempReads) return "temperatures_quiet";
        }
        else
        {
            _pairingBlindSinceAt = null;
        }
        return null;
    }

    /// <summary>
    /// Ends the run early: clears it, renames the reason when a sleep explains it, sends the run's
    /// own hand-backs, then sweeps every fan. Nothing of the run is saved.
    /// </summary>
    private void EndPairingLocked(string reason)
    {
        var run = _pairing;
        if (run == null) return;
        _pairing = null;
        // Renamed before Abort, so the run itself records the reason as shown.
        reason = ReasonForEnd(reason, true);
        var actions = run.Abort(reason);
        var surface = Surface;
        if (surface != null)
        {
            foreach (var action in actions)
                NoteHandBack(action.OutputId, surface.RestoreAuto(action.OutputId));
            FanHandBack[] handBacks;
            try
            {
                handBacks = surface.RestoreAllAuto();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "restoring fans to automatic after Find my fans failed");
                handBacks = Array.Empty<FanHandBack>();
            }
            foreach (var handBack in handBacks)
                NoteHandBack(handBack.ChannelId, handBack.Result);
        }
        lock (_stateLock)
        {
            _pairingHolding = false;
            _pairingStatus = new FanPairingStatus
            {
                State = "aborted",
                AbortReason = reason,
                OutputCount = run.OutputCount,
                OutputIndex = run.OutputIndex,
                StartedUtc = _pairingStartedUtc,
                EndedUtc = UtcNow(),
            };
        }
        NoteRunEnded(true, reason, _pairingStartedUtc);
        // The index shown counts from one and never exceeds the count.
        _logger.LogInformation("Find my fans ended early ({Reason}) at output {Index} of {Count}; every fan is back with the board and nothing was kept",
            reason, Math.Min(run.OutputIndex + 1, run.OutputCount), run.OutputCount);
    }

    /// <summary>
    /// Builds the saved outputs in layers: this run's outcomes, then earlier pairings kept for
    /// outputs this run could not answer, then the user's kept fan answers, then the pump marks
    /// carried over, all saved under this machine's identity.
    /// </summary>
    private void FinishPairingLocked(DateTime now)
    {
        var run = _pairing!;
        _pairing = null;
        var machine = Surface?.DescribeMachine() ?? new FanControlMachine(null, null, Array.Empty<string>(), null, null);
        var earlier = _pairingStore.For(FanPairingMachine.Of(machine)).Result;
        var outcomes = WithKeptMatches(run.Outcomes.Select(ToOutput).ToArray(), earlier);
        outcomes = PairingMarks.WithKeptFanAnswers(outcomes, _pairingStore.FanAnswersFor(FanPairingMachine.Of(machine)));
        var outputs = PairingMarks.WithCarriedPumps(outcomes, PumpsMarked(machine));
        // Saved with rules version 5.
        var result = new FanPairingResult { FinishedUtc = now, RulesVersion = 5, Outputs = outputs };
        _pairingStore.SaveResult(FanPairingMachine.Of(machine), result);
        lock (_stateLock)
        {
            _pairingHolding = false;
            _pairingStatus = new FanPairingStatus
            {
                State = "finished",
                OutputCount = run.OutputCount,
                OutputIndex = run.OutputCount,
                StartedUtc = _pairingStartedUtc,
                EndedUtc = now,
                Outcomes = outputs,
            };
        }
        _logger.LogInformation("Find my fans finished: {Summary}", string.Join("; ", outputs.Select(o =>
            o.TachId == null
                ? o.OutputId + " " + o.Outcome
                : o.AnswerKeptFromUtc is DateTime kept
                    ? $"{o.OutputId} {o.Outcome} {o.TachId} (a fan by the answer kept from {kept:u})"
                    : $"{o.OutputId} {o.Outcome} {o.TachId}")));
    }

    private static FanPairingOutput ToOutput(PairingOutcome o) => new()
    {
        OutputId = o.OutputId,
        Outcome = PairingOutcomeToken.Of(o.Kind),
        TachId = o.TachId,
        BaselineRpm = o.BaselineRpm,
        RaisedRpm = o.RaisedRpm,
        Detail = o.Detail,
        DetailSay = o.DetailSay,
    };

    private static FanPairingStatus RunningStatus(PairingRun run, DateTime startedUtc) => new()
    {
        State = "running",
        OutputId = run.CurrentOutput,
        OutputIndex = run.OutputIndex,
        OutputCount = run.OutputCount,
        StartedUtc = startedUtc,
        Outcomes = run.Outcomes.Select(ToOutput).ToArray(),
    };

    private void PublishPairingStatusLocked(FanControlChannel[] channels, TemperatureSnapshot temps)
    {
        var machine = Surface?.DescribeMachine() ?? new FanControlMachine(null, null, Array.Empty<string>(), null, null);
        // The pair map is applied here, since the pairing tick reads the channels raw.
        PublishBlockedStatus(_store.Load(), ProbeCapabilities(), machine,
            channels.Any(c => c.Controllable && c.OnBoard), PairingInUse(machine),
            _gate.Current.ControlLicensed, "pairing", _pairMap.Apply(channels), temps,
            Surface?.DescribeChips() ?? Array.Empty<BoardChipNote>());
    }

    /// <summary>
    /// Lists the identity parts the machine did not report only when that is why the result is
    /// stale.
    /// </summary>
    internal static string[]? UnreportedParts(FanPairingState pairing, FanControlMachine machine) =>
        pairing.Stale == "machine_unreadable" ? FanPairingMachine.Of(machine).Unreported : null;

    // The pairing result in use for this machine; the pair map is rebuilt whenever the
    // result changes, and published either way.
    private FanPairingState PairingInUse(FanControlMachine machine)
    {
        // An unknown identity gives no result, marked stale as machine_unreadable, so the pair map
        // empties and no header passes PairGate.
        var identity = FanPairingMachine.Of(machine);
        var state = identity.Known
            ? _pairingStore.For(identity)
            : FanPairingState.None with { Stale = "machine_unreadable" };
        if (!ReferenceEquals(state.Result, _pairMapFrom))
        {
            _pairMapFrom = state.Result;
            _pairMap = FanPairMap.From(state.Result);
        }
        // Published on every call, rebuilt or not.
        FanPairMap.Publish(_pairMap);
        return state;
    }

    // Why the pairing result refuses this header (null when it does not), what device
    // class it holds, and what the result says about it.
    private (string?, string?, FanChannelPairing?) PairGate(FanControlChannel channel)
    {
        // Returns the refusal reason, the device class and the pairing facts. An unpaired header
        // is refused before its class is read, a marked pump is refused as a pump, and a header
        // whose label hints at a pump with no answer yet is refused until the user answers.
        var output = _pairMap.Output(channel.ChannelId);
        if (output is null) return ("not_paired", null, null);
        var hint = PumpSignature.HintFor(output, channel.Label);
        var pairing = new FanChannelPairing(output.Outcome, output.TachId, output.BaselineRpm, output.RaisedRpm,
            output.Detail, output.DeviceClassFrom, hint, output.KeptFromUtc, output.KeptBecause,
            output.AnswerKeptFromUtc, output.DetailSay);
        if (output.Outcome != "paired") return ("unpaired", null, pairing);
        if (output.DeviceClass == "pump") return ("pump", "pump", pairing);
        if (output.DeviceClass == null && hint != null) return ("pump_unconfirmed", null, pairing);
        return (null, "fan", pairing);
    }

    internal static bool SystemFanPairedBeside(string outputId, FanPairingResult? inUse,
        IReadOnlyCollection<FanControlChannel> channels)
    {
        if (inUse is null) return false;
        // Only paired system fans on the same chip count; outputs that themselves wait for system
        // fans, and pumps, do not.
        var chip = ChipOf(outputId);
        var waiting = channels.Where(c => c.AfterSystemFans).Select(c => c.ChannelId).ToHashSet(StringComparer.Ordinal);
        return inUse.Outputs.Any(o => o.Outcome == "paired" && o.DeviceClass != "pump"
            && o.OutputId != outputId && !waiting.Contains(o.OutputId) && ChipOf(o.OutputId) == chip);
    }

    /// <summary>
    /// The chip is the id up to its last slash, so a/b/3 gives a/b; an id with no slash, or only a
    /// leading one, is its own chip.
    /// </summary>
    private static string ChipOf(string channelId)
    {
        var slash = channelId.LastIndexOf('/');
        return slash <= 0 ? channelId : channelId.Substring(0, slash);
    }

    /// <summary>
    /// ToDictionary throws on two marks for the same output id.
    /// </summary>
    private Dictionary<string, FanPairingOutput> PumpsMarked(FanControlMachine machine) =>
        _pairingStore.PumpMarksFor(FanPairingMachine.Of(machine)).ToDictionary(o => o.OutputId, StringComparer.Ordinal);

    // Outputs this run could not answer keep the earlier result's pairing, unless its tach
    // has been claimed by another output in this run.
    internal static FanPairingOutput[] WithKeptMatches(FanPairingOutput[] outcomes, FanPairingResult? inUse)
    {
        // An output this run found already near full or unclear keeps the earlier result's
        // pairing, stamped with when it was first kept and why, unless this run paired that tach
        // elsewhere. If this run paired tach t on output b, output a's earlier pairing to t is not
        // kept.
        if (inUse is null) return outcomes;
        var answered = outcomes.Where(o => o.Outcome == "paired" && o.TachId != null)
            .Select(o => o.TachId!)
            .ToHashSet(StringComparer.Ordinal);
        return outcomes.Select(o =>
        {
            if (o.Outcome is not ("already_near_full" or "unclear")) return o;
            var kept = inUse.Outputs.FirstOrDefault(p => p.OutputId == o.OutputId);
            if (kept is null || kept.Outcome != "paired") return o;
            if (kept.TachId != null && answered.Contains(kept.TachId)) return o;
            return kept with
            {
                KeptFromUtc = kept.KeptFromUtc ?? inUse.FinishedUtc,
                KeptBecause = o.Outcome,
                KeptDetail = o.Detail,
            };
        }).ToArray();
    }

    public FanRevertResult RevertPairing(DateTime finishedUtc)
    {
        FanRevertResult result;
        lock (_tickLock) result = RevertPairingLocked(finishedUtc);
        if (result.Ok)
            _logger.LogInformation("Find my fans result of {FinishedUtc} reverted by the user from the ledger; the earlier result, or none, is in use from the next tick", finishedUtc);
        else
            _logger.LogInformation("Find my fans result of {FinishedUtc} not reverted: {Code} ({Message})", finishedUtc, result.Code, result.Message);
        return result;
    }

    private FanRevertResult RevertPairingLocked(DateTime finishedUtc)
    {
        // Refuses with no surface, no licence, a pairing run on, or an unknown machine; the store
        // decides the rest.
        var surface = Surface;
        if (surface == null) return FanRevertResult.Refuse("unavailable", "no fan-control surface on this machine");
        if (!_gate.Current.ControlLicensed) return FanRevertResult.Refuse("not_licensed", "no Control licence");
        if (_pairing != null) return FanRevertResult.Refuse("running", "Find my fans is running");
        var identity = FanPairingMachine.Of(surface.DescribeMachine());
        if (!identity.Known)
            return FanRevertResult.Refuse("not_in_use", "this PC does not report its board, BIOS or fan chips");
        return _pairingStore.RevertResult(identity, finishedUtc, UtcNow());
    }

    public FanMarkResult MarkDeviceClass(string outputId, bool pump)
    {
        FanMarkResult result;
        lock (_tickLock) result = MarkDeviceClassLocked(outputId, pump);
        if (result.Ok)
            _logger.LogWarning("{Channel} marked as a {Class} by the user; {Effect}", outputId, pump ? "pump" : "fan",
                pump ? "it stays with the board and Lanverel writes nothing to it" : "Lanverel may drive it like any other paired fan");
        else
            _logger.LogWarning("{Channel} not marked: {Code} ({Message})", outputId, result.Code, result.Message);
        return result;
    }

    /// <summary>
    /// Only a paired output of the result in use can be marked; the source recorded is the pump
    /// hint, or user when there is none.
    /// </summary>
    private FanMarkResult MarkDeviceClassLocked(string outputId, bool pump)
    {
        var surface = Surface;
        if (surface == null) return FanMarkResult.Refuse("unavailable", "no fan-control surface on this machine");
        if (!_gate.Current.ControlLicensed) return FanMarkResult.Refuse("not_licensed", "no Control licence");
        if (_pairing != null) return FanMarkResult.Refuse("running", "Find my fans is running");
        var machine = surface.DescribeMachine();
        var output = _pairingStore.For(FanPairingMachine.Of(machine)).Result?.Outputs.FirstOrDefault(o => o.OutputId == outputId);
        if (output is null || output.Outcome != "paired")
            return FanMarkResult.Refuse("not_paired", "not a paired output of the result in use");
        var label = surface.EnumerateChannels(true).FirstOrDefault(c => c.ChannelId == outputId)?.Label;
        var from = PumpSignature.HintFor(output, label) ?? "user";
        // The store's false means the result in use changed between the lookup and the save.
        if (!_pairingStore.SaveDeviceClass(FanPairingMachine.Of(machine), outputId, pump ? "pump" : "fan", from))
            return FanMarkResult.Refuse("not_paired", "the result in use changed");
        return FanMarkResult.Done;
    }

    public FanMarkResult ClearDeviceClass(string outputId)
    {
        FanMarkResult result;
        bool handedBack;
        lock (_tickLock) result = ClearDeviceClassLocked(outputId, out handedBack);
        if (result.Ok)
            _logger.LogWarning("{Channel}: the user's pump or fan answer taken back from the ledger; it waits for an answer again and Lanverel writes nothing to it{HandedBack}",
                outputId, handedBack ? " (it was being driven, and went back to the board)" : "");
        else
            _logger.LogWarning("{Channel}: answer not taken back: {Code} ({Message})", outputId, result.Code, result.Message);
        return result;
    }

    /// <summary>
    /// Takes back the user's pump-or-fan answer so the question is asked again. The pair map is
    /// refreshed at once, so the gate refuses the output from here on, and a driven output is
    /// handed back within the same call.
    /// </summary>
    private FanMarkResult ClearDeviceClassLocked(string outputId, out bool handedBack)
    {
        handedBack = false;
        var surface = Surface;
        if (surface == null) return FanMarkResult.Refuse("unavailable", "no fan-control surface on this machine");
        if (!_gate.Current.ControlLicensed) return FanMarkResult.Refuse("not_licensed", "no Control licence");
        if (_pairing != null || _calibration != null) return FanMarkResult.Refuse("running", "a run is in progress");
        var machine = surface.DescribeMachine();
        var identity = FanPairingMachine.Of(machine);
        var output = _pairingStore.For(identity).Result?.Outputs.FirstOrDefault(o => o.OutputId == outputId);
        if (output is null || output.Outcome != "paired")
            return FanMarkResult.Refuse("not_paired", "not a paired output of the result in use");
        var channel = surface.EnumerateChannels(true).FirstOrDefault(c => c.ChannelId == outputId);
        // Only an output whose hint asks the pump question can have its answer taken back.
        if (PumpSignature.HintFor(output, channel?.Label) == null)
            return FanMarkResult.Refuse("not_asked", "nothing asks whether this output carries a pump, so there is no question to put back");
        if (!_pairingStore.ClearDeviceClass(identity, outputId))
            return FanMarkResult.Refuse("not_paired", "the result in use changed");
        // Rebuilds the pair map now rather than at the next tick.
        PairingInUse(machine);
        if (channel != null)
        {
            bool commanded;
            lock (_stateLock) commanded = _commanded.Contains(outputId);
            if (commanded || channel.UnderSoftwareControl)
            {
                ReleaseChannel(surface, channel);
                handedBack = true;
            }
            _verifier.Reset(outputId);
        }
        return FanMarkResult.Done;
    }

    /// <summary>
    /// Marks the channels this pass drove as saved settings in the store; the replaced config is
    /// returned, or the input when nothing changed.
    /// </summary>
    private FanControlConfig RecordDriven(FanControlConfig config, IReadOnlyList<FanChannelState> states)
    {
        var driven = states.Where(s => s.ActiveMode != FanChannelMode.Auto).Select(s => s.ChannelId).ToArray();
        if (driven.Length == 0) return config;
        var marked = SavedSettingMarker.WithDriven(config, driven);
        if (marked == null) return config;
        var replaced = _store.ReplaceDrivenChannels(config, marked);
        if (replaced is null) return config;
        if (ReferenceEquals(_overriddenFor, config)) _overriddenFor = replaced;
        return replaced;
    }

    /// <summary>
    /// Applies only when the last published status showed the channel as saved_not_applied; the
    /// next tick drives it.
    /// </summary>
    private bool ApplySavedLocked(string channelId)
    {
        FanControlStatus status;
        lock (_stateLock) status = _status;
        var state = Array.Find(status.Channels, c => c.ChannelId == channelId);
        if (state?.BlockReason != "saved_not_applied") return false;
        _appliedThisRun.Add(channelId);
        return true;
    }

    // The floor each channel is held at: its own calibrated floor (or the driver's), raised
    // for case-side fans to the warmest calibrated case-side fan's floor.
    internal static (Dictionary<string, ChannelFloor> Floors, FanFloorSource? Source, HashSet<string> CpuSide) FloorsFor(
        IReadOnlyList<FanControlChannel> channels, IReadOnlyDictionary<string, CalibrationFacts> calibrations,
        Func<string, bool> pairedFan, int driverFloor)
    {
        // Case-side on-board channels are raised to the highest calibrated case-side floor. With
        // case fans A calibrated at 35, B at 28, C uncalibrated and a driver floor of 20, A, B and
        // C all get 35 from A, while an uncalibrated CPU-side fan keeps 20 and off-board channels
        // keep their own.
        var cpuSide = CpuSide(channels, pairedFan);
        FanFloorSource? source = null;
        foreach (var ch in channels)
        {
            if (!ch.OnBoard || cpuSide.Contains(ch.ChannelId)) continue;
            if (!calibrations.TryGetValue(ch.ChannelId, out var facts) || facts.InUse is not { } calibration) continue;
            var percent = calibration.FloorFor(driverFloor);
            if (source is null || percent > source.Percent)
                source = new FanFloorSource(percent, ch.ChannelId, ch.Label, calibration.MeasuredUtc);
        }
        var floors = new Dictionary<string, ChannelFloor>(StringComparer.Ordinal);
        foreach (var ch in channels)
        {
            calibrations.TryGetValue(ch.ChannelId, out var facts);
            var own = facts.InUse?.FloorFor(driverFloor) ?? driverFloor;
            var caseSide = ch.OnBoard && !cpuSide.Contains(ch.ChannelId);
            floors[ch.ChannelId] = caseSide && source is not null && source.Percent > own
                ? new ChannelFloor(source.Percent, source)
                : new ChannelFloor(own, null);
        }
        return (floors, source, cpuSide);
    }

    // The on-board headers on the CPU side: those named for the CPU or liquid cooling, and,
    // when none is named for the CPU, the first paired fan besides.
    internal static HashSet<string> CpuSide(IReadOnlyList<FanControlChannel> channels, Func<string, bool> pairedFan)
    {
        // Channels named for the CPU or for liquid cooling are CPU side. Only when no on-board
        // channel names the CPU is the first remaining paired fan added, so a board with headers
        // named only for a pump still gets one CPU fan.
        var onBoard = channels.Where(c => c.OnBoard).ToList();
        var named = onBoard.Where(c => CpuSideName.IsMatch(NameOf(c))).Select(c => c.ChannelId).ToHashSet(StringComparer.Ordinal);
        if (onBoard.Any(c => CpuName.IsMatch(NameOf(c)))) return named;
        var first = onBoard.FirstOrDefault(c => !named.Contains(c.ChannelId) && pairedFan(c.ChannelId));
        if (first != null) named.Add(first.ChannelId);
        return named;
    }

    /// <summary>
    /// A channel with no header reads as its label after a space.
    /// </summary>
    private static string NameOf(FanControlChannel c) => c.Header?.Name + " " + c.Label;

    /// <summary>
    /// Paired, and not marked as a pump.
    /// </summary>
    private bool PairedWithAFan(string channelId)
    {
        var output = _pairMap.Output(channelId);
        return output is not null && output.Outcome == "paired" && output.DeviceClass != "pump";
    }

    // ----------------------------------------------------------- sleep

    public void NoteSuspend()
    {
        // Records the suspend in the tick clock and checks at once whether the last aborted run is
        // explained by it.
        var nowMs = ReadClocks().TickMs;
        _sleep.NoteSuspend(nowMs);
        _logger.LogInformation("Windows is suspending");
        RenameEndedRunIfSlept();
    }

    public void NoteResume()
    {
        _sleep.NoteResume(ReadClocks().TickMs);
        _logger.LogInformation("Windows woke from sleep");
    }

    private void NoteSleepFromClocks()
    {
        // A sleep the resume detector saw in this tick's clocks counts like an announced one.
        if (_resume.SleepThisTick is not { } sleep) return;
        _sleep.NoteSleep(sleep.Item1, sleep.Item2);
        RenameEndedRunIfSlept();
    }

    private void NoteRunStarted()
    {
        // A new run forgets the last ended one, so a later sleep cannot rename the wrong run.
        var nowMs = ReadClocks().TickMs;
        lock (_stateLock)
        {
            _runStartedAtMs = nowMs;
            _lastEnded = null;
        }
    }

    // A run that would have ended for a reason a sleep can cause, while the PC went to
    // sleep around then, is named as the sleep.
    private string ReasonForEnd(string reason, bool pairing)
    {
        // Renames the reason only when SleepAttribution finds a sleep between the run's start and
        // now that could cause it.
        var nowMs = ReadClocks().TickMs;
        long startedMs;
        lock (_stateLock) startedMs = _runStartedAtMs;
        if (!_sleep.EndedBySleep(reason, startedMs, nowMs)) return reason;
        _logger.LogInformation("{Run} would have ended as {Reason}, but the PC went to sleep around then; named as the sleep",
            pairing ? "Find my fans" : "calibration", reason);
        return "resumed_from_sleep";
    }

    private void NoteRunEnded(bool pairing, string reason, DateTime startedUtc)
    {
        // Only reasons a sleep can cause are kept for later renaming.
        var nowMs = ReadClocks().TickMs;
        lock (_stateLock)
        {
            _lastEnded = SleepAttribution.SleepCanCause(reason)
                ? new EndedRun(pairing, reason, _runStartedAtMs, nowMs, startedUtc)
                : null;
        }
    }

    private void RenameEndedRunIfSlept()
    {
        // Renames the last aborted run as the sleep only when its status still shows that very
        // abort, matched by reason and start time; the log is written after _stateLock is
        // released.
        EndedRun ended;
        lock (_stateLock)
        {
            if (_lastEnded is not { } last) return;
            if (!_sleep.EndedBySleep(last.Reason, last.StartedAtMs, last.EndedAtMs)) return;
            _lastEnded = null;
            if (last.Pairing)
            {
                if (_pairingStatus.State != "aborted" || _pairingStatus.AbortReason != last.Reason
                    || _pairingStatus.StartedUtc != last.StartedUtc)
                    return;
                _pairingStatus = _pairingStatus with { AbortReason = "resumed_from_sleep" };
            }
            else
            {
                if (_calibrationStatus.State != "aborted" || _calibrationStatus.AbortReason != last.Reason
                    || _calibrationStatus.StartedUtc != last.StartedUtc)
                    return;
                _calibrationStatus = _calibrationStatus with { AbortReason = "resumed_from_sleep" };
            }
            ended = last;
        }
        _logger.LogInformation("the {Run} that ended as {Reason} ended as the PC went to sleep; named as the sleep",
            ended.Pairing ? "Find my fans run" : "calibration run", ended.Reason);
    }

    // ----------------------------------------------------------- temperatures

    private TemperatureSnapshot ReadTemperatures()
    {
        // With a sampler, its latest bundle is used and may be stale; with none, the provider is
        // read directly and counts as fresh. Any exception reads as no temperatures.
        try
        {
            BundleResult? bundle;
            var fresh = true;
            if (_sampler is not null)
            {
                bundle = _sampler.Latest;
                if (bundle is null) return TemperatureSnapshot.Empty;
                fresh = IsFresh(bundle.Sample, Stopwatch.GetTimestamp());
            }
            else
            {
                bundle = _provider.ReadBundle();
            }
            return Snapshot(bundle, fresh);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "fan control temperature read failed");
            return TemperatureSnapshot.Empty;
        }
    }

    // The CPU and GPU temperatures, the per-sensor temperatures and the loads out of one
    // bundle. A stale bundle reads nothing: its sensors are listed, as stale.
    internal static TemperatureSnapshot Snapshot(BundleResult bundle, bool fresh)
    {
        // A CPU reading counts only when fresh, live and of high confidence; a live estimate is
        // withheld and its provider named instead.
        double? cpu = null;
        string? cpuWithheld = null;
        if (fresh && bundle.Cpu.ValueCelsius is float cpuC && bundle.Cpu.Status == "live")
        {
            if (bundle.Cpu.Confidence == "high") cpu = cpuC;
            else cpuWithheld = "cpu_temp_estimate";
        }
        var cpuProvider = cpuWithheld == null ? null : bundle.Cpu.Provider;
        // The GPU counts when fresh and live, with no confidence test.
        double? gpu = fresh && bundle.Gpu?.TemperatureC is float gpuC && bundle.Gpu.Status == "live" ? gpuC : null;
        var byId = new Dictionary<string, double>(StringComparer.Ordinal);
        var options = new List<FanTempSourceOption>();
        double? cpuLoad = null, gpu3dLoad = null, gpuCoreLoad = null;
        foreach (var reading in bundle.Readings ?? Array.Empty<SensorReadingResult>())
        {
            // Several matching loads fold to their highest: two CPUs at 20 and 45 give 45.
            if (reading.Kind == "load" && fresh && reading.Status == "ok"
                && reading.Value is float load && float.IsFinite(load))
            {
                if (CpuTotalLoad.IsMatch(reading.Id)) cpuLoad = Math.Max(cpuLoad ?? 0, load);
                else if (Gpu3dLoad.IsMatch(reading.Id)) gpu3dLoad = Math.Max(gpu3dLoad ?? 0, load);
                else if (GpuCoreLoad.IsMatch(reading.Id)) gpuCoreLoad = Math.Max(gpuCoreLoad ?? 0, load);
                continue;
            }
            if (reading.Kind != "temperature") continue;
            var readable = fresh && reading.Status == "ok" && reading.Value is float value
                && !float.IsNaN(value) && !float.IsInfinity(value);
            // Only fresh, finite, ok readings enter the lookup by id that sensor sources read.
            if (readable) byId[reading.Id] = reading.Value!.Value;
            var dot = reading.Id.IndexOf('.');
            // The option's group is the id up to its first dot, or the whole id without one.
            var prefix = dot > 0 ? reading.Id.Substring(0, dot) : reading.Id;
            // Every temperature reading is listed as an option, unreadable and stale ones
            // included, so a chosen sensor stays visible while it does not read.
            options.Add(new FanTempSourceOption(reading.Id, reading.Label, reading.Device, prefix,
                fresh ? reading.Status : "stale",
                readable ? (double)reading.Value!.Value : null,
                fresh ? reading.Reason : "stale_sample"));
        }
        // The 3D load wins over the core load; both feed only the busy-machine checks.
        var gpuLoad = gpu3dLoad ?? gpuCoreLoad;
        var gpuLoadFrom = gpu3dLoad.HasValue ? "d3d.3d" : gpuCoreLoad.HasValue ? "load.core" : null;
        return new TemperatureSnapshot(cpu, gpu, byId, options.ToArray(), cpuLoad, gpuLoad, gpuLoadFrom, cpuWithheld, cpuProvider);
    }

    internal static bool IsFresh(SampleInfo? sample, long nowQpc)
    {
        // Age is measured in performance-counter ticks. At a frequency of 10 000 000 Hz the budget
        // is 50 000 000 ticks; a sample newer than now is not fresh.
        if (sample is null || sample.QpcFrequencyHz <= 0) return false;
        var age = nowQpc - sample.QpcTicks;
        return age >= 0 && age <= MaxSampleAgeMs * sample.QpcFrequencyHz / 1000;
    }

    /// <summary>
    /// False whenever neither reading exists.
    /// </summary>
    internal static bool IsEmergency(double? cpuC, double? gpuC) =>
        Hotter(cpuC, gpuC) is double hottest && hottest >= EmergencyTempC;

    // ----------------------------------------------------------- emergency

    // Steps the emergency under the lock and logs what changed: the release, the readings
    // coming back after a hand-back, or the readings being lost.
    private EmergencyVerdict ObserveEmergency(double? cpuC, double? gpuC, long nowMs)
    {
        // Steps under _stateLock and logs outside it.
        EmergencyStep step;
        lock (_stateLock) step = StepEmergency(cpuC, gpuC, nowMs);
        if (step.Resumed)
            _logger.LogWarning("temperatures readable again after the emergency hand-back ({Temp:F1} C); fans back to their own settings",
                Hotter(cpuC, gpuC) ?? double.NaN);
        if (step.Released is { Announced: true } ended)
            _logger.LogWarning("emergency override released after {Held:F0} s (peak {Peak:F1} C): below {Release:F0} C for {Hold:F0} s; fans back to their own settings",
                (ended.LastSeenMs - ended.StartedMs) / 1000.0, ended.PeakC,
                EmergencyReleaseTempC, EmergencyReleaseHoldMs / 1000.0);
        if (step.Lost is { } spent)
            LogEmergencyEnded(spent, EmergencyLostReason);
        return step.Verdict;
    }

    private EmergencyStep StepEmergency(double? cpuC, double? gpuC, long nowMs)
    {
        // One emergency step per tick. After a lost episode the fans stay with the board while any
        // reading it was holding with is still missing, unless the part is hot again. An episode
        // holds full speed, counts quiet ticks, and releases only after the cool hold.
        var hottest = Hotter(cpuC, gpuC);
        var emergency = IsEmergency(cpuC, gpuC);
        var resumed = false;
        // The readings a new emergency must treat as already seen: those the lost one was
        // still missing.
        var presence = (false, false);
        var lostReadings = _emergencyLost;
        if (lostReadings is not null)
        {
            var blindForIt = (lostReadings.NeedCpu && cpuC is null) || (lostReadings.NeedGpu && gpuC is null);
            // Still missing a lost reading and not hot: stay with the board.
            if (blindForIt && !emergency) return new EmergencyStep(EmergencyVerdict.Lost);
            _emergencyLost = null;
            // The return is reported only for an announced episode.
            resumed = !blindForIt && !emergency && lostReadings.Announced;
            // A new emergency that starts while a lost reading is still missing counts that
            // reading as seen, so its absence keeps counting against the new episode.
            if (blindForIt) presence = (lostReadings.NeedCpu, lostReadings.NeedGpu);
        }
        if (emergency && hottest is double hot && _emergency is null)
            _emergency = new EmergencyEpisode
            {
                StartedMs = nowMs, TriggerC = hot,
                TriggerPart = SourceRead(FanTempSource.Hottest, (cpuC, gpuC)) == "Gpu" ? "GPU" : "CPU",
                PeakC = hot,
                SawCpu = presence.Item1,
                SawGpu = presence.Item2,
            };
        var e = _emergency;
        if (e is null) return new EmergencyStep(EmergencyVerdict.None, Resumed: resumed);
        e.LastSeenMs = nowMs;
        e.SawCpu |= cpuC is not null;
        e.SawGpu |= gpuC is not null;
        if (hottest is double h && h > e.PeakC) e.PeakC = h;

        // A reading that went quiet during the emergency keeps the fans full for a few
        // ticks; MaxMissedTempReads such ticks end it.
        var carrierMissed = hottest is null || (e.SawCpu && cpuC is null) || (e.SawGpu && gpuC is null);
        // Hot readings keep the episode even when one goes quiet. Missed ticks 1 and 2 hold; the
        // third ends the episode and remembers which readings it had.
        if (carrierMissed && !emergency)
        {
            e.CoolSinceMs = null;
            e.MissedTicks++;
            if (e.MissedTicks < MaxMissedTempReads) return new EmergencyStep(EmergencyVerdict.Hold, Resumed: resumed);
            _emergency = null;
            _emergencyLost = new LostReadings(e.SawCpu, e.SawGpu, e.Announced);
            return new EmergencyStep(EmergencyVerdict.Lost, Lost: e, Resumed: resumed);
        }
        // A hot tick or a full set of readings resets the missed count.
        e.MissedTicks = 0;

        // A missing reading while hot, or the hottest at or above 85 °C, restarts the cool hold.
        if (carrierMissed || hottest >= EmergencyReleaseTempC)
        {
            e.CoolSinceMs = null;
            return new EmergencyStep(EmergencyVerdict.Hold, Resumed: resumed);
        }

        // The first cool tick starts the hold and later ones keep it.
        var coolSince = e.CoolSinceMs ??= nowMs;
        if (nowMs - coolSince < EmergencyReleaseHoldMs)
            return new EmergencyStep(EmergencyVerdict.Hold, Resumed: resumed);

        _emergency = null;
        return new EmergencyStep(EmergencyVerdict.None, Released: e, Resumed: resumed);
    }

    // The emergency's receipt, once per episode, naming what tripped it. Read out of the
    // evaluated states, so the line matches what the drives are doing.
    private void AnnounceEmergency(IReadOnlyList<FanChannelState> states)
    {
        // Announced only once some channel was actually overridden, and once per episode.
        var driven = states.Where(s => s.EmergencyOverride).Select(s => s.ChannelId).ToArray();
        if (driven.Length == 0) return;
        EmergencyEpisode announced;
        lock (_stateLock)
        {
            var e = _emergency;
            if (e is null || e.Announced) return;
            e.Announced = true;
            announced = e;
        }
        _logger.LogWarning("emergency override on {Channels}: {Temp:F1} C at or above {Limit:F0} C ({Part}); full speed until the hottest part has been below {Release:F0} C for {Hold:F0} s",
            string.Join(", ", driven), announced.TriggerC, EmergencyTempC,
            announced.TriggerPart,
            EmergencyReleaseTempC, EmergencyReleaseHoldMs / 1000.0);
    }

    // As above, for the release path.
    private void EndEmergency(string reason)
    {
        // Ends any episode and forgets a lost one, so fans return to their settings without
        // waiting on missing readings.
        EmergencyEpisode? ended;
        lock (_stateLock)
        {
            ended = _emergency;
            _emergency = null;
            _emergencyLost = null;
        }
        if (ended is not null) LogEmergencyEnded(ended, reason);
    }

    // The once-per-episode ledger line for an emergency that ends other than by its own
    // release; only an announced emergency gets one.
    private void LogEmergencyEnded(EmergencyEpisode ended, string reason)
    {
        // An emergency never announced ends silently.
        if (!ended.Announced) return;
        _logger.LogWarning("emergency override ended after {Held:F0} s (peak {Peak:F1} C): fan control released to firmware ({Reason})",
            (ended.LastSeenMs - ended.StartedMs) / 1000.0, ended.PeakC, reason);
    }

    // ----------------------------------------------------------- types

    // The emergency override's lifetime, from the first hot tick to the release.
    private sealed class EmergencyEpisode
    {
        public required long StartedMs { get; init; }
        public required double TriggerC { get; init; }
        public required string TriggerPart { get; init; }
        public double PeakC { get; set; }
        public long LastSeenMs { get; set; }
        /// <summary>
        /// Set at the first tick below 85 °C and cleared by any hot or quiet tick.
        /// </summary>
        public long? CoolSinceMs { get; set; }
        /// <summary>
        /// Becomes true once the CPU read during the episode, after which its absence counts as a
        /// missed reading.
        /// </summary>
        public bool SawCpu { get; set; }
        public bool SawGpu { get; set; }
        /// <summary>
        /// Consecutive quiet ticks that were not hot; the third ends the episode.
        /// </summary>
        public int MissedTicks { get; set; }
        /// <summary>
        /// Set by AnnounceEmergency; an episode never announced leaves no ledger lines.
        /// </summary>
        public bool Announced { get; set; }
    }

    /// <summary>
    /// Cpu and Gpu are the readings control trusts, ById holds the readable sensors by id, Options
    /// lists every temperature reading, and the loads feed the busy-machine checks.
    /// </summary>
    internal sealed record TemperatureSnapshot(double? Cpu, double? Gpu, IReadOnlyDictionary<string, double> ById,
        FanTempSourceOption[] Options, double? CpuLoad = null, double? GpuLoad = null, string? GpuLoadFrom = null,
        string? CpuWithheld = null, string? CpuProvider = null)
    {
        /// <summary>
        /// What a failed or absent read returns: nothing reads and nothing is listed.
        /// </summary>
        public static readonly TemperatureSnapshot Empty = new(null, null,
            new Dictionary<string, double>(StringComparer.Ordinal), Array.Empty<FanTempSourceOption>());
    }

    /// <summary>
    /// The verdict plus the episode released or lost this step, for logging, and whether readings
    /// came back after a lost episode.
    /// </summary>
    private readonly record struct EmergencyStep(EmergencyVerdict Verdict, EmergencyEpisode? Released = null,
        EmergencyEpisode? Lost = null, bool Resumed = false);

    /// <summary>
    /// What the emergency asks of the fans this tick.
    /// </summary>
    private enum EmergencyVerdict
    {
        /// <summary>
        /// No emergency: fans follow their own settings.
        /// </summary>
        None,
        /// <summary>
        /// Full speed stays in force.
        /// </summary>
        Hold,
        /// <summary>
        /// Readings lost: fans stay with the board until they return.
        /// </summary>
        Lost,
    }
}
