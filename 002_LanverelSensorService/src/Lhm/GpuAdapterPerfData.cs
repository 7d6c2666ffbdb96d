/*
 * Reads temperature, memory clock and fan speed for the hottest graphics adapter through the gdi32
 * D3DKMT entry points. ReadPrimaryPerfData enumerates adapters into an unmanaged buffer and opens
 * each one by its LUID. It then queries that handle for the adapter performance data block and
 * closes both handles before moving to the next adapter. Every failure path yields a sample whose
 * three values are all null.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Lhm;

internal readonly record struct GpuPerfDataSample(
    float? TemperatureC,
    float? MemoryClockMhz,
    float? FanRpm
);

internal static class GpuAdapterPerfDataReader
{
    private static readonly ILogger s_log = ServiceLog.For(typeof(GpuAdapterPerfDataReader));

    /// <summary>
    /// Caps the adapter buffer, so at most 16 adapters are ever examined.
    /// </summary>
    private const int MaxEnumAdapters = 16;
    private const uint KMTQAITYPE_ADAPTERPERFDATA = 62;

    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_ENUMADAPTERS2
    {
        public uint NumAdapters;
        public nint pAdapters;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LUID
    {
        public uint LowPart;
        public int HighPart;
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
    private struct D3DKMT_QUERYADAPTERINFO
    {
        public uint hAdapter;
        public uint Type;
        public nint pPrivateDriverData;
        public uint PrivateDriverDataSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_CLOSEADAPTER
    {
        public uint hAdapter;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_OPENADAPTERFROMLUID
    {
        public LUID AdapterLuid;
        public uint hAdapter;
    }

    /// <summary>
    /// The field order and types decide the unmanaged layout, and the query passes its size as
    /// PrivateDriverDataSize, so changing a field changes both what is read and the size sent.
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

    [DllImport("gdi32.dll", SetLastError = false, ExactSpelling = true)]
    private static extern int D3DKMTEnumAdapters2(ref D3DKMT_ENUMADAPTERS2 arg);

    [DllImport("gdi32.dll", SetLastError = false, ExactSpelling = true)]
    private static extern int D3DKMTQueryAdapterInfo(ref D3DKMT_QUERYADAPTERINFO arg);

    [DllImport("gdi32.dll", SetLastError = false, ExactSpelling = true)]
    private static extern int D3DKMTCloseAdapter(ref D3DKMT_CLOSEADAPTER arg);

    [DllImport("gdi32.dll", SetLastError = false, ExactSpelling = true)]
    private static extern int D3DKMTOpenAdapterFromLuid(ref D3DKMT_OPENADAPTERFROMLUID arg);

    /// <summary>
    /// Returns null when no adapter reports a positive temperature, because the default sample's
    /// TemperatureC is null.
    /// </summary>
    public static float? ReadHottestTemperatureC() => ReadPrimaryPerfData().TemperatureC;

    /// <summary>
    /// Single-pass D3DKMT enum + per-adapter Q=62 PerfData query. Returns the sample of the hottest
    /// adapter that reports a positive temperature. Memory clock and fan RPM are opportunistic.
    /// </summary>
    public static GpuPerfDataSample ReadPrimaryPerfData()
    {
        // The buffer is one D3DKMT_ADAPTERINFO slot per possible adapter, zeroed before use.
        var slotSize = Marshal.SizeOf<D3DKMT_ADAPTERINFO>();
        var arrBytes = slotSize * MaxEnumAdapters;
        var adapters = Marshal.AllocHGlobal(arrBytes);
        try
        {
            ZeroMemory(adapters, arrBytes);
            // NumAdapters goes in as the buffer capacity, and the loop below is bounded by
            // whatever value it holds after the call.
            var en = new D3DKMT_ENUMADAPTERS2 { NumAdapters = MaxEnumAdapters, pAdapters = adapters };
            if (D3DKMTEnumAdapters2(ref en) != 0) return default;

            GpuPerfDataSample? hottest = null;

            // Each slot sits at an offset of slotSize * i from the start of the buffer.
            for (var i = 0; i < en.NumAdapters; i++)
            {
                var p = nint.Add(adapters, slotSize * i);
                var info = Marshal.PtrToStructure<D3DKMT_ADAPTERINFO>(p);
                try
                {
                    // The enumerated handle is not queried directly; a second handle is opened
                    // from the same LUID and only that one is queried.
                    var open = new D3DKMT_OPENADAPTERFROMLUID { AdapterLuid = info.AdapterLuid };
                    var openStatus = D3DKMTOpenAdapterFromLuid(ref open);
                    if (openStatus != 0)
                    {
                        s_log.LogInformation("[gpu-d3dkmt] adapter[{Index}] OpenAdapterFromLuid failed: 0x{Status:X8}", i, openStatus);
                        // Skips to the next adapter; the outer finally still closes the enumerated
                        // handle.
                        continue;
                    }

                    var perfSize = Marshal.SizeOf<D3DKMT_ADAPTER_PERFDATA>();
                    var perfPtr = Marshal.AllocHGlobal(perfSize);
                    try
                    {
                        // Zeroing means any field the driver leaves unwritten reads as 0 and is
                        // treated below as not reported.
                        ZeroMemory(perfPtr, perfSize);
                        var q = new D3DKMT_QUERYADAPTERINFO
                        {
                            hAdapter = open.hAdapter,
                            Type = KMTQAITYPE_ADAPTERPERFDATA,
                            pPrivateDriverData = perfPtr,
                            PrivateDriverDataSize = (uint)perfSize,
                        };
                        var qStatus = D3DKMTQueryAdapterInfo(ref q);

                        if (qStatus == 0)
                        {
                            var perf = Marshal.PtrToStructure<D3DKMT_ADAPTER_PERFDATA>(perfPtr);
                            // A zero temperature means the adapter is ignored, even when it
                            // reports a memory clock or fan speed.
                            if (perf.Temperature > 0)
                            {
                                // The raw value is divided by ten, so 653 becomes 65.3.
                                var c = perf.Temperature / 10f;
                                // Strict greater-than keeps the first adapter on a tie.
                                if (float.IsFinite(c) && (hottest is null || c > hottest.Value.TemperatureC))
                                {
                                    // Memory clock is the raw value divided by one million, so
                                    // 1,750,000,000 gives 1750; a zero clock or fan reading
                                    // becomes null.
                                    hottest = new GpuPerfDataSample(
                                        c,
                                        perf.MemoryFrequency > 0 ? perf.MemoryFrequency / 1_000_000f : (float?)null,
                                        perf.FanRPM > 0 ? perf.FanRPM : (float?)null);
                                }
                            }
                        }
                        else if (qStatus != unchecked((int)0xC000000D))
                        {
                            // Other failure statuses are logged, while the one status excluded
                            // above is skipped silently.
                            s_log.LogInformation("[gpu-d3dkmt] adapter[{Index}] QueryAdapterInfo failed: 0x{Status:X8}", i, qStatus);
                        }
                    }
                    finally
                    {
                        // Frees the query buffer and closes the handle opened from the LUID once
                        // this adapter is done, whether or not the query succeeded.
                        Marshal.FreeHGlobal(perfPtr);
                        var close = new D3DKMT_CLOSEADAPTER { hAdapter = open.hAdapter };
                        D3DKMTCloseAdapter(ref close);
                    }
                }
                finally
                {
                    // Closes the handle returned by enumeration for every slot the loop visits.
                    var closeRes = new D3DKMT_CLOSEADAPTER { hAdapter = info.hAdapter };
                    D3DKMTCloseAdapter(ref closeRes);
                }
            }

            // With no qualifying adapter, the result has all three values null.
            return hottest ?? default;
        }
        catch (DllNotFoundException)
        {
            // A missing gdi32 is reported the same way as any other failure.
            return default;
        }
        finally
        {
            // The adapter buffer is freed on every exit path, including the early return after a
            // failed enumeration.
            Marshal.FreeHGlobal(adapters);
        }
    }

    /// <summary>
    /// Writes one byte at a time across the given range.
    /// </summary>
    private static void ZeroMemory(nint ptr, int size)
    {
        for (var i = 0; i < size; i++)
            Marshal.WriteByte(ptr, i, 0);
    }
}
