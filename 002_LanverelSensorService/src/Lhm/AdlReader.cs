using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Lhm;

/// <summary>One active AMD adapter's reading; TemperatureC is null when the driver gave none.</summary>
internal sealed record AdlAdapterSample(int AdapterIndex, float? TemperatureC);

/// <summary>
/// Reads AMD GPU edge temperatures straight from atiadlxx.dll, one sample per active physical
/// adapter in ADL's order. The ADL context is created on first use and kept; a driver reset asks
/// for a new one. A missing DLL stops reads for the life of the process, any other failure for a
/// cooldown.
/// </summary>
internal static class AdlReader
{
    private static readonly ILogger s_log = ServiceLog.For(typeof(AdlReader));

    private const int AdlOk = 0;
    private const int TemperatureEdge = 1;
    private const int RetryCooldownSeconds = 30;

    private delegate nint MemoryAlloc(int size);

    [DllImport("atiadlxx.dll", CallingConvention = CallingConvention.Cdecl)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int ADL2_Main_Control_Create(MemoryAlloc callback, int enumConnectedAdapters, out nint context);

    [DllImport("atiadlxx.dll", CallingConvention = CallingConvention.Cdecl)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int ADL2_Main_Control_Destroy(nint context);

    [DllImport("atiadlxx.dll", CallingConvention = CallingConvention.Cdecl)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int ADL2_Adapter_NumberOfAdapters_Get(nint context, out int count);

    [DllImport("atiadlxx.dll", CallingConvention = CallingConvention.Cdecl)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int ADL2_Adapter_Active_Get(nint context, int adapterIndex, out int active);

    [DllImport("atiadlxx.dll", CallingConvention = CallingConvention.Cdecl)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int ADL2_Adapter_ID_Get(nint context, int adapterIndex, out int adapterId);

    [DllImport("atiadlxx.dll", CallingConvention = CallingConvention.Cdecl)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int ADL2_OverdriveN_Temperature_Get(nint context, int adapterIndex, int type, out int milliCelsius);

    /// <summary>Kept in a field: the driver calls it back for as long as the context lives.</summary>
    private static readonly MemoryAlloc s_alloc = size => Marshal.AllocHGlobal(size);

    private static readonly object s_lock = new();
    private static nint s_context;
    private static bool s_resetWanted;
    private static bool s_dllMissing;
    private static DateTime s_retryAfterUtc = DateTime.MinValue;

    /// <summary>Whether atiadlxx.dll could be loaded at all on this machine.</summary>
    internal static bool LibraryPresent => !s_dllMissing && NativeLibrary.TryLoad("atiadlxx.dll", typeof(AdlReader).Assembly,
        DllImportSearchPath.System32, out _);

    public static IReadOnlyList<AdlAdapterSample> ReadPerAdapter()
    {
        var samples = new List<AdlAdapterSample>();
        lock (s_lock)
        {
            if (s_dllMissing || DateTime.UtcNow < s_retryAfterUtc) return samples;
            try
            {
                if (s_resetWanted) DestroyLocked();
                if (s_context == 0 && ADL2_Main_Control_Create(s_alloc, 1, out s_context) != AdlOk)
                {
                    s_context = 0;
                    s_retryAfterUtc = DateTime.UtcNow.AddSeconds(RetryCooldownSeconds);
                    return samples;
                }
                if (ADL2_Adapter_NumberOfAdapters_Get(s_context, out int count) != AdlOk) return samples;
                // ADL lists one logical adapter per output; the adapter id names the physical card.
                var seen = new HashSet<int>();
                for (int i = 0; i < count; i++)
                {
                    if (ADL2_Adapter_Active_Get(s_context, i, out int active) != AdlOk || active == 0) continue;
                    if (ADL2_Adapter_ID_Get(s_context, i, out int id) != AdlOk || !seen.Add(id)) continue;
                    float? temperature = ADL2_OverdriveN_Temperature_Get(s_context, i, TemperatureEdge, out int milli) == AdlOk
                        && milli > 0 ? milli / 1000f : null;
                    samples.Add(new AdlAdapterSample(i, temperature));
                }
            }
            catch (DllNotFoundException)
            {
                s_dllMissing = true;
            }
            catch (Exception ex)
            {
                s_log.LogInformation($"[adl] read failed: {ex.GetType().Name}: {ex.Message}");
                s_retryAfterUtc = DateTime.UtcNow.AddSeconds(RetryCooldownSeconds);
            }
        }
        return samples;
    }

    /// <summary>The hottest adapter's temperature, or null when none reported one.</summary>
    public static float? Hottest(IReadOnlyList<AdlAdapterSample> samples) =>
        samples.Select(s => s.TemperatureC).Where(t => t is not null).Max();

    /// <summary>After a driver reset the context belongs to the old driver: the next read makes a new one.</summary>
    public static void RequestReset()
    {
        lock (s_lock) s_resetWanted = true;
    }

    public static void Shutdown()
    {
        lock (s_lock) DestroyLocked();
    }

    private static void DestroyLocked()
    {
        s_resetWanted = false;
        if (s_context == 0) return;
        try { ADL2_Main_Control_Destroy(s_context); }
        finally { s_context = 0; }
    }
}
