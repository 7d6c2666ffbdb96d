using System;
using System.Collections.Generic;
using System.Linq;
using Lanverel.SensorService.Fans.Control;
using Lanverel.SensorService.Fans.Pairing;
using Lanverel.SensorService.Lhm;
using LibreHardwareMonitor.Hardware;

namespace Lanverel.SensorService.Fans
{
    /// <summary>
    /// Turns the LibreHardwareMonitor tree into fan groups: one per hardware unit that reports fan or
    /// control sensors, with RPM and duty joined by sensor index.
    /// </summary>
    internal static class FanReader
    {
        /// <summary>Hardware that can carry fans or pumps.</summary>
        private static bool CanCarryFans(HardwareType t) => t switch
        {
            HardwareType.Motherboard => true,
            HardwareType.SuperIO => true,
            HardwareType.EmbeddedController => true,
            HardwareType.GpuIntel => true,
            HardwareType.GpuNvidia => true,
            HardwareType.GpuAmd => true,
            HardwareType.Cooler => true,
            _ => false,
        };

        /// <summary>
        /// A live fan snapshot for the poll loop, read under the computer's lock. Empty when there is
        /// no computer yet.
        /// </summary>
        public static FanSnapshotResult Read(Computer? computer, object computerLock)
        {
            // With no computer there is nothing to read: no groups, a total of 0, and null rather
            // than empty chip notes.
            if (computer == null) return new FanSnapshotResult(Array.Empty<FanGroupResult>(), 0, null);
            var groups = new List<FanGroupResult>();
            var total = 0;
            Control.BoardChipNote[] notes;
            // Refreshing and reading sensors while another thread updates the same tree would mix
            // old and new values, so both walks and the chip notes stay inside one lock.
            lock (computerLock)
            {
                foreach (var hw in computer.Hardware)
                    if (CanCarryFans(hw.HardwareType)) Collect(hw, groups, ref total, refresh: true);
                notes = ChipNotes(computer.Hardware);
            }
            // The pair map works only on the finished snapshot, so it runs after the lock is
            // released.
            return new FanSnapshotResult(
                FanPairMap.Current.Apply(groups.ToArray()), total, notes);
        }

        /// <summary>
        /// One-shot enumeration: the caller has just finished computer.Update(), so this only reads,
        /// without taking the lock.
        /// </summary>
        public static FanSnapshotResult Enumerate(Computer computer)
        {
            var groups = new List<FanGroupResult>();
            var total = 0;
            foreach (var hw in computer.Hardware)
                if (CanCarryFans(hw.HardwareType)) Collect(hw, groups, ref total, refresh: false);
            return new FanSnapshotResult(
                // Same map the poll loop applies.
                FanPairMap.Current.Apply(groups.ToArray()), total, ChipNotes(computer.Hardware));
        }

        /// <summary>
        /// What the board support says about the detected, unrecognised and identified-but-unread
        /// Super I/O chips.
        /// </summary>
        public static BoardChipNote[] ChipNotes(System.Collections.Generic.IEnumerable<IHardware> hardware)
        {
            var detected = SuperIoInventory.Chips;
            // Each Super I/O hardware, matched to the detected chip its identifier names.
            var decoded = new System.Collections.Generic.List<DecodedChip>();
            foreach (var hw in Walk(hardware))
            {
                if (hw.HardwareType != HardwareType.SuperIO) continue;
                var identifier = hw.Identifier.ToString();
                var parts = identifier.Split('/');
                if (parts.Length < 3) continue;
                // The chip is matched case-insensitively against the third '/'-separated piece of
                // the identifier, and the first detected chip that matches wins. Hardware with no
                // such piece or no match adds no entry.
                var detectedChip = detected.FirstOrDefault(d => string.Equals(d.Chip, parts[2], StringComparison.OrdinalIgnoreCase));
                if (detectedChip == null) continue;
                decoded.Add(new DecodedChip(
                    hw.Name ?? detectedChip.Chip, detectedChip.Chip,
                    ChipReadability.Publishes(identifier)));
            }
            return BoardSupport.Notes(decoded,
                SuperIoInventory.NotRecognised.Select(u => new ProbedChip(u.Vendor, u.ChipId, u.Port)),
                from d in detected select d.Port, null,
                SuperIoInventory.IdentifiedNotRead.Select(n => new IdentifiedChip(n.Name, n.Port)));
        }

        /// <summary>
        /// Depth-first, with each parent yielded before its sub-hardware, so nested Super I/O units
        /// are reached too.
        /// </summary>
        private static IEnumerable<IHardware> Walk(IEnumerable<IHardware> roots)
        {
            foreach (var hw in roots)
            {
                yield return hw;
                foreach (var child in Walk(hw.SubHardware)) yield return child;
            }
        }

        private static void Collect(IHardware hw, List<FanGroupResult> groups, ref int total, bool refresh)
        {
            // Refresh the readability state first; a failure there leaves the readings as they are.
            if (refresh) try { ChipReadability.Update(hw); } catch { }
            var fans = BuildFans(hw);
            // Hardware without fan or control sensors adds no group, but its sub-hardware is still
            // visited below.
            if (fans.Count > 0)
            {
                groups.Add(new FanGroupResult(hw.Name, fans.ToArray()));
                total += fans.Count;
            }
            foreach (var child in hw.SubHardware) Collect(child, groups, ref total, refresh);
        }

        private static List<FanResult> BuildFans(IHardware hw)
        {
            // Sorted by index, so fans are listed in index order whatever order the sensors come
            // in.
            var byIndex = new SortedDictionary<int, Channel>();
            foreach (var s in hw.Sensors)
            {
                if (s.SensorType == SensorType.Fan)
                {
                    // A Fan and a Control sensor with the same index merge into one channel. The
                    // label is the first name seen; if two fan sensors share an index, the later
                    // one's value replaces the earlier.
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
            // Channels stay listed even when unreadable; a reason for either reading drops that number.
            var identifier = hw.Identifier.ToString();
            var result = new List<FanResult>(byIndex.Count);
            foreach (var (index, ch) in byIndex)
            {
                var rpmReason = ChipReadability.SensorReason(identifier, SensorType.Fan, index);
                var dutyReason = ChipReadability.SensorReason(identifier, SensorType.Control, index);
                // The id is the hardware identifier plus "/index", which is the form the pair
                // map's channel ids are matched against. The fallback label is 1-based, so index 0
                // becomes "Fan 1".
                result.Add(new FanResult(
                    $"{hw.Identifier}/{index}",
                    ch.Label ?? $"Fan {index + 1}",
                    rpmReason == null ? RoundOrNull(ch.Rpm) : null,
                    dutyReason == null ? RoundOrNull(ch.Duty) : null));
            }
            return result;
        }

        /// <summary>
        /// A non-finite value counts as not measurable: JSON has no encoding for +/-Infinity or NaN.
        /// </summary>
        private static float? FiniteOrNull(float? v) => v.HasValue && float.IsFinite(v.Value) ? v.Value : null;
        /// <summary>
        /// Math.Round defaults to round-half-to-even: 1200.5 gives 1200 and 1201.5 gives 1202.
        /// </summary>
        private static int? RoundOrNull(float? v) => v.HasValue ? (int)Math.Round(v.Value) : null;

        private sealed class Channel
        {
            public string? Label;
            public float? Rpm;
            public float? Duty;
        }
    }
}
