/*
 * Lists the display adapter interfaces through the Configuration Manager API, maps each interface
 * path to its device instance id, and reads that adapter's driver-reported statistics through
 * D3DKMT. A reading opens the adapter by its interface path and checks its type. It then gathers
 * segment counters, segment sizes, node names and per-node running times, and closes the adapter
 * on every path. Node names and the DXCore integrated answer are cached per interface path, next
 * to the luid, and reused only while the luid and node count still match. Each successful
 * enumeration prunes both caches down to the interfaces still present.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// Reads the memory statistics and engine running times the display driver itself reports about each
/// display adapter, through the D3DKMT statistics and adapter info queries.
///
/// One exchange per adapter answers everything:
///
///   open adapter, report adapter type
///   segments, segment sizes, node names, node running times, each of them stamped
///
/// Every reply is required to be present, so a refusal reads as a refusal and never as a counter of zero.
/// </summary>
internal static partial class D3DDisplayDevice
{
    // ---------------------------------------------------------------- device properties (CM_DEVPROPKEY)

    /// <summary>Instance id of the device that created the interface.</summary>
    private static readonly Guid InstanceIdFormat = new(0x78C34FC8, 0x104A, 0x4ACA, 0x9E, 0xA4, 0x52, 0x4D, 0x52, 0x99, 0x6E, 0x57);
    private const uint InstanceIdProperty = 256;

    /// <summary>CM_GET_DEVICE_INTERFACE_LIST_PRESENT: only interfaces whose device is present.</summary>
    private const uint CmGetDeviceInterfaceListPresent = 0;

    /// <summary>CR_SUCCESS.</summary>
    private const uint CrSuccess = 0;
    /// <summary>CR_BUFFER_SMALL: the buffer was too small. The in/out size parameter says how big.</summary>
    private const uint CrBufferSmall = 26;
    /// <summary>DEVPROP_TYPE_STRING.</summary>
    internal const uint DevPropTypeString = 0x12;

    /// <summary>
    /// The list of interfaces changes when hardware is added or removed. A count that changes between the
    /// size query and the fill looks like badly sized buffers, so the exchange is retried a few times.
    /// </summary>
    private const int ListRetries = 3;

    /// <summary>
    /// Characters accepted for the interface list. The list is a sequence of NUL-terminated strings with an
    /// empty string at the end.
    /// </summary>
    internal const uint MaxInterfaceListChars = 262144;

    /// <summary>Bytes first offered for the instance id property.</summary>
    private const int InstanceIdBufferBytes = 1024;

    /// <summary>Largest instance id property, in bytes, that is asked for again.</summary>
    private const int InstanceIdMaxBytes = 65536;

    // ---------------------------------------------------------------- D3DKMT

    /// <summary>D3DKMTQueryStatistics Type values used here.</summary>
    private const uint StatisticsAdapter = 0;
    private const uint StatisticsSegment = 3;
    private const uint StatisticsNode = 5;

    /// <summary>D3DKMTQueryAdapterInfo(D3DKMT_QUERYADAPTERINFOTYPE).Type values.</summary>
    private const uint QueryGetSegmentSize = 3;
    private const uint QueryAdapterType = 15;

    /// <summary>D3DKMT_QUERYADAPTERINFOTYPE = 25.</summary>
    /// <remarks>
    /// D3DKMT_NODEMETADATA, declared with pack 1, so the offsets mean what they say:
    ///
    /// <code>
    ///   offset  0  4 bytes  NodeOrdinalAndAdapterIndex
    ///   offset  4  4 bytes  EngineType    D3DKMT_ENGINE_TYPE
    ///   offset  8 64 bytes  FriendlyName  WCHAR[32]
    ///   offset 72  4 bytes  Flags
    ///   offset 76  1 byte   GpuMmuSupported
    ///   offset 77  1 byte   IoMmuSupported
    /// </code>
    /// </remarks>
    private const uint QueryNodeMetadata = 25;

    /// <summary>
    /// Characters per node name. This field is a fixed array of WCHAR, not a NUL-terminated string,
    /// within a 78-byte structure declared with pack 1.
    /// </summary>
    internal const int MetadataNameLength = 32;

    /// <summary>
    /// No adapter reports more than a few segments or nodes. Counts above this are refused rather than
    /// followed into an allocation sized by a driver.
    /// </summary>
    internal const uint MaxCount = 1024;

    // ---------------------------------------------------------------- dxcore.dll
    //
    // The DXCore adapter factory is where the adapter's integrated flag is read from.
    // Vtable slots are zero-based; slots 0 to 2 are IUnknown's QueryInterface, AddRef and Release.

    // IID_IDXCoreAdapterFactory
    private static readonly Guid DxCoreAdapterFactoryIid = new(0x78EE5945, 0xC36E, 0x4B13, 0xA6, 0x69, 0x00, 0x5D, 0xD1, 0x1C, 0x0F, 0x06);
    // DEFINE_GUID(IID_IDXCoreAdapter, 0xf0db4c7f, 0xfe5a, 0x42a2, 0xbd, 0x62, 0xf2, 0xa6, 0xcf, 0x6f, 0xc8, 0x3e)
    private static readonly Guid DxCoreAdapterIid = new(0xF0DB4C7F, 0xFE5A, 0x42A2, 0xBD, 0x62, 0xF2, 0xA6, 0xCF, 0x6F, 0xC8, 0x3E);

    /// <summary>
    /// Slot indices in the zero-based vtable numbering described above; SlotRelease is IUnknown's
    /// Release at index 2, and the other three are counted from the same start.
    /// </summary>
    private const int SlotRelease = 2;
    private const int SlotGetAdapterByLuid = 4;
    private const int SlotIsPropertySupported = 5;
    private const int SlotGetProperty = 6;

    /// <summary>
    /// Retry interval once DXCore declines to answer. A failure is re-asked on this clock rather than
    /// cached for the adapter's lifetime.
    /// </summary>
    private static readonly long IntegratedRetryTicks = 10L * Stopwatch.Frequency;

    /// <summary>The DXCore adapter property IsIntegrated.</summary>
    private const uint DxCorePropertyIsIntegrated = 12;

    /// <summary>GUID_DISPLAY_DEVICE_ARRIVAL, the interface class of display adapters.</summary>
    private static readonly Guid DisplayDeviceArrival = new(0x1CA05180, 0xA699, 0x450A, 0x9A, 0x0C, 0xDE, 0x4F, 0xBE, 0x3D, 0xDD, 0x89);

    /// <summary>
    /// Both anchors are captured together during static initialization, so ReadingClockUtc advances
    /// only with the monotonic stopwatch; later changes to the wall clock do not move it.
    /// </summary>
    private static readonly DateTime ClockAnchorUtc = DateTime.UtcNow;
    private static readonly long ClockAnchorTimestamp = Stopwatch.GetTimestamp();

    /// <summary>
    /// What stays true of an adapter across readings: the boot-local luid that proves the cache belongs
    /// to the same adapter, the node names enumerated once, and the integrated answer with when to ask
    /// again.
    /// </summary>
    private sealed record AdapterFacts(long Luid, string[] NodeNames, bool? Integrated, long NextIntegratedAsk);

    /// <summary>
    /// Both caches are keyed by interface path with ordinal comparison, and GetDeviceIdentifiers
    /// prunes them. ConcurrentDictionary lets several threads read adapters at once without a lock.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> InstanceIds = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, AdapterFacts> Facts = new(StringComparer.Ordinal);

    /// <summary>
    /// Set once dxcore.dll or its export is found to be missing; the integrated fact is then simply
    /// unavailable for the rest of the process.
    /// </summary>
    private static volatile bool _dxCoreMissing;

    /// <summary>
    /// Attempts that produced no answer, on the thread that made them. Thread-bound, so concurrent
    /// adapter readings neither race on it nor misattribute one thread's failures to another.
    /// </summary>
    [ThreadStatic]
    private static int t_failedReadings;

    /// <summary>
    /// Reports only the calling thread's counter, so a caller can compare it before and after its
    /// own readings.
    /// </summary>
    internal static int FailedReadingsOnThisThread => t_failedReadings;

    /// <summary>
    /// Reports, through pulLen, the length in characters of the interface list for the class; a
    /// null device id means no device filter.
    /// </summary>
    [DllImport("cfgmgr32.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Unicode,
        ExactSpelling = true, PreserveSig = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern unsafe uint CM_Get_Device_Interface_List_SizeW(uint* pulLen, Guid* interfaceClassGuid, char* pDeviceId, uint ulFlags);

    /// <summary>
    /// Fills the caller's buffer with the list; CR_BUFFER_SMALL here means the list grew after the
    /// size was asked.
    /// </summary>
    [DllImport("cfgmgr32.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Unicode,
        ExactSpelling = true, PreserveSig = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern unsafe uint CM_Get_Device_Interface_ListW(Guid* interfaceClassGuid, char* pDeviceId,
        char* buffer, uint bufferLen, uint ulFlags);

    /// <remarks>PropertyType is IN OUT; the API wants it seeded with an expected type or zero.</remarks>
    [DllImport("cfgmgr32.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Unicode,
        ExactSpelling = true, PreserveSig = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern unsafe uint CM_Get_Device_Interface_PropertyW(char* pszDeviceInterface, DevPropKey* propertyKey,
        uint* propertyType, byte* propertyBuffer, uint* propertyBufferSize, uint ulFlags);

    /// <summary>
    /// Takes the interface path and writes back the adapter handle and luid into args; a negative
    /// result is treated as failure throughout.
    /// </summary>
    [DllImport("gdi32.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Unicode,
        ExactSpelling = true, PreserveSig = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int D3DKMTOpenAdapterFromDeviceName(ref OpenAdapterFromDeviceName args);

    /// <summary>
    /// Serves the adapter, segment and node statistics; the Type and QueryId set in args choose
    /// which part of the result union is filled.
    /// </summary>
    [DllImport("gdi32.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Unicode,
        ExactSpelling = true, PreserveSig = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int D3DKMTQueryStatistics(ref QueryStatistics args);

    [DllImport("gdi32.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Unicode,
        ExactSpelling = true, PreserveSig = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int D3DKMTQueryAdapterInfo(ref QueryAdapterInfoArgs args);

    /// <summary>
    /// Releases the handle opened by D3DKMTOpenAdapterFromDeviceName; Read calls it from its
    /// finally block.
    /// </summary>
    [DllImport("gdi32.dll", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Unicode,
        ExactSpelling = true, PreserveSig = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int D3DKMTCloseAdapter(ref CloseAdapter args);

    /// <summary>
    /// Creates the DXCore adapter factory. The factory is written back through a pointer-to-pointer.
    /// </summary>
    [DllImport("dxcore.dll", CallingConvention = CallingConvention.Winapi, ExactSpelling = true,
        PreserveSig = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern unsafe int DXCoreCreateAdapterFactory(Guid* riid, void** ppvFactory);

    /// <summary>
    /// Display adapter interface paths on this machine, in the order the interfaces enumerated.
    /// Empty when there is none or the list could not be read.
    /// </summary>
    public static string[] GetDeviceIdentifiers()
    {
        // On any other platform there are no adapters to list, so an empty array is returned
        // rather than calling into cfgmgr32.
        if (!IsWindows)
        {
            return System.Array.Empty<string>();
        }

        // Any exception, including a failed load of cfgmgr32.dll, yields an empty array instead of
        // escaping to the caller.
        try
        {
            string[] present = ListDisplayInterfaces();
            if (present == null)
            {
                return System.Array.Empty<string>();
            }

            // Pruning happens only when the list was read, so a failed enumeration leaves both
            // caches untouched.
            ForgetAllBut(present);

            return present;
        }
        catch
        {
            return System.Array.Empty<string>();
        }
    }

    /// <summary>
    /// The device instance id behind the interface path, cached once read. What is returned when the id
    /// cannot be read is decided by <see cref="WddmAdapterStatistics.InstanceIdOr"/>.
    /// </summary>
    public static string GetActualDeviceIdentifier(string interfacePath)
    {
        // Null or empty paths, and any path on a non-Windows platform, are returned unchanged
        // without a query.
        if (string.IsNullOrEmpty(interfacePath) || !IsWindows)
        {
            return interfacePath;
        }

        // A cached id is reused for as long as ForgetAllBut keeps the path present.
        if (InstanceIds.TryGetValue(interfacePath, out string cached))
        {
            return cached;
        }

        string queried;
        try
        {
            queried = QueryInstanceId(interfacePath);
        }
        catch
        {
            queried = null;
        }

        if (queried != null)
        {
            // Only a successful read is cached, so a failed one is asked again on the next call.
            // TryAdd keeps the first value when two threads race on the same path.
            InstanceIds.TryAdd(interfacePath, queried);
        }

        return WddmAdapterStatistics.InstanceIdOr(interfacePath, queried);
    }

    /// <summary>
    /// Reads the adapter's driver-reported statistics. True only when every query of the exchange
    /// answered. A failed reading is counted against the thread.
    /// </summary>
    public static bool GetDeviceInfoByIdentifier(string interfacePath, [NotNullWhen(true)] out D3DDeviceInfo deviceInfo)
    {
        // The out value starts null, so an empty path, a non-Windows platform, a thrown exception
        // and a refused query all end at the failure count below.
        deviceInfo = null;

        if (!string.IsNullOrEmpty(interfacePath) && IsWindows)
        {
            try
            {
                deviceInfo = Read(interfacePath);
            }
            catch
            {
                deviceInfo = null;
            }
        }

        // Every unsuccessful call adds one to the calling thread's counter, whatever the cause.
        if (deviceInfo == null)
        {
            t_failedReadings++;
        }

        return deviceInfo != null;
    }

    /// <summary>The reading clock: the UTC time at startup advanced by the monotonic stopwatch.</summary>
    internal static DateTime ReadingClockUtc()
        => ClockAnchorUtc + Stopwatch.GetElapsedTime(ClockAnchorTimestamp);

    /// <summary>Do the nodes still carry the names they were enumerated with?</summary>
    internal static bool SameEngines(D3DDeviceNodeInfo[] nodes, string[] names)
    {
        // A null array on either side, or a different number of nodes than names, means the
        // engines changed.
        if (nodes == null || names == null || nodes.Length != names.Length)
        {
            return false;
        }

        foreach (D3DDeviceNodeInfo node in nodes)
        {
            // Each node's Id must index into names and carry exactly that name; for example, a
            // node with Id 1 must be named names[1], compared ordinally.
            if (node == null || node.Id < 0 || node.Id >= names.Length
                || !string.Equals(node.Name, names[node.Id], StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsWindows => OperatingSystem.IsWindows();

    private static unsafe D3DDeviceInfo Read(string interfacePath)
    {
        OpenAdapterFromDeviceName open = default;
        // The string is pinned only for the open call; the name pointer is not used after the
        // fixed block.
        fixed (char* namePtr = interfacePath)
        {
            open.pDeviceName = (nint)namePtr;
            // When the open fails no handle exists, so this return sits before the try whose
            // finally closes the handle.
            if (D3DKMTOpenAdapterFromDeviceName(ref open) < 0)
            {
                return null;
            }
        }

        // Every return and exception after a successful open passes through the finally block, so
        // the adapter handle is always closed.
        try
        {
            AdapterType type = default;
            // Adapters whose type query fails, or whose type value SupportsDisplay rejects,
            // produce no reading.
            if (QueryAdapterInfo(open.hAdapter, QueryAdapterType, &type, (uint)sizeof(AdapterType)) < 0
                || !WddmAdapterStatistics.SupportsDisplay(type.Value))
            {
                return null;
            }

            Luid luid = open.AdapterLuid;
            long key = luid.Key;

            // The adapter-level query comes first because it supplies the segment and node counts
            // that size everything after it.
            QueryStatistics query = new()
            {
                Type = StatisticsAdapter,
                AdapterLuid = luid
            };

            if (D3DKMTQueryStatistics(ref query) < 0)
            {
                return null;
            }

            uint segmentCount = query.AdapterNbSegments;
            uint nodeCount = query.AdapterNodeCount;
            // For example, a reply claiming 5000 segments is refused here before any array is
            // allocated from it.
            if (segmentCount > MaxCount || nodeCount > MaxCount)
            {
                return null;
            }

            WddmAdapterStatistics.Segment[] segments = new WddmAdapterStatistics.Segment[segmentCount];
            for (uint index = 0; index < segmentCount; index++)
            {
                // A fresh struct per query clears the result union, so nothing from the previous
                // reply can be read as this segment's counters.
                query = new QueryStatistics
                {
                    Type = StatisticsSegment,
                    AdapterLuid = luid,
                    QueryId = index
                };

                if (D3DKMTQueryStatistics(ref query) < 0)
                {
                    return null;
                }

                segments[index] = new WddmAdapterStatistics.Segment(
                    query.SegmentBytesCommitted,
                    query.SegmentBytesResident,
                    query.SegmentAperture);
            }

            // The three memory limits come from one adapter info query, after all segment
            // statistics have answered.
            SegmentSizeInfo sizes = default;
            if (QueryAdapterInfo(open.hAdapter, QueryGetSegmentSize, &sizes, (uint)sizeof(SegmentSizeInfo)) < 0)
            {
                return null;
            }

            // A luid names the adapter that exists now. Node enumeration happens once per adapter and
            // the cached names are reused only for the adapter that produced them.
            Facts.TryGetValue(interfacePath, out AdapterFacts facts);
            // A cache entry whose luid or node count differs from this reading is ignored, and the
            // nodes are enumerated again.
            if (facts != null && (facts.Luid != key || facts.NodeNames.Length != nodeCount))
            {
                facts = null;
            }

            // Cached names are reused when the facts still fit; otherwise ReadNodeNames runs, and
            // a null from it fails the whole reading.
            string[] nodeNames = facts?.NodeNames ?? ReadNodeNames(open.hAdapter, nodeCount);
            if (nodeNames == null)
            {
                return null;
            }

            // Running times and their stamps are parallel arrays indexed by node id, matching
            // nodeNames.
            long[] runningTimes = new long[nodeCount];
            DateTime[] queryTimes = new DateTime[nodeCount];

            for (uint index = 0; index < nodeCount; index++)
            {
                query = new QueryStatistics
                {
                    Type = StatisticsNode,
                    AdapterLuid = luid,
                    QueryId = index
                };

                if (D3DKMTQueryStatistics(ref query) < 0)
                {
                    return null;
                }

                // Stamped right after its own query returns.
                queryTimes[index] = ReadingClockUtc();
                runningTimes[index] = query.NodeGlobalRunningTime;
            }

            // The integrated fact, cached for this adapter's path across readings. A failed ask is
            // retried once the retry interval has passed.
            bool? integrated = facts?.Integrated;
            // With no cached facts, the cached answer is null and the next ask time is zero.
            long next = facts?.NextIntegratedAsk ?? 0;
            // The decision whether to ask DXCore again is left to AskIntegratedAgain, given the
            // cached answer, the current timestamp and the stored next ask time.
            long now = Stopwatch.GetTimestamp();
            bool ask = WddmAdapterStatistics.AskIntegratedAgain(integrated, now, next);
            if (ask)
            {
                integrated = AskDxCoreIsIntegrated(luid);
                // A null answer schedules the next ask one retry interval later. With a
                // Stopwatch.Frequency of 10,000,000, that is now + 100,000,000 ticks, ten seconds
                // on. A real answer stores zero.
                next = integrated == null ? now + IntegratedRetryTicks : 0;
            }

            // The cache is written only for a new adapter or after a fresh ask, so ordinary
            // readings with cached facts do not replace the entry.
            if (facts == null || ask)
            {
                Facts[interfacePath] = new AdapterFacts(key, nodeNames, integrated, next);
            }

            // An unknown integrated answer is reported as false in the result.
            return Compose(
                new WddmAdapterStatistics.SegmentSizes(
                    sizes.DedicatedVideoMemorySize,
                    sizes.DedicatedSystemMemorySize,
                    sizes.SharedSystemMemorySize),
                segments,
                nodeNames,
                runningTimes,
                queryTimes,
                integrated ?? false);
        }
        finally
        {
            // The close result is not inspected; the reading has already been decided by this
            // point.
            CloseAdapter close = new()
            {
                hAdapter = open.hAdapter
            };

            D3DKMTCloseAdapter(ref close);
        }
    }

    /// <summary>One name per node the driver reports, ordered by node id.</summary>
    private static unsafe string[] ReadNodeNames(uint adapter, uint nodeCount)
    {
        // Names are indexed by node ordinal, which is the same index the running-time queries use
        // in Read.
        string[] names = new string[nodeCount];
        for (uint index = 0; index < nodeCount; index++)
        {
            NodeMetadata metadata = new()
            {
                NodeOrdinalAndAdapterIndex = index
            };

            // A single refused node makes the whole list null, so Read never caches a partial set
            // of names.
            if (QueryAdapterInfo(adapter, QueryNodeMetadata, &metadata, (uint)sizeof(NodeMetadata)) < 0)
            {
                return null;
            }

            // The whole fixed 32-character field is handed on as a span, trailing characters
            // included, because the field carries no guaranteed terminator.
            names[index] = WddmAdapterStatistics.NodeName(metadata.EngineType, new ReadOnlySpan<char>(metadata.FriendlyName, MetadataNameLength));
        }

        return names;
    }

    /// <summary>
    /// Sums the segments into the dedicated (non-aperture) and shared (aperture) totals and builds the
    /// node list.
    /// </summary>
    internal static D3DDeviceInfo Compose(
        WddmAdapterStatistics.SegmentSizes sizes,
        IReadOnlyList<WddmAdapterStatistics.Segment> segments,
        IReadOnlyList<string> nodeNames,
        IReadOnlyList<long> runningTimes,
        IReadOnlyList<DateTime> queryTimes,
        bool integrated)
    {
        // All three node lists must have the same length, or an ArgumentException is thrown; the
        // segment list may be any length.
        if (nodeNames.Count != runningTimes.Count || nodeNames.Count != queryTimes.Count)
        {
            throw new System.ArgumentException("every node needs a name, a running time and a query time");
        }

        // Segments with Aperture zero are summed into the dedicated totals and all others into the
        // shared totals. For example, (100 committed, 80 resident, aperture 0) and (50, 40,
        // aperture 1) give dedicated used 80 and max 100, and shared used 40 and max 50.
        ulong systemCommitted = 0;
        ulong systemResident = 0;
        ulong apertureCommitted = 0;
        ulong apertureResident = 0;

        foreach (WddmAdapterStatistics.Segment segment in segments)
        {
            if (segment.Aperture == 0)
            {
                // Saturating sums cap at ulong.MaxValue. ulong.MaxValue - 5 plus 10 gives
                // ulong.MaxValue rather than wrapping to 4.
                systemCommitted = AddSaturating(systemCommitted, segment.BytesCommitted);
                systemResident = AddSaturating(systemResident, segment.BytesResident);
            }
            else
            {
                apertureCommitted = AddSaturating(apertureCommitted, segment.BytesCommitted);
                apertureResident = AddSaturating(apertureResident, segment.BytesResident);
            }
        }

        // Each node's Id is its position in the lists, the same index SameEngines checks names
        // against.
        D3DDeviceNodeInfo[] nodes = new D3DDeviceNodeInfo[nodeNames.Count];
        for (int index = 0; index < nodes.Length; index++)
        {
            nodes[index] = new D3DDeviceNodeInfo
            {
                Id = index,
                Name = nodeNames[index],
                RunningTime = runningTimes[index],
                QueryTime = queryTimes[index]
            };
        }

        return new D3DDeviceInfo
        {
            GpuSharedLimit = sizes.SharedSystemMemory,
            GpuSharedUsed = apertureResident,
            GpuSharedMax = apertureCommitted,
            GpuDedicatedLimit = sizes.DedicatedSystemMemory,
            GpuDedicatedUsed = systemResident,
            GpuDedicatedMax = systemCommitted,
            GpuVideoMemoryLimit = sizes.DedicatedVideoMemory,
            Integrated = integrated,
            Nodes = nodes
        };
    }

    /// <summary>Saturating addition, for committed and resident totals across segments.</summary>
    private static ulong AddSaturating(ulong a, ulong b)
        => a > ulong.MaxValue - b ? ulong.MaxValue : a + b;

    /// <summary>
    /// The display adapter interface paths in enumeration order, present devices only.
    /// Null when the list could not be read.
    /// </summary>
    private static unsafe string[] ListDisplayInterfaces()
    {
        // The GUID is copied into a local so that its address can be passed to the native calls.
        Guid deviceClass = DisplayDeviceArrival;

        // The bound is inclusive, so the size-and-fill exchange runs at most ListRetries + 1
        // times, four in all.
        for (int attempt = 0; attempt <= ListRetries; attempt++)
        {
            uint lengthInChars = 0;
            // The flags value 0 is CmGetDeviceInterfaceListPresent, so only interfaces of present
            // devices are counted; any failure to size the list ends enumeration with null.
            uint status = CM_Get_Device_Interface_List_SizeW(&lengthInChars, &deviceClass, null, 0);
            if (status != CrSuccess)
            {
                return null;
            }

            // Lengths that InterfaceListLengthAccepted refuses are never allocated.
            if (!WddmAdapterStatistics.InterfaceListLengthAccepted(lengthInChars))
            {
                return null;
            }

            // May be zero: the splitter turns an empty list into an empty array.
            char[] buffer = new char[System.Math.Max(lengthInChars, 1u)];
            uint fillStatus;
            // The buffer holds at least one character, so the pinned pointer is valid even when
            // the list is empty.
            fixed (char* bufferPtr = buffer)
            {
                fillStatus = CM_Get_Device_Interface_ListW(&deviceClass, null, bufferPtr, (uint)buffer.Length, 0);
            }

            // On success the buffer's NUL-separated strings are split into paths, in the order the
            // OS wrote them.
            if (fillStatus == CrSuccess)
            {
                return WddmAdapterStatistics.SplitInterfaceList(buffer);
            }

            // Errors other than a too-small buffer are final; only CR_BUFFER_SMALL goes round the
            // loop again with a newly asked size.
            if (fillStatus != CrBufferSmall)
            {
                return null;
            }

            // The list changed between the two calls. Ask again with the new size.
        }

        // A list that kept changing through every attempt is reported as unreadable.
        return null;
    }

    /// <summary>Removes cached facts for interfaces that are no longer present.</summary>
    private static void ForgetAllBut(string[] present)
    {
        // The present paths form an ordinal set, so each cache key is checked in constant time.
        HashSet<string> keep = new(present, StringComparer.Ordinal);

        // ConcurrentDictionary.Keys returns a snapshot, so removing entries inside the loop does
        // not disturb the enumeration.
        foreach (string path in InstanceIds.Keys)
        {
            if (!keep.Contains(path))
            {
                InstanceIds.TryRemove(path, out _);
            }
        }

        foreach (string path in Facts.Keys)
        {
            if (!keep.Contains(path))
            {
                Facts.TryRemove(path, out _);
            }
        }
    }

    /// <summary>The instance id as the device reported it, or null when it could not be read.</summary>
    private static unsafe string QueryInstanceId(string interfacePath)
    {
        // The property key pairs the format GUID with the property id, naming the instance id
        // property.
        DevPropKey key = new()
        {
            FormatId = InstanceIdFormat,
            PropertyId = InstanceIdProperty
        };

        // The first attempt offers InstanceIdBufferBytes; for example, a reply asking for 2048
        // bytes leads to a second attempt with exactly 2048.
        byte[] buffer = new byte[InstanceIdBufferBytes];

        // The buffer is grown to exactly what the OS asked for and asked again, once. A value that does
        // not fit after asking, or is larger than the limit, is refused.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // The type is reseeded to zero before each attempt, as the API expects for its in/out
            // type.
            uint propertyType = 0;
            // The size goes in as the buffer length and comes back as the number of bytes the
            // property needs or wrote.
            uint asked = (uint)buffer.Length;
            uint status;
            fixed (char* pathPtr = interfacePath)
            fixed (byte* bufferPtr = buffer)
            {
                status = CM_Get_Device_Interface_PropertyW(pathPtr, &key, &propertyType, bufferPtr, &asked, 0);
            }

            if (status == CrSuccess)
            {
                // The returned size is clamped to the buffer, so the span never reaches past the
                // array, and InstanceIdFromProperty judges the type and bytes.
                return WddmAdapterStatistics.InstanceIdFromProperty(propertyType, new System.ReadOnlySpan<byte>(buffer, 0, (int)System.Math.Min(asked, (uint)buffer.Length)));
            }

            // A retry happens only for CR_BUFFER_SMALL with a requested size larger than the
            // current buffer and at most InstanceIdMaxBytes; anything else returns null.
            if (status != CrBufferSmall || (long)asked <= buffer.Length || asked > InstanceIdMaxBytes)
            {
                return null;
            }

            // After the second attempt the loop ends, so a property that grows again between the
            // calls yields null.
            buffer = new byte[(int)asked];
        }

        return null;
    }

    /// <summary>
    /// The integrated answer DXCore gives for the adapter with this luid, or null when it gives none.
    /// Once dxcore.dll or its export is found missing, it is not asked again.
    /// </summary>
    private static bool? AskDxCoreIsIntegrated(Luid luid)
    {
        // Once the flag is set, DXCore is never loaded or called again in this process.
        if (_dxCoreMissing)
        {
            return null;
        }

        try
        {
            return AskDxCore(luid);
        }
        catch (DllNotFoundException)
        {
            // A missing library or export is permanent for the process, so the flag is set; the
            // volatile write makes it visible to other reading threads.
            _dxCoreMissing = true;
            return null;
        }
        catch (EntryPointNotFoundException)
        {
            _dxCoreMissing = true;
            return null;
        }
        catch
        {
            // Other failures leave the flag clear, so Read asks again once its retry interval has
            // passed.
            return null;
        }
    }

    /// <summary>The COM object's unmanaged vtable function at the given slot.</summary>
    private static unsafe void* Slot(void* comObject, int slot)
        => (*(void***)comObject)[slot];

    /// <summary>Calls D3DKMTQueryAdapterInfo with the given private driver data buffer.</summary>
    private static unsafe int QueryAdapterInfo(uint adapter, uint type, void* data, uint size)
    {
        // The caller's buffer and its size travel as private driver data; the driver fills the
        // buffer in place, so the pointer must stay valid during the call.
        QueryAdapterInfoArgs args = new()
        {
            hAdapter = adapter,
            Type = type,
            pPrivateDriverData = (nint)data,
            PrivateDriverDataSize = size
        };

        return D3DKMTQueryAdapterInfo(ref args);
    }

    /// <summary>
    /// Built only by Compose. Memory values are byte totals over segments or limits from the
    /// segment size query, and Nodes is never null.
    /// </summary>
    public sealed class D3DDeviceInfo
    {
        /// <summary>
        /// From SharedSystemMemorySize of the segment size query.
        /// </summary>
        public ulong GpuSharedLimit { get; init; }

        /// <summary>
        /// Resident bytes summed over segments whose Aperture is nonzero.
        /// </summary>
        public ulong GpuSharedUsed { get; init; }

        /// <summary>
        /// Committed bytes summed over segments whose Aperture is nonzero.
        /// </summary>
        public ulong GpuSharedMax { get; init; }

        public ulong GpuDedicatedLimit { get; init; }

        /// <summary>
        /// Resident and committed bytes of segments with Aperture zero give this and
        /// GpuDedicatedMax.
        /// </summary>
        public ulong GpuDedicatedUsed { get; init; }

        public ulong GpuDedicatedMax { get; init; }

        public ulong GpuVideoMemoryLimit { get; init; }

        public bool Integrated { get; init; }

        public D3DDeviceNodeInfo[] Nodes { get; init; } = System.Array.Empty<D3DDeviceNodeInfo>();
    }

    /// <summary>
    /// RunningTime is the driver's global running time for the node, and QueryTime is the reading
    /// clock stamped just after that node's query returned.
    /// </summary>
    public sealed class D3DDeviceNodeInfo
    {
        public int Id { get; init; }

        public long RunningTime { get; init; }

        public DateTime QueryTime { get; init; }

        public string Name { get; init; } = string.Empty;
    }

    /// <summary>
    /// Field order matches the native LUID, low part first. Key joins the halves: HighPart 1 and
    /// LowPart 2 give 4294967298, and LowPart is unsigned, so it is never sign-extended.
    /// </summary>
    internal struct Luid
    {
        public uint LowPart;
        public int HighPart;

        /// <summary>HighPart &lt;&lt; 32 | LowPart.</summary>
        public long Key => ((long)HighPart << 32) | LowPart;
    }

    /// <summary>
    /// One value filled by the adapter type query, and checked by SupportsDisplay.
    /// </summary>
    internal struct AdapterType
    {
        public uint Value;
    }

    internal struct CloseAdapter
    {
        public uint hAdapter;
    }

    /// <summary>
    /// Laid out sequentially, the GUID followed by the property id, as the native property key
    /// expects.
    /// </summary>
    internal struct DevPropKey
    {
        public Guid FormatId;
        public uint PropertyId;
    }

    /// <summary>
    /// Size 78 is the last declared offset, 77, plus its one byte, so sizeof gives the driver
    /// exactly the packed structure size.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 78)]
    internal unsafe struct NodeMetadata
    {
        [FieldOffset(0)] public uint NodeOrdinalAndAdapterIndex;
        [FieldOffset(4)] public uint EngineType;
        /// <summary>
        /// 32 ushort values fill offsets 8 to 71, which is why Flags starts at 72.
        /// </summary>
        [FieldOffset(8)] public fixed ushort FriendlyName[MetadataNameLength];
        [FieldOffset(72)] public uint Flags;
        [FieldOffset(76)] public byte GpuMmuSupported;
        [FieldOffset(77)] public byte IoMmuSupported;
    }

    /// <summary>
    /// The caller sets only the name pointer; the handle and luid are written back by the open
    /// call.
    /// </summary>
    internal struct OpenAdapterFromDeviceName
    {
        public nint pDeviceName;
        public uint hAdapter;
        public Luid AdapterLuid;
    }

    /// <summary>
    /// Sequential layout: on 64-bit the pointer field is aligned to offset 8, following the two
    /// 32-bit fields.
    /// </summary>
    internal struct QueryAdapterInfoArgs
    {
        public uint hAdapter;
        public uint Type;
        public nint pPrivateDriverData;
        public uint PrivateDriverDataSize;
    }

    /// <summary>
    /// D3DKMT_QUERYSTATISTICS: the query header followed by the result union, with QueryId at offset 800.
    /// Only the fields this reader uses are declared, at their offsets in the structure.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 808)]
    internal struct QueryStatistics
    {
        /// <summary>
        /// The fields at offset 24 and beyond overlap as a union, and which one holds meaning
        /// depends on Type. Type 5 fills NodeGlobalRunningTime, while type 0 fills the two counts
        /// at 24 and 28.
        /// </summary>
        [FieldOffset(0)] public uint Type;
        [FieldOffset(4)] public Luid AdapterLuid;
        [FieldOffset(16)] public nint hProcess;

        /// <summary>Adapter information: NbSegments and NodeCount.</summary>
        [FieldOffset(24)] public uint AdapterNbSegments;
        [FieldOffset(28)] public uint AdapterNodeCount;

        /// <summary>Segment information: CommitLimit.</summary>
        [FieldOffset(24)] public ulong SegmentCommitLimit;

        [FieldOffset(32)] public ulong SegmentBytesCommitted;
        [FieldOffset(40)] public ulong SegmentBytesResident;

        /// <summary>Segment information: Aperture.</summary>
        [FieldOffset(64)] public uint SegmentAperture;

        [FieldOffset(128)] public ulong SegmentProperties;

        /// <summary>Node information: the global running time.</summary>
        [FieldOffset(24)] public long NodeGlobalRunningTime;

        [FieldOffset(800)] public uint QueryId;
    }

    /// <summary>
    /// Three sequential 64-bit sizes, filled by the segment size query and passed on unchanged as
    /// the three limits of the result.
    /// </summary>
    internal struct SegmentSizeInfo
    {
        public ulong DedicatedVideoMemorySize;
        public ulong DedicatedSystemMemorySize;
        public ulong SharedSystemMemorySize;
    }
}
