using System.Text.RegularExpressions;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32.SafeHandles;
using System.Security.Principal;
using Lanverel.SensorService.Driver;
using Lanverel.SensorService.Fans;
using Lanverel.SensorService.Fans.Control;
using Lanverel.SensorService.Lhm;
using Lanverel.SensorService.Memory;
using Lanverel.SensorService.Smart;
using Lanverel.SensorService.Stability;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService;

internal sealed partial class LhmSnapshotProvider : IFanControlSurface, ISnapshotProvider, IDisposable
{
    // Chip-qualified: an "ITE"-named vendor chip must not match, and the 9-digit ACPI shape must not
    // ride in on a stray 5-digit fragment of it.
    private static readonly Regex ChipToken =
        new(@"\bIT\d{4,5}[A-Z]?\b", RegexOptions.IgnoreCase);

    /// <summary>
    /// Matches only NCT6683D, NCT6686D and NCT6687D as whole words, in any case.
    /// </summary>
    private static readonly Regex EcRamChipToken =
        new(@"\bNCT668[367]D\b", RegexOptions.IgnoreCase);

    // The ISA-bus mutex is cross-process: a refused write is re-sent by the client, and a fresh open
    // inside the hold would be refused again for being this process's own earlier open. The provider
    // opens it once, on the first claim, and closes it in Dispose.
    private const string IsaBusMutexName = @"Global\Access_ISABUS.HTP.Method";
    /// <summary>
    /// A claim that cannot win the mutex within this wait fails with "isa_bus_busy" rather than
    /// blocking the caller.
    /// </summary>
    private static readonly TimeSpan IsaBusWait = TimeSpan.FromMilliseconds(250);
    private Mutex? _isaBus;
    /// <summary>
    /// Set before the first open is tried, so a failed open is never retried; from then on a null
    /// mutex means every claim runs unguarded.
    /// </summary>
    private bool _isaBusOpened;

    internal const bool EcRamCpuChannelOffered = false;
    private const int EcRamCpuChannel = 0;
    private const int EcRamPumpChannel = 1;

    private readonly Computer? _computer;
    private readonly string? _initFailureReason;
    private bool _disposed;
    private readonly ILogger<LhmSnapshotProvider> _log;

    // The channels handed a duty this run, which is exactly the set whose escape hatch must be pulled
    // on the way out; leaving any of them in manual mode costs the machine its thermal protection.
    private readonly HashSet<string> _drivenChannels = new(StringComparer.Ordinal);
    /// <summary>
    /// This lock is separate from _computerLock so RestoreAllAuto can copy the driven set without
    /// holding the hardware lock.
    /// </summary>
    private readonly object _drivenLock = new();

    // The machine is fixed for the life of the service; the channel list and the driver verdict are not.
    private readonly MachineIdentityCache _machineCache = new();

    /// <summary>
    /// Hardware of any other type is skipped when building the channel list.
    /// </summary>
    private static bool CanCarryFans(HardwareType t) =>
        t is HardwareType.Motherboard
            or HardwareType.SuperIO
            or HardwareType.GpuNvidia
            or HardwareType.GpuAmd
            or HardwareType.GpuIntel
            or HardwareType.Cooler
            or HardwareType.EmbeddedController;

    private static bool IsGpu(HardwareType t) =>
        t is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel;

    public FanControlMachine DescribeMachine() =>
        _machineCache.Get(DescribeMachineUncached);

    private FanControlMachine DescribeMachineUncached()
    {
        var chips = new List<string>();
        // Only Super I/O nodes supply chip tokens. Without an open computer the list stays empty,
        // but the board identity is still collected.
        if (_computer is not null)
        {
            lock (_computerLock)
            {
                foreach (var hw in Walk(_computer.Hardware))
                {
                    if (hw.HardwareType != HardwareType.SuperIO)
                        continue;
                    var m = ChipToken.Match(hw.Name ?? "");
                    if (m.Success) chips.Add(m.Value.ToUpperInvariant());
                }
            }
        }
        string? biosVendor = null, boardModel = null, biosVersion = null;
        try
        {
            var (board, bios) = SystemInfoCollector.CollectBoardIdentity();
            biosVendor = BoardSupport.NormaliseVendor(board?.Manufacturer);
            boardModel = board?.Model?.Trim();
            biosVersion = bios?.Version?.Trim();
        }
        catch (Exception) { }
        var superio = SuperIoInventory.Chips
               .Select(c => $"{c.Chip} 0x{c.ChipId:X4} @ 0x{c.Base:X4}")
               .ToArray();
        return new FanControlMachine(
            BiosVendor: biosVendor,
            BoardModel: boardModel,
            ChipTokens: chips.Distinct().ToArray(),
            BiosVersion: biosVersion,
            SuperIoChips: superio);
    }

    // ── Fans ──────────────────────────────────────────────────────────────────────────────────
    // The only sanctioned channel-id format: "<Hardware.Identifier>/<control sensor Index>". Both halves
    // are regenerated every refresh (a Super I/O Identifier carries its base address, and the resolver
    // moves a device), so an id read earlier must name nothing once the tree has moved on.

    public FanControlChannel[] EnumerateChannels()
    {
        if (_computer is null) return Array.Empty<FanControlChannel>();
        var outChannels = new List<FanControlChannel>();
        lock (_computerLock)
        {
            // Populated here, before first use, so the very first channel list already names which
            // chips will not drive, and why. Without it every SIO hosting an ACPI-owned header reads
            // as controllable until the first sensor refresh, so a client opening the tab first sees
            // those fans offered as driven only to be watched fall to firmware seconds later.
            foreach (var t in Walk(_computer.Hardware))
            {
                if (!CanCarryFans(t.HardwareType)) continue;
                var gpu = IsGpu(t.HardwareType);

                // GPU nodes get no readability update and no bus claim. Only non-GPU chips are
                // re-judged here.
                if (!gpu)
                {
                    // held only records whether the mutex must be released. The update still runs
                    // when the bus could not be claimed.
                    var held = false;
                    if (t.HardwareType == HardwareType.SuperIO)
                        TryTakeIsaBus(out held);
                    try { ChipReadability.Update(t); }
                    catch { }     // a refused verdict leaves every fan "not driven" — the safe result
                    finally { ReleaseIsaBus(held); }
                }

                var chipMatch = ChipToken.Match(t.Name ?? "");
                // The logged-but-unwired EC-RAM family carries no ChipToken, so a Series 700/800 board —
                // the only machine that reads through it — would never surface its channels at all.
                var ecRamMatch = t.HardwareType == HardwareType.SuperIO
                    ? EcRamChipToken.Match(t.Name ?? "")
                    : Match.Empty;
                // An ITE token takes precedence over an EC-RAM token on the same node.
                var chipToken = chipMatch.Success ? chipMatch.Value.ToUpperInvariant()
                    : ecRamMatch.Success ? ecRamMatch.Value.ToUpperInvariant()
                    : null;

                var boardInstance = t.Identifier.ToString();
                var chipUnreadable = ChipReadability.IsUnreadable(boardInstance);
                var chipReason = ChipReadability.ChipReason(boardInstance);
                var ecRamPass = ecRamMatch.Success ? ChipReadability.LatestEcRamPass(boardInstance) : null;
                // Without a completed EC-RAM read pass, the map stays Unknown. The gate then
                // applies only the reserved CPU and pump rules.
                var ecRamMap = ecRamMatch.Success
                    ? (ChipReadability.LastReadEcRamPass(boardInstance)?.FanMap ?? EcRamFanMap.Unknown)
                    : EcRamFanMap.Unknown;
                var series800UsesEnable = EcRamSequences.Current.Series800TakeSetsEnable;

                // id → (name, read, duty, control, mode), merging both sensor types so the ":7" and
                // ":9" rows for one index present as a single channel.
                var channels = new SortedDictionary<
                    int,
                    (string? Name, float? Read, float? Want, IControl? Control, ControlMode Mode)>();
                // Rows are keyed by sensor index, and the name comes from whichever row arrives
                // first. The sorted dictionary emits channels in ascending index order.
                foreach (var s in t.Sensors)
                {
                    if (s.SensorType == SensorType.Fan)
                    {
                        channels.TryGetValue(s.Index, out var got);
                        channels[s.Index] = (got.Name ?? s.Name, Finite(s.Value), got.Want,
                            got.Control, got.Mode);
                    }
                    else if (s.SensorType == SensorType.Control)
                    {
                        channels.TryGetValue(s.Index, out var got);
                        var c = s.Control;
                        channels[s.Index] =
                            (got.Name ?? s.Name, got.Read, Finite(s.Value), c, c?.ControlMode ?? ControlMode.Undefined);
                    }
                }

                foreach (var (index, ch) in channels)
                {
                    // These two flags never both hold: one needs the registry to accept the chip,
                    // the other needs it to refuse. Only Super I/O nodes can be "not driven".
                    var controllable = IsControllable(chipToken, ch.Control is not null, gpu,
                        chipUnreadable);
                    var chipNotDriven = IsChipNotDriven(chipToken, ch.Control is not null,
                        gpu, chipUnreadable, superIo: t.HardwareType == HardwareType.SuperIO);
                    if (ecRamMatch.Success)
                    {
                        var gate = EcRamChannelGate(index, controllable, chipNotDriven, ecRamMap);
                        controllable = gate.Controllable;
                        chipNotDriven = gate.ChipNotDriven;
                    }
                    // Null when this provider has nothing to say about the channel, so a keep can carry
                    // its memory through a refresh that could not tell. Stamping false while the fan
                    // measures would read as genuine firmware reclaim and suspend the hold.
                    var manualOnChip = ManualOnChip(chipMatch.Success, ch.Control is not null,
                        chipReason, ch.Want, ecRamPass, index, series800UsesEnable);

                    var readingReason = ChipReadability.SensorReason(boardInstance, SensorType.Fan, index);
                    var dutyReason = ChipReadability.SensorReason(boardInstance, SensorType.Control, index);
                    // A chip-wide reason wins. Otherwise a reason covers the whole channel only
                    // when the reading and the duty share it. For example, reading "x" with duty
                    // "x" gives UnreadableReason "x"; reading "x" with duty "y" leaves
                    // UnreadableReason null and sends "y" to DutyUnreadableReason.
                    var reason = chipReason ?? (readingReason is not null && readingReason == dutyReason
                        ? readingReason
                        : null);
                    outChannels.Add(new FanControlChannel(
                        Id: $"{t.Identifier}/{index}",
                        Name: ch.Name ?? $"Fan {index + 1}",
                        Sensor: t.Name ?? "Unknown",
                        Controllable: controllable,
                        ReadRpm: readingReason is null ? Round(ch.Read) : null,
                        DutyPercent: dutyReason is null ? Round(ch.Want) : null,
                        ManualOnChip: ch.Mode == ControlMode.Software,
                        ManualOnChipVerified: manualOnChip,
                        UnreadableReason: reason,
                        DutyUnreadableReason: reason is null ? dutyReason : null,
                        Driveable: !gpu && t.HardwareType != HardwareType.Cooler,
                        ChipNotDriven: chipNotDriven));
                }
            }
        }
        return outChannels.ToArray();
    }

    public BoardChipNote[] DescribeChips()
    {
        if (_computer is null) return Array.Empty<BoardChipNote>();
        lock (_computerLock)
            return FanReader.ChipNotes(_computer.Hardware);
    }

    /// <summary>The write lock, so client RestoreAuto can't race a driver-thread restore.</summary>
    public FanWriteResult SetDuty(string channelId, int dutyPercent, bool reassert)
    {
        if (_computer is null) return FanWriteResult.Fail("no_hardware");
        if (dutyPercent < 0 || dutyPercent > 100) return FanWriteResult.Fail("duty_out_of_range");
        // Under the same lock RestoreAuto holds: the driver thread is also a writer, and the
        // provider-held ISA-bus mutex is not enough on its own. Serialising here keeps one duty byte at a time.
        lock (_computerLock)
        {
            var control = FindControl(channelId, out var hw, out var controlSensor);
            if (control is null) return FanWriteResult.Fail("channel_not_found");
            // A claim always precedes the bank access it settles, so a writer that never asked first is
            // exactly the second-writer window the refusal exists to catch.
            if (!TryTakeIsaBus(out var isaHeld)) return FanWriteResult.Fail("isa_bus_busy");
            try
            {
                // Recorded before the write, so a write that fails or throws is still handed back
                // by RestoreAllAuto.
                lock (_drivenLock) _drivenChannels.Add(channelId);
                // The 0–100 check above rejects bad input; the clamp then fits the value to this
                // control's own software range. For example, 100 against a MaxSoftwareValue of 80
                // writes 80.
                var clamped = Math.Clamp((float)dutyPercent, control.MinSoftwareValue, control.MaxSoftwareValue);
                // Applies only when the caller did not ask for a reassert, on an EC-RAM chip
                // already in software mode whose write path is reported as not holding. A null
                // verdict from EcRamWritePathHolds does not trigger it.
                var reassertManual = !reassert
                    && hw is not null
                    && controlSensor is not null
                    && EcRamChipToken.IsMatch(hw.Name ?? "")
                    && control.ControlMode == ControlMode.Software
                    && Lanverel.SensorService.Lhm.ChipReadability.EcRamWritePathHolds(hw.Identifier.ToString(), controlSensor.Index) == false;
                if ((reassert || reassertManual) && control.ControlMode == ControlMode.Software
                    && control.SoftwareValue == clamped)
                {
                    // The control already holds this value, so hand it back first to make the
                    // software write below take effect again.
                    control.SetDefault();
                }
                // The refusal counter is per thread, so a change across the write can only come
                // from this call.
                var callRefused = PortRefusals.OnThisThread;
                control.SetSoftware(clamped);
                if (PortRefusals.OnThisThread != callRefused)
                    return FanWriteResult.Fail("driver_refused");
                return FanWriteResult.Success;
            }
            catch (Exception ex) { return FanWriteResult.Fail(ex.GetType().Name); }
            finally { ReleaseIsaBus(isaHeld); }
        }
    }

    public FanWriteResult RestoreAuto(string channelId)
    {
        if (_computer is null) return FanWriteResult.Fail("no_hardware");
        lock (_computerLock)
        {
            var control = FindControl(channelId, out var hw, out var controlSensor);
            if (control is null) return FanWriteResult.Fail("channel_not_found");
            if (!TryTakeIsaBus(out var isaHeld)) return FanWriteResult.Fail("isa_bus_busy");
            try
            {
                control.SetDefault();
                // The channel leaves the driven set once SetDefault returns. RestoreAllAuto will
                // not try it again even if the readback below still says manual.
                lock (_drivenLock) _drivenChannels.Remove(channelId);
                // Only a definite "manual" readback fails the hand-back; an unknown readback
                // counts as success.
                return ReadsManual(hw, controlSensor) == true
                    ? FanWriteResult.Fail("handback_unconfirmed")
                    : FanWriteResult.Success;
            }
            catch (Exception ex) { return FanWriteResult.Fail(ex.GetType().Name); }
            finally { ReleaseIsaBus(isaHeld); }
        }
    }

    /// <summary>
    /// Re-sends the hand-back to firmware for a channel, then its duty byte. A driver refusal of the
    /// hand-back fails the call; a refused duty byte is only noted on an otherwise good result.
    /// </summary>
    public FanWriteResult ResendHandBack(string channelId)
    {
        if (_computer is null) return FanWriteResult.Fail("no_hardware");
        lock (_computerLock)
        {
            var control = FindControl(channelId, out var hw, out var controlSensor);
            if (control is null) return FanWriteResult.Fail("channel_not_found");
            if (!TryTakeIsaBus(out var isaHeld)) return FanWriteResult.Fail("isa_bus_busy");
            try
            {
                // The hand-back goes first and its refusal fails the call. The duty byte is
                // re-sent only after a clean hand-back.
                var before = PortRefusals.OnThisThread;
                var resent = ControlHandBack.Resend(control);
                if (resent == ResendOutcome.BusBusy) return FanWriteResult.Fail("isa_bus_busy");
                if (resent != ResendOutcome.Done) return FanWriteResult.Fail("nothing_kept");
                if (PortRefusals.OnThisThread != before) return FanWriteResult.Fail("driver_refused");

                var dutyBefore = PortRefusals.OnThisThread;
                var duty = ControlHandBack.ResendDutyByte(control);
                // A duty refusal counts only when the duty resend reports Done, because otherwise
                // no byte was written.
                var dutyRefused = duty == ResendOutcome.Done && PortRefusals.OnThisThread != dutyBefore;

                return ReadsManual(hw, controlSensor) == true
                    ? FanWriteResult.Fail("handback_unconfirmed")
                    : dutyRefused
                        ? FanWriteResult.SuccessNoting("duty_byte_refused")
                        : FanWriteResult.Success;
            }
            catch (Exception ex) { return FanWriteResult.Fail(ex.GetType().Name); }
            finally { ReleaseIsaBus(isaHeld); }
        }
    }

    public FanHandBack[] RestoreAllAuto()
    {
        string[] held;
        // The set is copied because RestoreAuto removes entries, and changing the set while it is
        // enumerated would throw.
        lock (_drivenLock) held = _drivenChannels.ToArray();
        var outcomes = new List<FanHandBack>(held.Length);
        foreach (var id in held)
        {
            FanWriteResult r;
            // Each channel is handed back on its own, so one failure does not stop the rest.
            try { r = RestoreAuto(id); }
            catch (Exception ex) { r = FanWriteResult.Fail(ex.GetType().Name); }
            outcomes.Add(new FanHandBack(id, r));
        }
        return outcomes.ToArray();
    }

    /// <summary>
    /// Whether the chip family is one the registry drives. GPU nodes are never driveable, and a
    /// channel without a control or on an unreadable chip offers nothing.
    /// </summary>
    internal static bool IsControllable(string? chipToken, bool hasControl, bool gpu, bool unreadable,
        IReadOnlyList<ChipFamily>? registry = null) =>
        hasControl && !gpu && !unreadable && ChipFamilies.IsControllable(chipToken, registry);

    /// <summary>
    /// An LHM-known Super I/O chip the registry has no line for, on a read LHM says is good. Kept
    /// apart from <see cref="IsControllable"/>: these chips are recognised and readable, so hiding
    /// them behind an unreadable-chip verdict was false.
    /// </summary>
    internal static bool IsChipNotDriven(string? chipToken, bool hasControl, bool gpu, bool unreadable,
        bool superIo, IReadOnlyList<ChipFamily>? registry = null) =>
        superIo && hasControl && !gpu && !unreadable && !ChipFamilies.IsControllable(chipToken, registry);

    /// <summary>
    /// What the chip says about the channel's mode, or null when there is nothing to say: the channel
    /// has no control or the chip carries a reason it cannot be read (see <see cref="ChipReadability"/>).
    /// An ITE channel reads as manual when it reports a duty; an EC-RAM chip takes its answer from the
    /// mode flag of its latest pass.
    /// </summary>
    internal static bool? ManualOnChip(bool ite, bool hasControl, string? chipReason, float? duty,
        EcRamPass? ecRamPass, int index, bool series800UsesEnable) =>
        !hasControl || chipReason is not null ? null
        : ite ? duty is not null
        : ecRamPass is not null ? EcRamManualOnChip(ecRamPass.FanMap, ecRamPass.ModeA00, ecRamPass.Enable80F,
            index, series800UsesEnable)
        : null;

    /// <summary>
    /// Bit <paramref name="index"/> of the mode flag that applies to this channel, per the group layout:
    /// 0xA00 for Frequency; the 0x80F Enable word for Series 800, only when
    /// <see cref="LibreHardwareMonitor.Hardware.EcRamSequences"/> says the take sets it.
    /// </summary>
    internal static bool? EcRamManualOnChip(EcRamFanMap map, byte? modeA00, byte? enable80F, int index,
        bool series800UsesEnable)
    {
        switch (map)
        {
            case EcRamFanMap.Frequency:
                // Frequency channels use bits 0–7 of the 0xA00 byte. For example, a mode byte of
                // 0x04 reads as manual for index 2 and as auto for every other index.
                if (index is < 0 or > 7 || modeA00 is not { } frequency) return null;
                return ((frequency >> index) & 1) != 0;
            case EcRamFanMap.Series800:
                // Series 800 answers only when the take sets the Enable word, the index maps to a
                // bit, and the word was read. Otherwise the mode is unknown.
                if (!series800UsesEnable
                    || EcRamSequenceRules.ChannelBit(map, index) is not { } sparseBit
                    || enable80F is not { } enable) return null;
                return ((enable >> sparseBit) & 1) != 0;
            default:
                return null;
        }
    }

    /// <summary>
    /// The CPU-fan and pump channels of an EC-RAM chip are never driven, and on Series 800 a channel
    /// with no duty register is not driven either.
    /// </summary>
    internal static (bool Controllable, bool ChipNotDriven) EcRamChannelGate(
        int index, bool controllable, bool chipNotDriven,
        EcRamFanMap map = EcRamFanMap.Unknown) =>
        index switch
        {
            EcRamCpuChannel => (false, controllable || chipNotDriven),   // reserved: the BIOS-owned CPU-fan pin
            EcRamPumpChannel => (false, chipNotDriven),                  // reserved: the BIOS-owned pump pin
            _ => map == EcRamFanMap.Series800 && EcRamSequenceRules.DutyRegister(map, index) is null
                ? (false, controllable || chipNotDriven)   // Series 800 Controller: declared slot without a duty register
                : (controllable, chipNotDriven),
        };

    /// <summary>
    /// Holds the ISA bus across one fan claim, waiting up to <see cref="IsaBusWait"/>. When the mutex
    /// could not be opened at all the claim goes ahead unguarded.
    /// </summary>
    private bool TryTakeIsaBus(out bool held)
    {
        held = false;
        if (!_isaBusOpened)
        {
            _isaBusOpened = true;
            _isaBus = OpenIsaBusMutex();
        }
        if (_isaBus is null) return true;
        try { held = _isaBus.WaitOne(IsaBusWait); }
        catch (AbandonedMutexException) { held = true; }
        return held;
    }

    private void ReleaseIsaBus(bool held)
    {
        // Mutex ownership is per thread, so every release runs in the same method, and under the
        // same lock, as its take.
        if (held) _isaBus!.ReleaseMutex();
    }

    private static Mutex? OpenIsaBusMutex()
    {
        // Creates the mutex or opens it if it exists. If its ACL refuses creation, open-only is
        // tried instead. A null result means claims go ahead unguarded.
        try { return new Mutex(false, IsaBusMutexName); }
        catch (UnauthorizedAccessException) { try { return Mutex.OpenExisting(IsaBusMutexName); } catch { return null; } }
        catch { return null; }
    }

    private void CloseIsaBus()
    {
        _isaBus?.Dispose();
        _isaBus = null;
    }

    private IControl? FindControl(string channelId) => FindControl(channelId, out _, out _);

    /// <summary>
    /// Resolves an <c>"&lt;Hardware.Identifier>/&lt;Index>"</c> id to a <em>writable</em> control: split at
    /// the last '/', compare the whole Identifier verbatim, and match a Control sensor by <b>Index</b>.
    /// A Fan sensor, or a Control sensor with a null <see cref="ISensor.Control"/>, resolves to nothing.
    /// </summary>
    private IControl? FindControl(string channelId, out IHardware? hardware, out ISensor? controlSensor)
    {
        hardware = null;
        controlSensor = null;
        if (_computer is null) return null;
        var slash = channelId.LastIndexOf('/');
        // The identifier half may itself hold '/', so the split is at the last one. A slash at
        // position 0 would leave an empty identifier, which names nothing.
        if (slash <= 0) return null;
        var idHalf = channelId[..slash];
        if (!int.TryParse(channelId[(slash + 1)..], out var index)) return null;
        foreach (var hw in Walk(_computer.Hardware))
        {
            if (!string.Equals(hw.Identifier?.ToString(), idHalf, StringComparison.Ordinal)) continue;
            foreach (var s in hw.Sensors)
            {
                // Only Control sensors resolve. A Fan row with the same index is a reading and
                // cannot be written.
                if (s.SensorType != SensorType.Control || s.Index != index) continue;
                if (s.Control is { } ctrl)
                {
                    hardware = hw;
                    controlSensor = s;
                    return ctrl;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Depth-first: each node comes before its sub-hardware, at any depth.
    /// </summary>
    private static IEnumerable<IHardware> Walk(IEnumerable<IHardware> roots)
    {
        foreach (var hw in roots)
        {
            yield return hw;
            foreach (var c in Walk(hw.SubHardware)) yield return c;
        }
    }

    /// <summary>
    /// NaN and infinity become null, so they never reach the client as readings.
    /// </summary>
    private static float? Finite(float? v) =>
        v is null || !float.IsFinite(v.Value) ? null : v.Value;

    /// <summary>
    /// Math.Round rounds halves to even: 2.5 becomes 2 and 3.5 becomes 4.
    /// </summary>
    private static int? Round(float? v) =>
        v is null ? null : (int)Math.Round((double)v.Value);

    private readonly object _computerLock = new();

    /// <summary>
    /// The settle delay handed to the first read of the session only; every later read runs without it.
    /// </summary>
    private const int FirstReadSettleMs = 80;
    /// <summary>
    /// Set after the first bundle read. Until then the fast lane returns null, and only that first
    /// read gets the settle delay.
    /// </summary>
    private bool _settled;
    private Lanverel.SensorService.Lhm.ReadTiming _lastReadTiming;
    /// <summary>
    /// Written under _computerLock but read before the lock is taken, so reads must see the latest
    /// value.
    /// </summary>
    private volatile bool _cpuFallbackWanted = true;
    private readonly PassMemory _passMemory = new();
    private readonly GpuResetGuard? _gpuGuard;
    private readonly object _gpuLock = new();

    /// <summary>Diagnostics-only access to LHM's open computer; not part of the service contract.</summary>
    internal LibreHardwareMonitor.Hardware.Computer? ComputerForDiagnostics => _computer;

    public LhmSnapshotProvider(ILogger<LhmSnapshotProvider> log)
    {
        _log = log;
        var driverLoad = LanverelDriverInstaller.EnsureLoaded();
        _log.Log(
            driverLoad is DriverLoadResult.AlreadyLoaded or DriverLoadResult.Started or DriverLoadResult.Reloaded
                ? LogLevel.Information
                : LogLevel.Warning,
            driverLoad == DriverLoadResult.ReloadPending
                ? "[lhm-provider] LanverelMsr driver: ReloadPending (an older image is running and would "
                + "not unload; the installed one loads when Windows restarts)"
                : $"[lhm-provider] LanverelMsr driver: {driverLoad}");
        var computer = new Computer
        {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsMemoryEnabled = false,
            IsMotherboardEnabled = true,
            IsControllerEnabled = true,
            IsNetworkEnabled = false,
            IsStorageEnabled = true,
            IsBatteryEnabled = false,
            IsPsuEnabled = false
        };
        // The EC-RAM reader is switched before Open, so the opened tree follows the chosen
        // setting.
        EcRamReader.SetEnabled(EcRamFamily.ReadingsOn);
        _log.LogInformation("[lhm-provider] EC-RAM chip family: readings "
            + (EcRamFamily.ReadingsOn ? "on" : "off")
            + ", diagnostic capture " + (EcRamFamily.DiagnosticsOn ? "on (MSI test build)" : "off"));
        try
        {
            computer.Open();
            _log.LogInformation("[lhm-provider] Computer.Open() completed");
            // Sensor value histories are switched off right after open.
            var disabled = SensorHistory.Disable(computer);
            _log.LogInformation($"[lhm-provider] sensor value histories off ({disabled} sensors at open)");
            // The computer is published only after Open and the history switch-off both succeed.
            // Any throw leaves it null, so fan calls answer "no_hardware" or empty.
            _computer = computer;
            _initFailureReason = null;
            var gpuReader = new GpuResetReader();
            _gpuGuard = new GpuResetGuard(gpuReader.Read);
        }
        catch (IdentityNotMappedException ex)
        {
            _log.LogError($"[lhm-provider] Open() failed (AAD mutex DACL): {ex.GetType().Name}: {ex.Message}");
            TryClose(computer);
            _computer = null;
            _initFailureReason = "lhm_aad_mutex_init_failed";
        }
        catch (Exception ex)
        {
            _log.LogError($"[lhm-provider] Open() failed: {ex.GetType().Name}: {ex.Message}");
            TryClose(computer);
            _computer = null;
            _initFailureReason = "lhm_init_failed";
        }
    }

    public BundleResult ReadBundle() => ReadBundle(out _);

    public ReadTiming LastReadTiming => Volatile.Read(ref _lastReadTiming);

    /// <summary>The load-attribution bits behind the last LHM read.</summary>
    public LibreHardwareMonitor.Hardware.CorePinReport LastCorePinReport => _passMemory.LastPins;

    /// <summary>
    /// Reads the full sensor bundle and reports the timestamp the sample was taken at.
    /// </summary>
    public BundleResult ReadBundle(out long sampledAtQpc)
    {
        if (_disposed)
        {
            sampledAtQpc = System.Diagnostics.Stopwatch.GetTimestamp();
            return SensorBundleReader.Read(null, "provider_disposed", 0, out _);
        }
        var timing = new ReadTimer();
        // This work does not touch the computer and runs before the lock, so the "lock-wait" mark
        // measures only the wait.
        var adapterRows = GpuAdapterEnumerator.Enumerate();
        timing.Mark("adapter-list");
        var cpuFallbackWanted = _cpuFallbackWanted;
        var cpuFallback = new CpuFallbackSlot
        {
            Supplied = cpuFallbackWanted,
            Result = cpuFallbackWanted ? SensorBundleReader.ReadCpuFallback() : null
        };
        timing.Mark("cpu-fallback");
        var gpuReads = GpuUnlockedReads.Read(timing);
        lock (_computerLock)
        {
            timing.Mark("lock-wait");
            var settleMs = _settled ? 0 : FirstReadSettleMs;
            string? gpuRebuildReason = null;
            if (_gpuGuard is not null && _computer is not null)
            {
                if (!_settled)
                {
                    // The guard has never looked: a cached no-incidents report from an earlier process would stand
                    // in for a driver reset this process inherited.
                    _gpuGuard.RefreshNow();
                }
                else
                {
                    _gpuGuard.RefreshInBackgroundIfDue();
                }
                if (_gpuGuard.TryTakeRebuild(out var rebuildReason, out var lastIncidentUtc))
                {
                    RebuildGpuLocked(lastIncidentUtc);
                    gpuRebuildReason = rebuildReason;
                    // GPU reads taken before the reset are adjusted, so the bundle does not report
                    // pre-rebuild values.
                    gpuReads = gpuReads.AfterGpuReset();
                }
                timing.Mark("gpu-reset-guard");
            }
            var result = SensorBundleReader.Read(_computer, _initFailureReason, settleMs, out sampledAtQpc,
                _gpuLock, timing, _passMemory, gpuRebuildReason, adapterRows, cpuFallback, gpuReads);
            // The reader decides whether the next call needs the CPU fallback.
            _cpuFallbackWanted = cpuFallback.Wanted;
            // Set even when the read failed, so the settle delay is spent only once per session.
            _settled = true;
            Volatile.Write(ref _lastReadTiming, timing.Finish());
            return result;
        }
    }

    private void RebuildGpuLocked(DateTime? lastIncidentUtc)
    {
        if (_computer is null) return;
        lock (_gpuLock)
        {
            try
            {
                _log.LogWarning($"[lhm-provider] GPU driver reset detected (last incident {lastIncidentUtc:o}); "
                    + "rebuilding GPU provider");
                // Turning the GPU group off and on rebuilds its nodes. _gpuLock keeps the fast
                // lane off them meanwhile.
                _computer.IsGpuEnabled = false;
                _computer.IsGpuEnabled = true;
                _log.LogInformation("[lhm-provider] GPU provider rebuilt after driver reset");
            }
            catch (Exception ex)
            {
                _log.LogWarning($"[lhm-provider] GPU rebuild failed: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    public FastLaneResult? ReadFastLane(out long sampledAtQpc)
    {
        sampledAtQpc = System.Diagnostics.Stopwatch.GetTimestamp();
        if (_disposed || _computer is null || !_settled) return null;
        // Only _gpuLock is taken here; only top-level fast-lane nodes are updated.
        lock (_gpuLock)
        {
            foreach (var hw in _computer.Hardware)
            {
                if (!SensorBundleReader.IsFastLaneNode(hw.HardwareType)) continue;
                try { GpuFastLane.TryUpdateFast(hw); }
                catch (Exception ex)
                {
                    _log.LogInformation($"[fast-lane] {hw.Identifier} update failed: {ex.GetType().Name}");
                }
            }
            // Taken again after the updates, so the stamp marks the sample rather than the start
            // of the call.
            sampledAtQpc = System.Diagnostics.Stopwatch.GetTimestamp();
            return new FastLaneResult(null, SensorBundleReader.BuildFastLaneReadings(_computer));
        }
    }

    public SmartDiskResult[] QuerySmart() =>
        // Runs under the service's own token rather than any impersonated client's.
        WindowsIdentity.RunImpersonated(SafeAccessTokenHandle.InvalidHandle, SmartReader.Read);

    public CpuBoostResult QueryCpuBoost()
    {
        if (_disposed)
            return new CpuBoostResult(
                false, "provider_disposed", null, null, null, Array.Empty<float>(), 0);
        return CpuBoostReader.Measure(_computer, _computerLock);
    }

    public MemorySpdResult QueryMemorySpd() => MemorySpdReader.Read();

    /// <summary>
    /// Empty rather than null chained into nothing. A disposed provider holds no chips to answer with,
    /// and its snapshot carries the nulls the client decodes as "answered without them".
    /// </summary>
    public FanSnapshotResult QueryFanSnapshot() =>
        _disposed
            ? new FanSnapshotResult(Array.Empty<FanGroupResult>(), 0, null)
            : ComposeFanSnapshot(FanReader.Read(_computer, _computerLock));

    /// <summary>
    /// Graft another source's answer onto a finished snapshot, so the client reads one snapshot
    /// rather than learning a second method. Public so the join stays testable without a driver open.
    /// </summary>
    public FanSnapshotResult ComposeFanSnapshot(FanSnapshotResult lhm)
    {
        var firmware = AsusAcpiFanReader.Read();
        if (firmware is null) return lhm;
        // The firmware group is always appended last, and its fans are added to the total.
        var groups = new FanGroupResult[lhm.Groups.Length + 1];
        lhm.Groups.CopyTo(groups, 0);
        groups[^1] = firmware;
        return lhm with { Groups = groups, TotalFans = lhm.TotalFans + firmware.Fans.Length };
    }

    public SystemInfoResult QuerySystemSpecs(string? clientUserSid) =>
        SystemInfoCollector.Collect(clientUserSid);

    // ── IDisposable ──────────────────────────────────────────────────────────────────────────

    public void Dispose()
    {
        if (_disposed) return;
        // Set first, so a second Dispose returns at once. The native GPU libraries are released
        // last, each on its own, so one failure does not block the other.
        _disposed = true;
        TryClose(_computer);
        CloseIsaBus();
        try { NvapiReader.Unload(); } catch { }
        try { AdlReader.Shutdown(); } catch { }
    }

    private void TryClose(Computer? computer)
    {
        if (computer is null) return;
        try { computer.Close(); }
        catch (Exception ex)
        {
            _log.LogInformation("[lhm-provider] Close() suppressed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
