/*
 * Walks the hardware library's device tree and turns each device that has fan or control sensors
 * into a group of fans, one per channel index. Read does this under the shared computer lock and
 * first refreshes which chip sensors are readable. Enumerate skips that refresh and takes no lock.
 * Both pass the groups through the currently published pairing map, so each fan shows the rpm of
 * the tach its output drives. Both also attach notes on the board's super-I/O chips.
 */
using Lanverel.SensorService.Fans.Control;
using Lanverel.SensorService.Fans.Pairing;
using Lanverel.SensorService.Lhm;
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.Hardware.Motherboard;
using LibreHardwareMonitor.Hardware.Motherboard.Lpc;

namespace Lanverel.SensorService.Fans;

/// <summary>Enumerates fans and fan controls by walking LHM's hardware tree.</summary>
internal static class FanReader
{
    /// <summary>Hardware types that carry fans: motherboards, super-I/O chips, GPUs, coolers and embedded controllers.</summary>
    private static bool CanCarryFans(HardwareType t) =>
        t is HardwareType.Motherboard or HardwareType.SuperIO or HardwareType.GpuNvidia
            or HardwareType.GpuAmd or HardwareType.GpuIntel
            or HardwareType.Cooler or HardwareType.EmbeddedController;

    /// <summary>Live fan RPM readings, taken under the computer lock.</summary>
    public static FanSnapshotResult Read(Computer? computer, object computerLock)
    {
        // A null computer yields an empty snapshot with no chip notes instead of failing.
        if (computer is null) return new FanSnapshotResult([], 0, null);
        var groups = new List<FanGroupResult>();
        var total = 0;
        BoardChipNote[]? notes;
        // Collection and chip notes are taken under one lock so both see the same tree; the
        // pairing map is applied after the lock is released.
        lock (computerLock)
        {
            // The type filter applies only to top-level hardware; Collect recurses into every
            // child of an accepted device without checking its type again.
            foreach (var hw in computer.Hardware)
                if (CanCarryFans(hw.HardwareType))
                    Collect(hw, groups, ref total, refresh: true);
            notes = ChipNotes(computer.Hardware);
        }
        // The total is counted before pairing; Apply rewrites rpm values but never adds or removes
        // fans, so the count still matches.
        return new FanSnapshotResult(FanPairMap.Current.Apply(groups.ToArray()), total, notes);
    }

    /// <summary>Fan inventory from the sensors' current values, without refreshing chip readability.</summary>
    public static FanSnapshotResult Enumerate(Computer computer)
    {
        var groups = new List<FanGroupResult>();
        var total = 0;
        // Unlike Read, no lock is taken here, and readability stays as last recorded.
        foreach (var hw in computer.Hardware)
            if (CanCarryFans(hw.HardwareType))
                Collect(hw, groups, ref total, refresh: false);
        return new FanSnapshotResult(FanPairMap.Current.Apply(groups.ToArray()), total, ChipNotes(computer.Hardware));
    }

    /// <summary>
    /// Notes on the board's super-I/O chips: the ones LHM decoded, the ones probed but not
    /// recognised and the ones identified but not read, together with the board itself.
    /// </summary>
    public static BoardChipNote[] ChipNotes(IEnumerable<IHardware> hardware)
    {
        // Walks the full tree, children included, so super-I/O devices nested under another device
        // are found too.
        var inventory = SuperIoInventory.Chips;
        var chips = new List<DecodedChip>();
        foreach (var hw in Walk(hardware))
        {
            if (hw.HardwareType != HardwareType.SuperIO) continue;
            var identifier = hw.Identifier.ToString();
            var parts = identifier.Split('/');
            if (parts.Length < 3) continue;
            // Compares the third slash-separated segment of the identifier to the inventory's chip
            // names, ignoring case; for a/b/c the compared name is c. Devices with fewer segments
            // or no match are left out of the notes.
            var chip = inventory.FirstOrDefault(d => string.Equals(d.Chip, parts[2], StringComparison.OrdinalIgnoreCase));
            if (chip is null) continue;
            // The device's own name is preferred over the inventory's chip name; readability is
            // looked up by the full identifier.
            chips.Add(new DecodedChip(hw.Name ?? chip.Chip, chip.Chip, ChipReadability.Publishes(identifier), chip.Port));
        }
        // Only the first motherboard in walk order names the board; with none, both vendor and
        // name are passed as null.
        var board = Walk(hardware).OfType<Motherboard>().FirstOrDefault();
        return BoardSupport.Notes(
            chips,
            SuperIoInventory.NotRecognised.Select(u => new ProbedChip(u.Vendor, u.ChipId, u.Port)),
            inventory.Select(d => d.Port),
            null,
            SuperIoInventory.IdentifiedNotRead.Select(n => new IdentifiedChip(n.Name, n.Port)),
            // The LHM manufacturer is the same vendor string LHM matches board support on.
            board != null ? board.Manufacturer.ToString() : null,
            board?.Name);
    }

    /// <summary>Flattens a device tree: a parent, then its children.</summary>
    private static IEnumerable<IHardware> Walk(IEnumerable<IHardware> roots)
    {
        // Depth-first, parent before children, and lazy, so every enumeration walks the tree
        // again; ChipNotes walks it twice.
        foreach (var hw in roots)
        {
            yield return hw;
            foreach (var child in Walk(hw.SubHardware)) yield return child;
        }
    }

    /// <summary>Walks the tree collecting fan readings; each hardware that has any becomes a group.</summary>
    private static void Collect(IHardware hw, List<FanGroupResult> groups, ref int total, bool refresh)
    {
        if (refresh)
        {
            // Refresh runs before BuildFans so this pass's readability decides which values are
            // hidden; an exception here does not stop the walk.
            try { ChipReadability.Update(hw); }
            catch { /* keep ones already known */ }
        }
        var fans = BuildFans(hw);
        // A device with no fan or control sensors adds no group, but its children are still
        // visited.
        if (fans.Count > 0)
        {
            groups.Add(new FanGroupResult(hw.Name, [.. fans]));
            total += fans.Count;
        }
        foreach (var sub in hw.SubHardware) Collect(sub, groups, ref total, refresh);
    }

    /// <summary>Groups RPM sensors and control sensors by channel index into one <see cref="FanResult"/> per channel.</summary>
    private static List<FanResult> BuildFans(IHardware hw)
    {
        // Sorted by index so fans come out in channel order; a fan sensor and a control sensor
        // with the same index merge into one channel.
        var byIndex = new SortedDictionary<int, Channel>();

        foreach (var s in hw.Sensors)
        {
            if (s.SensorType == SensorType.Fan)
            {
                // The label comes from whichever sensor at this index is seen first; if two fan
                // sensors share an index, the later one's rpm wins.
                var ch = byIndex.TryGetValue(s.Index, out var existing) ? existing : new Channel();
                ch.Label ??= s.Name;
                ch.Rpm = FiniteOrNull(s.Value);
                byIndex[s.Index] = ch;
            }
            else if (s.SensorType == SensorType.Control)
            {
                var ch = byIndex.TryGetValue(s.Index, out var existing) ? existing : new Channel();
                ch.Label ??= s.Name;
                ch.Duty = FiniteOrNull(s.Value);
                byIndex[s.Index] = ch;
            }
        }

        // A sensor the chip is known not to publish is not a reading of 0; it shows no value.
        var hardwareIdentifier = hw.Identifier.ToString();
        var fans = new List<FanResult>(byIndex.Count);
        foreach (var (index, channel) in byIndex)
        {
            // A reason recorded for either sensor hides that value even when the library still
            // holds one.
            var rpmUnreadable = ChipReadability.SensorReason(hardwareIdentifier, SensorType.Fan, index) != null;
            var dutyUnreadable = ChipReadability.SensorReason(hardwareIdentifier, SensorType.Control, index) != null;
            // The id is the device identifier, a slash and the index, the same form
            // FanReadingIds.Key builds. An unlabelled index 0 becomes Fan 1. Math.Round uses its
            // default round-half-to-even rule, so 1234.5 rpm becomes 1234.
            fans.Add(new FanResult(
                $"{hw.Identifier}/{index}",
                channel.Label ?? $"Fan {index + 1}",
                rpmUnreadable ? null : RoundOrNull(channel.Rpm),
                dutyUnreadable ? null : RoundOrNull(channel.Duty)));
        }
        return fans;
    }

    /// <summary>Maps null or a non-finite float to null; the chip returned "no reading".</summary>
    private static float? FiniteOrNull(float? v) => v is null or float.NaN or float.PositiveInfinity or float.NegativeInfinity ? null : v;

    /// <summary>Rounds to the nearest integer, mapping null to null.</summary>
    private static int? RoundOrNull(float? v) => v is null ? null : (int)Math.Round(v.Value);

    /// <summary>The fan and control sensors found at one channel index.</summary>
    private sealed class Channel
    {
        /// <summary>
        /// Each field stays null when no sensor of that kind exists at the index, and the fan then
        /// shows no value for it.
        /// </summary>
        public string? Label;
        public float? Rpm;
        public float? Duty;
    }
}
