using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Lanverel.SensorService.Fans.Calibration;
using Lanverel.SensorService.Fans.Pairing;
using Lanverel.SensorService.Lhm;
using Lanverel.SensorService.Licensing;
using Lanverel.SensorService.Sampling;

namespace Lanverel.SensorService.Fans.Control;

// The fan-control loop: every TickInterval it looks at the licence and the driver, reads the temperatures, works out
// what each fan should be doing, and writes that duty through IFanControlSurface, so there is no vendor reference
// anywhere in this file. A Find My Fans run or a single-fan calibration takes over the tick while it runs.
//
// Release. The moment something is missing - the licence, the driver - the fans are released to firmware, logged.
// A hand-back the chip does not confirm within MaxUnconfirmedHandBackTicks ends the service, so the driver hands
// every fan back to the board itself.
//
// Limit. The emergency limit overrides every curve - the hottest of CPU and GPU at or above 90 C gives full speed to
// every fan still under control, and nothing is released until the hottest has been below 85 C for 10 s, logged on
// the way both up and down. Both limits are fixed in code, not configuration.
internal sealed partial class FanControlEngine : BackgroundService
{
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ForeignScanInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan EscalationLogWait = TimeSpan.FromSeconds(1);
    internal static readonly TimeSpan PairingPollTimeout = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan PairingForeignScanInterval = TimeSpan.FromSeconds(5);

    private static readonly Regex CpuTotalLoad = new(@"^cpu\.\d+\.load\.total$", RegexOptions.Compiled);
    private static readonly Regex Gpu3dLoad = new(@"^gpu\.\d+\.d3d\.3d(\.\d+)?\.load$", RegexOptions.Compiled);
    private static readonly Regex GpuCoreLoad = new(@"^gpu\.\d+\.load\.core$", RegexOptions.Compiled);

    private const double EmergencyTempC = 90.0;

    internal const double EmergencyReleaseTempC = 85.0;
    internal const long EmergencyReleaseHoldMs = 10_000;

    // Ticks a temperature source can go missing before everything under its control is handed back. One blank read
    // is ignored - the next tick usually has one; three in a row is sensor loss, not a sample miss.
    internal const int MaxMissedTempReads = 3;

    // Ticks a fan the service handed back may stay manual before the service ends itself so the driver takes it back.
    internal const int MaxUnconfirmedHandBackTicks = 3;

    // A sample of the sampling service older than this is no reading at all.
    internal const long MaxSampleAgeMs = 5000;

    // The duty floor the driver must guarantee before this service writes a fan.
    internal const int RequiredDriverFloorPercent = 20;

    internal const string EmergencyLostReason = "temperature unreadable during the hold";

    private readonly ILogger<FanControlEngine> _logger;
    private readonly LicenseGate _gate;
    private readonly FanControlStore _store;
    private readonly ISnapshotProvider _provider;
    /// <summary>
    /// An int so Interlocked can set it exactly once across threads.
    /// </summary>
    private int _escalated; // last-resort handback already decided; the service is ending
    private int _limitBlindTicks;
    private bool _limitBlindLogged;
    private bool _softwareHeld; // at least one fan is holding Lanverel's own word; published under the state lock
    private readonly PairingStore _pairingStore;
    private readonly object _stateLock = new();
    private readonly object _tickLock = new();
    private readonly Dictionary<string, FanCurveState> _curveStates = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _missedTempReads = new(StringComparer.Ordinal);
    private readonly HashSet<string> _commanded = new(StringComparer.Ordinal);
    private readonly HashSet<string> _takenThisRun = new(StringComparer.Ordinal);
    private readonly HashSet<string> _consent = new(StringComparer.Ordinal);
    private readonly HashSet<string> _handoverTried = new(StringComparer.Ordinal);
    private FanControlStatus _status = new();
    private readonly FanWriteVerifier _verifier = new();
    private readonly HashSet<string> _reassert = new(StringComparer.Ordinal);
    private readonly ResumeDetector _resume = new();
    private readonly Dictionary<string, PendingHandBack> _handBacks = new(StringComparer.Ordinal);
    private readonly FanControlWatchdog _watchdog = new();
    private readonly Dictionary<string, string> _overridden = new(StringComparer.Ordinal);
    private readonly FanTachFollower _follower = new();
    /// <summary>
    /// At most one wake can be pending; starting a run releases it so the loop wakes early.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    private PairingRun? _pairing;
    private DateTime _pairingStartedUtc;
    private DateTime _pairingPolledAt;
    private DateTime? _pairingBlindSinceAt;
    private DateTime _pairingConfirmedAt;
    private bool _pairingHolding;
    private FanPairingStatus _pairingStatus = FanPairingStatus.Idle;
    private CalibrationRun? _calibration;
    private DateTime _calibrationStartedUtc;
    private DateTime _calibrationPolledAt;
    private DateTime? _calibrationBlindSinceAt;
    private DateTime _calibrationConfirmedAt;
    private bool _calibrationHolding;
    private FanCalibrationStatus _calibrationStatus = FanCalibrationStatus.Idle;
    private FanPairMap _pairMap = FanPairMap.Empty;
    private Dictionary<string, int>? _storedFloors; // each fan's saved stop-floor, seeded once; read and kept under the state lock
    private FanPairingResult? _pairMapFrom; // the result the pair map was built from; rebuilt only when it changes
    private ForeignWriterDetector.Finding _foreign = ForeignWriterDetector.Finding.None;
    private DateTime _lastForeignScanAt = DateTime.MinValue;
    private FanControlConfig? _overriddenFor;
    private bool _driving;
    private EmergencyEpisode? _emergency;
    private LostReadings? _emergencyLost;

    // A run is refused while the CPU or GPU load is above this: a busy machine moves its fans by itself.
    internal const double PairingMaxLoadPercent = 30.0;

    internal Func<DriverFanCapabilities> ProbeCapabilities { get; init; } = DriverCapabilities.Probe;
    internal Func<bool> EcRamDriverOutdated { get; init; } = ChipReadability.EcRamDriverOutdated;
    internal Func<bool> DriverRestartOwed { get; init; } = () => Driver.LanverelDriverInstaller.RestartOwed;

    internal Func<bool> EcRamControlMissing { get; init; } = () => ChipFamilies.EcRamGateOpen
        && Lhm.ChipReadability.EcRamChipSeen
        && !LibreHardwareMonitor.Hardware.EcRamControl.Available;

    internal Func<ForeignWriterDetector.Finding> ScanForeignWriters { get; init; } = ForeignWriterDetector.Scan;
    internal Func<DateTime> UtcNow { get; init; } = static () => DateTime.UtcNow;
    internal Func<(long Boot, long Qpc)> ReadClocks { get; init; } = ResumeDetector.ReadSystemClocks;
    internal Action<string> Terminate { get; init; } = static message => Environment.FailFast(message);
    internal TimeSpan WatchdogPollInterval { get; init; } = TimeSpan.FromSeconds(1);

    // The sampling service's bundle, when the runtime has one: fan control then reads the temperatures the sampling
    // service already reads, and a sample older than MaxSampleAgeMs counts as no reading. Null on the tool-mode run,
    // which reads the provider's bundle itself.
    private readonly SensorSampler? _sampler;

    // Every collection a tick touches is created with the engine, so the constructor only keeps its services.
    public FanControlEngine(
        ILogger<FanControlEngine> logger,
        LicenseGate gate,
        FanControlStore store,
        ISnapshotProvider provider,
        PairingStore pairingStore,
        SensorSampler? sampler = null)
    {
        _logger = logger;
        _gate = gate;
        _store = store;
        _provider = provider;
        _pairingStore = pairingStore;
        _sampler = sampler;
    }

    // Every time this engine stamps - polled points, blind spells - comes off the boot clock, never the wall clock, so
    // a wall-clock step cannot abort a run.
    private DateTime IntervalNow() => IntervalClock.At(ReadClocks().Boot);

    public FanControlStatus Status
    {
        // The published status is replaced whole, never changed in place, so the lock only has to
        // guard the swap.
        get { lock (_stateLock) { return _status; } }
    }

    /// <summary>
    /// A provider without a control surface means no fan can be written. Every public action then
    /// refuses as unavailable.
    /// </summary>
    private IFanControlSurface? Surface => _provider as IFanControlSurface;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _gate.Changed += OnGateChanged;
        var watchdogStop = new ManualResetEventSlim(false);
        // Independent of the tick loop: a tick wedged in a driver call is exactly what stops liveness being
        // reported, and an in-tick timer would stall with it. Background, so a process exit does not wait for it.
        var watchdog = new Thread(() => WatchdogLoop(watchdogStop))
        {
            IsBackground = true,
            Name = "fan-control-watchdog",
        };
        watchdog.Start();
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try { Tick(); }
                catch (Exception ex)
                {
                    // A broken tick - the driver handle vanishing under it, say - must not end the service; releasing
                    // the fans to firmware is the safe answer and the loop tries again next tick.
                    _logger.LogWarning(ex, "fan control tick failed; releasing fans to firmware");
                    // ReleaseAll takes the tick lock again; the throwing Tick has already left it,
                    // so this cannot deadlock.
                    ReleaseAll("tick_failed");
                    // Tick skips its own TickCompleted when it throws, so the failure path reports
                    // the completion here. The watchdog then sees a loop that is still turning,
                    // with the holds just released, rather than a stalled one.
                    _watchdog.TickCompleted(ReadClocks().Qpc, Holding());
                }
                bool paired;
                // Read under the tick lock, where runs start and end, so the choice of pace
                // matches what the next tick will do.
                lock (_tickLock) paired = _pairing != null || _calibration != null;
                // A run steps at its own pace; starting one wakes the loop early.
                await _wake.WaitAsync(paired ? PairingRules.Step : TickInterval, stoppingToken);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            _gate.Changed -= OnGateChanged;
            // The fans are handed back while the watchdog is still sweeping. The join is bounded,
            // so a stuck watchdog cannot hold up shutdown.
            ReleaseAll("service_stopping");
            // The fans are handed back first, then the watchdog is stopped and given a moment to finish its sweep.
            watchdogStop.Set();
            watchdog.Join(TimeSpan.FromSeconds(2));
        }
    }

    private void WatchdogLoop(ManualResetEventSlim stop)
    {
        // Wait returns true only once stop is set; a timeout runs another sweep.
        while (!stop.Wait(WatchdogPollInterval))
        {
            try { CheckWatchdog(); }
            // The watchdog exists because the loop may be unable to run; nothing here may end it silently and be gone.
            catch (Exception) { }
        }
    }

    // One sweep of the watchdog. A detection ends the service - ReleaseAll cannot help while the tick is stuck, as it
    // takes the tick lock the wedged tick holds.
    internal void CheckWatchdog()
    {
        // Stalled yields a duration only when it judges the tick stuck; any other result ends this
        // sweep.
        if (_watchdog.Stalled(ReadClocks().Qpc) is not long stalledMs) return;
        // ReleaseAll is not an option here: it waits on the tick lock, and the stuck tick holds
        // it.
        Escalate($"the fan-control tick has not completed for {stalledMs / 1000} s while Lanverel holds a fan");
    }

    // End the whole sensor service: the driver watches its process and hands every fan back to the board when it
    // goes. The note is logged first on its own thread, waited on for at most EscalationLogWait, so a stuck logger
    // cannot keep the process alive.
    private void Escalate(string why)
    {
        // The watchdog thread and a tick, through ConfirmHandBacks, can both decide to escalate.
        // The exchange lets only the first through, so the critical line is logged once and
        // Terminate is called once.
        if (Interlocked.Exchange(ref _escalated, 1) != 0) return;
        var message = "fan control: " + why + "; ending the sensor service so the driver hands every fan back to the board";
        var noted = new Thread(() =>
        {
            try { _logger.LogCritical("{Message}", message); }
            catch (Exception) { }
        })
        {
            IsBackground = true,
            Name = "fan-control-escalation-log",
        };
        noted.Start();
        // The log thread gets at most EscalationLogWait. Terminate follows whether or not the note
        // was written, because a logger that blocks must not keep a fan under a dead loop.
        noted.Join(EscalationLogWait);
        // The default Terminate is Environment.FailFast: the process ends at once and no finally
        // block runs, ExecuteAsync's ReleaseAll included. Hand-back then depends on the driver
        // noticing the process is gone.
        Terminate(message);
    }

    // True while some fan is off its board settings: a run in progress counts for every fan it has taken, not only
    // those still under a command.
    private bool Holding()
    {
        // Pending hand-backs count as holding, so a chip that never confirms keeps the watchdog
        // watching.
        lock (_stateLock) return _commanded.Count > 0 || _handBacks.Count > 0 || _softwareHeld
            || _pairingHolding || _calibrationHolding;
    }

    private void OnGateChanged(LicenseSnapshot snapshot)
    {
        // Only a lost licence acts at once; ReleaseAll then waits for any running tick on the tick
        // lock.
        if (snapshot.ControlLicensed) return; // the next tick raises it if the rest of the gate agrees
        _logger.LogInformation("Control licence gone ({Reason}); fans returning to firmware control", snapshot.Reason ?? "-");
        ReleaseAll("not_licensed");
    }

    internal void Tick()
    {
        lock (_tickLock)
        {
            // A run replaces the normal tick completely; the curve loop does not run while one is
            // going.
            if (_pairing != null)
                PairingTickLocked();
            else if (_calibration != null)
                CalibrationTickLocked();
            else
                TickLocked();
            _watchdog.TickCompleted(ReadClocks().Qpc, Holding());
        }
    }

    // Which temperature a channel follows, with the reading that source gives right now: the CPU, the GPU, the chosen
    // sensors combined by their hottest or their average, or otherwise the hotter of CPU and GPU. Sensors that gave no
    // reading are named.
    internal static SourceResolution ResolveSource(FanChannelConfig configured, TemperatureSnapshot temps)
    {
        switch (configured.TempSource)
        {
            case FanTempSource.Cpu:
                return new SourceResolution(temps.Cpu, "Cpu", null);
            case FanTempSource.Gpu:
                return new SourceResolution(temps.Gpu, "Gpu", null);
            default:
                var hot = Hotter(temps.Cpu, temps.Gpu);
                // Default covers Hottest and any value without a case of its own. Following is
                // null when neither CPU nor GPU reads.
                return new SourceResolution(hot, hot is null ? null : SourceRead(FanTempSource.Hottest, (temps.Cpu, temps.Gpu)), null);
            case FanTempSource.Sensors:
                var ids = configured.SourceIds ?? Array.Empty<string>();
                var unavailable = new List<string>();
                double? max = null;
                string? read = null;
                double sum = 0;
                var readings = 0;
                foreach (var id in ids)
                {
                    // Blank ids are skipped and not listed as unavailable.
                    if (string.IsNullOrEmpty(id)) continue;
                    if (!temps.ById.TryGetValue(id, out var celsius)) { unavailable.Add(id); continue; }
                    readings++;
                    sum += celsius;
                    // Strict greater-than, so on a tie the sensor listed first is named as the one
                    // read.
                    if (max is null || celsius > max.Value) { max = celsius; read = id; }
                }
                var names = unavailable.Count > 0 ? unavailable.ToArray() : null;
                if (readings == 0) return new SourceResolution(null, null, names);
                // Average needs every named sensor. Example: 40 and 50 read, a third missing:
                // Average gives no temperature but names the missing one; Hottest gives 50, read
                // from the sensor that gave it, and still names the missing one. All three read at
                // 40, 50 and 60 average to 50.
                return configured.SourceCombine == FanSourceCombine.Average
                    ? names is null ? new SourceResolution(sum / readings, null, null) : new SourceResolution(null, null, names)
                    : new SourceResolution(max, read, names);
        }
    }

    // Which of CPU and GPU a reading came from: the one asked for, or for the hottest the hotter one (CPU on a tie).
    internal static string SourceRead(FanTempSource source, (double? Cpu, double? Gpu) temps)
    {
        switch (source)
        {
            case FanTempSource.Cpu:
                return "Cpu";
            case FanTempSource.Gpu:
                return "Gpu";
            default:
                // Only a GPU strictly hotter wins; a tie, or no reading from either, names the
                // CPU.
                return temps.Gpu is { } gpu && (temps.Cpu is not { } cpu || gpu > cpu) ? "Gpu" : "Cpu";
        }
    }

    // The word for what a channel is doing this tick. Phases inside Auto and Max are dwells the curve reports as a
    // duty, not a behaviour - the state object says which.
    internal static string BehaviourOf(FanChannelMode mode, bool emergency, FanCurveDecision d)
    {
        // Emergency outranks every phase, so a fan at full speed never reads as starting or
        // holding.
        if (emergency) return "emergency";
        if (d.RaiseActive) return "restarting";
        if (d.SpinUpActive) return "starting";
        if (d.HysteresisHeld) return "holding";
        // Ramp-limited with the duty at or above the curve means the curve wants less, so the fan
        // is easing down. Example: curve 40 %, duty 60 % gives "easing_down".
        if (d.RampLimited)
            return d.DutyPercent >= d.CurveDutyPercent ? "easing_down" : "easing_up";
        return mode switch
        {
            FanChannelMode.Manual => "fixed",
            FanChannelMode.Trigger => d.TriggerLatched ? "triggered" : "idle",
            FanChannelMode.Sync => "synced",
            FanChannelMode.Target => d.TargetDirection > 0 ? "easing_up"
                : d.TargetDirection < 0 ? "easing_down" : "targeting",
            _ => "following",
        };
    }

    // The duty another channel of the same machine was driven at this tick - the write target, never the reading, so
    // the follower takes the same rise the leader is given. Null when the follower names no other channel, when the
    // leader syncs to a channel itself, or when the leader is not driven this tick or is blocked - the follower follows
    // its own sensor then. A starting leader contributes its curve duty, not its spin-up kick.
    internal static int? LeaderTarget(
        FanChannelConfig follower,
        IReadOnlyDictionary<string, FanChannelConfig> configById,
        IReadOnlyDictionary<string, FanChannelState> driven)
    {
        var id = follower.LeaderChannelId;
        if (string.IsNullOrEmpty(id) || id == follower.ChannelId) return null;
        // A leader that itself syncs gives nothing, so followers never chain through another
        // follower.
        if (configById.TryGetValue(id, out var cfg) && cfg.Mode == FanChannelMode.Sync) return null;
        if (!driven.TryGetValue(id, out var state) || state.BlockReason is not null
            || state.TargetDutyPercent is not int duty) return null;
        // A starting leader gives its curve duty, so a follower does not copy the spin-up kick.
        return state.Behaviour == "starting" && state.CurveDutyPercent is int curve
            ? curve
            : state.TargetDutyPercent;
    }

    // The status every fan shows while the loop is not driving: each channel at Auto with the reason it is blocked,
    // its pairing and its calibration.
    private void PublishBlockedStatus(
        FanControlConfig config,
        DriverFanCapabilities caps,
        FanControlMachine machine,
        bool familyControllable,
        FanPairingState pairing,
        bool licensed,
        string block,
        FanControlChannel[] channels,
        TemperatureSnapshot temps,
        BoardChipNote[] chips)
    {
        var calibrations = CalibrationsFor(config, machine);
        // A floor of at least 1 % is shown even when the driver reports 0.
        var floor = Math.Max(caps.DutyFloorPercent, 1);
        var states = channels.Select(ch =>
        {
            var (gate, deviceClass, channelPairing) = PairGate(ch);
            calibrations.TryGetValue(ch.ChannelId, out var facts);
            return new FanChannelState
            {
                ChannelId = ch.ChannelId,
                Label = ch.Label,
                Source = ch.Source,
                Controllable = ch.Controllable && gate == null,
                ActiveMode = FanChannelMode.Auto,
                ConfiguredMode = config.Channels.FirstOrDefault(c => c.ChannelId == ch.ChannelId)?.Mode ?? FanChannelMode.Auto,
                BlockReason = block,
                MeasuredDutyPercent = ch.MeasuredDutyPercent,
                Rpm = ch.Rpm,
                Unreadable = ch.Unreadable,
                DutyWithheld = ch.DutyWithheld,
                DeviceClass = deviceClass,
                Pairing = channelPairing,
                TachShownOn = _pairMap.ClaimedBy(ch.ChannelId),
                CalibratedFloorPercent = facts.InUse?.FloorFor(floor),
                CalibratedUtc = facts.InUse?.MeasuredUtc,
                CalibrationStale = facts.Stale,
            };
        }).ToArray();
        lock (_stateLock)
        {
            _status = new FanControlStatus
            {
                ControlLicensed = licensed,
                DriverWriteCapable = caps.CanWriteFans,
                DriverStatus = caps.Status,
                DutyFloorPercent = floor,
                BoardVendor = machine.BoardVendor,
                BoardModel = machine.BoardModel,
                FamilyControllable = familyControllable,
                Chips = chips,
                PairedUtc = pairing.Result?.FinishedUtc,
                PairingStale = pairing.Stale,
                ForeignWriter = _foreign.Name,
                Enabled = config.Enabled,
                ProfileName = config.ProfileName,
                BlockReason = block,
                EmergencyTempC = EmergencyTempC,
                Channels = states,
                TemperatureSources = temps.Options,
                CpuTempWithheld = temps.CpuWithheld,
                CpuTempProvider = temps.CpuProvider,
                ConfigProblem = _store.LoadProblem,
                Config = config,
            };
        }
    }

    private void ReleaseAll(string reason)
    {
        lock (_tickLock) ReleaseAllLocked(reason);
    }

    // Ends any run, hands every fan back to the board and forgets every curve's state.
    private void ReleaseAllLocked(string reason)
    {
        // Runs end first, each with its own hand-back and "aborted" status. The RestoreAllAuto
        // below then covers every channel again, including those a run never touched.
        if (_pairing != null) EndPairingLocked(reason);
        if (_calibration != null) EndCalibrationLocked(reason);
        var surface = Surface;
        if (surface != null)
        {
            FanHandBack[] handBacks;
            try { handBacks = surface.RestoreAllAuto(); }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "restoring fans to automatic failed");
                handBacks = Array.Empty<FanHandBack>();
            }
            // Only a foreign-writer release marks its pending hand-backs as standing aside.
            // HandoverDue and TakeBackLocked treat those as the other program's fans, not this
            // service's unfinished hand-backs.
            var standAside = reason == "foreign_writer";
            foreach (var hb in handBacks)
                NoteHandBack(hb.ChannelId, hb.Result, standAside);
        }
        // _takenThisRun and _handBacks survive a release: the first keeps the right to hand a fan
        // over later, the second keeps pending hand-backs checked until confirmed.
        lock (_stateLock)
        {
            foreach (var state in _curveStates.Values) state.Reset();
            _missedTempReads.Clear();
            _commanded.Clear();
            _reassert.Clear();
            _verifier.ResetAll();
        }
        EndEmergency(reason);
        // The "released" line is written only when the loop had been driving, so repeated releases
        // from a blocked state do not flood the log.
        if (_driving) _logger.LogInformation("fan control released to firmware ({Reason})", reason);
        _driving = false;
    }

    // Hands one channel back: only when this service commanded it or the chip reports it under software control,
    // unless forced.
    private void ReleaseChannel(IFanControlSurface surface, FanControlChannel channel, bool force = false)
    {
        CurveStateFor(channel.ChannelId).Reset();
        _follower.Reset(channel.ChannelId);
        lock (_stateLock)
        {
            _missedTempReads.Remove(channel.ChannelId);
            _reassert.Remove(channel.ChannelId);
        }
        bool wasCommanded;
        lock (_stateLock) wasCommanded = _commanded.Remove(channel.ChannelId);
        var held = wasCommanded || channel.UnderSoftwareControl;
        // Unforced, nothing is written to a channel this service does not hold, so another
        // program's fixed speed is left alone.
        if (!force && !held) return;
        var result = surface.RestoreAuto(channel.ChannelId);
        // A forced hand-back of a channel this service never held is skipped when unconfirmed. The
        // chip staying manual there is another program's setting, and it must not end the service.
        if (!held && result.FailureReason == "handback_unconfirmed") return;
        NoteHandBack(channel.ChannelId, result);
    }

    // A confirmed hand-back clears the channel; an unconfirmed one is watched by ConfirmHandBacks.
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
            // A repeated failure keeps the earlier tick count, so handing back again does not
            // restart the clock toward escalation. StandAside only ever turns on once any
            // hand-back of the channel asked for it.
            _handBacks[channelId] = first
                ? new PendingHandBack(0, standAside)
                : pending with { StandAside = pending.StandAside | standAside };
        }
        if (first)
            _logger.LogWarning("{Channel} handed back to the board but not confirmed ({Reason}); reading the chip again, and ending the service if it is still not back within {Ticks} ticks",
                channelId, result.FailureReason, MaxUnconfirmedHandBackTicks);
    }

    // Reads each pending hand-back off the chip again; one still manual after MaxUnconfirmedHandBackTicks ends the service.
    private void ConfirmHandBacks(FanControlChannel[] channels)
    {
        List<string>? confirmed = null;
        List<string>? stuck = null;
        lock (_stateLock)
        {
            if (_handBacks.Count == 0) return;
            foreach (var id in _handBacks.Keys.ToArray())
            {
                var channel = Array.Find(channels, c => c.ChannelId == id);
                // A channel that no longer enumerates cannot be read, so its pending hand-back is
                // dropped rather than escalated.
                if (channel is null)
                {
                    _handBacks.Remove(id);
                    continue;
                }
                // ManualOnChip null means the chip cannot say. The channel then counts as back
                // once it is no longer reported under software control.
                if (channel.ManualOnChip == false || (channel.ManualOnChip is null && !channel.UnderSoftwareControl))
                {
                    _handBacks.Remove(id);
                    (confirmed ??= new List<string>()).Add(id);
                    continue;
                }
                // The count rises once per check, not once per step. Checks run at most once per
                // TickInterval during runs, so three checks take about 6 s even though a run steps
                // faster.
                var ticks = _handBacks[id].Ticks + 1;
                _handBacks[id] = _handBacks[id] with { Ticks = ticks };
                // Example: a hand-back noted at 0 is checked at 1, 2 and 3; the third check still
                // reading manual escalates.
                if (ticks >= MaxUnconfirmedHandBackTicks) (stuck ??= new List<string>()).Add(id);
            }
        }
        if (confirmed != null)
            _logger.LogInformation("{Channels} confirmed back with the board", string.Join(", ", confirmed));
        if (stuck != null)
            Escalate($"{string.Join(", ", stuck)} still not back with the board {MaxUnconfirmedHandBackTicks} ticks after it was handed back");
    }

    // Logs once when the emergency limit goes blind and once when it can see again.
    private void LogLimitBlind(IReadOnlyList<FanChannelState> states, bool limitCanSee)
    {
        // Only channels blocked for a blind limit count; a channel blocked for another reason does
        // not set off this warning.
        var blind = states.Where(s => s.BlockReason == "limit_temp_unavailable").Select(s => s.ChannelId).ToArray();
        if (blind.Length != 0 && !_limitBlindLogged)
        {
            _limitBlindLogged = true;
            _logger.LogWarning("no CPU or GPU temperature for {Ticks} ticks, so the emergency limit cannot see: {Channels} back to the board until one reads",
                MaxMissedTempReads, string.Join(", ", blind));
            return;
        }
        // The all-clear needs no blind channel and a limit that can see. One without the other
        // leaves the warning armed, so it is not repeated.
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

    // True when a commanded channel reads back a duty other than the one last written to it.
    private bool ReadBackDisagrees(FanControlChannel[] channels)
    {
        lock (_stateLock)
        {
            foreach (var channel in channels)
            {
                if (_commanded.Contains(channel.ChannelId)
                    && _curveStates.TryGetValue(channel.ChannelId, out var state)
                    && state.LastCommandedDuty is { } duty
                    && FanWriteVerifier.Disagrees(channel, (int)Math.Round(duty)))
                    return true;
            }
        }
        return false;
    }

    private FanCurveState CurveStateFor(string channelId)
    {
        lock (_stateLock)
        {
            if (_curveStates.TryGetValue(channelId, out var state)) return state;
            state = new FanCurveState();
            // A curve state created after the floors were loaded gets its saved stop-floor here.
            // SeedStoredFloors covers the states that existed at that moment.
            if (_storedFloors != null && _storedFloors.TryGetValue(channelId, out var floor)) state.SeedStopFloor(floor);
            _curveStates[channelId] = state;
            return state;
        }
    }

    private static double? Hotter(double? a, double? b)
    {
        if (a.HasValue)
            return b.HasValue ? Math.Max(a.Value, b.Value) : a;
        return b;
    }

    private static int Bump(Dictionary<string, int> counters, string key)
    {
        // A missing key reads as 0, so the first bump of a key returns 1.
        counters.TryGetValue(key, out var count);
        count++;
        counters[key] = count;
        return count;
    }

    /// <summary>
    /// Each of the three is required: fail-to-auto, a single writer, and a floor of at least
    /// RequiredDriverFloorPercent. A driver floor of 19 % is refused.
    /// </summary>
    internal static bool HasEverySafeguard(DriverFanCapabilities caps) =>
        caps.FailToAuto && caps.SingleWriter && caps.DutyFloorPercent >= RequiredDriverFloorPercent;

    // A channel left manual on the chip by someone other than this service.
    private static bool HeldElsewhere(FanControlChannel channel, bool commandedBefore, bool handingBack)
    {
        // Foreign only when none of this service's own holds apply. A chip that cannot report
        // manual mode (null) is never treated as held elsewhere.
        if (!commandedBefore && !handingBack && !channel.UnderSoftwareControl)
            return channel.ManualOnChip == true;
        return false;
    }

    // True when some channel this service took this run is left manual by another program and may be handed over.
    private bool HandoverDue(FanControlChannel[] channels)
    {
        lock (_stateLock)
        {
            foreach (var channel in channels)
            {
                if (channel.ManualOnChip != true || channel.UnderSoftwareControl
                    || !_takenThisRun.Contains(channel.ChannelId) || _commanded.Contains(channel.ChannelId))
                    continue;
                // A pending hand-back of this service's own, not standing aside, is still this
                // service's to confirm or escalate, so it is not offered for handover.
                if (_handBacks.TryGetValue(channel.ChannelId, out var pending) && !pending.StandAside) continue;
                // Consent from an applied setting always allows a handover. Without consent, only
                // one attempt is made until ForgetConfirmedHandovers clears it.
                if (_consent.Contains(channel.ChannelId) || !_handoverTried.Contains(channel.ChannelId)) return true;
            }
            return false;
        }
    }

    private void ForgetConfirmedHandovers(FanControlChannel[] channels)
    {
        lock (_stateLock)
        {
            if (_handoverTried.Count == 0) return;
            // A tried channel is forgotten once it vanishes or reads non-manual, so another
            // program leaving it fixed again gets one fresh automatic attempt.
            _handoverTried.RemoveWhere(id =>
                Array.Find(channels, c => c.ChannelId == id) is not { } channel || channel.ManualOnChip == false);
        }
    }

    // A channel another fan program left manual: handed over to this service once when it was taken this run, and
    // shown as blocked otherwise.
    private FanChannelState ForeignManual(IFanControlSurface surface, FanControlChannel channel, FanChannelState baseState)
    {
        bool taken, consented, handOver;
        lock (_stateLock)
        {
            taken = _takenThisRun.Contains(channel.ChannelId);
            // Consent is used up here whether or not the handover succeeds; a failed one needs a
            // new applied setting or a user take-back.
            consented = _consent.Remove(channel.ChannelId);
            handOver = taken && (consented || !_handoverTried.Contains(channel.ChannelId));
        }
        if (handOver)
        {
            var trigger = consented ? "an applied setting" : "found left behind";
            var result = SendTakeBack(surface, channel.ChannelId);
            if (result.Ok)
            {
                _logger.LogWarning("{Channel} handed over ({Trigger}): another fan program left it at a fixed speed; the board's word from Lanverel's take of it is back on the chip and confirmed, and the fan is driven at its setting from the next tick",
                    channel.ChannelId, trigger);
                // MeasuredDutyPercent is cleared because the reading taken before the handover is
                // the other program's duty, not the board's.
                return baseState with { ActiveMode = FanChannelMode.Auto, MeasuredDutyPercent = null };
            }
            _logger.LogWarning("{Channel} left where it is ({Trigger}, not handed over): {Code} ({Message})",
                channel.ChannelId, trigger, result.Code, result.Message);
            lock (_stateLock)
            {
                // A busy bus sent nothing, so it does not count as the one attempt; the next tick
                // tries again.
                if (result.Code != "bus_busy") _handoverTried.Add(channel.ChannelId);
                // taken is read again because SendTakeBack drops the channel from _takenThisRun
                // when nothing is kept or the driver refuses. The status then stops offering a
                // take-back.
                taken = _takenThisRun.Contains(channel.ChannelId);
            }
        }
        return baseState with { ActiveMode = FanChannelMode.Auto, BlockReason = "foreign_manual", CanTakeBack = taken };
    }

    public FanTakeBackResult TakeBack(string channelId)
    {
        FanTakeBackResult result;
        lock (_tickLock) result = TakeBackLocked(channelId);
        if (result.Ok)
            _logger.LogWarning("{Channel} taken back at the user's request: handed to the board with the board's word from Lanverel's last take of it, and driven at its setting from the next tick",
                channelId);
        else
            _logger.LogWarning("{Channel} not taken back at the user's request: {Code} ({Message})",
                channelId, result.Code, result.Message);
        return result;
    }

    private FanTakeBackResult TakeBackLocked(string channelId)
    {
        var surface = Surface;
        if (surface == null) return FanTakeBackResult.Refuse("unavailable", "no fan-control surface on this machine");
        if (!_gate.Current.ControlLicensed) return FanTakeBackResult.Refuse("not_licensed", "no Control licence");
        // The foreign-writer scan runs fresh here, not from the last periodic scan, because a user
        // action can come between scans.
        var foreign = ScanForeignWriters();
        if (foreign.Found && !foreign.Advisory) return FanTakeBackResult.Refuse("foreign_writer", foreign.Name + " is running");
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
        var channel = Array.Find(surface.EnumerateChannels(), c => c.ChannelId == channelId);
        // The chip is enumerated again, because the published status may be a tick old and the fan
        // may since have gone back to the board.
        if (channel is null || !HeldElsewhere(channel, commanded, handingBack))
            return FanTakeBackResult.Refuse("not_foreign_manual", "no longer on a fixed speed set elsewhere");
        return SendTakeBack(surface, channelId);
    }

    private FanTakeBackResult SendTakeBack(IFanControlSurface surface, string channelId)
    {
        var result = surface.ResendHandBack(channelId);
        if (result.Ok)
        {
            if (result.Note == "duty_byte_refused")
                _logger.LogWarning("{Channel}: the driver refused the duty byte the board's curve starts from (under its floor); until Windows restarts, whenever this fan is with the board its curve starts from the duty Lanverel last set",
                    channelId);
            // The verifier's history for this channel is from before the handover, so it is
            // cleared.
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
                // Nothing kept, or a refused word, will not change on retry. Forgetting the
                // channel's take this run stops both automatic and user take-backs from trying
                // again.
                lock (_stateLock) _takenThisRun.Remove(channelId);
                return FanTakeBackResult.Refuse("refused", result.FailureReason == "nothing_kept"
                    ? "no word of the board's kept for it"
                    : "the driver refused the board's word");
        }
        return FanTakeBackResult.Refuse("failed", result.FailureReason ?? "unknown");
    }

    // The channels whose settings differ between two configurations; a channel missing on one side counts as defaults.
    internal static HashSet<string> ChangedChannels(FanControlConfig previous, FanControlConfig next)
    {
        var changed = new HashSet<string>(StringComparer.Ordinal);
        var ids = previous.Channels.Select(c => c.ChannelId)
            .Concat(next.Channels.Select(c => c.ChannelId))
            .Distinct(StringComparer.Ordinal);
        foreach (var id in ids)
        {
            // A channel present on one side only is compared against a default config, so adding a
            // channel with default settings is no change.
            var before = previous.Channels.FirstOrDefault(c => c.ChannelId == id) ?? new FanChannelConfig { ChannelId = id };
            var after = next.Channels.FirstOrDefault(c => c.ChannelId == id) ?? new FanChannelConfig { ChannelId = id };
            if (!SameSettings(before, after)) changed.Add(id);
        }
        return changed;
    }

    private static bool SameSettings(FanChannelConfig a, FanChannelConfig b)
    {
        if (!(a.Points ?? Array.Empty<FanCurvePoint>()).SequenceEqual(b.Points ?? Array.Empty<FanCurvePoint>())) return false;
        if (!(a.SourceIds ?? Array.Empty<string>()).SequenceEqual(b.SourceIds ?? Array.Empty<string>())) return false;
        // Record equality compares arrays by reference, so the arrays are compared by content
        // above and then blanked before the record compare. Null and empty arrays count as the
        // same.
        return a with { Points = Array.Empty<FanCurvePoint>(), SourceIds = Array.Empty<string>() }
            == b with { Points = Array.Empty<FanCurvePoint>(), SourceIds = Array.Empty<string>() };
    }

    public FanPairingStatus PollPairing()
    {
        lock (_stateLock) { _pairingPolledAt = IntervalNow(); return _pairingStatus; }
    }

    // The latest run - "running" is the sign a client reads to know the service started a run of its own.
    internal FanPairingStatus PairingStatus { get { lock (_stateLock) return _pairingStatus; } }

    // Begins a Find My Fans run. A refusal comes back with the status untouched, so the next poll still reads the last
    // result and a refused start never clears it away.
    public FanPairingStatus StartPairing()
    {
        lock (_tickLock)
        {
            var now = UtcNow();
            var at = IntervalNow();
            // The refusal check scans for foreign writers and stamps the scan time, so the run's
            // first abort check does not scan again straight away.
            var reason = PairingRefusalLocked(at, out var outputs);
            if (reason != null)
            {
                _logger.LogInformation("Find my fans not started: {Reason}", reason);
                // The refusal is copied onto the held status, not stored, so the last finished or
                // aborted result stays in place for the next poll.
                lock (_stateLock) return _pairingStatus with { Refused = reason };
            }
            // Everything held is handed back to the board before the run's first raise.
            ReleaseAllLocked("pairing");
            _pairing = new PairingRun(outputs);
            _pairingBlindSinceAt = null;
            _pairingConfirmedAt = at;
            lock (_stateLock)
            {
                _pairingStartedUtc = now;
                _pairingPolledAt = at;
                _pairingStatus = RunningStatus(_pairing, now);
            }
            _logger.LogInformation("Find my fans started on {Count} outputs: {Outputs}",
                outputs.Count, string.Join(", ", outputs));
        }
        // The semaphore holds at most one wake. A second start before the loop wakes finds it
        // full, which is harmless because one wake is enough.
        try { _wake.Release(); }
        catch (SemaphoreFullException) { }
        lock (_stateLock) return _pairingStatus;
    }

    // The person asks for a run to end: the same hand-back an abort does. A stop that finds none running is a no-op
    // and answers with the result already held, so a double tap cannot erase it.
    public FanPairingStatus StopPairing()
    {
        lock (_tickLock) { if (_pairing != null) EndPairingLocked("stopped"); }
        lock (_stateLock) return _pairingStatus;
    }

    // What makes a machine not ready to find its fans, or null when it is: a licence, a sound driver, no foreign fan
    // program, an identified machine, outputs to raise, a temperature under the limit and a quiet machine.
    private string? PairingRefusalLocked(DateTime at, out IReadOnlyList<string> outputs)
    {
        outputs = Array.Empty<string>();
        // Only one run of either kind at a time.
        if (_pairing != null || _calibration != null) return "already_running";
        if (!_gate.Current.ControlLicensed) return "not_licensed";
        if (DriverBlock(ProbeCapabilities()) is { } driverProblem) return driverProblem;
        _foreign = ScanForeignWriters();
        _lastForeignScanAt = at;
        if (_foreign.Found && !_foreign.Advisory) return "foreign_writer";
        var machine = Surface?.DescribeMachine() ?? new FanControlMachine(null, null, Array.Empty<string>());
        // A run's result is kept per machine, so a machine that cannot be identified is refused.
        if (!FanPairingMachine.Of(machine).Known) return "machine_unreadable";
        // Outputs marked as pumps are left out of the run.
        var pumps = PumpsMarked(machine);
        var channels = Surface?.EnumerateChannels() ?? Array.Empty<FanControlChannel>();
        outputs = channels
            .Where(c => c.Controllable && c.OnBoard && c.Unreadable is null && !pumps.ContainsKey(c.ChannelId))
            .Select(c => c.ChannelId)
            .ToArray();
        if (outputs.Count == 0) return "no_outputs";
        var temps = ReadTemperatures();
        if (Hotter(temps.Cpu, temps.Gpu) is null) return "no_temperature";
        lock (_stateLock)
        {
            // A latched episode still holding below the limit refuses too, not only a reading at
            // or above it.
            if (_emergency != null) return "temperature_limit";
        }
        if (IsEmergency(temps.Cpu, temps.Gpu)) return "temperature_limit";
        // Either load above PairingMaxLoadPercent refuses. A load that cannot be read does not
        // count against the run.
        if ((temps.CpuLoad is { } cl && cl > PairingMaxLoadPercent) || (temps.GpuLoad is { } gl && gl > PairingMaxLoadPercent))
        {
            _logger.LogInformation("Find my fans: CPU load {Cpu} %, GPU load {Gpu} % ({From}), above {Max} %",
                temps.CpuLoad is { } xc ? xc.ToString("F0") : "-", temps.GpuLoad is { } xg ? xg.ToString("F0") : "-",
                temps.GpuLoadFrom ?? "none", PairingMaxLoadPercent);
            return "busy_machine";
        }
        return null;
    }

    // Why the driver cannot be trusted with the fans, or null when it can.
    private string? DriverBlock(DriverFanCapabilities caps)
    {
        // The outdated checks come first, so a driver too old to answer the probe reads as
        // outdated rather than absent.
        if (caps.Status == "probe_unsupported" || EcRamDriverOutdated() || DriverRestartOwed()) return "driver_outdated";
        if (!caps.Present) return "driver_absent";
        if (!caps.CanWriteFans) return "driver_read_build";
        // Checked after write capability, so a missing embedded-controller path is reported only
        // for a driver that could otherwise write.
        if (EcRamControlMissing()) return "driver_outdated";
        if (!HasEverySafeguard(caps)) return "driver_safeguards_missing";
        return null;
    }

    // One tick of a Find My Fans run: abort checks, then the run's raises and hand-backs.
    private void PairingTickLocked()
    {
        var run = _pairing!;
        var (boot, qpc) = ReadClocks();
        _watchdog.TickStarting(qpc);
        var resumed = _resume.Observe(boot, qpc);
        var now = IntervalClock.At(boot);
        var surface = Surface;
        var channels = surface?.EnumerateChannels() ?? Array.Empty<FanControlChannel>();
        // Published for Holding, so the watchdog counts fans left under software control even when
        // no run step holds them.
        lock (_stateLock) _softwareHeld = channels.Any(c => c.UnderSoftwareControl);

        // Hand-backs are checked at the normal tick pace, not at every run step, so
        // MaxUnconfirmedHandBackTicks keeps its meaning during a run.
        if (now - _pairingConfirmedAt >= TickInterval)
        {
            ConfirmHandBacks(channels);
            _pairingConfirmedAt = now;
        }

        var temps = ReadTemperatures();
        var abort = PairingAbortLocked(now, resumed, temps, surface);
        if (abort != null)
        {
            EndPairingLocked(abort);
            PublishPairingStatusLocked(channels, temps);
            return;
        }
        foreach (var act in run.Step(now, channels))
        {
            if (act.Kind == PairingActionKind.HandBack)
            {
                NoteHandBack(act.OutputId, surface!.RestoreAuto(act.OutputId));
            }
            else
            {
                _watchdog.Arm();
                // The raise is a fixed 80 % duty.
                var wrote = surface!.SetDuty(act.OutputId, 80, userRequested: true);
                if (!wrote.Ok)
                {
                    _logger.LogWarning("Find my fans: raising {Channel} was refused ({Reason})",
                        act.OutputId, wrote.FailureReason);
                    // One refused raise ends the whole run, and every fan goes back to the board.
                    EndPairingLocked("write_refused");
                    PublishPairingStatusLocked(channels, temps);
                    return;
                }
                // Recorded only after a write succeeds, so only fans this service really took can
                // be handed over later.
                lock (_stateLock) _takenThisRun.Add(act.OutputId);
            }
        }
        if (run.Finished)
            FinishPairingLocked(UtcNow());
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

    // The decision to end a Find My Fans run early, checked every tick while one runs; null means the run goes on.
    private string? PairingAbortLocked(
        DateTime at, bool resumed, TemperatureSnapshot temps, IFanControlSurface? surface)
    {
        if (surface == null) return "driver_absent";
        if (resumed) return "resumed_from_sleep";
        if (!_gate.Current.ControlLicensed) return "not_licensed";
        if (DriverBlock(ProbeCapabilities()) is { } lostReason) return lostReason;
        lock (_stateLock)
        {
            // Nothing has polled for the whole window: whatever was driving the run is no longer watching.
            if (at - _pairingPolledAt > PairingPollTimeout) return "window_gone";
        }
        if (at - _lastForeignScanAt >= PairingForeignScanInterval)
        {
            _foreign = ScanForeignWriters();
            _lastForeignScanAt = at;
        }
        if (_foreign.Found && !_foreign.Advisory) return "foreign_writer";
        // The limit is checked before the blind test. IsEmergency is false with no readings, so a
        // blind machine falls through to the ride-out.
        if (IsEmergency(temps.Cpu, temps.Gpu)) return "temperature_limit";
        if (Hotter(temps.Cpu, temps.Gpu) is null)
        {
            // One blank sample is a beat; MaxMissedTempReads ticks without any is a lost sensor.
            _pairingBlindSinceAt ??= at;
            // Timed on the boot clock, not counted in steps, because run steps are faster than
            // ticks. Example: first blank at t = 0 aborts at t = 6 s or later, once 2 s × 3 have
            // passed without a reading.
            if (at - _pairingBlindSinceAt.Value >= TickInterval * MaxMissedTempReads) return "temperatures_quiet";
        }
        else
        {
            _pairingBlindSinceAt = null;
        }
        return null;
    }

    // Ends a Find My Fans run early and hands every fan back to the board before publishing "aborted"; nothing is kept.
    private void EndPairingLocked(string reason)
    {
        var run = _pairing;
        if (run == null) return;
        // Cleared before any hand-back, so nothing called from here can find the run still going
        // and end it a second time.
        _pairing = null;
        var actions = run.Abort(reason);
        var surface = Surface;
        if (surface != null)
        {
            foreach (var act in actions)
                NoteHandBack(act.OutputId, surface.RestoreAuto(act.OutputId));
            FanHandBack[] handBacks;
            try { handBacks = surface.RestoreAllAuto(); }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "restoring fans to automatic after Find my fans failed");
                handBacks = Array.Empty<FanHandBack>();
            }
            foreach (var hb in handBacks)
                NoteHandBack(hb.ChannelId, hb.Result);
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
        _logger.LogInformation("Find my fans ended early ({Reason}) at output {Index} of {Count}; every fan is back with the board and nothing was kept",
            reason, Math.Min(run.OutputIndex + 1, run.OutputCount), run.OutputCount);
    }

    // The run reached its last output: keep its outcomes for this machine, with kept matches, kept fan answers and
    // carried pump marks folded in.
    private void FinishPairingLocked(DateTime now)
    {
        var run = _pairing!;
        _pairing = null;
        var machine = Surface?.DescribeMachine() ?? new FanControlMachine(null, null, Array.Empty<string>());
        var inUse = _pairingStore.For(FanPairingMachine.Of(machine)).Result;
        // The order matters: kept matches first, then kept fan answers, then pump marks carried
        // over. The saved result then carries all three.
        var outputs = WithKeptMatches(run.Outcomes.Select(ToOutput).ToArray(), inUse);
        outputs = PairingMarks.WithKeptFanAnswers(outputs, _pairingStore.FanAnswersFor(FanPairingMachine.Of(machine)));
        var marked = PairingMarks.WithCarriedPumps(outputs, PumpsMarked(machine));
        // Each result is stamped with the rules version it was found under.
        var result = new FanPairingResult { FinishedUtc = now, RulesVersion = 5, Outputs = marked };
        // Saved before the status reads "finished", so a client seeing "finished" finds the result
        // already stored.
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
                Outcomes = marked,
            };
        }
        _logger.LogInformation("Find my fans finished: {Summary}", string.Join("; ", marked.Select(o =>
            o.TachId == null
                ? o.OutputId + " " + o.Outcome
                : o.AnswerKeptFromUtc is { } kept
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
        var machine = Surface?.DescribeMachine() ?? new FanControlMachine(null, null, Array.Empty<string>());
        PublishBlockedStatus(_store.Load(), ProbeCapabilities(), machine,
            channels.Any(c => c.Controllable && c.OnBoard), PairingInUse(machine), _gate.Current.ControlLicensed,
            "pairing", _pairMap.Apply(channels), temps, Surface?.DescribeChips() ?? Array.Empty<BoardChipNote>());
    }

    // The pairing result in use for this machine; the pair map is rebuilt when that result changes.
    private FanPairingState PairingInUse(FanControlMachine machine)
    {
        var identity = FanPairingMachine.Of(machine);
        var state = identity.Known
            ? _pairingStore.For(identity)
            : FanPairingState.None with { Stale = "machine_unreadable" };
        // Compared by reference: the map is rebuilt only when the store returns a different result
        // object.
        if (!ReferenceEquals(state.Result, _pairMapFrom))
        {
            _pairMapFrom = state.Result;
            _pairMap = FanPairMap.From(state.Result);
        }
        FanPairMap.Publish(_pairMap);
        return state;
    }

    // Why a channel may not be driven by its pairing, with its device class and the pairing shown for it.
    private (string? Gate, string? DeviceClass, FanChannelPairing? Pairing) PairGate(FanControlChannel channel)
    {
        var output = _pairMap.Output(channel.ChannelId);
        if (output is null) return ("not_paired", null, null);
        var hint = PumpSignature.HintFor(output, channel.Label);
        var pairing = new FanChannelPairing(output.Outcome, output.TachId, output.BaselineRpm, output.RaisedRpm,
            output.Detail, output.DeviceClassFrom, hint, output.KeptFromUtc, output.KeptBecause, output.AnswerKeptFromUtc);
        if (output.Outcome != "paired") return ("unpaired", null, pairing);
        if (output.DeviceClass == "pump") return ("pump", "pump", pairing);
        // A pump hint counts only while no class is recorded; an explicit "fan" mark overrides it.
        if (output.DeviceClass == null && hint != null) return ("pump_unconfirmed", null, pairing);
        return (null, "fan", pairing);
    }

    private Dictionary<string, FanPairingOutput> PumpsMarked(FanControlMachine machine) =>
        _pairingStore.PumpMarksFor(FanPairingMachine.Of(machine))
            .ToDictionary(o => o.OutputId, StringComparer.Ordinal);

    // An output this run could not judge keeps the pairing of the result in use, unless its tach answered another output.
    internal static FanPairingOutput[] WithKeptMatches(FanPairingOutput[] outcomes, FanPairingResult? inUse)
    {
        if (inUse is null) return outcomes;
        var answered = outcomes
            .Where(o => o.Outcome == "paired" && o.TachId != null)
            .Select(o => o.TachId!)
            .ToHashSet(StringComparer.Ordinal);
        return outcomes.Select(o =>
        {
            // Only outputs this run could not judge may keep an older pairing. A fresh "paired" or
            // another outcome always replaces it.
            if (o.Outcome is not ("already_near_full" or "unclear")) return o;
            var kept = inUse.Outputs.FirstOrDefault(p => p.OutputId == o.OutputId);
            if (kept is null || kept.Outcome != "paired") return o;
            // If the kept tach answered another output in this run, keeping the old pairing would
            // put one tach on two outputs.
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
            _logger.LogInformation("Find my fans result of {FinishedUtc} reverted by the user from the ledger; the earlier result, or none, is in use from the next tick",
                finishedUtc);
        else
            _logger.LogInformation("Find my fans result of {FinishedUtc} not reverted: {Code} ({Message})",
                finishedUtc, result.Code, result.Message);
        return result;
    }

    private FanRevertResult RevertPairingLocked(DateTime finishedUtc)
    {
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
            _logger.LogWarning("{Channel} marked as a {Class} by the user; {Effect}",
                outputId, pump ? "pump" : "fan",
                pump ? "it stays with the board and Lanverel writes nothing to it" : "Lanverel may drive it like any other paired fan");
        else
            _logger.LogWarning("{Channel} not marked: {Code} ({Message})", outputId, result.Code, result.Message);
        return result;
    }

    private FanMarkResult MarkDeviceClassLocked(string outputId, bool pump)
    {
        var surface = Surface;
        if (surface == null) return FanMarkResult.Refuse("unavailable", "no fan-control surface on this machine");
        if (!_gate.Current.ControlLicensed) return FanMarkResult.Refuse("not_licensed", "no Control licence");
        if (_pairing != null) return FanMarkResult.Refuse("running", "Find my fans is running");
        var machine = surface.DescribeMachine();
        var inUse = _pairingStore.For(FanPairingMachine.Of(machine)).Result;
        var output = inUse?.Outputs.FirstOrDefault(o => o.OutputId == outputId);
        if (output is null || output.Outcome != "paired")
            return FanMarkResult.Refuse("not_paired", "not a paired output of the result in use");
        var label = surface.EnumerateChannels().FirstOrDefault(c => c.ChannelId == outputId)?.Label;
        var from = PumpSignature.HintFor(output, label) ?? "user";
        // The save refuses when the result in use changed between reading it above and saving, so
        // a mark never lands on a newer result.
        if (!_pairingStore.SaveDeviceClass(FanPairingMachine.Of(machine), outputId, pump ? "pump" : "fan", from))
            return FanMarkResult.Refuse("not_paired", "the result in use changed");
        return FanMarkResult.Done;
    }

    // Which calibration each channel uses, or why its saved one no longer applies.
    private Dictionary<string, CalibrationFacts> CalibrationsFor(FanControlConfig config, FanControlMachine machine)
    {
        var identity = FanPairingMachine.Of(machine);
        var facts = new Dictionary<string, CalibrationFacts>(StringComparer.Ordinal);
        foreach (var entry in config.Calibrations ?? Array.Empty<FanChannelCalibration>())
        {
            var calibration = entry?.Result;
            if (calibration is null || string.IsNullOrEmpty(entry!.ChannelId)) continue;
            string? stale = null;
            // Only rules version 1 is accepted; anything else is stale whatever the machine.
            if (calibration.RulesVersion != 1)
                stale = "rules_changed";
            else if (!identity.Known || calibration.Machine is null || !calibration.Machine.Matches(identity))
                stale = "machine_changed";
            else
            {
                var tach = _pairMap.TachOf(entry.ChannelId);
                // Stale only when the pair map now names a different tach. No tach known leaves
                // the calibration in use.
                if (tach != null && tach != calibration.TachId) stale = "tach_changed";
            }
            // A later entry for the same channel replaces an earlier one.
            facts[entry.ChannelId] = stale == null
                ? new CalibrationFacts(calibration, null)
                : new CalibrationFacts(null, stale);
        }
        return facts;
    }

    public FanCalibrationStatus PollCalibration()
    {
        lock (_stateLock) { _calibrationPolledAt = IntervalNow(); return _calibrationStatus; }
    }

    internal FanCalibrationStatus CalibrationStatus { get { lock (_stateLock) return _calibrationStatus; } }

    // Begins calibrating one fan. A refusal comes back with the held status, naming the fan asked for.
    public FanCalibrationStatus StartCalibration(string channelId)
    {
        lock (_tickLock)
        {
            var now = UtcNow();
            var at = IntervalNow();
            var reason = CalibrationRefusalLocked(channelId, at, out var tach, out var floor, out var identity);
            if (reason != null)
            {
                _logger.LogInformation("calibration of {Channel} not started: {Reason}", channelId, reason);
                lock (_stateLock) return _calibrationStatus with { ChannelId = channelId, Refused = reason };
            }
            ReleaseAllLocked("calibrating");
            _calibration = new CalibrationRun(channelId, tach, floor, identity);
            _calibrationBlindSinceAt = null;
            _calibrationConfirmedAt = at;
            lock (_stateLock)
            {
                _calibrationStartedUtc = now;
                _calibrationPolledAt = at;
                _calibrationStatus = RunningStatus(_calibration, now);
            }
            _logger.LogInformation("calibration started on {Channel} (speed from {Tach}, floor {Floor} %)",
                channelId, tach, floor);
        }
        try { _wake.Release(); }
        catch (SemaphoreFullException) { }
        lock (_stateLock) return _calibrationStatus;
    }

    public FanCalibrationStatus StopCalibration()
    {
        lock (_tickLock) { if (_calibration != null) EndCalibrationLocked("stopped"); }
        lock (_stateLock) return _calibrationStatus;
    }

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

    // What makes a fan not ready to calibrate, or null when it is - the same checks a find run demands, plus the fan
    // itself: present, controllable, readable, paired as a fan, behind a tach, on a machine under 80 C and quiet. Out
    // come the tach the run reads, the driver's floor and the machine the result belongs to.
    private string? CalibrationRefusalLocked(
        string channelId, DateTime at, out string tach, out int floor, out FanPairingMachine identity)
    {
        tach = channelId;
        // These values only fill the outs on an early refusal; no run starts with them.
        floor = RequiredDriverFloorPercent;
        identity = new FanPairingMachine();
        if (_pairing != null || _calibration != null) return "already_running";
        if (!_gate.Current.ControlLicensed) return "not_licensed";
        var capabilities = ProbeCapabilities();
        if (DriverBlock(capabilities) is { } driverProblem) return driverProblem;
        // The run's floor is never under RequiredDriverFloorPercent, even when the driver reports
        // less.
        floor = Math.Max(capabilities.DutyFloorPercent, RequiredDriverFloorPercent);
        _foreign = ScanForeignWriters();
        _lastForeignScanAt = at;
        if (_foreign.Found && !_foreign.Advisory) return "foreign_writer";
        var machine = Surface?.DescribeMachine() ?? new FanControlMachine(null, null, Array.Empty<string>());
        identity = FanPairingMachine.Of(machine);
        if (!identity.Known) return "machine_unreadable";
        // Refreshes the pair map before it is applied below, so the gate and tach come from the
        // result now in use.
        PairingInUse(machine);
        var channels = _pairMap.Apply(Surface?.EnumerateChannels() ?? Array.Empty<FanControlChannel>());
        var target = channels.FirstOrDefault(c => c.ChannelId == channelId);
        if (target is null) return "channel_not_found";
        if (!target.Controllable)
            return target.ChipNotDriven ? "chip_not_driven" : "channel_not_controllable";
        if (target.Unreadable is { } unreadable) return unreadable;
        var (gate, _, _) = PairGate(target);
        if (gate != null) return gate;
        if (target.Rpm is null) return "no_tach";
        tach = _pairMap.TachOf(channelId) ?? channelId; // a channel on another output's tach hunts that tach's input
        var temps = ReadTemperatures();
        if (Hotter(temps.Cpu, temps.Gpu) is not { } hot) return "no_temperature";
        bool emergencyNow;
        lock (_stateLock) emergencyNow = _emergency != null;
        // Calibration also refuses at 80 C, below the emergency limit, and while any episode is
        // latched.
        if (emergencyNow || IsEmergency(temps.Cpu, temps.Gpu) || hot >= 80.0)
            return "too_warm";
        if ((temps.CpuLoad is { } cl && cl > PairingMaxLoadPercent) || (temps.GpuLoad is { } gl && gl > PairingMaxLoadPercent))
        {
            _logger.LogInformation("calibration: CPU load {Cpu} %, GPU load {Gpu} % ({From}), above {Max} %",
                temps.CpuLoad is { } xc ? xc.ToString("F0") : "-", temps.GpuLoad is { } xg ? xg.ToString("F0") : "-",
                temps.GpuLoadFrom ?? "none", PairingMaxLoadPercent);
            return "busy_machine";
        }
        return null;
    }

    // One tick of a calibration the service is driving: the same poll, abort, blind-spot and hand-back rules a find
    // run lives by, with the calibration run stepping its one fan.
    private void CalibrationTickLocked()
    {
        var run = _calibration!;
        var (boot, qpc) = ReadClocks();
        _watchdog.TickStarting(qpc);
        var resumed = _resume.Observe(boot, qpc);
        var now = IntervalClock.At(boot);
        var surface = Surface;
        var machine = surface?.DescribeMachine() ?? new FanControlMachine(null, null, Array.Empty<string>());
        // The pair map is refreshed every step, so a reverted or new result takes effect mid-run.
        PairingInUse(machine);
        var channels = _pairMap.Apply(surface?.EnumerateChannels() ?? Array.Empty<FanControlChannel>());
        lock (_stateLock) _softwareHeld = channels.Any(c => c.UnderSoftwareControl);

        if (now - _calibrationConfirmedAt >= TickInterval)
        {
            ConfirmHandBacks(channels);
            _calibrationConfirmedAt = now;
        }

        var temps = ReadTemperatures();
        var abort = CalibrationAbortLocked(now, resumed, temps, surface);
        if (abort != null)
        {
            EndCalibrationLocked(abort);
            PublishCalibrationStatusLocked(channels, temps);
            return;
        }
        var channel = Array.Find(channels, c => c.ChannelId == run.ChannelId);
        foreach (var act in run.Step(now, channel))
        {
            if (act.Kind == CalibrationActionKind.HandBack)
            {
                NoteHandBack(run.ChannelId, surface!.RestoreAuto(run.ChannelId));
            }
            else
            {
                _watchdog.Arm();
                var wrote = surface!.SetDuty(run.ChannelId, act.DutyPercent, userRequested: true);
                if (!wrote.Ok)
                {
                    _logger.LogWarning("calibration: writing {Duty} % to {Channel} was refused ({Reason})",
                        act.DutyPercent, run.ChannelId, wrote.FailureReason);
                    EndCalibrationLocked("write_refused");
                    PublishCalibrationStatusLocked(channels, temps);
                    return;
                }
                lock (_stateLock) _takenThisRun.Add(run.ChannelId);
            }
        }
        // The run can abort itself during Step. Its own reason is preferred to the generic
        // "stopped".
        if (run.Aborted)
            EndCalibrationLocked(run.AbortReason ?? "stopped");
        else if (run.Finished)
            FinishCalibrationLocked(UtcNow());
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

    // The decision to end a calibration before it finished, checked every tick while one runs; null means the next
    // step goes ahead. It ends on a lost driver, licence or window, a resume from sleep, a foreign fan program, the
    // emergency limit or 80 C, or no temperature for MaxMissedTempReads ticks.
    private string? CalibrationAbortLocked(
        DateTime at, bool resumed, TemperatureSnapshot temps, IFanControlSurface? surface)
    {
        if (surface == null) return "driver_absent";
        if (resumed) return "resumed_from_sleep";
        if (!_gate.Current.ControlLicensed) return "not_licensed";
        if (DriverBlock(ProbeCapabilities()) is { } lostReason) return lostReason;
        lock (_stateLock)
        {
            // Nothing has polled for the whole window: whatever was driving the calibration is no longer watching.
            if (at - _calibrationPolledAt > PairingPollTimeout) return "window_gone";
        }
        if (at - _lastForeignScanAt >= PairingForeignScanInterval)
        {
            _foreign = ScanForeignWriters();
            _lastForeignScanAt = at;
        }
        if (_foreign.Found && !_foreign.Advisory) return "foreign_writer";
        if (IsEmergency(temps.Cpu, temps.Gpu)) return "temperature_limit";
        if (Hotter(temps.Cpu, temps.Gpu) is { } hot)
        {
            // A reading at or above 80 C ends a calibration even though the emergency limit is 90
            // C.
            if (hot >= 80.0) return "temperature_limit";
            _calibrationBlindSinceAt = null;
        }
        else
        {
            // Same ride-out as a find run: one blank sample is a beat, a longer spell without any is a lost sensor.
            _calibrationBlindSinceAt ??= at;
            if (at - _calibrationBlindSinceAt.Value >= TickInterval * MaxMissedTempReads) return "temperatures_quiet";
        }
        return null;
    }

    // Ends a calibration early - user abort, lost window, foreign writer, limit, driver loss, failed step write - and hands
    // its fan back to the board before publishing "aborted". Nothing is kept from an interrupted dwell: the curve built
    // so far may be biased by whatever cut it short.
    private void EndCalibrationLocked(string reason)
    {
        var run = _calibration;
        if (run == null) return;
        _calibration = null;
        var actions = run.Abort(reason);
        var surface = Surface;
        if (surface != null)
        {
            foreach (var act in actions)
                NoteHandBack(run.ChannelId, surface.RestoreAuto(run.ChannelId));
            FanHandBack[] handBacks;
            try { handBacks = surface.RestoreAllAuto(); }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "restoring fans to automatic after a calibration run failed");
                handBacks = Array.Empty<FanHandBack>();
            }
            foreach (var hb in handBacks)
                NoteHandBack(hb.ChannelId, hb.Result);
        }
        lock (_stateLock)
        {
            _calibrationHolding = false;
            _calibrationStatus = new FanCalibrationStatus
            {
                State = "aborted",
                ChannelId = run.ChannelId,
                AbortReason = run.AbortReason ?? reason,
                StepIndex = run.StepIndex,
                StepCount = run.StepCount,
                StartedUtc = _calibrationStartedUtc,
                EndedUtc = UtcNow(),
                Table = run.Table,
            };
        }
        _logger.LogInformation("calibration of {Channel} ended early ({Reason}); the fan is back with the board and nothing was kept",
            run.ChannelId, run.AbortReason ?? reason);
    }

    // The run reached its last step: keep what it measured under the channel's id, stamped now, and tell the screen.
    private void FinishCalibrationLocked(DateTime now)
    {
        var run = _calibration!;
        _calibration = null;
        // The measured time is the wall-clock finish time, not the boot clock the run stepped on.
        var finished = run.Result with { MeasuredUtc = now };
        _store.SaveCalibration(finished);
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
                Table = finished.Table,
                Result = finished,
            };
        }
        _logger.LogInformation("calibration of {Channel} finished: hold {Hold} %{AtFloor}, stop {Stop}, start {Start}, {Rows} rows",
            run.ChannelId, finished.HoldDutyPercent, finished.HeldAtFloor ? " (the floor)" : "",
            finished.StopDutyPercent?.ToString() ?? "-", finished.StartDutyPercent?.ToString() ?? "-",
            finished.Table.Length);
    }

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

    private void PublishCalibrationStatusLocked(FanControlChannel[] channels, TemperatureSnapshot temps)
    {
        var machine = Surface?.DescribeMachine() ?? new FanControlMachine(null, null, Array.Empty<string>());
        PublishBlockedStatus(_store.Load(), ProbeCapabilities(), machine,
            channels.Any(c => c.Controllable && c.OnBoard), PairingInUse(machine), _gate.Current.ControlLicensed,
            "calibrating", channels, temps, Surface?.DescribeChips() ?? Array.Empty<BoardChipNote>());
    }

    // Copies every fan's saved stop-floor onto its curve state once, when a machine is first identified, so the curves
    // start from the floors the machine was last judged at.
    private void SeedStoredFloors(FanControlMachine machine)
    {
        // Checked once without the lock to skip the store read on every call, and again after the
        // read: two callers may both pass the first check, and only the first may seed.
        lock (_stateLock) { if (_storedFloors != null) return; }
        var printed = _pairingStore.For(FanPairingMachine.Of(machine)).StopFloors;
        lock (_stateLock)
        {
            if (_storedFloors != null) return; // another poll seeded - "exactly once" holds under concurrency too
            _storedFloors = new Dictionary<string, int>(printed, StringComparer.Ordinal);
            foreach (var (id, floor) in _storedFloors)
                if (_curveStates.TryGetValue(id, out var state)) state.SeedStopFloor(floor);
        }
    }

    // Writes back whichever floors the curves changed, so the screen reads the same number back. Writes happen outside
    // the state lock; the store has its own writers lock.
    private void PersistStopFloors(FanControlMachine machine)
    {
        List<(string Id, int Floor)>? judged = null;
        lock (_stateLock)
        {
            if (_storedFloors == null) return;
            foreach (var (id, state) in _curveStates)
                if (state.StopFloorPercent is { } floor)
                    if (!_storedFloors.TryGetValue(id, out var saved) || saved != floor)
                    {
                        // The stored copy is updated under the lock before the write, so a floor
                        // is queued for saving once even if the next call comes before the save
                        // ends.
                        _storedFloors[id] = floor;
                        (judged ??= new List<(string, int)>()).Add((id, floor));
                    }
        }
        if (judged == null) return;
        var pairingMachine = FanPairingMachine.Of(machine);
        foreach (var (id, floor) in judged) _pairingStore.SaveStopFloor(pairingMachine, id, floor);
    }

    // The temperatures and loads this tick works from: the sampling service's latest bundle when there is one, else a
    // bundle read from the provider. A failed read is an empty snapshot.
    private TemperatureSnapshot ReadTemperatures()
    {
        try
        {
            BundleResult? bundle;
            var fresh = true;
            if (_sampler != null)
            {
                bundle = _sampler.Latest;
                if (bundle is null) return TemperatureSnapshot.Empty;
                // Stopwatch timestamps are the same performance-counter clock the sample is
                // stamped on, so the two can be subtracted.
                fresh = IsFresh(bundle.Sample, Stopwatch.GetTimestamp());
            }
            else
            {
                // With no sampler, a fresh provider read counts as fresh.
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

    // A stale bundle gives no CPU or GPU temperature and no loads; its sensors are still listed, marked stale. A CPU
    // temperature that is only an estimate is withheld, with its provider named.
    internal static TemperatureSnapshot Snapshot(BundleResult bundle, bool fresh)
    {
        double? cpu = null;
        string? cpuWithheld = null;
        // The CPU temperature counts only when live and of high confidence. Any other confidence
        // is withheld, so an estimate never drives a fan or the limit.
        if (fresh && bundle.Cpu.ValueCelsius is { } cpuC && bundle.Cpu.Status == "live")
        {
            // Confidence other than "high" withholds the reading and names it an estimate.
            if (bundle.Cpu.Confidence == "high") cpu = cpuC;
            else cpuWithheld = "cpu_temp_estimate";
        }
        // The provider is named only when its reading was withheld.
        var cpuProvider = cpuWithheld == null ? null : bundle.Cpu.Provider;
        double? gpu = fresh && bundle.Gpu?.TemperatureC is { } gpuC && bundle.Gpu.Status == "live"
            ? gpuC
            : (double?)null;

        var byId = new Dictionary<string, double>(StringComparer.Ordinal);
        var options = new List<FanTempSourceOption>();
        double? cpuLoad = null;
        double? gpu3dLoad = null;
        double? gpuCoreLoad = null;
        foreach (var reading in bundle.Readings ?? Array.Empty<SensorReadingResult>())
        {
            if (reading.Kind == "load" && fresh && reading.Status == "ok"
                && reading.Value is { } load && float.IsFinite(load))
            {
                // Several matches take the largest, floored at 0. Example: cpu.0.load.total 20 and
                // cpu.1.load.total 45 give 45.
                if (CpuTotalLoad.IsMatch(reading.Id)) cpuLoad = Math.Max(cpuLoad ?? 0, load);
                else if (Gpu3dLoad.IsMatch(reading.Id)) gpu3dLoad = Math.Max(gpu3dLoad ?? 0, load);
                else if (GpuCoreLoad.IsMatch(reading.Id)) gpuCoreLoad = Math.Max(gpuCoreLoad ?? 0, load);
                // Load readings never become temperature sources. A stale or unreadable load falls
                // through and is dropped by the kind test below.
                continue;
            }
            if (reading.Kind != "temperature") continue;
            var readable = fresh && reading.Status == "ok"
                && reading.Value is { } value && !float.IsNaN(value) && !float.IsInfinity(value);
            // Only readable temperatures can feed a curve; every temperature is still listed as an
            // option, stale or not.
            if (readable) byId[reading.Id] = reading.Value!.Value;
            var dot = reading.Id.IndexOf('.');
            // The group is the id up to its first dot. An id with no dot, or starting with one, is
            // its own group.
            var group = dot > 0 ? reading.Id.Substring(0, dot) : reading.Id;
            options.Add(new FanTempSourceOption(
                reading.Id,
                reading.Label,
                reading.Device,
                group,
                fresh ? reading.Status : "stale",
                readable ? reading.Value : null,
                fresh ? reading.Reason : "stale_sample"));
        }
        // The 3D engine load is preferred; core load is used only when no 3D reading matched.
        var gpuLoad = gpu3dLoad ?? gpuCoreLoad;
        var gpuLoadFrom = gpu3dLoad.HasValue ? "d3d.3d" : gpuCoreLoad.HasValue ? "load.core" : null;
        return new TemperatureSnapshot(cpu, gpu, byId, options.ToArray(), cpuLoad, gpuLoad, gpuLoadFrom, cpuWithheld, cpuProvider);
    }

    internal static bool IsFresh(SampleInfo? sample, long nowQpc)
    {
        // No sample or no usable frequency gives no age at all, so it counts as stale.
        if (sample is null || sample.QpcFrequencyHz <= 0) return false;
        var age = nowQpc - sample.QpcTicks;
        // A sample stamped ahead of now is stale too. Example: at 10,000,000 Hz the limit is
        // 50,000,000 counts, 5 s.
        return age >= 0 && age <= MaxSampleAgeMs * sample.QpcFrequencyHz / 1000;
    }

    internal static bool IsEmergency(double? cpuC, double? gpuC) =>
        Hotter(cpuC, gpuC) is { } hottest && hottest >= EmergencyTempC;

    // One step of the emergency limit, with its log lines.
    private EmergencyVerdict ObserveEmergency(double? cpuC, double? gpuC, long nowMs)
    {
        EmergencyStep step;
        // The state machine steps under the lock; its log lines are written after, outside it.
        lock (_stateLock) step = StepEmergency(cpuC, gpuC, nowMs);
        if (step.Resumed)
            _logger.LogWarning("temperatures readable again after the emergency hand-back ({Temp:F1} C); fans back to their own settings",
                Hotter(cpuC, gpuC) ?? double.NaN);
        if (step.Released is { Announced: true } released)
            _logger.LogWarning("emergency override released after {Held:F0} s (peak {Peak:F1} C): below {Release:F0} C for {Hold:F0} s; fans back to their own settings",
                (released.LastSeenMs - released.StartedMs) / 1000.0, released.PeakC, EmergencyReleaseTempC, EmergencyReleaseHoldMs / 1000.0);
        if (step.Lost is { } lost) LogEmergencyEnded(lost, EmergencyLostReason);
        return step.Verdict;
    }

    // The emergency state machine, under the state lock. An episode starts at EmergencyTempC, holds until the hottest
    // reading has stayed under EmergencyReleaseTempC for EmergencyReleaseHoldMs, and is lost when a temperature it saw
    // goes missing for MaxMissedTempReads ticks; after a loss the fans stay with the board until those readings return.
    private EmergencyStep StepEmergency(double? cpuC, double? gpuC, long nowMs)
    {
        var hottest = Hotter(cpuC, gpuC);
        var emergency = IsEmergency(cpuC, gpuC);
        var resumed = false;
        (bool Cpu, bool Gpu) stillMissing = (false, false);
        if (_emergencyLost is { } lost)
        {
            var missing = (lost.NeedCpu && cpuC is null) || (lost.NeedGpu && gpuC is null);
            // The missing part still gives no reading and nothing is at the limit, so the fans
            // stay with the board. The lost record is kept, so this repeats every tick until the
            // missing part reads again.
            if (missing && !emergency) return new EmergencyStep(EmergencyVerdict.Lost);
            _emergencyLost = null;
            // "Resumed" is logged only when the lost episode had been announced, so a loss nobody
            // was told about ends silently.
            resumed = !missing && !emergency && lost.Announced;
            if (missing) stillMissing = (lost.NeedCpu, lost.NeedGpu);
        }
        if (emergency && hottest is { } trigger && _emergency == null)
        {
            _emergency = new EmergencyEpisode
            {
                StartedMs = nowMs,
                TriggerC = trigger,
                TriggerPart = SourceRead(FanTempSource.Hottest, (cpuC, gpuC)) == "Gpu" ? "GPU" : "CPU",
                PeakC = trigger,
                SawCpu = stillMissing.Cpu,
                SawGpu = stillMissing.Gpu,
            };
        }
        var episode = _emergency;
        if (episode == null) return new EmergencyStep(EmergencyVerdict.None, Resumed: resumed);
        episode.LastSeenMs = nowMs;
        episode.SawCpu |= cpuC.HasValue;
        episode.SawGpu |= gpuC.HasValue;
        if (hottest is { } hot && hot > episode.PeakC) episode.PeakC = hot;
        // Blind means no reading at all, or a part seen earlier in this episode has since gone
        // missing. Without the second test, a GPU reading 70 C could release an episode whose CPU
        // trigger simply stopped reporting.
        var blind = hottest is null || (episode.SawCpu && cpuC is null) || (episode.SawGpu && gpuC is null);
        // Blind but not at the limit: the cool timer restarts and the miss is counted. A blind
        // tick with some reading still at or above EmergencyTempC is no miss, because the limit
        // can still see heat.
        if (blind && !emergency)
        {
            episode.CoolSinceMs = null;
            episode.MissedTicks++;
            // Misses 1 and 2 hold at full speed; the third consecutive miss ends the episode as
            // lost. The fans go back to the board until those parts read again.
            if (episode.MissedTicks < MaxMissedTempReads) return new EmergencyStep(EmergencyVerdict.Hold, Resumed: resumed);
            _emergency = null;
            _emergencyLost = new LostReadings(episode.SawCpu, episode.SawGpu, episode.Announced);
            return new EmergencyStep(EmergencyVerdict.Lost, null, episode, resumed);
        }
        episode.MissedTicks = 0;
        // Any blind tick or any reading at or above EmergencyReleaseTempC restarts the cool timer,
        // so the hold needs an unbroken cool spell. hottest is never null past the blind test, so
        // this compare only sees real readings.
        if (blind || hottest >= EmergencyReleaseTempC)
        {
            episode.CoolSinceMs = null;
            return new EmergencyStep(EmergencyVerdict.Hold, Resumed: resumed);
        }
        episode.CoolSinceMs ??= nowMs;
        // Example with 2 s ticks: cool from nowMs 100000 releases at 110000, the sixth cool tick.
        // A tick at 84.9 C still counts as cool; one at 85.0 C restarts the count.
        if (nowMs - episode.CoolSinceMs.Value < EmergencyReleaseHoldMs)
            return new EmergencyStep(EmergencyVerdict.Hold, Resumed: resumed);
        _emergency = null;
        // The released episode is returned only so ObserveEmergency can log it. The verdict is
        // None at once, so this tick already runs the fans on their own settings.
        return new EmergencyStep(EmergencyVerdict.None, episode, null, resumed);
    }

    // Logs an episode once, the first tick it puts a fan at full speed.
    private void AnnounceEmergency(IReadOnlyList<FanChannelState> states)
    {
        var overridden = states.Where(s => s.EmergencyOverride).Select(s => s.ChannelId).ToArray();
        if (overridden.Length == 0) return;
        EmergencyEpisode episode;
        lock (_stateLock)
        {
            // Only the first tick that actually puts a fan at full speed announces the episode. An
            // episode that never overrode a fan ends without any log line.
            if (_emergency is not { Announced: false } current) return;
            current.Announced = true;
            episode = current;
        }
        _logger.LogWarning("emergency override on {Channels}: {Temp:F1} C at or above {Limit:F0} C ({Part}); full speed until the hottest part has been below {Release:F0} C for {Hold:F0} s",
            string.Join(", ", overridden), episode.TriggerC, EmergencyTempC, episode.TriggerPart,
            EmergencyReleaseTempC, EmergencyReleaseHoldMs / 1000.0);
    }

    private void EndEmergency(string reason)
    {
        EmergencyEpisode? ended;
        lock (_stateLock)
        {
            ended = _emergency;
            _emergency = null;
            // The lost record is cleared too, so after a release the next episode starts fresh and
            // is not held to readings from an older one.
            _emergencyLost = null;
        }
        if (ended != null) LogEmergencyEnded(ended, reason);
    }

    private void LogEmergencyEnded(EmergencyEpisode ended, string reason)
    {
        // Unannounced episodes end silently, matching the rule above.
        if (!ended.Announced) return;
        _logger.LogWarning("emergency override ended after {Held:F0} s (peak {Peak:F1} C): fan control released to firmware ({Reason})",
            (ended.LastSeenMs - ended.StartedMs) / 1000.0, ended.PeakC, reason);
    }

    internal readonly record struct CalibrationFacts(FanCalibration? InUse, string? Stale);

    private readonly record struct PendingHandBack(int Ticks, bool StandAside);

    private sealed record LostReadings(bool NeedCpu, bool NeedGpu, bool Announced);

    private sealed class EmergencyEpisode
    {
        public required long StartedMs { get; init; }
        public required double TriggerC { get; init; }
        public required string TriggerPart { get; init; }
        public double PeakC { get; set; }
        public long LastSeenMs { get; set; }
        public long? CoolSinceMs { get; set; }
        public bool SawCpu { get; set; }
        public bool SawGpu { get; set; }
        public int MissedTicks { get; set; }
        public bool Announced { get; set; }
    }

    internal readonly record struct SourceResolution(double? TempC, string? Following, string[]? Unavailable);

    internal sealed record TemperatureSnapshot(
        double? Cpu,
        double? Gpu,
        IReadOnlyDictionary<string, double> ById,
        FanTempSourceOption[] Options,
        double? CpuLoad = null,
        double? GpuLoad = null,
        string? GpuLoadFrom = null,
        string? CpuWithheld = null,
        string? CpuProvider = null)
    {
        public static readonly TemperatureSnapshot Empty = new(
            null, null, new Dictionary<string, double>(StringComparer.Ordinal), Array.Empty<FanTempSourceOption>());
    }

    private readonly record struct EmergencyStep(
        EmergencyVerdict Verdict,
        EmergencyEpisode? Released = null,
        EmergencyEpisode? Lost = null,
        bool Resumed = false);

    private enum EmergencyVerdict
    {
        None = 0,
        Hold = 1,
        Lost = 2,
    }
}
