/*
 * Reads every sensor through one LibreHardwareMonitor Computer opened in the constructor, and
 * drives the fans on that same hardware. ReadBundle does the GPU reads that need no lock first,
 * then the reset guard and sleep plan, then the bundle read under _computerLock. ReadFastLane
 * refreshes only the GPU fast nodes under _gpuLock and skips the sleeping cards the last full pass
 * chose. EnumerateChannels builds channel ids of the form hardware identifier, slash, index, and
 * the write methods parse them back through FindControl. Written channels are remembered so
 * RestoreAllAuto hands back exactly those. Wherever both locks are needed, _computerLock is taken
 * before _gpuLock.
 */
using LibreHardwareMonitor.Hardware;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using Lanverel.SensorService.Stability;
using Lanverel.SensorService.Driver;
using Lanverel.SensorService.Fans;
using Lanverel.SensorService.Fans.Control;
using Lanverel.SensorService.Memory;
using Lanverel.SensorService.Lhm;
using Lanverel.SensorService.Smart;

namespace Lanverel.SensorService;

/// <summary>
/// In-process sensor snapshot provider over one LibreHardwareMonitor
/// Computer. It returns the typed BundleResult directly and is also the
/// fan control surface for the same hardware.
/// </summary>
internal sealed partial class LhmSnapshotProvider : Lanverel.SensorService.Fans.Control.IFanControlSurface,
    ISnapshotProvider, IDisposable
{
    /// <summary>
    /// Machine-wide mutex taken around every port exchange on the ISA bus.
    /// The super-IO chips share their index/data ports, so two processes
    /// interleaving an exchange read one's answer for the other's question.
    /// </summary>
    private const string IsaBusMutexName = @"Global\Access_ISABUS.HTP.Method";
    /// <summary>
    /// Bounded wait for the ISA bus mutex. When the wait runs out, SetDuty, RestoreAuto,
    /// ResendHandBack and ReadModeWord give up, with "isa_bus_busy" or null. EnumerateChannels
    /// still reads the chip and only skips the release.
    /// </summary>
    private static readonly TimeSpan IsaBusWait = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Opened lazily by the first TryTakeIsaBus and never retried: _isaBusOpened stays true even
    /// when the open gave null. Every caller of TryTakeIsaBus holds _computerLock, so the open runs
    /// once.
    /// </summary>
    private Mutex? _isaBus;
    private bool _isaBusOpened;

    /// <summary>
    /// Whether the CPU channel of the EC-RAM chips is offered to the writer.
    /// </summary>
    internal const bool EcRamCpuChannelOffered = true;

    /// <summary>
    /// The CPU fan on the EC-RAM chips (SYS0_FAN).
    /// </summary>
    private const int EcRamCpuChannel = 0;

    /// <summary>
    /// The pump the same chip exposes.
    /// </summary>
    private const int EcRamPumpChannel = 1;

    /// <summary>
    /// Duty reason for a fan the board's own curve drives.
    /// </summary>
    internal const string BoardCurve = "board_curve";

    /// <summary>
    /// Null when Open threw. In that case ReadBundle passes _initFailureReason to the bundle
    /// reader, EnumerateChannels and DescribeChips return empty arrays, and the write methods fail
    /// with "no_hardware".
    /// </summary>
    private readonly Computer? _computer;
    private readonly string? _initFailureReason;
    private bool _disposed;
    /// <summary>
    /// The guard and the watcher are assigned only when Open succeeds. Otherwise they stay null,
    /// and ReadBundle, ReadFastLane and OnDisplayDriverChanging skip all reset and driver-change
    /// handling.
    /// </summary>
    private readonly GpuResetGuard? _gpuGuard;
    private readonly DisplayAdapterWatcher? _adapterWatcher;
    private readonly ILogger<LhmSnapshotProvider> _log;
    private readonly GpuSleepGuard _sleepGuard;

    // The first pass after open waits this long for LHM to settle.
    private const int FirstReadSettleMs = 80;
    /// <summary>
    /// False until the first ReadBundle finishes. While it is false, that pass waits
    /// FirstReadSettleMs, the reset guard refreshes synchronously instead of in the background, and
    /// ReadFastLane returns null.
    /// </summary>
    private bool _settled;

    // A channel this process has written a duty to. A handback is sent for the
    // channels in here and for nothing else, so a fan nobody asked for is never
    // touched.
    private readonly HashSet<string> _drivenChannels = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards _drivenChannels and _writtenChips. The write paths take it inside _computerLock.
    /// RestoreAllAuto takes it alone, only long enough to copy the set.
    /// </summary>
    private readonly object _drivenLock = new();
    // Chips this process has driven through the bank-select scheme. Their mode
    // words are read even when the family would not be read otherwise.
    private readonly HashSet<string> _writtenChips = new(StringComparer.Ordinal);

    // The board's vendor/model/BIOS version and chip list. DescribeMachine is
    // called on every probe, so a gather here costs an extra WMI/registry round
    // trip per probe -- the cache keeps that off the IPC path.
    private readonly MachineIdentityCache _machineCache = new();

    // Boards whose own header list was contradicted by a reading.
    private readonly HashSet<string> _headerSourceDisagreed = new(StringComparer.Ordinal);

    // One log line per chip's header evidence per process.
    private readonly HashSet<string> _headersLogged = new(StringComparer.Ordinal);

    // Serialises every use of the shared Computer. LHM internals are not safe
    // under concurrent Update from multiple threads, so the bundle, fan and
    // CPU boost lanes all take this one lock.
    private readonly object _computerLock = new();

    // The GPUs held from LHM this pass, with the sleep guard's reason for each.
    // Rebuilt each pass, so a card that has just started reading gets its
    // normal readings that same pass.
    private volatile IReadOnlyDictionary<IHardware, string> _sleepingNodes =
        new Dictionary<IHardware, string>();

    // Whether the next pass reads the CPU fallback, as the last pass asked.
    private volatile bool _cpuFallbackWanted = true;

    // How the CPU chip answered on the latest passes.
    private readonly PassMemory _passMemory = new();

    // What was last logged about the sleep guard, so the log holds one line per
    // change rather than one every pass.
    private string _sleepLogged = "";

    // Serialises access to the GPU nodes between the sensor lane, the fast
    // lane and the driver-change close and reopen.
    private readonly object _gpuLock = new();

    // The fan RPMs on an ASUS board, when the BIOS answers through ASUSWMI.
    private readonly AsusFanReadings _asusFans = new();

    /// <summary>
    /// A struct written with Volatile.Write at the end of each ReadBundle pass and read with
    /// Volatile.Read by LastReadTiming. The diagnostics reader therefore sees the whole value from
    /// one pass.
    /// </summary>
    private ReadTiming _lastReadTiming;

    /// <summary>
    /// Hardware types whose sensors EnumerateChannels turns into fan channels. Memory, storage and
    /// CPU nodes are skipped before any of their sensors are looked at.
    /// </summary>
    private static bool CanCarryFans(HardwareType type) => type is HardwareType.Motherboard
        or HardwareType.SuperIO
        or HardwareType.GpuNvidia
        or HardwareType.GpuAmd
        or HardwareType.GpuIntel
        or HardwareType.Cooler
        or HardwareType.EmbeddedController;

    private static bool IsGpu(HardwareType type) =>
        type is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel;

    public FanControlMachine DescribeMachine() => _machineCache.Get(DescribeMachineUncached);

    /// <summary>
    /// Chip names come from the super-IO node names under _computerLock. Only the IT and
    /// bank-select patterns are tried, and each match is upper-cased, so the same chip in two
    /// letter cases counts once after Distinct. The board identity is gathered outside the lock. If
    /// it throws, vendor, model and BIOS version stay null and the machine is still described.
    /// </summary>
    private FanControlMachine DescribeMachineUncached()
    {
        var chips = new List<string>();
        if (_computer is not null)
        {
            lock (_computerLock)
            {
                foreach (IHardware hw in Walk(_computer.Hardware))
                {
                    if (hw.HardwareType != HardwareType.SuperIO) continue;
                    Match match = ChipToken.Match(hw.Name ?? "");
                    if (!match.Success) match = BankSelectChipToken.Match(hw.Name ?? "");
                    if (match.Success) chips.Add(match.Value.ToUpperInvariant());
                }
            }
        }

        string? vendor = null;
        string? model = null;
        string? biosVersion = null;
        try
        {
            var (board, bios) = SystemInfoCollector.CollectBoardIdentity();
            vendor = BoardSupport.NormaliseVendor(board?.Manufacturer);
            model = board?.Model?.Trim();
            biosVersion = bios?.Version?.Trim();
        }
        catch (Exception)
        {
            // The board identity stays unknown.
        }

        // Formats each inventory entry with four-digit hex fields. A chip id of 0x8688 at base
        // 0x290, for example, gives "… 0x8688 @ 0x0290".
        string[] detected = SuperIoInventory.Chips
            .Select(c => $"{c.Chip} 0x{c.ChipId:X4} @ 0x{c.Base:X4}")
            .ToArray();
        return new FanControlMachine(vendor, model, chips.Distinct().ToArray(), biosVersion, detected);
    }

    /// <summary>
    /// Walks every node under _computerLock and merges each node's Fan and Control sensors by index
    /// into one channel. It then gates each channel's controllability and fills in its mode,
    /// reasons and header evidence. With refresh false, no chip is updated and no mode word is
    /// read, so every value is the one the chip last answered.
    /// </summary>
    public FanControlChannel[] EnumerateChannels(bool refresh = true)
    {
        if (_computer is null)
            return Array.Empty<FanControlChannel>();

        var channels = new List<FanControlChannel>();
        // Called before _computerLock is taken. DescribeMachineUncached takes the same lock itself
        // on a cache miss.
        FanControlMachine machine = DescribeMachine();
        bool borrowedBoard = BorrowedChipIds.HoldsBoard(machine.BoardVendor, machine.BoardModel);
        lock (_computerLock)
        {
            if (_disposed)
                return Array.Empty<FanControlChannel>();
            foreach (IHardware hw in Walk(_computer.Hardware))
            {
                if (!CanCarryFans(hw.HardwareType)) continue;

                bool gpu = IsGpu(hw.HardwareType);
                bool superIo = hw.HardwareType == HardwareType.SuperIO;
                Match ite = ChipToken.Match(hw.Name ?? "");
                // A bank-select match is tried only when the EC-RAM pattern failed, so one
                // super-IO node is handled as at most one of the two families.
                Match ecRam = superIo ? EcRamChipToken.Match(hw.Name ?? "") : Match.Empty;
                Match bankSelect = superIo && !ecRam.Success ? BankSelectChipToken.Match(hw.Name ?? "") : Match.Empty;
                string? chipToken = ChipTokenOf(hw.Name, superIo);
                string? familyToken = BorrowedChipIds.FamilyToken(chipToken, superIo, borrowedBoard);
                string device = hw.Identifier.ToString();
                bool written;
                // Whether this process has written to the chip makes its mode words readable even
                // when its family is not one the service drives.
                lock (_drivenLock)
                {
                    written = _writtenChips.Contains(device);
                }
                // Example: a bank-select chip whose family is not driven and which this process
                // has never written gives false, so its channels report manual as null.
                bool readModes = refresh && bankSelect.Success && ReadsBankSelectMode(familyToken, written);
                Dictionary<int, byte?>? modeWords = null;

                // Only board chips are updated here, never GPU nodes. A super-IO update runs
                // inside the ISA bus mutex when it could be taken. busHeld records whether it was,
                // so the finally releases only what this call acquired. An exception leaves
                // ChipReadability with the chip's previous answer.
                if (!gpu && refresh)
                {
                    bool busHeld = false;
                    if (superIo) TryTakeIsaBus(out busHeld);
                    try
                    {
                        ChipReadability.Update(hw);
                        if (readModes) modeWords = ReadModeWords(hw);
                    }
                    catch
                    {
                        // The chip keeps what it last answered.
                    }
                    finally
                    {
                        ReleaseIsaBus(busHeld);
                    }
                }

                string? chipReason = ChipReadability.ChipReason(device);
                bool unreadable = ChipReadability.IsUnreadable(device);
                // LatestEcRamPass feeds the manual-mode answer. The fan map comes from the last
                // pass that actually read, and falls back to EcRamFanMap.None when no such pass
                // exists.
                EcRamPass? ecRamPass = ecRam.Success ? ChipReadability.LatestEcRamPass(device) : null;
                EcRamFanMap map = ecRam.Success && ChipReadability.LastReadEcRamPass(device) is { } lastRead
                    ? lastRead.FanMap
                    : EcRamFanMap.None;
                bool series800UsesEnable = EcRamSequences.Current.Series800TakeSetsEnable;

                var sensors = new SortedDictionary<int, (string? Name, float? Rpm, float? Duty, IControl? Control, ControlMode Mode)>();
                // GPU sensors are walked under _gpuLock so a driver-change close cannot tear the
                // node down mid-walk. This lock is taken inside _computerLock, in the same order
                // every other path uses.
                object? gpuLock = gpu ? _gpuLock : null;
                if (gpuLock is not null) Monitor.Enter(gpuLock);
                try
                {
                    foreach (ISensor sensor in hw.Sensors)
                    {
                        if (sensor.SensorType == SensorType.Fan)
                        {
                            // A missing index yields the default tuple. The first sensor's name
                            // wins, and the RPM comes only from the Fan sensor while the duty,
                            // control and mode come only from the Control sensor. A fan with RPM
                            // 900 and a control at 40 % therefore ends up as one entry with both.
                            // The SortedDictionary keeps channels in index order.
                            sensors.TryGetValue(sensor.Index, out var entry);
                            sensors[sensor.Index] = (entry.Name ?? sensor.Name, Finite(sensor.Value), entry.Duty,
                                entry.Control, entry.Mode);
                        }
                        else if (sensor.SensorType == SensorType.Control)
                        {
                            sensors.TryGetValue(sensor.Index, out var entry);
                            IControl? control = sensor.Control;
                            sensors[sensor.Index] = (entry.Name ?? sensor.Name, entry.Rpm, Finite(sensor.Value),
                                control, control?.ControlMode ?? ControlMode.Undefined);
                        }
                    }
                }
                finally
                {
                    if (gpuLock is not null) Monitor.Exit(gpuLock);
                }

                // GPU and cooler channels are not on the board, so HeaderEvidence gives them no
                // header evidence.
                bool onBoard = !gpu && hw.HardwareType != HardwareType.Cooler;
                // An RPM that ChipReadability flags with a reason is passed as null. It then
                // cannot count as a spinning fan in the header disagreement check.
                IReadOnlyDictionary<int, FanHeader?> headers = HeaderEvidence(hw, device, onBoard, ecRam.Success,
                    unreadable,
                    sensors.Select(kv => (kv.Key, kv.Value.Name ?? $"Fan {kv.Key + 1}",
                        ChipReadability.SensorReason(device, SensorType.Fan, kv.Key) is not null
                            ? null
                            : Round(kv.Value.Rpm))));

                foreach (var (index, entry) in sensors)
                {
                    bool hasControl = entry.Control is not null;
                    // IsControllable and IsChipNotDriven exclude each other. A super-IO channel
                    // with a control is either offered to the writer or flagged as not driven. Any
                    // other node without a driven family is neither.
                    bool controllable = IsControllable(familyToken, hasControl, gpu, unreadable);
                    bool chipNotDriven = IsChipNotDriven(familyToken, hasControl, gpu, unreadable, superIo);
                    FanHeader? header = headers.TryGetValue(index, out FanHeader? found) ? found : null;
                    // For EC-RAM chips, the pump, the fan map and the header evidence can still
                    // withdraw control. A missing header is treated as FanHeaderEvidence.NotRead.
                    if (ecRam.Success)
                    {
                        (controllable, chipNotDriven) = EcRamChannelGate(index, controllable, chipNotDriven, map,
                            header ?? FanHeaderEvidence.NotRead, ChipFamilies.EcRamClassicDriven);
                    }

                    byte? modeWord = modeWords is not null && modeWords.TryGetValue(index, out byte? word) ? word : null;
                    bool? manual = ManualOnChip(ite.Success, hasControl, chipReason, entry.Duty, ecRamPass, index,
                        series800UsesEnable, modeWord);
                    string? rpmReason = ChipReadability.SensorReason(device, SensorType.Fan, index);
                    string? dutyReason = ChipReadability.SensorReason(device, SensorType.Control, index);
                    // A chip-wide reason wins. Otherwise a reason is reported for the whole
                    // channel only when the RPM and duty readings fail for the very same reason,
                    // for example both "x" gives "x", while "x" and null gives null.
                    string? reason = chipReason ?? (rpmReason is not null && rpmReason == dutyReason ? rpmReason : null);

                    // A field that has its own reason is published as null rather than as a stale
                    // number. The board-curve duty reason is offered only when no channel-wide
                    // reason exists.
                    channels.Add(new FanControlChannel(
                        $"{hw.Identifier}/{index}",
                        entry.Name ?? $"Fan {index + 1}",
                        hw.Name ?? "Unknown",
                        controllable,
                        dutyReason is null ? Round(entry.Duty) : null,
                        rpmReason is null ? Round(entry.Rpm) : null,
                        entry.Mode == ControlMode.Software,
                        manual,
                        reason,
                        reason is not null ? null : dutyReason ?? BoardCurveDuty(ite.Success, hasControl, entry.Duty),
                        onBoard,
                        chipNotDriven,
                        header,
                        ecRam.Success && index == EcRamCpuChannel,
                        EcRamSlowResponse(ecRam.Success, map, index)));
                }
            }
        }
        return channels.ToArray();
    }

    /// <summary>
    /// What the chip's pin settings and the board's own header list say about
    /// each header of one board chip. A fan turning on a header the list leaves
    /// out stops the list from being used on this board for the process.
    /// </summary>
    private IReadOnlyDictionary<int, FanHeader?> HeaderEvidence(IHardware hw, string device, bool onBoard,
        bool ecRam, bool unreadable, IEnumerable<(int Index, string Name, int? Rpm)> channels)
    {
        // The channel sequence is materialised once because it is enumerated several times below.
        // This method runs only from EnumerateChannels under _computerLock, which also covers the
        // two HashSets it changes.
        var list = channels.ToList();
        if (!onBoard)
            return list.ToDictionary(c => c.Index, _ => (FanHeader?)null);

        EcRamPass? lastRead = ecRam ? ChipReadability.LastReadEcRamPass(device) : null;
        var pins = ecRam ? default : ChipPinRules.For(device);
        Dictionary<int, FanHeader?> headers = list.ToDictionary(c => c.Index,
            c => (FanHeader?)FanHeaderEvidence.ForBoardChip(ecRam, c.Index, unreadable, lastRead, pins));

        // A board's header list is checked against spinning fans only until it first disagrees.
        // After that the device stays in _headerSourceDisagreed and Published is told to drop the
        // list. Only a fan with an RPM above zero counts as turning; a null or zero RPM does not.
        if (!_headerSourceDisagreed.Contains(device)
            && FanHeaderEvidence.Disagrees(headers, list.Where(c => c.Rpm > 0).Select(c => c.Index)))
        {
            _headerSourceDisagreed.Add(device);
            _log.LogWarning($"[fans] '{hw.Name}' ({device}): a fan turns on a header the board's own list leaves out, so that "
                + $"list is not used on this board until the service restarts ({FanHeaderEvidence.Describe(list.Select(c => (c.Name, headers[c.Index])))}).");
        }

        IReadOnlyDictionary<int, FanHeader?> published = BoardHeaderNames.Apply(
            FanHeaderEvidence.Published(headers, _headerSourceDisagreed.Contains(device)), device, pins);
        string described = FanHeaderEvidence.Describe(list.Select(c => (c.Name, published[c.Index])));
        // The key joins the device and the text it describes, so the log gets one line per
        // distinct header picture. A changed picture logs again.
        if (_headersLogged.Add(device + "|" + described))
        {
            _log.LogInformation($"[fans] '{hw.Name}' ({device}) headers: {described}");
        }
        return published;
    }

    /// <summary>
    /// Runs once, from the constructor after Open. Every failure is logged and swallowed, so a chip
    /// whose pin settings cannot be read never stops the provider from opening. That chip's headers
    /// stay marked as not read.
    /// </summary>
    private void ReadFanPinSettings()
    {
        try
        {
            FanPinReadOutcome outcome = FanPinSettings.ReadOnce(500);
            _log.LogInformation($"[fans] chip pin settings read once: {outcome}");
            foreach (IteFanPinRead read in FanPinSettings.Ite)
            {
                _log.LogInformation("[fans] pin settings " + ChipPinRules.Describe(read));
            }
            foreach (NuvotonFanPinRead read in FanPinSettings.Nuvoton)
            {
                _log.LogInformation("[fans] pin settings " + ChipPinRules.Describe(read));
            }
            foreach (string chip in FanPinSettings.NotRead)
            {
                _log.LogWarning("[fans] pin settings not read: " + chip
                    + "; that chip's headers say not_read until the service restarts");
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning("[fans] chip pin settings not read: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    public BoardChipNote[] DescribeChips()
    {
        if (_computer is null)
            return Array.Empty<BoardChipNote>();
        lock (_computerLock)
        {
            return FanReader.ChipNotes(_computer.Hardware);
        }
    }

    /// <summary>
    /// Without a sleep guard from the caller, this builds one with in-memory settings.
    /// keepResetsSeen false means no GpuResetSeen record is kept for the reset guard.
    /// </summary>
    public LhmSnapshotProvider(ILogger<LhmSnapshotProvider> log)
        : this(log, new GpuSleepGuard(GpuSleepSettings.InMemory(), new GpuLeases(null), null), keepResetsSeen: false)
    {
    }

    public LhmSnapshotProvider(ILogger<LhmSnapshotProvider> log, GpuSleepGuard sleepGuard)
        : this(log, sleepGuard, keepResetsSeen: true)
    {
    }

    private LhmSnapshotProvider(ILogger<LhmSnapshotProvider> log, GpuSleepGuard sleepGuard,
        bool keepResetsSeen)
    {
        _log = log;
        _sleepGuard = sleepGuard;

        // The driver load is only logged. Loaded, AlreadyLoaded and Reloaded log at Information
        // level, and any other result, including ReloadPending with its own wording, logs as a
        // Warning. The provider goes on to open LHM either way.
        DriverLoadResult driverLoadResult = LanverelDriverInstaller.EnsureLoaded();
        _log.Log(driverLoadResult is DriverLoadResult.Loaded or DriverLoadResult.AlreadyLoaded
                 || driverLoadResult is DriverLoadResult.Reloaded
                     ? LogLevel.Information : LogLevel.Warning,
                 driverLoadResult == DriverLoadResult.ReloadPending
                     ? "[lhm-provider] LanverelMsr driver: ReloadPending (an older image is running and would not unload; "
                       + "the installed one loads when Windows restarts)"
                     : $"[lhm-provider] LanverelMsr driver: {driverLoadResult}");

        Computer computer = new()
        {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsMemoryEnabled = false,
            // Motherboard exposes the super-IO's temperatures and fans; without
            // it the fan breakdown stays empty.
            IsMotherboardEnabled = true,
            IsControllerEnabled = true,
            IsNetworkEnabled = false,
            IsStorageEnabled = true,
            IsBatteryEnabled = false,
            IsPsuEnabled = false
        };

        EcRamReader.SetEnabled(EcRamFamily.ReadingsOn);
        // Routes each EcRamFanWriter diagnostic line into this provider's log as a warning. The
        // line goes in as a structured argument, not as a format string.
        EcRamFanWriter.Diagnostic = (line) => _log.LogWarning("[fans] {Line}", line);
        _log.LogInformation("[lhm-provider] EC-RAM chip family: readings "
            + (EcRamFamily.ReadingsOn ? "on" : "off")
            + ", diagnostic capture " + (EcRamFamily.DiagnosticsOn ? "on (MSI test build)" : "off"));

        try
        {
            computer.Open();
            _log.LogInformation("[lhm-provider] Computer.Open() completed");
            // Only the current value is read, so the timestamped samples LHM
            // otherwise keeps per sensor are unused.
            int histories = SensorHistory.Disable(computer);
            _log.LogInformation($"[lhm-provider] sensor value histories off ({histories} sensors at open)");
            // _computer is set only after Open succeeds and histories are off. If anything later
            // in this block throws, the catch below closes the Computer and sets _computer back to
            // null.
            _computer = computer;
            _initFailureReason = null;
            ReadFanPinSettings();

            var resetReader = new GpuResetReader();
            // The public constructor taking a caller's sleep guard keeps a GpuResetSeen record in
            // the default settings directory. The other public constructor passes null here.
            GpuResetGuard guard = new(resetReader.Read, null, null, null,
                keepResetsSeen
                    ? new GpuResetSeen(_log, GpuSleepSettings.DefaultDirectoryPath)
                    : null);
            _gpuGuard = guard;
            // Display topology and installed-driver changes are told to the
            // guard, so a reset caused by the change is explained rather than
            // counted as a new one.
            _adapterWatcher = new DisplayAdapterWatcher(new DisplayAdapterWatcher.Sinks(
                Changing: OnDisplayDriverChanging,
                Activity: _ => guard.NoteAdapterEvent(),
                Signature: sig =>
                {
                    if (guard.NoteDriverSignature(sig))
                        OnDisplayDriverChanging(null, "an installed display driver's version changed", false);
                }), _log);
            _adapterWatcher.Start();
        }
        catch (System.Security.Principal.IdentityNotMappedException ex)
        {
            _log.LogError("[lhm-provider] Open() failed (AAD mutex DACL): " +
                            ex.GetType().Name + ": " + ex.Message);
            TryClose(computer);
            _computer = null;
            _initFailureReason = "lhm_aad_mutex_init_failed";
        }
        catch (Exception ex)
        {
            _log.LogError("[lhm-provider] Open() failed: " + ex.GetType().Name + ": " + ex.Message);
            TryClose(computer);
            _computer = null;
            _initFailureReason = "lhm_init_failed";
        }
    }

    /// <summary>
    /// Diagnostics-only access to the LHM Computer. Null if LHM failed to open.
    /// </summary>
    internal Computer? ComputerForDiagnostics => _computer;

    /// <summary>
    /// One full sensor pass.
    /// </summary>
    public BundleResult ReadBundle() => ReadBundle(out _);

    /// <summary>
    /// How the last pass spent its wall clock, stage by stage. Written by the
    /// single sensor loop and read by the diagnostics pipe.
    /// </summary>
    public ReadTiming LastReadTiming => Volatile.Read(ref _lastReadTiming);

    /// <summary>
    /// Pass 2's view of the core pins.
    /// </summary>
    public CorePinReport LastCorePinReport => _passMemory.LastPins;

    /// <summary>
    /// The stages run in a fixed order. First the adapter list, the CPU fallback, the lock-free GPU
    /// reads, the sleep plan and the ADL reads and BIOS fan reads, all before _computerLock. Then
    /// the reset guard and the bundle read under it. Each stage marks the timer, so the
    /// LastReadTiming of a pass that stalled shows where the time went.
    /// </summary>
    public BundleResult ReadBundle(out long sampledAtQpc)
    {
        // After Dispose the pass still returns a bundle, built with no Computer and the reason
        // "provider_disposed". The out timestamp is taken here because no read happens.
        if (_disposed)
        {
            sampledAtQpc = Stopwatch.GetTimestamp();
            long providerDisposedFinishedQpc;
            return SensorBundleReader.Read(
                null, "provider_disposed", 0, out providerDisposedFinishedQpc);
        }
        ReadTimer timer = new();
        List<AdapterDescriptor> adapters = GpuAdapterEnumerator.Enumerate();
        timer.Mark("adapter-list");
        // The CPU fallback is read only when the previous pass asked for it; the first pass always
        // reads it. The answer written back at the end of the lock decides the next pass.
        bool cpuFallbackWanted = _cpuFallbackWanted;
        CpuFallbackSlot cpuFallback = new()
        {
            Supplied = cpuFallbackWanted,
            Result = cpuFallbackWanted ? SensorBundleReader.ReadCpuFallback() : null,
        };
        timer.Mark("cpu-fallback");
        GpuUnlockedReads pre = GpuUnlockedReads.Read(timer, readAdl: false);
        GpuSleepPlan plan = PlanGpuSleep(pre.Perf);
        timer.Mark("gpu-sleep");
        // NVAPI and ADL reads go before the computer lock, so a driver stall
        // there costs one pass the GPU's own readings instead of starving every
        // other consumer of the lock.
        GpuUnlockedReads reads = _gpuGuard?.DriverChanging == true || plan.HoldsVendor("amd") ? pre : pre.WithAdl(timer);
        AsusFanReadings.Pass asus = _asusFans.Read();
        timer.Mark("asus-acpi");
        lock (_computerLock)
        {
            timer.Mark("lock-wait");
            if (_disposed)
            {
                sampledAtQpc = Stopwatch.GetTimestamp();
                long lockedDisposedFinishedQpc;
                return SensorBundleReader.Read(
                    null, "provider_disposed", 0, out lockedDisposedFinishedQpc);
            }

            int settleMs = _settled ? 0 : FirstReadSettleMs;
            string? gpuHoldReason = null;
            bool quietVendors = false;
            if (_gpuGuard is { } gpuGuard && _computer is not null)
            {
                // The first pass refreshes the guard synchronously so it starts from a current
                // view. Later passes refresh it in the background only when one is due, which
                // keeps the refresh off the locked path.
                if (!_settled) gpuGuard.RefreshNow();
                else gpuGuard.RefreshInBackgroundIfDue();
                GpuPassPlan gpu = gpuGuard.PlanPass(DisplayAdapterWatcher.IsPresent);
                // Reopen and rebuild exclude each other. After either one, the lock-free GPU reads
                // taken before the lock belong to the old nodes, so they are marked with
                // AfterGpuReset.
                if (gpu.Reopen)
                {
                    ReopenGpuAfterDriverChangeLocked(gpu.ReopenWasClosed, gpu.ReopenTimedOut);
                    reads = reads.AfterGpuReset();
                }
                else if (gpu.Rebuild)
                {
                    RebuildGpuLocked(gpu.LastIncidentUtc);
                    reads = reads.AfterGpuReset();
                }
                gpuHoldReason = gpu.HoldReason;
                quietVendors = gpu.VendorQuiet;
                timer.Mark("gpu-reset-guard");
            }

            // While the guard holds the whole GPU, the per-card sleeping set is empty. Otherwise
            // it comes from the sleep plan. The volatile field hands the set to ReadFastLane,
            // which skips the same cards.
            _sleepingNodes = gpuHoldReason is not null ? new Dictionary<IHardware, string>()
                : SleepingNodes(plan);
            BundleResult result = SensorBundleReader.Read(_computer, _initFailureReason, settleMs, out sampledAtQpc,
                gpuLock: _gpuLock, timer: timer, memory: _passMemory, gpuHoldReason: gpuHoldReason,
                adapterList: adapters, cpuFallback: cpuFallback, gpuReads: reads, gpuVendorQuiet: quietVendors,
                sleepPlan: plan);
            result = result with { GpuSleep = WithAsleepNames(plan.Status, result) };
            result = AsusFanReadings.WithReadings(result, asus);
            // The fallback answer, the settled flag and the timing are stored only after the
            // bundle read returns. A pass that throws keeps the previous values, and the next pass
            // still counts as a first pass if none has finished.
            _cpuFallbackWanted = cpuFallback.Wanted;
            _settled = true;
            Volatile.Write(ref _lastReadTiming, timer.Finish());
            return result;
        }
    }

    /// <summary>
    /// Decides which graphics cards are left to sleep this pass. A failure
    /// here reads every card, exactly as before the guard.
    /// </summary>
    private GpuSleepPlan PlanGpuSleep(GpuPerfCounterResult? perf)
    {
        // The log text is the held cards sorted case-insensitively and joined, so {"b", "A"} gives
        // "A, b" whatever order the guard returns them in. It is logged only when that text
        // changes. An empty text means every card was read.
        try
        {
            GpuSleepPlan plan = _sleepGuard.Plan(GpuPowerState.ReadDisplayDevices(), GpuPowerState.ReadBattery(),
                perf?.BusyByLuid);
            string log = string.Join(", ", _sleepGuard.HeldLastPass
                .OrderBy(s => s, StringComparer.OrdinalIgnoreCase));
            if (!string.Equals(log, _sleepLogged, StringComparison.Ordinal))
            {
                _sleepLogged = log;
                _log.LogInformation(log.Length == 0
                    ? "[gpu-sleep] every graphics card read"
                    : "[gpu-sleep] letting the graphics card rest on battery: " + log);
            }
            return plan;
        }
        catch (Exception ex)
        {
            _log.LogInformation("[gpu-sleep] plan failed, every card read: " + ex.GetType().Name + ": " + ex.Message);
            return GpuSleepPlan.ReadAll;
        }
    }

    /// <summary>
    /// Empty when LHM never opened. The bundle reader then has no GPU nodes to hold.
    /// </summary>
    private IReadOnlyDictionary<IHardware, string> SleepingNodes(GpuSleepPlan plan) =>
        _computer is { } computer ? SensorBundleReader.SleepingNodes(computer.Hardware, plan)
            : new Dictionary<IHardware, string>();

    /// <summary>
    /// Collects the names of adapters whose failure reason is "gpu_asleep" or "gpu_resting",
    /// deduplicated without regard to letter case. The top-level GPU is used only when no
    /// per-adapter entry qualifies. A null status stays null.
    /// </summary>
    internal static GpuSleepStatus? WithAsleepNames(GpuSleepStatus? status, BundleResult bundle)
    {
        if (status is null) return null;
        var discovered = bundle.Gpus.Where(a => GpuReasonsDead(a.FailureReason) && !string.IsNullOrEmpty(a.Name))
            .Select(a => a.Name!).ToList();
        // Without a per-adapter list, the top-level GPU carries the name.
        if (discovered.Count == 0 && GpuReasonsDead(bundle.Gpu?.FailureReason) && !string.IsNullOrEmpty(bundle.Gpu?.Name))
            discovered.Add(bundle.Gpu!.Name!);
        return status with { Asleep = discovered.Distinct(StringComparer.OrdinalIgnoreCase).ToArray() };
    }

    internal static bool GpuReasonsDead(string? reason) => reason is "gpu_asleep" or "gpu_resting";

    /// <summary>
    /// Runs under _computerLock from ReadBundle. It also takes _gpuLock so the fast lane cannot
    /// read a node while the off/on toggle makes LHM drop the GPU hardware and build it fresh. A
    /// failure is logged and the pass goes on.
    /// </summary>
    private void RebuildGpuLocked(DateTime? lastIncidentUtc)
    {
        if (_computer is null) return;
        lock (_gpuLock)
        {
            try
            {
                _log.LogWarning($"[lhm-provider] GPU driver reset detected (last incident {lastIncidentUtc:o}); rebuilding GPU provider");
                _computer.IsGpuEnabled = false;
                _computer.IsGpuEnabled = true;
                _log.LogInformation("[lhm-provider] GPU provider rebuilt after driver reset");
            }
            catch (Exception ex)
            {
                _log.LogWarning("[lhm-provider] GPU rebuild failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// A display-driver install or removal is about to restart the driver. The
    /// guard is told first, so a reset event from the change itself is
    /// explained rather than counted as a new one; while the driver is still
    /// loaded the GPU is closed before it stops and reopened once it is back.
    /// </summary>
    private void OnDisplayDriverChanging(string? adapter, string cause, bool driverStillLoaded)
    {
        // Runs on the watcher's thread, so the fields are copied to locals first. Any missing
        // guard or Computer, or a disposed provider, ends the call. BeginDriverChange returns true
        // only for the call that starts the pause; later calls log that readings stay paused.
        GpuResetGuard? guard = _gpuGuard;
        Computer? computer = _computer;
        if (guard is null || computer is null || _disposed) return;
        string target = adapter is null ? "" : " (" + adapter + ")";
        if (guard.BeginDriverChange(adapter))
        {
            _log.LogWarning("[gpu-driver] " + cause + target + ": GPU readings paused while the graphics driver is changed");
        }
        else
        {
            _log.LogInformation("[gpu-driver] " + cause + target + ": GPU readings stay paused");
        }

        // Nothing to close when the driver has already unloaded or the GPU is
        // already closed.
        if (!driverStillLoaded || !guard.NeedsGpuClose) return;

        // Bounded wait for the sensor lane; a missed window only means the GPU
        // is rebuilt when the driver is back.
        if (!Monitor.TryEnter(_computerLock, DriverChangeCloseWait))
        {
            _log.LogWarning(
                $"[gpu-driver] the GPU was not closed within {DriverChangeCloseWait.TotalSeconds:0} s; " +
                "readings stay paused and the GPU is rebuilt when the driver is back");
            return;
        }
        try
        {
            lock (_gpuLock)
            {
                if (!guard.NeedsGpuClose) return;
                try
                {
                    // GPU nodes are disabled and NVAPI is unloaded before MarkGpuClosed. A throw
                    // leaves the guard unmarked, so it still reports that a close is needed.
                    computer.IsGpuEnabled = false;
                    NvapiReader.Unload();
                    guard.MarkGpuClosed();
                    _log.LogInformation("[gpu-driver] GPU closed before the driver stopped");
                }
                catch (Exception ex)
                {
                    _log.LogWarning("[gpu-driver] GPU close failed: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }
        finally
        {
            Monitor.Exit(_computerLock);
        }
    }

    /// <summary>
    /// Called under _computerLock by the sensor lane once the driver is back
    /// and an adapter is present again.
    /// </summary>
    private void ReopenGpuAfterDriverChangeLocked(bool wasClosed, bool timedOut)
    {
        // When the GPU was closed before the driver stopped, enabling it is enough. Otherwise it
        // gets the full off/on toggle, because the nodes still belong to the old driver. The
        // timed-out case reopens with whatever adapters are present and logs that fact instead.
        if (_computer is null) return;
        lock (_gpuLock)
        {
            try
            {
                // The full off/on toggle only when nothing was closed before.
                if (!wasClosed) _computer.IsGpuEnabled = false;
                _computer.IsGpuEnabled = true;
                _log.LogInformation(timedOut
                    ? $"[gpu-driver] an adapter has not come back after {GpuResetGuard.MaxDriverChangeHold.TotalMinutes:0} minutes; GPU reopened with what is present"
                    : "[gpu-driver] graphics driver back; GPU " + (wasClosed ? "reopened" : "rebuilt"));
            }
            catch (Exception ex)
            {
                _log.LogWarning("[gpu-driver] GPU reopen failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Refresh GPU fast-lane sensors and read them under the GPU lock.
    /// </summary>
    public FastLaneResult? ReadFastLane(out long sampledAtQpc)
    {
        // The timestamp is taken up front so even a null result reports a time. Null comes back
        // before the first full pass, after Dispose and when LHM never opened.
        sampledAtQpc = Stopwatch.GetTimestamp();
        if (_disposed || _computer is null || !_settled) return null;
        // The whole pass takes the GPU context lock, the same one the full
        // lane's reopen and rebuild take, so a half-finished close cannot be
        // reopened while this is reading it.
        lock (_gpuLock)
        {
            // While the guard forbids GPU reads, only the PDH CPU clock readings are returned and
            // no GPU node is touched.
            if (_gpuGuard is { FastLaneMayReadGpu: false })
            {
                sampledAtQpc = Stopwatch.GetTimestamp();
                var fanClocksOnly = PdhCpuClocks.Read().ToArray();
                return new FastLaneResult(null, fanClocksOnly);
            }
            // The same GPUs the sensor lane left alone.
            IReadOnlyDictionary<IHardware, string> held = _sleepingNodes;
            // Only fast-lane node types that the last full pass did not hold are updated. A node
            // that throws is logged and skipped, so one failing card does not cost the others
            // their readings. The timestamp is taken again after the updates, so it matches the
            // readings.
            foreach (IHardware hw in _computer.Hardware)
            {
                if (!SensorBundleReader.IsFastLaneNode(hw.HardwareType) || held.ContainsKey(hw)) continue;
                try
                {
                    GpuFastLane.TryUpdateFast(hw);
                }
                catch (Exception ex)
                {
                    _log.LogInformation($"[fast-lane] {hw.Identifier} update failed: {ex.GetType().Name}");
                }
            }
            sampledAtQpc = Stopwatch.GetTimestamp();
            return new FastLaneResult(null, SensorBundleReader.BuildFastLaneReadings(_computer, held));
        }
    }

    /// <summary>
    /// SMART and NVMe health for fixed disks.
    /// </summary>
    public SmartDiskResult[] QuerySmart() =>
        WindowsIdentity.RunImpersonated(Microsoft.Win32.SafeHandles.SafeAccessTokenHandle.InvalidHandle, SmartReader.Read);

    /// <summary>
    /// One CPU boost measurement under the computer lock.
    /// </summary>
    public CpuBoostResult QueryCpuBoost() =>
        _disposed ? new CpuBoostResult(false, "provider_disposed", null, null, null, Array.Empty<float>(), 0)
            : Lhm.CpuBoostReader.Measure(_computer, _computerLock);

    /// <summary>
    /// One-shot SPD scan of the DIMM bus.
    /// </summary>
    public MemorySpdResult QueryMemorySpd() => MemorySpdReader.Read();

    /// <summary>
    /// One LHM read of the standalone fan lane, with `_computerLock` taken
    /// so LHM updates stay single-threaded across the bundle and fan lanes.
    /// </summary>
    public FanSnapshotResult QueryFanSnapshot() =>
        _disposed
            ? new FanSnapshotResult(Array.Empty<FanGroupResult>(), 0)
            : ComposeFanSnapshot(FanReader.Read(_computer, _computerLock));

    /// <summary>
    /// Fold the ASUS answer into an LHM pass. On anything else the LHM pass
    /// comes back unchanged.
    /// </summary>
    public FanSnapshotResult ComposeFanSnapshot(FanSnapshotResult lhm) =>
        _asusFans.Compose(lhm);

    /// <summary>
    /// One-shot host specs for the named-pipe surface, uncached.
    ///
    /// <para>
    /// The desktop-resolution block is per-interactive-user, so the tray
    /// supplies its SID and the service queries that user's hive instead of
    /// its own.
    /// </para>
    /// </summary>
    public SystemInfoResult QuerySystemSpecs(string? clientUserSid) =>
        SystemInfoCollector.Collect(clientUserSid);

    /// <summary>
    /// _disposed is set first, so a late driver-change callback returns early. The watcher is
    /// stopped before the Computer closes, so no new callback starts, and the native GPU libraries
    /// are released last. Each step swallows its own failure so the rest still run.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _adapterWatcher?.Dispose(); } catch { /* already torn down */ }
        lock (_computerLock)
        {
            TryClose(_computer);
            CloseIsaBus();
        }
        try { NvapiReader.Unload(); } catch { /* share already clear */ }
        try { AdlReader.Shutdown(); } catch { /* share already clear */ }
    }

    /// <summary>
    /// The ISA bus mutex. Null when the open has failed, which
    /// TryTakeIsaBus treats as there being nothing to serialise against.
    /// </summary>
    private static Mutex? OpenIsaBusMutex()
    {
        try
        {
            return new Mutex(false, IsaBusMutexName);
        }
        catch (UnauthorizedAccessException)
        {
            // Another process already created the mutex: take its handle.
            try
            {
                return Mutex.OpenExisting(IsaBusMutexName);
            }
            catch
            {
                return null;
            }
        }
        catch
        {
            return null;
        }
    }

    private void CloseIsaBus()
    {
        _isaBus?.Dispose();
        _isaBus = null;
    }

    /// <summary>
    /// Find a channel's writable control. Caller must hold <see cref="_computerLock"/>.
    /// </summary>
    private IControl? FindControl(string channelId)
        => FindControl(channelId, out _, out _);

    /// <summary>
    /// Find a channel's writable control, and the hardware and sensor that
    /// expose it. Caller must hold <see cref="_computerLock"/>.
    /// </summary>
    private IControl? FindControl(string channelId, out IHardware? hardware, out ISensor? controlSensor)
    {
        hardware = null;
        controlSensor = null;
        if (_computer is null || _disposed) return null;

        int split = channelId.LastIndexOf('/');
        if (split <= 0) return null;
        string wanted = channelId[..split];
        if (!int.TryParse(channelId[(split + 1)..], out int index)) return null;

        foreach (IHardware hw in Walk(_computer.Hardware))
        {
            if (!string.Equals(hw.Identifier?.ToString(), wanted, StringComparison.Ordinal))
                continue;
            foreach (ISensor s in hw.Sensors)
            {
                if (s.SensorType is not SensorType.Control || s.Index != index)
                    continue;
                if (s.Control is { } control)
                {
                    hardware = hw;
                    controlSensor = s;
                    return control;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Depth-first and pre-order: each node comes before its sub-hardware. That is how super-IO
    /// chips nested under the motherboard node are reached.
    /// </summary>
    private static IEnumerable<IHardware> Walk(IEnumerable<IHardware> roots)
    {
        foreach (var hw in roots)
        {
            yield return hw;
            foreach (var child in Walk(hw.SubHardware))
                yield return child;
        }
    }

    /// <summary>
    /// NaN and infinities become null, so a sensor glitch reads as no value rather than as a
    /// number.
    /// </summary>
    private static float? Finite(float? v) => v.HasValue && float.IsFinite(v.Value) ? v.Value : null;
    /// <summary>
    /// Math.Round rounds midpoints to even, so 2.5 becomes 2 and 3.5 becomes 4, while 1199.6
    /// becomes 1200.
    /// </summary>
    private static int? Round(float? v) => v.HasValue ? (int)Math.Round(v.Value) : null;

    /// <summary>
    /// Whether a channel may carry a set-speed control: it has a control, is
    /// not a GPU, its chip is readable and its family is one the service drives.
    /// </summary>
    internal static bool IsControllable(string? chipToken, bool hasControl, bool gpu, bool unreadable,
        IReadOnlyList<ChipFamily>? registry = null) =>
        hasControl && !gpu && !unreadable
        && ChipFamilies.IsControllable(chipToken, registry);

    /// <summary>
    /// A super-IO chip with a control the service does not drive.
    /// </summary>
    internal static bool IsChipNotDriven(string? chipToken, bool hasControl, bool gpu, bool unreadable, bool superIo,
        IReadOnlyList<ChipFamily>? registry = null) =>
        superIo && hasControl && !gpu && !unreadable && !ChipFamilies.IsControllable(chipToken, registry);

    /// <summary>
    /// The chip a hardware node stands for, when its own display name carried
    /// one.
    /// </summary>
    internal static string? ChipTokenOf(string? hardwareName, bool superIo)
    {
        string name = hardwareName ?? "";
        Match match = ChipToken.Match(name);
        if (!match.Success && superIo) match = EcRamChipToken.Match(name);
        if (!match.Success && superIo) match = BankSelectChipToken.Match(name);
        return match.Success ? match.Value.ToUpperInvariant() : null;
    }

    /// <summary>
    /// Whether a bank-select chip's fan-mode words are read this pass: when
    /// its family is one the service drives, or when this process has written
    /// to the chip.
    /// </summary>
    internal static bool ReadsBankSelectMode(string? chipToken, bool writtenThisProcess,
        IReadOnlyList<ChipFamily>? registry = null) =>
        writtenThisProcess || ChipFamilies.IsControllable(chipToken, registry);

    /// <summary>
    /// A bank-select mode word with its upper nibble clear is manual.
    /// </summary>
    internal static bool BankSelectModeIsManual(byte mode) => (mode & 0xF0) == 0;

    /// <summary>
    /// The fan-mode word of every control on a chip, by channel index.
    /// </summary>
    private static Dictionary<int, byte?> ReadModeWords(IHardware hardware)
    {
        // Only sensors that are Control sensors and carry a control get an entry. A later sensor
        // with the same index overwrites an earlier one. The caller holds the ISA bus mutex around
        // this.
        var result = new Dictionary<int, byte?>();
        foreach (ISensor sensor in hardware.Sensors)
        {
            if (sensor.SensorType != SensorType.Control ||
                sensor.Control is not { } control) continue;
            result[sensor.Index] = ControlModeWord.Read(control);
        }
        return result;
    }

    /// <summary>
    /// Read one bank-select channel's fan-mode word.
    /// </summary>
    internal byte? ReadModeWord(string channelId)
    {
        // A channel that is not on a bank-select super-IO chip gives null, and so does an ISA bus
        // that cannot be taken within the wait. The control is read only while the mutex is held.
        if (_computer is null) return null;
        lock (_computerLock)
        {
            IControl? control = FindControl(channelId, out IHardware? hardware, out _);
            if (control is null || hardware is null
                || hardware.HardwareType != HardwareType.SuperIO
                || !BankSelectChipToken.IsMatch(hardware.Name ?? "")
                || !TryTakeIsaBus(out bool busHeld))
                return null;
            try
            {
                return ControlModeWord.Read(control);
            }
            finally
            {
                ReleaseIsaBus(busHeld);
            }
        }
    }

    /// <summary>
    /// The duty reason for an IT87 fan with a control but no duty reading:
    /// the board's own curve is driving it.
    /// </summary>
    internal static string? BoardCurveDuty(bool ite, bool hasControl, float? duty) =>
        ite && hasControl && !duty.HasValue ? BoardCurve : null;

    /// <summary>
    /// What the fan chip says about one channel being in manual mode. Null
    /// when there is no control, the chip is not readable, or nothing answers.
    /// </summary>
    internal static bool? ManualOnChip(bool ite, bool hasControl, string? chipReason, float? duty,
        EcRamPass? ecRamPass, int index, bool series800UsesEnable, byte? bankSelectMode = null)
    {
        if (!hasControl || chipReason is not null) return null;
        if (ite) return duty.HasValue;
        if (ecRamPass is not null)
            return EcRamManualOnChip(ecRamPass.FanMap, ecRamPass.ModeA00, ecRamPass.Enable80F, index,
                series800UsesEnable);
        return bankSelectMode is { } mode ? BankSelectModeIsManual(mode) : null;
    }

    /// <summary>
    /// Whether the chip still reads one channel as manual after a handback: the chip is read
    /// again and answered as <see cref="ManualOnChip"/> answers for EnumerateChannels. Null when
    /// there is no control or nothing answers. The caller holds _computerLock and the ISA bus.
    /// </summary>
    private static bool? ReadsManual(IHardware? hardware, ISensor? controlSensor)
    {
        if (hardware is null || controlSensor?.Control is not { } control) return null;
        try
        {
            ChipReadability.Update(hardware);
            string name = hardware.Name ?? "";
            string device = hardware.Identifier.ToString();
            bool superIo = hardware.HardwareType == HardwareType.SuperIO;
            return ManualOnChip(ChipToken.IsMatch(name), true, ChipReadability.ChipReason(device),
                Finite(controlSensor.Value),
                superIo && EcRamChipToken.IsMatch(name) ? ChipReadability.LatestEcRamPass(device) : null,
                controlSensor.Index, EcRamSequences.Current.Series800TakeSetsEnable,
                superIo && BankSelectChipToken.IsMatch(name) ? ControlModeWord.Read(control) : null);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A fan-mode answer read off an EC-RAM pass, by the pass's fan map.
    /// </summary>
    internal static bool? EcRamManualOnChip(EcRamFanMap map, byte? modeA00, byte? enable80F, int index,
        bool series800UsesEnable) =>
        map switch
        {
            // One bit per channel in byte 0xA0, for channels 0 to 7.
            EcRamFanMap.PinOnly => index is >= 0 and <= 7
                ? modeA00 is { } a ? (a >> index & 1) != 0 : null
                : null,
            // Bit 0 of byte 0xA0 answers for SYS0_FAN.
            EcRamFanMap.ModeByte when index == EcRamCpuChannel => modeA00 is { } m ? (m & 1) != 0 : null,
            EcRamFanMap.ModeByte when series800UsesEnable => EcRamSequenceRules.ChannelBit(map, index) is { } bit
                ? enable80F is { } b ? (b >> bit & 1) != 0 : null
                : null,
            _ => null,
        };

    /// <summary>
    /// An EC-RAM fan on the mode-byte map outside SYS0_FAN and the pump
    /// answers slowly to a duty.
    /// </summary>
    internal static bool EcRamSlowResponse(bool ecRamChip, EcRamFanMap map, int index) =>
        ecRamChip && map == EcRamFanMap.ModeByte
            && index is not (EcRamCpuChannel or EcRamPumpChannel);

    /// <summary>
    /// Whether one EC-RAM channel may be offered to the writer, and whether
    /// its chip counts as present but not driven.
    /// </summary>
    internal static (bool Controllable, bool ChipNotDriven) EcRamChannelGate(
        int index,
        bool controllable,
        bool chipNotDriven,
        EcRamFanMap map = EcRamFanMap.None,
        FanHeader? header = null,
        bool classicDriven = true) =>
        index switch
        {
            EcRamPumpChannel => (false, chipNotDriven),
            // Outside the classic family only the mode-byte map is driven.
            _ when !classicDriven && map != EcRamFanMap.ModeByte =>
                (false, controllable || chipNotDriven),
            // Mode-byte fans without a modelled duty register.
            _ when map == EcRamFanMap.ModeByte
                && EcRamSequenceRules.DutyRegister(map, index) is null =>
                (false, controllable || chipNotDriven),
            // A header the evidence proves empty is not a channel.
            _ when header?.State == "absent" =>
                (false, chipNotDriven),
            _ when map == EcRamFanMap.ModeByte && header is not null
                && header.State != "present" =>
                (false, controllable || chipNotDriven),
            _ => (controllable, chipNotDriven),
        };

    /// <summary>
    /// Take the machine-wide ISA bus mutex before any port exchange.
    /// </summary>
    private bool TryTakeIsaBus(out bool held)
    {
        // held reports whether this call owns the mutex and must release it. The return value says
        // whether the exchange may go ahead. With no mutex, the answer is true and held stays
        // false. An abandoned mutex still passes ownership to this thread, so that case counts as
        // taken.
        held = false;
        if (!_isaBusOpened)
        {
            _isaBusOpened = true;
            _isaBus = OpenIsaBusMutex();
        }

        if (_isaBus is null)
        {
            // No shared mutex on this machine: nothing to wait on.
            return true;
        }

        try
        {
            held = _isaBus.WaitOne(IsaBusWait);
        }
        catch (AbandonedMutexException)
        {
            held = true;
        }
        return held;
    }

    /// <summary>
    /// Give the ISA bus mutex back if this thread took it.
    /// </summary>
    private void ReleaseIsaBus(bool held)
    {
        // Releases only a mutex this call acquired. ReleaseMutex must run on the thread that took
        // it, which holds here because each caller takes and releases within one method.
        if (held)
        {
            _isaBus!.ReleaseMutex();
        }
    }

    /// <summary>
    /// Set a fan to a percentage of its range. reassert refreshes a channel
    /// already in manual on the same target. Serialised under the ISA bus
    /// mutex.
    /// </summary>
    public FanWriteResult SetDuty(string channelId, int dutyPercent, bool reassert)
    {
        // Duties outside 0 to 100 are refused before any lock. Inside, the percentage is clamped
        // to the control's software range, so 10 against a minimum of 20 writes 20. Failures come
        // back as reason strings or exception type names and are not thrown.
        if (_computer is null)
            return FanWriteResult.Fail("no_hardware");
        if (dutyPercent < 0 || dutyPercent > 100)
            return FanWriteResult.Fail("duty_out_of_range");

        lock (_computerLock)
        {
            IControl? control = FindControl(channelId, out IHardware? chipHardware, out ISensor? controlSensor);
            if (control is null)
                return FanWriteResult.Fail("channel_not_found");
            if (!TryTakeIsaBus(out bool busHeld))
                return FanWriteResult.Fail("isa_bus_busy");
            try
            {
                // Recorded before the write, not on success, so a write that
                // fails part way is still handed back.
                lock (_drivenLock)
                {
                    _drivenChannels.Add(channelId);
                    if (chipHardware is not null && BankSelectChipToken.IsMatch(chipHardware.Name ?? ""))
                    {
                        _writtenChips.Add(chipHardware.Identifier!.ToString()!);
                    }
                }

                float target = Math.Clamp(dutyPercent, control.MinSoftwareValue, control.MaxSoftwareValue);
                // An EC-RAM channel whose write path no longer holds is
                // written again from scratch, as a reassert is.
                bool writePathBroken = !reassert
                    && chipHardware is not null && controlSensor is not null
                    && EcRamChipToken.IsMatch(chipHardware.Name ?? "")
                    && control.ControlMode == ControlMode.Software
                    && ChipReadability.EcRamWritePathHolds(chipHardware.Identifier.ToString(), controlSensor.Index) == false;
                // Example: a reassert of 60 while the control holds 60 releases it and writes 60
                // again. If it holds 55, the write goes straight through.
                if ((reassert || writePathBroken) && control.ControlMode == ControlMode.Software
                    && control.SoftwareValue == target)
                {
                    // LHM skips a write equal to the value it holds, so the
                    // control is released first to make the write reach the chip.
                    control.SetDefault();
                }
                // A refusal counted on this thread while the write ran is the
                // evidence that the driver refused it.
                int refusals = PortRefusals.OnThisThread;
                control.SetSoftware(target);

                if (PortRefusals.OnThisThread != refusals)
                {
                    return FanWriteResult.Fail("driver_refused");
                }
                return FanWriteResult.Success;
            }
            catch (Exception ex)
            {
                return FanWriteResult.Fail(ex.GetType().Name);
            }
            finally
            {
                ReleaseIsaBus(busHeld);
            }
        }
    }

    /// <summary>
    /// Release a channel back to automatic control.
    /// </summary>
    public FanWriteResult RestoreAuto(string channelId)
    {
        if (_computer is null)
            return FanWriteResult.Fail("no_hardware");

        lock (_computerLock)
        {
            // SetDefault runs inside the ISA bus mutex. Afterwards the chip is asked whether it
            // still reads manual. An unknown answer counts as released through GetValueOrDefault,
            // and only a definite manual gives "handback_unconfirmed".
            IControl? control = FindControl(channelId, out IHardware? chipHardware, out ISensor? controlSensor);
            if (control is null)
                return FanWriteResult.Fail("channel_not_found");
            if (!TryTakeIsaBus(out bool busHeld))
                return FanWriteResult.Fail("isa_bus_busy");
            try
            {
                control.SetDefault();
                // Only after the write completed: if it threw, this channel is
                // still in manual and the exit path still needs to reach it.
                lock (_drivenLock) { _drivenChannels.Remove(channelId); }
                return ReadsManual(chipHardware, controlSensor).GetValueOrDefault()
                    ? FanWriteResult.Fail("handback_unconfirmed")
                    : FanWriteResult.Success;
            }
            catch (Exception ex)
            {
                return FanWriteResult.Fail(ex.GetType().Name);
            }
            finally
            {
                ReleaseIsaBus(busHeld);
            }
        }
    }

    /// <summary>
    /// Send a channel's handback to the chip again, then its duty byte.
    /// </summary>
    public FanWriteResult ResendHandBack(string channelId)
    {
        if (_computer is null)
            return FanWriteResult.Fail("no_hardware");

        lock (_computerLock)
        {
            // Two steps, each with its own refusal baseline. A refused handback fails the call, a
            // busy bus gives "isa_bus_busy" and any other non-Sent outcome gives "nothing_kept". A
            // refused duty byte only adds a note to a success, and counts only when the byte was
            // actually sent. The manual read-back runs before either success is returned.
            IControl? control = FindControl(channelId, out IHardware? chipHardware, out ISensor? controlSensor);
            if (control is null)
                return FanWriteResult.Fail("channel_not_found");
            if (!TryTakeIsaBus(out bool busHeld))
                return FanWriteResult.Fail("isa_bus_busy");
            try
            {
                int refusals = PortRefusals.OnThisThread;
                ResendOutcome outcome = ControlHandBack.Resend(control);
                if (outcome == ResendOutcome.Busy)
                    return FanWriteResult.Fail("isa_bus_busy");
                if (outcome != ResendOutcome.Sent)
                    return FanWriteResult.Fail("nothing_kept");
                if (PortRefusals.OnThisThread != refusals)
                    return FanWriteResult.Fail("driver_refused");

                int dutyRefusals = PortRefusals.OnThisThread;
                ResendOutcome dutyOutcome = ControlHandBack.ResendDutyByte(control);
                bool dutyRefused = dutyOutcome == ResendOutcome.Sent && PortRefusals.OnThisThread != dutyRefusals;
                if (ReadsManual(chipHardware, controlSensor).GetValueOrDefault())
                    return FanWriteResult.Fail("handback_unconfirmed");
                return dutyRefused
                    ? FanWriteResult.SuccessNoting("duty_byte_refused")
                    : FanWriteResult.Success;
            }
            catch (Exception ex)
            {
                return FanWriteResult.Fail(ex.GetType().Name);
            }
            finally
            {
                ReleaseIsaBus(busHeld);
            }
        }
    }

    /// <summary>
    /// Release every channel this process has written a duty to.
    ///
    /// <para>
    /// Runs on the way down. The list is snapshotted under its own lock, and
    /// each channel leaves it only once its restore has gone through.
    /// </para>
    /// </summary>
    public FanHandBack[] RestoreAllAuto()
    {
        // The channels are copied under _drivenLock and restored one by one through RestoreAuto,
        // which takes _computerLock and the ISA bus itself. A throw on one channel is recorded and
        // the rest still run. An empty set returns an empty array.
        string[] channels;
        lock (_drivenLock)
        {
            channels = _drivenChannels.ToArray();
        }

        // Outside the driven lock while the restores run, so a write
        // registering a channel is never blocked behind the ISA bus wait.
        var outcomes = new List<FanHandBack>(channels.Length);
        foreach (string channelId in channels)
        {
            FanWriteResult outcome;
            try
            {
                outcome = RestoreAuto(channelId);
            }
            catch (Exception ex)
            {
                outcome = FanWriteResult.Fail(ex.GetType().Name);
            }

            outcomes.Add(new FanHandBack(channelId, outcome));
        }

        return outcomes.ToArray();
    }

    /// <summary>
    /// A failing Close is logged at Information level and swallowed, so neither the constructor's
    /// failure path nor Dispose is interrupted.
    /// </summary>
    private void TryClose(Computer? computer)
    {
        if (computer is null) return;
        try { computer.Close(); }
        catch (Exception ex) { _log.LogInformation("[lhm-provider] Close() suppressed: " + ex.GetType().Name + ": " + ex.Message); }
    }

    // Chip-name scans, matched against a hardware node's display name.
    private static readonly Regex ChipToken = new(@"\bIT\d{4,5}[A-Z]?\b", RegexOptions.IgnoreCase);
    /// <summary>
    /// EcRamChipToken matches NCT668 followed by 3, 6 or 7 and then D. BankSelectChipToken matches
    /// NCT67 followed by 01, 79 or 91 to 99, then D, with an optional -A or -R suffix. Both are
    /// case-insensitive and bounded by word breaks, and the two cannot match the same name.
    /// </summary>
    private static readonly Regex EcRamChipToken = new(@"\bNCT668[367]D\b", RegexOptions.IgnoreCase);
    private static readonly Regex BankSelectChipToken = new(
        @"\bNCT67(?:01|79|9[1-9])D(?:-[AR])?\b", RegexOptions.IgnoreCase);

    /// <summary>
    /// How long the GPU close may wait for the sensor lane.
    /// </summary>
    private static readonly TimeSpan DriverChangeCloseWait = TimeSpan.FromSeconds(5);
}
