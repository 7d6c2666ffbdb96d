/*
 * Keeps three process-wide lists of Super I/O chip records: chips found with their base and port,
 * chip IDs that matched no known chip, and chips identified but not read. The internal Record
 * methods add an entry only when no equal one is already present, and the public properties hand
 * out array copies. One lock guards all three lists, so recording and reading may happen on
 * different threads.
 */
using System.Collections.Generic;
using System.Linq;
using LibreHardwareMonitor.Hardware.Motherboard.Lpc;

namespace LibreHardwareMonitor.Hardware;

public static class SuperIoInventory
{
    private static readonly object s_lock = new();
    private static readonly List<Detected> s_chips = [];
    private static readonly List<Unrecognised> s_unrecognised = [];
    private static readonly List<NotRead> s_notRead = [];

    public static IReadOnlyList<Detected> Chips
    {
        get
        {
            lock (s_lock)
            {
                // The copy is made under the lock, so callers get a snapshot that later Record
                // calls cannot change while they enumerate it.
                return s_chips.ToArray();
            }
        }
    }

    public static IReadOnlyList<Unrecognised> NotRecognised
    {
        get
        {
            lock (s_lock)
            {
                return s_unrecognised.ToArray();
            }
        }
    }

    public static IReadOnlyList<NotRead> IdentifiedNotRead
    {
        get
        {
            lock (s_lock)
            {
                return s_notRead.ToArray();
            }
        }
    }

    internal static void Record(Chip chip, ushort address, ushort port)
    {
        Detected entry = new(chip.ToString(), (ushort)chip, address, port);
        lock (s_lock)
        {
            // Records compare by value, so recording the same chip at the same address and port
            // twice leaves a single entry.
            if (!s_chips.Any(c => c == entry))
                s_chips.Add(entry);
        }
    }

    internal static void RecordUnrecognised(string vendor, int chipId, ushort port)
    {
        Unrecognised entry = new(vendor, (ushort)chipId, port);
        lock (s_lock)
        {
            if (!s_unrecognised.Any(c => c == entry))
                s_unrecognised.Add(entry);
        }
    }

    internal static void RecordNotRead(Chip chip, ushort port)
    {
        NotRead entry = new(chip.ToString(), ChipName.GetName(chip), (ushort)chip, port);
        lock (s_lock)
        {
            if (!s_notRead.Any(c => c == entry))
                s_notRead.Add(entry);
        }
    }

    public sealed record Detected(string Chip, ushort ChipId, ushort Base, ushort Port);

    public sealed record Unrecognised(string Vendor, ushort ChipId, ushort Port);

    public sealed record NotRead(string Chip, string Name, ushort ChipId, ushort Port);
}
