/*
 * Turns a graphics adapter's driver data into plain values and records, mostly by handing work to
 * D3DDisplayDevice. Read and Compose both end in Project, which copies the device info into a
 * Reading and its Node array. SameEngines goes the other way and copies Nodes back into
 * D3DDeviceNodeInfo for the comparison. The other helpers are pure: they build engine names, split
 * double-NUL-terminated interface lists, pull an instance ID out of a property value, and report
 * structure sizes and field offsets through one name-to-type table.
 */
using System;
using System.Collections.Generic;

namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// Helpers for a WDDM adapter's statistics, built over <see cref="D3DDisplayDevice"/>.
/// </summary>
public static class WddmAdapterStatistics
{
    /// <summary>Bit 1 of the adapter type means the adapter drives a display.</summary>
    private const uint DisplaySupportedBit = 2;

    /// <summary>The engine name the driver reports, for the engines it defines.</summary>
    public static string EngineLabel(uint engineType) => engineType switch
    {
        0 => "Other",
        1 => "3D",
        2 => "Video Decode",
        3 => "Video Encode",
        4 => "Video Processing",
        5 => "Scene Assembly",
        6 => "Copy",
        7 => "Overlay",
        8 => "Crypto",
        _ => "Unknown"
    };

    /// <summary>
    /// The name a node is listed under: for an engine of the "other" type, the driver's own name
    /// for it if it gave one; else the engine's.
    /// </summary>
    public static string NodeName(uint engineType, ReadOnlySpan<char> friendlyName)
    {
        // Only engine type 0 uses the driver's own name; every other type gets the fixed label, so
        // type 1 gives "D3D 3D" and type 12 gives "D3D Unknown".
        if (engineType != 0)
        {
            return "D3D " + EngineLabel(engineType);
        }

        // Capping at 32 keeps characters past the fixed field out of the name when the caller
        // passes a longer span.
        if (friendlyName.Length > 32)     // WCHAR[32]
        {
            friendlyName = friendlyName[..32];
        }

        // The name ends at the first NUL, or runs to the end of the capped span if there is none,
        // so "Compute\0\0" gives "D3D Compute".
        int nul = friendlyName.IndexOf('\0');
        ReadOnlySpan<char> name = nul < 0 ? friendlyName : friendlyName[..nul];
        // A blank name, including an empty one when the first character is NUL, falls back to "D3D
        // Other".
        return "D3D " + (name.IsWhiteSpace() ? EngineLabel(0) : name.ToString());
    }

    /// <summary>
    /// Only DisplaySupportedBit is tested, so adapter type 3 gives true and type 1 gives false.
    /// </summary>
    public static bool SupportsDisplay(uint adapterType) => (adapterType & DisplaySupportedBit) != 0;

    /// <summary>
    /// Whether to ask the driver whether the adapter is integrated: only while the answer is not
    /// known, and not before the time set for the next ask.
    /// </summary>
    public static bool AskIntegratedAgain(bool? integrated, long now, long nextAsk)
        => integrated == null && now >= nextAsk;

    /// <summary>
    /// The limit is inclusive, so 262,144 passes and 262,145 fails; zero also passes.
    /// </summary>
    public static bool InterfaceListLengthAccepted(uint length) => length <= 256 * 1024;

    /// <summary>
    /// The strings in a double-NUL-terminated list.
    /// </summary>
    public static string[] SplitInterfaceList(ReadOnlySpan<char> buffer)
    {
        // The loop takes items up to each NUL. It stops at the first empty item, which marks the
        // double NUL, or at an item with no NUL after it. "A\0B\0\0" gives ["A","B"], and an empty
        // buffer or a leading NUL gives an empty array.
        List<string> result = new();
        while (!buffer.IsEmpty)
        {
            int nul = buffer.IndexOf('\0');
            ReadOnlySpan<char> item = nul < 0 ? buffer : buffer[..nul];
            // Anything after the empty item is ignored, even if more text follows it.
            if (item.IsEmpty)
            {
                break;
            }
            result.Add(item.ToString());
            // With no NUL, the item ran to the end of the buffer, so nothing is left to read.
            if (nul < 0)
            {
                break;
            }
            // The step skips the NUL so the next search starts at the next item.
            buffer = buffer[(nul + 1)..];
        }
        return result.ToArray();
    }

    /// <summary>
    /// The instance ID in a string property value, or null if the property is not a string or
    /// holds an empty one.
    /// </summary>
    public static string? InstanceIdFromProperty(uint propertyType, ReadOnlySpan<byte> value)
    {
        // Any property type other than 0x12 gives null, whatever the bytes hold.
        if (propertyType != 0x12)
        {
            return null;
        }

        // An odd trailing byte is dropped so the bytes read as whole UTF-16 chars; 7 bytes become
        // 6, which is 3 chars. The cast reinterprets the span without copying.
        ReadOnlySpan<char> chars = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, char>(
            value[..(value.Length & ~1)]);
        // The value is cut at the first NUL terminator, and any bytes after it are ignored.
        int nul = chars.IndexOf('\0');
        if (nul >= 0)
        {
            chars = chars[..nul];
        }
        // An empty result gives null rather than an empty string, so InstanceIdOr falls back to
        // the interface path.
        return chars.IsEmpty ? null : chars.ToString();
    }

    /// <summary>
    /// Both null and empty mean no instance ID, and the interface path is used in its place.
    /// </summary>
    public static string InstanceIdOr(string interfacePath, string? instanceId)
        => string.IsNullOrEmpty(instanceId) ? interfacePath : instanceId;

    /// <summary>
    /// The reading that the given segment sizes, segments and engine figures make up.
    /// </summary>
    public static Reading Compose(
        SegmentSizes sizes, IReadOnlyList<Segment> segments, IReadOnlyList<string> nodeNames,
        IReadOnlyList<long> runningTimes, IReadOnlyList<DateTime> queryTimes, bool integrated)
        => Project(D3DDisplayDevice.Compose(sizes, segments, nodeNames, runningTimes, queryTimes, integrated));

    /// <summary>
    /// The three totals are passed unchanged to D3DDisplayDevice.Compose.
    /// </summary>
    public readonly record struct SegmentSizes(
        ulong DedicatedVideoMemory, ulong DedicatedSystemMemory, ulong SharedSystemMemory);

    /// <summary>
    /// Whether the given nodes are the engines with the given names, in order.
    /// </summary>
    public static bool SameEngines(IReadOnlyList<Node> nodes, IReadOnlyList<string> names)
    {
        // The nodes are copied field by field into a new array in the same order. The comparison
        // itself is done by D3DDisplayDevice.SameEngines.
        var info = new D3DDisplayDevice.D3DDeviceNodeInfo[nodes.Count];
        for (int i = 0; i < info.Length; i++)
        {
            info[i] = new D3DDisplayDevice.D3DDeviceNodeInfo { Id = nodes[i].Id, Name = nodes[i].Name, RunningTime = nodes[i].RunningTime, QueryTime = nodes[i].QueryTime };
        }

        // The names are copied into an array of the same length and order, which is the form
        // D3DDisplayDevice.SameEngines takes.
        var engineNames = new string[names.Count];
        for (int i = 0; i < engineNames.Length; i++)
        {
            engineNames[i] = names[i];
        }
        return D3DDisplayDevice.SameEngines(info, engineNames);
    }

    public static DateTime ReadingClockUtc() => D3DDisplayDevice.ReadingClockUtc();

    /// <summary>
    /// This and the two calls around it pass straight through to D3DDisplayDevice and add nothing
    /// of their own.
    /// </summary>
    public static string[] DeviceIdentifiers() => D3DDisplayDevice.GetDeviceIdentifiers();

    public static string InstanceIdOf(string interfacePath) => D3DDisplayDevice.GetActualDeviceIdentifier(interfacePath);

    /// <summary>What <see cref="D3DDisplayDevice"/> reports, in this namespace's vocabulary.</summary>
    public static Reading Read(string interfacePath)
        => D3DDisplayDevice.GetDeviceInfoByIdentifier(interfacePath, out D3DDisplayDevice.D3DDeviceInfo info)
            ? Project(info)
            : null;

    /// <summary>One segment of an adapter, in the driver's own terms.</summary>
    public readonly record struct Segment(ulong BytesCommitted, ulong BytesResident, uint Aperture);

    /// <summary>One engine of a device, with the figures the sampler reads off it.</summary>
    public readonly record struct Node(int Id, string Name, long RunningTime, DateTime QueryTime);

    /// <summary>An adapter's memory figures and engines.</summary>
    public sealed record Reading(
        ulong GpuSharedLimit, ulong GpuSharedUsed, ulong GpuSharedMax,
        ulong GpuDedicatedLimit, ulong GpuDedicatedUsed, ulong GpuDedicatedMax,
        ulong GpuVideoMemoryLimit, bool Integrated, IReadOnlyList<Node> Nodes);

    /// <summary>The marshalled size of a structure this file passes.</summary>
    public static int SizeOf(string structure) => System.Runtime.InteropServices.Marshal.SizeOf(LayoutOf(structure));

    /// <summary>
    /// The unmanaged size of a structure this file passes.
    /// </summary>
    public static unsafe int UnmanagedSizeOf(string structure) => structure switch
    {
        "LUID" => sizeof(D3DDisplayDevice.Luid),
        "DEVPROPKEY" => sizeof(D3DDisplayDevice.DevPropKey),
        "D3DKMT_OPENADAPTERFROMDEVICENAME" => sizeof(D3DDisplayDevice.OpenAdapterFromDeviceName),
        "D3DKMT_CLOSEADAPTER" => sizeof(D3DDisplayDevice.CloseAdapter),
        "D3DKMT_QUERYADAPTERINFO" => sizeof(D3DDisplayDevice.QueryAdapterInfoArgs),
        "D3DKMT_ADAPTERTYPE" => sizeof(D3DDisplayDevice.AdapterType),
        "D3DKMT_SEGMENTSIZEINFO" => sizeof(D3DDisplayDevice.SegmentSizeInfo),
        "D3DKMT_NODEMETADATA" => sizeof(D3DDisplayDevice.NodeMetadata),
        "D3DKMT_QUERYSTATISTICS" => sizeof(D3DDisplayDevice.QueryStatistics),
        _ => throw new ArgumentOutOfRangeException(nameof(structure), structure, "not a structure this file passes"),
    };

    /// <summary>
    /// Where a field is, in the layout these structures are declared in.
    /// </summary>
    public static int OffsetOf(string structure, string field) => System.Runtime.InteropServices.Marshal.OffsetOf(
        LayoutOf(structure), field).ToInt32();

    /// <summary>
    /// SizeOf and OffsetOf both resolve names here, so an unknown name throws
    /// ArgumentOutOfRangeException before any marshalling. UnmanagedSizeOf keeps its own switch
    /// with the same names, so a new structure must be added to both.
    /// </summary>
    private static Type LayoutOf(string structure) => structure switch
    {
        "LUID" => typeof(D3DDisplayDevice.Luid),
        "DEVPROPKEY" => typeof(D3DDisplayDevice.DevPropKey),
        "D3DKMT_OPENADAPTERFROMDEVICENAME" => typeof(D3DDisplayDevice.OpenAdapterFromDeviceName),
        "D3DKMT_CLOSEADAPTER" => typeof(D3DDisplayDevice.CloseAdapter),
        "D3DKMT_QUERYADAPTERINFO" => typeof(D3DDisplayDevice.QueryAdapterInfoArgs),
        "D3DKMT_ADAPTERTYPE" => typeof(D3DDisplayDevice.AdapterType),
        "D3DKMT_SEGMENTSIZEINFO" => typeof(D3DDisplayDevice.SegmentSizeInfo),
        "D3DKMT_NODEMETADATA" => typeof(D3DDisplayDevice.NodeMetadata),
        "D3DKMT_QUERYSTATISTICS" => typeof(D3DDisplayDevice.QueryStatistics),
        _ => throw new ArgumentOutOfRangeException(nameof(structure), structure, "not a structure this file passes"),
    };

    /// <summary>
    /// A fresh Node array is built, so the Reading never shares info.Nodes. Each node keeps its
    /// index position.
    /// </summary>
    private static Reading Project(D3DDisplayDevice.D3DDeviceInfo info)
    {
        var nodes = new Node[info.Nodes.Length];
        for (int i = 0; i < nodes.Length; i++)
        {
            D3DDisplayDevice.D3DDeviceNodeInfo n = info.Nodes[i];
            nodes[i] = new(n.Id, n.Name, n.RunningTime, n.QueryTime);
        }
        // The arguments follow the positional order of Reading's parameters, so changing either
        // side means checking the other.
        return new Reading(info.GpuSharedLimit, info.GpuSharedUsed, info.GpuSharedMax, info.GpuDedicatedLimit, info.GpuDedicatedUsed, info.GpuDedicatedMax, info.GpuVideoMemoryLimit, info.Integrated, nodes);
    }
}

/// <summary>
/// How many readings failed on the calling thread.
/// </summary>
public static class WddmReadingMisses
{
    /// <summary>How many readings failed, in the thread's accounting.</summary>
    public static int OnThisThread => D3DDisplayDevice.FailedReadingsOnThisThread;
}
