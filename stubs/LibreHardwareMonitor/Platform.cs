// Stand-in for the upstream LibreHardwareMonitor library's platform helpers (GroupAffinity,
// ThreadAffinity, Mutexes, Ring0), written from this repository's callers only, doing the work on
// this machine: thread affinity through sched_setaffinity, the ISA bus as a named mutex, and the
// port I/O of the simulated board's Super I/O chips from the machine file.
using System.Runtime.InteropServices;

namespace LibreHardwareMonitor.Hardware;

/// <summary>A processor group and a mask of processors in it.</summary>
public readonly struct GroupAffinity : IEquatable<GroupAffinity>
{
    public static readonly GroupAffinity Undefined = new(ushort.MaxValue, 0);

    public GroupAffinity(ushort group, ulong mask)
    {
        Group = group;
        Mask = mask;
    }

    public ushort Group { get; }

    public ulong Mask { get; }

    public bool Equals(GroupAffinity other) => Group == other.Group && Mask == other.Mask;

    public override bool Equals(object? obj) => obj is GroupAffinity other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Group, Mask);

    public static bool operator ==(GroupAffinity a, GroupAffinity b) => a.Equals(b);

    public static bool operator !=(GroupAffinity a, GroupAffinity b) => !a.Equals(b);
}

public static class ThreadAffinity
{
    /// <summary>Sets the calling thread's affinity and returns the one it had; Undefined when it cannot.</summary>
    public static GroupAffinity Set(GroupAffinity affinity)
    {
        if (affinity == GroupAffinity.Undefined)
            return GroupAffinity.Undefined;
        ulong previous = 0;
        if (sched_getaffinity(0, (IntPtr)sizeof(ulong), ref previous) != 0)
            return GroupAffinity.Undefined;
        ulong mask = affinity.Mask;
        if (affinity.Group != 0 || sched_setaffinity(0, (IntPtr)sizeof(ulong), ref mask) != 0)
            return GroupAffinity.Undefined;
        return new GroupAffinity(0, previous);
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int sched_getaffinity(int pid, IntPtr size, ref ulong mask);

    [DllImport("libc", SetLastError = true)]
    private static extern int sched_setaffinity(int pid, IntPtr size, ref ulong mask);
}

public static class Mutexes
{
    private static readonly Mutex s_isaBus = new(false, "Global\\Access_ISABUS.HTP.Method");

    [ThreadStatic]
    private static int t_isaBusMisses;

    /// <summary>Bounded waits for the ISA bus that this thread lost.</summary>
    public static int IsaBusMissesOnThisThread => t_isaBusMisses;

    internal static bool WaitIsaBus(int millisecondsTimeout)
    {
        try
        {
            if (s_isaBus.WaitOne(millisecondsTimeout, false))
                return true;
        }
        catch (AbandonedMutexException)
        {
            return true;
        }

        t_isaBusMisses++;
        return false;
    }

    internal static void ReleaseIsaBus() => s_isaBus.ReleaseMutex();
}

public static class Ring0
{
    private static readonly object s_portLock = new();
    private static readonly Dictionary<uint, byte> s_index = new();
    private static readonly Dictionary<uint, byte> s_ldn = new();

    /// <summary>
    /// One byte from an I/O port of the simulated board. A Super I/O chip's configuration space
    /// answers on its "port" (index) and port + 1 (data) from the chip entry's "config": "global"
    /// registers below 0x30 (0x20/0x21 give the chip id), "ldn" registers by the logical device
    /// selected through 0x07. An ITE chip's environment controller answers on "address" + 5
    /// (index) and + 6 (data) from "config"."ec". Any other port reads 0xFF, as a floating bus does.
    /// </summary>
    public static byte ReadIoPort(uint port)
    {
        lock (s_portLock)
        {
            foreach (System.Text.Json.Nodes.JsonObject chip in Chips())
            {
                uint config = (uint)(chip["port"]?.GetValue<int>() ?? 0x2E);
                uint ec = (uint)(chip["address"]?.GetValue<int>() ?? 0);
                if (port == config + 1)
                {
                    byte index = s_index.GetValueOrDefault(config);
                    if (index == 0x07)
                        return s_ldn.GetValueOrDefault(config);
                    if (index is 0x20 or 0x21 && Enum.TryParse(chip["chip"]?.GetValue<string>(), true, out Motherboard.Lpc.Chip id))
                        return (byte)(index == 0x20 ? (ushort)id >> 8 : (ushort)id & 0xFF);
                    System.Text.Json.Nodes.JsonNode? bank = index < 0x30
                        ? chip["config"]?["global"]
                        : chip["config"]?["ldn"]?[s_ldn.GetValueOrDefault(config).ToString("X2")];
                    return Register(bank, index);
                }

                if (ec != 0 && port == ec + 6)
                    return Register(chip["config"]?["ec"], s_index.GetValueOrDefault(ec + 5));
            }

            return 0xFF;
        }
    }

    /// <summary>One byte to an I/O port: an index port remembers the register, data port 0x07 selects the logical device.</summary>
    public static void WriteIoPort(uint port, byte value)
    {
        lock (s_portLock)
        {
            foreach (System.Text.Json.Nodes.JsonObject chip in Chips())
            {
                uint config = (uint)(chip["port"]?.GetValue<int>() ?? 0x2E);
                uint ec = (uint)(chip["address"]?.GetValue<int>() ?? 0);
                if (port == config || (ec != 0 && port == ec + 5))
                    s_index[port] = value;
                else if (port == config + 1 && s_index.GetValueOrDefault(config) == 0x07)
                    s_ldn[config] = value;
            }
        }
    }

    private static IEnumerable<System.Text.Json.Nodes.JsonObject> Chips() =>
        StandInMachineTree.All().Where(s => s["type"]?.GetValue<string>() == nameof(HardwareType.SuperIO));

    /// <summary>A register from a bank keyed by two hex digits ("0C", "E6"), 0xFF where the bank has none.</summary>
    private static byte Register(System.Text.Json.Nodes.JsonNode? bank, byte index) =>
        bank?[index.ToString("X2")] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue(out int value) ? (byte)value : (byte)0xFF;

    private static readonly string[] s_legacyFiles = { "WinRing0x64.sys", "WinRing0.sys" };

    /// <summary>Removes the driver files an older build extracted beside the binaries.</summary>
    public static void RemoveLegacyWinRing0()
    {
        foreach (string name in s_legacyFiles)
        {
            string path = Path.Combine(AppContext.BaseDirectory, name);
            if (File.Exists(path))
                File.Delete(path);
        }
    }
}
