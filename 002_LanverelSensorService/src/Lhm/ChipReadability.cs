using System.Collections.Concurrent;
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.Hardware.Motherboard.Lpc.EC;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Lhm;

/// <summary>
/// The one place that decides a reading is a dash rather than a number.
///
/// The page-select family (NCT6683/6686/6687) is judged by the EC-RAM pass
/// each update leaves behind. Other Super I/O chips are judged by the port
/// writes the driver refused and the ISA-bus waits that missed during their
/// update, and embedded controllers by their busy and failed reads.
/// </summary>
internal static class ChipReadability
{
    /// <summary>Reason for a chip that could be found and read nothing.</summary>
    public const string ChipUnreadable = "chip_unreadable";

    /// <summary>Reason for a chip whose read could not complete now because
    /// another program held the EC or the ISA bus. The next pass reads again.</summary>
    public const string ChipBusy = "chip_busy";

    /// <summary>Reason for a chip whose update threw or whose read did not
    /// complete: the service logs the first occurrence per chip and withholds
    /// the pass.</summary>
    public const string ChipReadFailed = "chip_read_failed";

    /// <summary>Reason for a chip whose hardware monitoring is switched off.</summary>
    public const string ChipMonitoringOff = "chip_monitoring_off";

    /// <summary>Reason for a voltage whose source differs from the one the
    /// sensor stands for.</summary>
    public const string VoltageSourceDiffers = "voltage_source_differs";

    /// <summary>Reason for a reading whose scale is not yet confirmed.</summary>
    public const string ScaleUnconfirmed = "scale_unconfirmed";

    /// <summary>Reason for a fan on a chip whose fan map has not been
    /// confirmed.</summary>
    public const string FanMapUnconfirmed = "fan_map_unconfirmed";

    private static readonly ILogger s_log = ServiceLog.For(typeof(ChipReadability));

    /// <summary>
    /// The trailing slash keeps a longer chip name that shares the prefix from matching.
    /// </summary>
    private static readonly string[] PageSelectFamily =
    {
        "/lpc/nct6683d/", "/lpc/nct6686d/", "/lpc/nct6687d/",
    };

    /// <summary>
    /// Identifiers are compared ordinally as keys in every table.
    /// </summary>
    private static readonly ConcurrentDictionary<string, EcRamChip> s_ecRam = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, byte> s_refusalLogged = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, BusChip> s_bus = new(StringComparer.Ordinal);
    private static readonly object s_controlLock = new();
    private static long s_keepAliveLoggedAtMs = long.MinValue;
    private static long s_keepAliveFailuresSeen;
    private static long s_ownershipLostSeen;
    private static bool s_heldElsewhereLogged;
    private static long s_holdsLostSeen;
    private static bool s_foreignHoldLogged;

    internal static bool IsPageSelectChip(string identifier) =>
        PageSelectFamily.Any(p => identifier.StartsWith(p, StringComparison.Ordinal));

    /// <summary>Update a hardware item and record what its pass did: an
    /// embedded controller's busy or failed reads, a page-select chip's
    /// EC-RAM pass, or another Super I/O chip's refused port writes and
    /// missed ISA-bus waits. A thrown update is recorded and rethrown.</summary>
    public static void Update(IHardware hw)
    {
        if (hw.HardwareType == HardwareType.EmbeddedController)
        {
            UpdateEmbeddedController(hw);
            return;
        }

        // Hardware that is neither an EC nor Super I/O is updated with nothing recorded here, so it
        // never has a chip reason; a GPU node's WDDM misses are recorded by WddmReadability.
        if (hw.HardwareType != HardwareType.SuperIO)
        {
            if (WddmReadability.IsGpuNode(hw.HardwareType)) WddmReadability.Update(hw);
            else hw.Update();
            return;
        }

        string identifier = hw.Identifier.ToString();

        // Family chips are judged by the EC-RAM pass they leave on the thread. Port refusals and
        // bus waits are not counted for them.
        if (IsPageSelectChip(identifier))
        {
            // Clear any pass left on this thread, so the one taken after the
            // update is this update's own.
            EcRamReader.TakeLastPassOnThisThread();
            try
            {
                hw.Update();
            }
            finally
            {
                // The finally runs whether or not the update threw. When no pass was left, outcome
                // is null and Judge records it as isa_bus_held, so the chip reads as chip_busy.
                EcRamPass? outcome = EcRamReader.TakeLastPassOnThisThread();
                ObservePass(identifier, hw.Name, outcome?.Outcome, outcome);
                // Control counters are checked after every family pass, with the same clock Judge
                // uses.
                ObserveEcRamControl(Environment.TickCount64);
            }
        }
        else
        {
            // The counters are per thread and only grow, so the difference taken after the update
            // on this same thread is what this update alone added. Example: 4 before and 6 after
            // means 2 this pass.
            int refusedBefore = PortRefusals.OnThisThread;
            int missedBefore = IsaBusWaits.MissedOnThisThread;
            Exception? thrown = null;
            try
            {
                hw.Update();
            }
            catch (Exception ex)
            {
                thrown = ex;
                // throw; rethrows with the original stack, and the finally still records the pass.
                throw;
            }
            finally
            {
                Observe(identifier, hw.Name, PortRefusals.OnThisThread - refusedBefore);
                ObserveBusWait(identifier, hw.Name, IsaBusWaits.MissedOnThisThread - missedBefore, thrown);
            }
        }
    }

    private static void UpdateEmbeddedController(IHardware hw)
    {
        string identifier = hw.Identifier.ToString();
        int busyBefore = EcPassMisses.BusyOnThisThread;
        int failedBefore = EcPassMisses.FailedOnThisThread;
        Exception? thrown = null;
        try
        {
            hw.Update();
        }
        catch (Exception ex)
        {
            thrown = ex;
            throw;
        }
        finally
        {
            ObserveEcPass(
                identifier,
                hw.Name,
                EcPassMisses.BusyOnThisThread - busyBefore,
                EcPassMisses.FailedOnThisThread - failedBefore,
                thrown);
        }
    }

    /// <summary>Record what an EC chip's pass did — one that threw, whose
    /// read did not complete, or whose EC was busy — and raise its reason
    /// while the pass leaves it so. The first occurrence of each reason is
    /// logged.</summary>
    /// <param name="identifier">The chip's identifier.</param>
    /// <param name="name">Its name.</param>
    /// <param name="busyDuringUpdate">
    /// The per-thread EC busy misses the pass recorded. Zero when the pass
    /// finished.
    /// </param>
    /// <param name="failedDuringUpdate">The per-thread EC read failures
    /// the pass recorded.</param>
    /// <param name="thrown">The exception the pass ended with, if it threw.</param>
    internal static void ObserveEcPass(
        string identifier,
        string name,
        int busyDuringUpdate,
        int failedDuringUpdate,
        Exception? thrown = null)
    {
        // The name is fixed at first sighting, falling back to the identifier when null.
        BusChip chip = s_bus.GetOrAdd(identifier, id => new BusChip(id, name ?? id));
        bool failed = thrown != null || failedDuringUpdate > 0;
        bool busy = !failed && busyDuringUpdate > 0;
        // Failure outranks busy, and a clean pass hands Record null. Only a true return from
        // Record leads to a log line.
        bool firstOfReason = chip.Record(failed ? ChipReadFailed : busy ? ChipBusy : null);
        if (!firstOfReason)
        {
            return;
        }
        // thrown is tested before failed because a thrown update also sets failed. Only this
        // branch carries the exception's type and message into the log.
        if (thrown is not null)
        {
            s_log.LogWarning(
                $"[ec] '{chip.Name}' ({identifier}): its update threw {thrown.GetType().Name}: {thrown.Message}; " +
                $"its readings are withheld as {ChipReadFailed} for the pass and the next pass reads again. Logged once.");
        }
        else if (failed)
        {
            s_log.LogWarning(
                $"[ec] '{chip.Name}' ({identifier}): the EC's read did not complete this pass, so it read nothing; " +
                $"its readings are withheld as {ChipReadFailed} for the pass and the next pass reads again. Logged once.");
        }
        else if (busy)
        {
            s_log.LogWarning(
                $"[ec] '{chip.Name}' ({identifier}): another program had the EC (it held it for the whole of the " +
                $"library's wait, or had a byte waiting for it), so this pass read nothing; its readings are withheld as " +
                $"{ChipBusy} for the pass and the next pass reads again. Logged once.");
        }
    }

    /// <summary>Record what the ISA-bus waits that missed did to a
    /// non-page-select Super I/O chip's pass, and raise its reason while the
    /// pass leaves it so.</summary>
    /// <param name="identifier">The chip's identifier.</param>
    /// <param name="name">Its name.</param>
    /// <param name="missedDuringUpdate">The per-thread bus-wait misses the
    /// pass recorded. Zero when the pass finished.</param>
    /// <param name="thrown">The exception the pass ended with, if it threw.</param>
    internal static void ObserveBusWait(string identifier, string name, int missedDuringUpdate, Exception? thrown = null)
    {
        // Page-select chips are judged by their EC-RAM pass alone, so they get no entry in the bus
        // table here.
        if (IsPageSelectChip(identifier))
        {
            return;
        }
        BusChip chip = s_bus.GetOrAdd(identifier, id => new BusChip(id, name ?? id));
        bool stale = missedDuringUpdate > 0;
        // Record runs before the log checks, so the reason is recorded on every pass even when
        // nothing is logged. A thrown update outranks missed bus waits.
        bool firstOfReason = chip.Record(thrown is not null ? ChipReadFailed : stale ? ChipBusy : null);
        if (thrown is not null)
        {
            if (firstOfReason)
            {
                s_log.LogWarning(
                    $"[superio] '{chip.Name}' ({identifier}): its update threw {thrown.GetType().Name}: {thrown.Message}; " +
                    $"its readings are withheld as {ChipReadFailed} for the pass and the next pass reads again. Logged once.");
            }
        }
        else if (stale && firstOfReason)
        {
            s_log.LogWarning(
                $"[superio] '{chip.Name}' ({identifier}): another program held the ISA bus for the whole of the " +
                $"library's wait, so this pass read nothing; its readings are withheld as {ChipBusy} for the pass " +
                $"and the next pass reads again. Logged once.");
        }
    }

    /// <summary>Log, once per chip, that the driver refused port writes
    /// during a non-page-select chip's read pass.</summary>
    internal static void Observe(string identifier, string name, int refusedDuringUpdate)
    {
        // Refusals set no reason; they are only logged. TryAdd limits the log to once per
        // identifier, and the count shown is that of the first pass that had any.
        if (refusedDuringUpdate <= 0 || IsPageSelectChip(identifier))
        {
            return;
        }
        if (s_refusalLogged.TryAdd(identifier, 0))
        {
            s_log.LogWarning(
                $"[superio] '{name}' ({identifier}): the driver refused {refusedDuringUpdate} port write(s) " +
                "during a read pass. Readings published as LHM gives them; logged once.");
        }
    }

    /// <summary>Record one page-select family pass against its chip and
    /// raise its reason while the pass leaves it so, logging the first
    /// occurrence of each cause that withholds the chip's readings.</summary>
    /// <param name="identifier">The chip's identifier.</param>
    /// <param name="name">Its name.</param>
    /// <param name="outcome">What the pass did, or null when the pass
    /// recorded no outcome.</param>
    /// <param name="pass">The pass the update left, or null when it left
    /// none.</param>
    internal static void ObservePass(string identifier, string name, EcRamPassOutcome? outcome, EcRamPass? pass)
    {
        EcRamChip chip = s_ecRam.GetOrAdd(identifier, id => new EcRamChip(id, name ?? id));
        EcRamVerdict verdict = Judge(outcome, pass);
        chip.Latest = verdict;
        // PassKey changes only when a pass was left. An update that leaves none keeps the previous
        // key for EcRamWritePathHolds.
        if (pass is not null)
        {
            chip.PassKey = pass.ChipKey;
        }
        // LastRead keeps the newest pass a verdict carried, so it survives busy or unreadable
        // verdicts that leave Latest.Pass null.
        if (verdict.Pass is not null)
        {
            chip.LastRead = verdict.Pass;
        }
        // Every cause is counted, read included, but only causes with a chip reason are logged.
        // Read never has one.
        bool firstOfCause = chip.Count(verdict.Cause);
        if (verdict.ChipReason is not null && firstOfCause)
        {
            s_log.LogWarning(
                $"[superio] '{chip.Name}' ({identifier}): EC-RAM pass {verdict.Cause}; " +
                $"its readings are withheld as {verdict.ChipReason} while it lasts. Logged once per cause.");
        }
    }

    /// <summary>Log what the EC-RAM control driver reports: fan holds the
    /// board cleared, fans another program already held, control held by
    /// another program, a lease that ran out, and keep-alive failures — the
    /// last at most once a minute.</summary>
    internal static void ObserveEcRamControl(long nowMs)
    {
        // Each counter is read once, before the lock. Under the lock it is compared with the count
        // last logged, so concurrent callers log a given rise once. Holds lost and ownership lost
        // log every rise, while held-elsewhere and foreign holds log only the first time.
        long failures = EcRamControl.KeepAliveFailures;
        long lost = EcRamControl.OwnershipLost;
        long held = EcRamControl.HeldElsewhere;
        long holdsLost = EcRamControl.HoldsLost;
        long foreignRefused = EcRamControl.ForeignHoldsRefused;
        lock (s_controlLock)
        {
            if (holdsLost > s_holdsLostSeen)
            {
                s_holdsLostSeen = holdsLost;
                s_log.LogWarning(
                    "[superio] the board cleared the enable bit of an MSI fan Lanverel held (a resume from sleep does); " +
                    $"fan control takes it again with its duty on its next tick ({holdsLost} so far).");
            }
            if (foreignRefused > 0 && !s_foreignHoldLogged)
            {
                s_foreignHoldLogged = true;
                s_log.LogWarning(
                    "[superio] an MSI fan's enable bit was already set by another program when fan control went to take " +
                    "it (a program that ends while holding a fan leaves it set); that fan is left as it is and shown as " +
                    "held elsewhere. Logged once.");
            }
            if (held > 0 && !s_heldElsewhereLogged)
            {
                s_heldElsewhereLogged = true;
                s_log.LogWarning(
                    "[superio] EC-RAM control is held by another program (the lab tool?); MSI fan writes are refused " +
                    "and the fans stay with the board until it lets go. Logged once.");
            }
            if (lost > s_ownershipLostSeen)
            {
                s_ownershipLostSeen = lost;
                s_log.LogWarning(
                    "[superio] the driver's EC-RAM lease ran out and it handed every MSI fan back to the board; " +
                    $"fan control takes them again on its next tick ({lost} so far).");
            }
            if (failures > s_keepAliveFailuresSeen)
            {
                // The seen count moves forward even when the log line is skipped. Failures that
                // arrive inside the quiet minute are therefore only reflected in the next logged
                // total.
                s_keepAliveFailuresSeen = failures;
                if (s_keepAliveLoggedAtMs == long.MinValue || nowMs - s_keepAliveLoggedAtMs >= 60_000)
                {
                    s_keepAliveLoggedAtMs = nowMs;
                    s_log.LogWarning(
                        $"[superio] the EC-RAM keep-alive failed ({failures} so far); if it keeps failing the " +
                        "driver's lease hands the MSI fans back to the board. Logged at most once a minute.");
                }
            }
        }
    }

    /// <summary>The pass of a chip's latest verdict. Null for a chip the
    /// service has not seen or whose latest verdict carries no pass.</summary>
    internal static EcRamPass? LatestEcRamPass(string identifier) =>
        s_ecRam.TryGetValue(identifier, out EcRamChip? chip) ? chip.Latest.Pass : null;

    /// <summary>The newest pass a chip's verdict carried. Null for a chip the
    /// service has not seen or that has never had one.</summary>
    internal static EcRamPass? LastReadEcRamPass(string identifier) =>
        s_ecRam.TryGetValue(identifier, out EcRamChip? chip) ? chip.LastRead : null;

    /// <summary>Whether any page-select chip has been seen.</summary>
    internal static bool EcRamChipSeen => !s_ecRam.IsEmpty;

    /// <summary>Whether the EC-RAM control holds one channel of a family
    /// chip, judged against the chip key of its last pass. Null when the chip
    /// is unseen or has no chip key.</summary>
    internal static bool? EcRamWritePathHolds(string identifier, int index)
    {
        if (!s_ecRam.TryGetValue(identifier, out EcRamChip? chip) || chip.PassKey is not { } appliedTo)
        {
            return null;
        }
        return EcRamControl.Holds(appliedTo, index);
    }

    /// <summary>
    /// Negative outcomes are matched before the pass is looked at. Any other outcome without a pass
    /// becomes no_pass, so ChipWide is only ever given a pass.
    /// </summary>
    private static EcRamVerdict Judge(EcRamPassOutcome? outcome, EcRamPass? pass)
    {
        long now = Environment.TickCount64;
        // A pass with no outcome counts as the ISA bus held; each other
        // negative outcome names why the pass's readings are withheld, and a
        // completed pass is judged by what it withheld chip-wide.
        return outcome switch
        {
            null => new EcRamVerdict(null, ChipBusy, "isa_bus_held", now),
            EcRamPassOutcome.Busy => new EcRamVerdict(null, ChipBusy, "page_busy", now),
            EcRamPassOutcome.FamilySwitchedOff => new EcRamVerdict(null, ChipUnreadable, "family_off", now),
            EcRamPassOutcome.NotIdentified => new EcRamVerdict(null, ChipUnreadable, "not_identified", now),
            EcRamPassOutcome.ReadUnsupported => new EcRamVerdict(null, ChipUnreadable, "driver_lacks_read", now),
            EcRamPassOutcome.DriverUnavailable => new EcRamVerdict(null, ChipUnreadable, "no_driver", now),
            _ when pass is null => new EcRamVerdict(null, ChipUnreadable, Causes.NoPass, now),
            _ => ChipWide(pass) switch
            {
                EcRamWithheld.FamilySwitchedOff => new EcRamVerdict(pass, ChipMonitoringOff, "monitoring_off", now),
                EcRamWithheld.ReadYieldedNothing => new EcRamVerdict(pass, ChipUnreadable, "all_bytes_ff", now),
                _ => new EcRamVerdict(pass, null, Causes.Read, now),
            },
        };
    }

    private static EcRamWithheld ChipWide(EcRamPass pass)
    {
        // Chip-wide is keyed on the first temperature's reason, and every channel of every kind
        // must carry that same reason. Empty arrays agree vacuously, and a pass with no
        // temperatures is never chip-wide. Example: temperatures [FamilySwitchedOff,
        // FamilySwitchedOff], voltages [FamilySwitchedOff] and no fans or controls give
        // FamilySwitchedOff. With one voltage at SourceDiffers the result is None, and each sensor
        // then takes its own reason.
        EcRamWithheld first = pass.TemperaturesWithheld.Length == 0 ? EcRamWithheld.None : pass.TemperaturesWithheld[0];
        bool chipWide = first is EcRamWithheld.FamilySwitchedOff or EcRamWithheld.ReadYieldedNothing
            && pass.VoltagesWithheld.All(w => w == first)
            && pass.TemperaturesWithheld.All(w => w == first)
            && pass.FansWithheld.All(w => w == first)
            && pass.ControlsWithheld.All(w => w == first);
        return chipWide ? first : EcRamWithheld.None;
    }

    /// <summary>
    /// Any value not listed falls to chip_unreadable.
    /// </summary>
    internal static string? Token(EcRamWithheld reason) => reason switch
    {
        EcRamWithheld.None => null,
        EcRamWithheld.NotYetRead => ChipBusy,
        EcRamWithheld.ReadYieldedNothing => ChipUnreadable,
        EcRamWithheld.FamilySwitchedOff => ChipMonitoringOff,
        EcRamWithheld.SourceDiffers => VoltageSourceDiffers,
        EcRamWithheld.ScaleUnconfirmed => ScaleUnconfirmed,
        EcRamWithheld.FanMapUnconfirmed => FanMapUnconfirmed,
        _ => ChipUnreadable,
    };

    /// <summary>The named reason a chip's readings are unavailable this
    /// pass, or null when the chip is unseen or readable.</summary>
    public static string? ChipReason(IHardware hw) => ChipReason(hw.Identifier.ToString());

    internal static string? ChipReason(string identifier)
    {
        // The EC-RAM table is checked first. A chip in neither table has no reason.
        if (s_ecRam.TryGetValue(identifier, out EcRamChip? ecRam))
        {
            return ecRam.Latest.ChipReason;
        }
        BusChip? bus = s_bus.TryGetValue(identifier, out BusChip? busChip) ? busChip : null;
        return bus?.Reason;
    }

    /// <summary>Whether the file carries the chip for this hardware. Chips
    /// outside the page-select family always do; a family chip does once
    /// this service has recorded a pass for it, and while its latest verdict
    /// leaves it neither unreadable nor switched off.</summary>
    internal static bool Publishes(string identifier)
    {
        // A family chip not yet seen is not published. chip_busy and per-sensor reasons still
        // publish.
        if (!IsPageSelectChip(identifier))
        {
            return true;
        }
        return s_ecRam.TryGetValue(identifier, out EcRamChip? ecRam)
            && ecRam.Latest.ChipReason is not (ChipUnreadable or ChipMonitoringOff);
    }

    /// <summary>Whether the chip is unreadable or its hardware monitoring
    /// is off.</summary>
    public static bool IsUnreadable(IHardware hw) => IsUnreadable(hw.Identifier.ToString());

    internal static bool IsUnreadable(string identifier) =>
        ChipReason(identifier) is ChipUnreadable or ChipMonitoringOff;

    /// <summary>The named reason the values of one of this hardware's
    /// sensors are unavailable, or null when the sensor is readable.
    ///
    /// A family chip's sensor follows its chip's latest verdict and what
    /// that verdict's pass withheld for the channel; any other chip's sensor
    /// follows its chip.</summary>
    public static string? SensorReason(IHardware hw, ISensor sensor) =>
        SensorReason(hw.Identifier.ToString(), sensor.SensorType, sensor.Index);

    internal static string? SensorReason(string identifier, SensorType type, int index)
    {
        if (!s_ecRam.TryGetValue(identifier, out EcRamChip? ecRam))
        {
            return ChipReason(identifier);
        }
        EcRamVerdict verdict = ecRam.Latest;
        if (verdict.ChipReason is not null)
        {
            return verdict.ChipReason;
        }
        if (verdict.Pass is not { } pass)
        {
            return ChipUnreadable;
        }
        (float?[] Values, EcRamWithheld[] Withheld)? electrical = type switch
        {
            SensorType.Voltage => (pass.Voltages, pass.VoltagesWithheld),
            SensorType.Temperature => (pass.Temperatures, pass.TemperaturesWithheld),
            SensorType.Fan => (pass.Fans, pass.FansWithheld),
            SensorType.Control => (pass.Controls, pass.ControlsWithheld),
            _ => null,
        };
        // Sensor types outside these four, and indexes outside the values array, get no reason.
        if (electrical is not (var values, var withheld) || index < 0 || index >= values.Length)
        {
            return null;
        }
        string? sensorReason = Token(withheld[index]);
        if (sensorReason is not null)
        {
            return sensorReason;
        }
        // A channel with no withheld reason but no value shows no_reading rather than a number.
        return values[index] is not null ? null : "no_reading";
    }

    /// <summary>Whether a family chip is publishing a dash with a reason
    /// that names an updated driver. False when no family chip has a
    /// latest cause recorded; true only when the family is on and at least
    /// one latest cause is <see cref="Causes.DriverLacksRead"/>.</summary>
    public static bool EcRamDriverOutdated() => EcRamDriverOutdated(
        EcRamReader.Enabled,
        s_ecRam.Values.Select(c => c.Latest.Cause));

    /// <summary>
    /// With the family off this is false whatever the causes are.
    /// </summary>
    internal static bool EcRamDriverOutdated(bool familyOn, IEnumerable<string> latestCauses) =>
        familyOn && latestCauses.Any(c => c == Causes.DriverLacksRead);

    /// <summary>The chips' named reasons toward the pipe's EC-RAM report.</summary>
    internal static IReadOnlyList<EcRamChipView> EcRamChips() => s_ecRam.Values.Select(c => c.View()).ToArray();

    internal sealed record EcRamVerdict(EcRamPass? Pass, string? ChipReason, string Cause, long AtMs);

    internal sealed record EcRamChipView(
        string Identifier,
        string Name,
        EcRamVerdict Latest,
        IReadOnlyDictionary<string, long> PassesByCause);

    private sealed class BusChip
    {
        private string? _reason;
        private long _busyPasses;
        private long _thrownPasses;

        public BusChip(string identifier, string name)
        {
            Identifier = identifier;
            Name = name;
        }

        public string Identifier { get; }
        public string Name { get; }

        public string? Reason => Volatile.Read(in _reason);

        /// <summary>
        /// Keeps the pass's reason (null for a clean pass) and counts busy and failed passes; true
        /// only on the first pass of each reason, so each is logged once.
        /// </summary>
        public bool Record(string? reason)
        {
            Volatile.Write(ref _reason, reason);
            return reason switch
            {
                ChipBusy => Interlocked.Increment(ref _busyPasses) == 1,
                ChipReadFailed => Interlocked.Increment(ref _thrownPasses) == 1,
                _ => false,
            };
        }
    }

    private sealed class EcRamChip
    {
        private EcRamVerdict _latest;
        private readonly ConcurrentDictionary<string, long> _byCause = new(StringComparer.Ordinal);

        public EcRamChip(string identifier, string name)
        {
            Identifier = identifier;
            Name = name;
            // A new chip starts as unreadable with no_pass. ObservePass overwrites this straight
            // after creation, and the starting verdict is never counted by cause.
            _latest = new EcRamVerdict(null, ChipUnreadable, Causes.NoPass, Environment.TickCount64);
        }

        public string Identifier { get; }
        public string Name { get; }

        /// <summary>The chip key of the last pass recorded for this chip.</summary>
        public string? PassKey { get; set; }

        /// <summary>The newest pass a verdict of this chip carried.</summary>
        public EcRamPass? LastRead { get; set; }

        /// <summary>
        /// Written after each update and read by other callers without a lock. Volatile access
        /// makes a new verdict visible to those readers.
        /// </summary>
        public EcRamVerdict Latest
        {
            get => Volatile.Read(in _latest);
            set => Volatile.Write(ref _latest, value);
        }

        /// <summary>
        /// AddOrUpdate returns the stored count, so only the call that takes a cause from absent to
        /// 1 returns true.
        /// </summary>
        public bool Count(string cause) => _byCause.AddOrUpdate(cause, 1L, (_, n) => n + 1) == 1L;

        /// <summary>
        /// The by-cause counts are copied, so the view does not change under its reader.
        /// </summary>
        public EcRamChipView View() => new(
            Identifier, Name, Latest, new Dictionary<string, long>(_byCause, StringComparer.Ordinal));
    }

    /// <summary>
    /// Judge writes these values as string literals, and EcRamDriverOutdated compares against
    /// DriverLacksRead. Each literal must stay equal to its constant.
    /// </summary>
    internal static class Causes
    {
        public const string Read = "read";
        public const string PageBusy = "page_busy";
        public const string IsaBusHeld = "isa_bus_held";
        public const string FamilyOff = "family_off";
        public const string NotIdentified = "not_identified";
        public const string DriverLacksRead = "driver_lacks_read";
        public const string NoDriver = "no_driver";
        public const string MonitoringOff = "monitoring_off";
        public const string AllBytesFf = "all_bytes_ff";
        public const string NoPass = "no_pass";
    }
}
