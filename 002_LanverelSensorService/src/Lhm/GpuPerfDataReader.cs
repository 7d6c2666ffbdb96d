/*
 * Reads GPU temperature, memory clock and fan speed from the Windows kernel graphics calls in
 * gdi32. Adapters are enumerated into one unmanaged buffer. Each one is opened again by its LUID
 * and queried for its perf data block. The hottest adapter that reports a nonzero temperature
 * supplies the returned sample. Handles from enumeration and from opening are closed, and
 * unmanaged memory is freed, in finally blocks that run even when a query fails. A missing gdi32
 * yields an all-null sample.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Lhm;

internal readonly record struct GpuPerfDataSample(
    float? TemperatureC,
    float? MemoryClockMhz,
    float? FanRpm);

internal static class GpuAdapterPerfDataReader
{
    /// <summary>
    /// Capacity, in entries, of the buffer handed to D3DKMTEnumAdapters2.
    /// </summary>
    private const int MaxEnumAdapters = 16;
    /// <summary>
    /// Query type placed in D3DKMT_QUERYADAPTERINFO.Type to request the D3DKMT_ADAPTER_PERFDATA
    /// block.
    /// </summary>
    private const uint KMTQAITYPE_ADAPTERPERFDATA = 62;

    private static readonly ILogger s_log = ServiceLog.For(typeof(GpuAdapterPerfDataReader));

    // ───── Marshalled structs ─────

    [StructLayout(LayoutKind.Sequential)]
    private struct LUID
    {
        public uint LowPart;
        public int HighPart;
    }

    /// <summary>
    /// NumAdapters goes in as the buffer capacity and is read back afterwards as the loop bound, so
    /// after the call it holds the number of entries filled in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_ENUMADAPTERS2
    {
        public uint NumAdapters;
        public nint pAdapters;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_ADAPTERINFO
    {
        public uint hAdapter;
        public LUID AdapterLuid;
        public uint NumOfSources;
        public uint bPrecisePresentRegionsPreferred;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_OPENADAPTERFROMLUID
    {
        public LUID AdapterLuid;
        public uint hAdapter;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_CLOSEADAPTER
    {
        public uint hAdapter;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_QUERYADAPTERINFO
    {
        public uint hAdapter;
        public uint Type;
        public nint pPrivateDriverData;
        public uint PrivateDriverDataSize;
    }

    /// <summary>
    /// Sequential layout has to match the native block field for field; reordering or dropping a
    /// field shifts Temperature and every later field. Temperature is taken as tenths of a degree,
    /// so 654 becomes 65.4 °C.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_ADAPTER_PERFDATA
    {
        public uint PhysicalAdapterIndex;
        public ulong MemoryFrequency;
        public ulong MaxMemoryFrequency;
        public ulong MaxMemoryFrequencyOC;
        public ulong MemoryBandwidth;
        public ulong PCIEBandwidth;
        public uint FanRPM;
        public uint Power;
        public uint Temperature;
        public byte PowerStateOverride;
    }

    // ───── P/Invoke ─────

    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern int D3DKMTEnumAdapters2(ref D3DKMT_ENUMADAPTERS2 arg);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern int D3DKMTQueryAdapterInfo(ref D3DKMT_QUERYADAPTERINFO arg);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern int D3DKMTCloseAdapter(ref D3DKMT_CLOSEADAPTER arg);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern int D3DKMTOpenAdapterFromLuid(ref D3DKMT_OPENADAPTERFROMLUID arg);

    /// <summary>
    /// Null when no adapter reported a nonzero temperature.
    /// </summary>
    public static float? ReadHottestTemperatureC() => ReadPrimaryPerfData().TemperatureC;

    public static GpuPerfDataSample ReadPrimaryPerfData()
    {
        int infoSize = Marshal.SizeOf<D3DKMT_ADAPTERINFO>();
        int bufferSize = infoSize * MaxEnumAdapters;
        // AllocHGlobal memory is not zeroed, hence ZeroMemory before the call. The outer finally
        // frees this buffer on every return path.
        nint buffer = Marshal.AllocHGlobal(bufferSize);

        try
        {
            ZeroMemory(buffer, bufferSize);
            var enum2 = new D3DKMT_ENUMADAPTERS2 { NumAdapters = MaxEnumAdapters, pAdapters = buffer };

            // A nonzero status means no enumeration result, so an all-null sample is returned.
            if (D3DKMTEnumAdapters2(ref enum2) != 0)
                return default;

            float? hottest = null;
            GpuPerfDataSample primary = default;

            for (int i = 0; i < enum2.NumAdapters; i++)
            {
                // Entries are packed back to back, so entry i starts at i times the struct size.
                nint entryPtr = buffer + (i * infoSize);
                var info = Marshal.PtrToStructure<D3DKMT_ADAPTERINFO>(entryPtr);
                try
                {
                    var openParams = new D3DKMT_OPENADAPTERFROMLUID { AdapterLuid = info.AdapterLuid };
                    // A second handle is opened by LUID for the query. On failure the loop moves
                    // on, but the outer finally still closes the enumerated handle.
                    int openRet = D3DKMTOpenAdapterFromLuid(ref openParams);

                    if (openRet != 0)
                    {
                        s_log.LogInformation($"[gpu-d3dkmt] adapter[{i}] OpenAdapterFromLuid failed: 0x{openRet:X8}");
                        continue;
                    }

                    int dataSize = Marshal.SizeOf<D3DKMT_ADAPTER_PERFDATA>();
                    nint dataPtr = Marshal.AllocHGlobal(dataSize);

                    try
                    {
                        ZeroMemory(dataPtr, dataSize);
                        var query = new D3DKMT_QUERYADAPTERINFO
                        {
                            hAdapter = openParams.hAdapter,
                            Type = KMTQAITYPE_ADAPTERPERFDATA,
                            pPrivateDriverData = dataPtr,
                            PrivateDriverDataSize = (uint)dataSize,
                        };

                        int queryRet = D3DKMTQueryAdapterInfo(ref query);
                        // A nonzero status skips this adapter. One specific status is skipped
                        // silently; any other is logged with its hex code.
                        if (queryRet == 0)
                        {
                            var perfData = Marshal.PtrToStructure<D3DKMT_ADAPTER_PERFDATA>(dataPtr);
                            // A zero temperature counts as no reading, so the whole adapter is
                            // skipped and its clock and fan are not reported either.
                            if (perfData.Temperature > 0)
                            {
                                float tempC = perfData.Temperature / 10.0f;
                                if (float.IsFinite(tempC))
                                {
                                    // Only a strictly hotter adapter replaces the current choice,
                                    // so on a tie the first one enumerated wins.
                                    if (hottest == null || tempC > hottest.Value)
                                    {
                                        hottest = tempC;

                                        // Zero counts as not reported. For example, 7 000 000 000
                                        // divided by 1 000 000 gives 7000 MHz.
                                        float? memClockMhz = perfData.MemoryFrequency > 0 ? perfData.MemoryFrequency / 1_000_000.0f : null;
                                        float? fanRpm = perfData.FanRPM > 0 ? perfData.FanRPM : null;

                                        primary = new GpuPerfDataSample(tempC, memClockMhz, fanRpm);
                                    }
                                }
                            }
                        }
                        else if (queryRet != unchecked((int)0xC000000D))
                        {
                            s_log.LogInformation($"[gpu-d3dkmt] adapter[{i}] QueryAdapterInfo failed: 0x{queryRet:X8}");
                        }
                    }
                    finally
                    {
                        // Frees the perf block and closes the handle opened by LUID; the
                        // enumerated handle is closed separately in the outer finally.
                        Marshal.FreeHGlobal(dataPtr);
                        var close = new D3DKMT_CLOSEADAPTER { hAdapter = openParams.hAdapter };
                        D3DKMTCloseAdapter(ref close);
                    }
                }
                finally
                {
                    var close = new D3DKMT_CLOSEADAPTER { hAdapter = info.hAdapter };
                    D3DKMTCloseAdapter(ref close);
                }
            }

            return primary;
        }
        catch (DllNotFoundException)
        {
            // Only a missing gdi32 is swallowed here; other exceptions propagate after the buffer
            // is freed.
            return default;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Writes zeros one byte at a time so that buffers passed to the native calls hold no leftover
    /// data.
    /// </summary>
    private static void ZeroMemory(nint ptr, int size)
    {
        for (int i = 0; i < size; i++)
        {
            Marshal.WriteByte(ptr, i, 0);
        }
    }
}
