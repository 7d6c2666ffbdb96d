using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Lhm;

/// <summary>
/// Reads GPU core temperature directly from nvapi64.dll using an extended
/// NV_GPU_THERMAL_SETTINGS struct that carries all three sensor slots.
/// Returns the max reading across all GPUs, or null on any failure.
/// </summary>
internal static class NvapiReader
{
    private static readonly ILogger s_log =
        ServiceLog.For(typeof(NvapiReader));

    // nvapi_QueryInterface function IDs.
    // nvapi64.dll exports nvapi_QueryInterface by name; the other NvAPI
    // functions are obtained through it by ID.
    const uint NV_INITIALIZE              = 0x0150E828;
    const uint NV_UNLOAD                  = 0xD22BDD7E;
    const uint NV_ENUM_PHYSICAL_GPUS      = 0xE5AC921F;
    const uint NV_GPU_GET_THERMAL_SETTINGS = 0xE3640A56;
    const uint NV_GPU_GET_TACH_READING     = 0x5F608315;

    const int NVAPI_MAX_PHYSICAL_GPUS    = 64;
    const int NVAPI_MAX_THERMAL_SENSORS_PER_GPU = 3;
    const int NVAPI_THERMAL_TARGET_GPU = 1; // NVAPI_THERMAL_TARGET_GPU — die/core sensor (not VRM/ambient)
    const int NVAPI_THERMAL_TARGET_ALL = 15; // query all sensors when slot identity is unknown

    // Per sensor: controller, defaultMinTemp, defaultMaxTemp, currentTemp, target
    // (5 × 4 = 20 bytes).
    struct ThermalSensor
    {
        public uint controller;
        public int defaultMinTemp;
        public int defaultMaxTemp;
        public int currentTemp;
        public uint target;
    }

    // Versioned header (version + count) followed by three sensor entries.
    struct ThermalSettingsV2
    {
        public uint version;
        public uint count;
        public ThermalSensor s0;
        public ThermalSensor s1;
        public ThermalSensor s2;
    }

    delegate int NvAPI_Initialize_t();
    delegate int NvAPI_EnumPhysicalGPUs_t(nint[] handles, ref int count);
    delegate int NvAPI_GPU_GetThermalSettings_t(nint handle, int sensorIndex, nint settings);
    delegate int NvAPI_Unload_t();
    delegate int NvAPI_GPU_GetTachReading_t(nint handle, out uint value);

    /// <summary>
    /// Shared by all three readers. It is set once Initialise succeeds and cleared only by Unload.
    /// </summary>
    static bool _initialised;
    // Set when nvapi64.dll is absent so we stop retrying after the first miss.
    static bool _dllMissing;

    // After any non-DLL-missing failure we back off for this many seconds
    // before the next attempt, so a repeatedly failing NVAPI does not
    // spam the logs on every read.
    const int RetryCooldownSeconds = 30;
    /// <summary>
    /// MinValue means no back-off is pending, so the first read goes ahead.
    /// </summary>
    static DateTime _retryAfterUtc = DateTime.MinValue;

    [DllImport("nvapi64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "nvapi_QueryInterface")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern nint NvapiQueryInterface(uint id);

    /// <summary>
    /// A missing DLL stops reads for the life of the process. Any other failure stops them only
    /// until the cooldown expires.
    /// </summary>
    private static bool ShouldSkip()
    {
        return _dllMissing || DateTime.UtcNow < _retryAfterUtc;
    }

    private static void BackOff()
    {
        _retryAfterUtc = DateTime.UtcNow.AddSeconds(RetryCooldownSeconds);
    }

    // Per-GPU reading captured before aggregation. TemperatureC is null when the
    // thermal query fails or no valid sensor slot is found for a given GPU;
    // the caller decides whether to fall back to a different source for that
    // specific GPU index.
    public static List<NvapiAdapterSample> ReadPerAdapter()
    {
        var samples = new List<NvapiAdapterSample>();
        // A skipped or failed pass returns an empty list, the same result as when no GPU is
        // enumerated.
        if (ShouldSkip()) return samples;

        try
        {
            if (!Initialise()) return samples;

            nint enumPhysicalPtr = NvapiQueryInterface(NV_ENUM_PHYSICAL_GPUS);
            if (enumPhysicalPtr == nint.Zero) return samples;
            var enumPhysical = Marshal.GetDelegateForFunctionPointer<NvAPI_EnumPhysicalGPUs_t>(enumPhysicalPtr);

            nint getThermalPtr = NvapiQueryInterface(NV_GPU_GET_THERMAL_SETTINGS);
            if (getThermalPtr == nint.Zero) return samples;
            var getThermal = Marshal.GetDelegateForFunctionPointer<NvAPI_GPU_GetThermalSettings_t>(getThermalPtr);

            // Sized to the API maximum so the driver can fill in every physical GPU handle.
            var handles = new nint[NVAPI_MAX_PHYSICAL_GPUS];
            int gpuCount = 0;
            if (enumPhysical(handles, ref gpuCount) != 0 || gpuCount <= 0)
                return samples;

            int structSize = Marshal.SizeOf<ThermalSettingsV2>();
            // The struct is 8 + 3 × 20 = 68 bytes (0x44), so the version word is 0x20044.
            uint versionedStructSize = (uint)(structSize | 0x20000);

            nint buf = Marshal.AllocHGlobal(structSize);
            try
            {
                for (int gpu = 0; gpu < gpuCount; gpu++)
                {
                    // Cleared for every GPU so that slots the driver leaves unwritten read as zero
                    // and are skipped. Otherwise they would carry the previous GPU's values.
                    for (int b = 0; b < structSize; b++) Marshal.WriteByte(buf, b, 0);
                    // The driver reads this version word to learn the layout it may write, so it
                    // must be written after the clear.
                    Marshal.WriteInt32(buf, 0, (int)versionedStructSize);

                    float? tempC = null;
                    if (getThermal(handles[gpu], NVAPI_THERMAL_TARGET_ALL, buf) == 0)
                    {
                        var result = Marshal.PtrToStructure<ThermalSettingsV2>(buf);
                        var sensors = new[] { result.s0, result.s1, result.s2 };
                        // count comes from the driver. Clamping it to three keeps the loop within
                        // the struct's three sensor fields.
                        int slots = Math.Min((int)result.count, NVAPI_MAX_THERMAL_SENSORS_PER_GPU);
                        var selected = SelectGpuTemperature(sensors, slots);
                        if (selected is { } sel && float.IsFinite(sel))
                            tempC = sel;
                    }

                    // Adds one entry per enumerated GPU even when its query failed. Index matches
                    // the enumeration order.
                    samples.Add(new NvapiAdapterSample { Index = gpu, TemperatureC = tempC });
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }
        catch (DllNotFoundException)
        {
            // Neither logs nor backs off; the flag alone stops every later read.
            _dllMissing = true;
        }
        catch (Exception ex)
        {
            // Any other exception, including a failing native call, starts the cooldown.
            BackOff();
            s_log.LogInformation("[nvapi] per-adapter read failed: {Type}: {Msg}", ex.GetType().Name, ex.Message);
        }

        return samples;
    }

    public static float? ReadHottestTemperatureC()
    {
        if (ShouldSkip()) return null;

        try
        {
            if (!Initialise()) return null;

            nint enumPhysicalPtr = NvapiQueryInterface(NV_ENUM_PHYSICAL_GPUS);
            if (enumPhysicalPtr == nint.Zero) return null;
            var enumPhysical = Marshal.GetDelegateForFunctionPointer<NvAPI_EnumPhysicalGPUs_t>(enumPhysicalPtr);

            nint getThermalPtr = NvapiQueryInterface(NV_GPU_GET_THERMAL_SETTINGS);
            if (getThermalPtr == nint.Zero) return null;
            var getThermal = Marshal.GetDelegateForFunctionPointer<NvAPI_GPU_GetThermalSettings_t>(getThermalPtr);

            var handles = new nint[NVAPI_MAX_PHYSICAL_GPUS];
            int gpuCount = 0;
            int enumStatus = enumPhysical(handles, ref gpuCount);
            if (enumStatus != 0 || gpuCount <= 0) return null;

            int structSize = Marshal.SizeOf<ThermalSettingsV2>();
            // Versioned struct: struct size in the low bits, version 2 in the high word.
            uint versionedStructSize = (uint)(structSize | 0x20000);

            float? maxCore = null;
            nint buf = Marshal.AllocHGlobal(structSize);
            try
            {
                for (int gpu = 0; gpu < gpuCount; gpu++)
                {
                    for (int b = 0; b < structSize; b++) Marshal.WriteByte(buf, b, 0);
                    Marshal.WriteInt32(buf, 0, (int)versionedStructSize);

                    int status = getThermal(handles[gpu], NVAPI_THERMAL_TARGET_ALL, buf);
                    // A GPU whose query fails is skipped. The result is null only when no GPU
                    // yields a valid reading.
                    if (status != 0) continue;

                    var result = Marshal.PtrToStructure<ThermalSettingsV2>(buf);
                    var sensors = new[] { result.s0, result.s1, result.s2 };
                    int slots = Math.Min((int)result.count, NVAPI_MAX_THERMAL_SENSORS_PER_GPU);
                    // Prefer the GPU-die sensor (target=1); fall back to hottest valid slot.
                    var selected = SelectGpuTemperature(sensors, slots);
                    if (selected is { } sel && float.IsFinite(sel))
                    {
                        if (maxCore is null || sel > maxCore.Value)
                            maxCore = sel;
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
            return maxCore;
        }
        catch (DllNotFoundException)
        {
            _dllMissing = true;
            return null;
        }
        catch (Exception ex)
        {
            BackOff();
            s_log.LogInformation("[nvapi] read failed: {Type}: {Msg}", ex.GetType().Name, ex.Message);
            return null;
        }
    }

    // Prefers NVAPI_THERMAL_TARGET_GPU (1). Falls back to the hottest valid slot
    // only when no GPU-target sensor is present.
    private static float? SelectGpuTemperature(ThermalSensor[] sensors, int slots)
    {
        // Example: a 55 °C slot with target 1 and a 70 °C slot with another target give 55,
        // because a GPU-target reading wins even when it is cooler. Zero or negative readings
        // count as empty slots.
        float? gpuSensorTemp = null;
        float? anyTemp = null;
        for (int s = 0; s < slots && s < sensors.Length; s++)
        {
            int currentTemp = sensors[s].currentTemp;
            if (currentTemp <= 0) continue;
            float temp = currentTemp;
            if (!float.IsFinite(temp)) continue;

            if (sensors[s].target == NVAPI_THERMAL_TARGET_GPU)
            {
                if (gpuSensorTemp is null || temp > gpuSensorTemp.Value)
                    gpuSensorTemp = temp;
            }

            if (anyTemp is null || temp > anyTemp.Value)
                anyTemp = temp;
        }
        return gpuSensorTemp ?? anyTemp;
    }

    public static float? ReadMaxTachRpm()
    {
        if (ShouldSkip()) return null;

        try
        {
            if (!Initialise()) return null;

            nint enumPhysicalPtr = NvapiQueryInterface(NV_ENUM_PHYSICAL_GPUS);
            if (enumPhysicalPtr == nint.Zero) return null;
            var enumPhysical = Marshal.GetDelegateForFunctionPointer<NvAPI_EnumPhysicalGPUs_t>(enumPhysicalPtr);

            nint getTachPtr = NvapiQueryInterface(NV_GPU_GET_TACH_READING);
            if (getTachPtr == nint.Zero) return null;
            var getTach = Marshal.GetDelegateForFunctionPointer<NvAPI_GPU_GetTachReading_t>(getTachPtr);

            var handles = new nint[NVAPI_MAX_PHYSICAL_GPUS];
            int gpuCount = 0;
            if (enumPhysical(handles, ref gpuCount) != 0 || gpuCount <= 0)
                return null;

            float? maxRpm = null;
            for (int gpu = 0; gpu < gpuCount; gpu++)
            {
                // A fan reporting 0 rpm is left out, so when every fan reports 0 the result is
                // null rather than 0.
                if (getTach(handles[gpu], out uint rpm) == 0 && rpm > 0)
                {
                    if (maxRpm is null || rpm > maxRpm.Value)
                        maxRpm = rpm;
                }
            }
            return maxRpm;
        }
        catch (DllNotFoundException)
        {
            _dllMissing = true;
            return null;
        }
        catch (Exception ex)
        {
            BackOff();
            s_log.LogInformation("[nvapi] tach read failed: {Type}: {Msg}", ex.GetType().Name, ex.Message);
            return null;
        }
    }

    static bool Initialise()
    {
        if (_initialised) return true;
        // Each failure here starts the cooldown itself, so callers simply return.
        nint ptr = NvapiQueryInterface(NV_INITIALIZE);
        if (ptr == nint.Zero)
        {
            BackOff();
            return false;
        }
        var init = Marshal.GetDelegateForFunctionPointer<NvAPI_Initialize_t>(ptr);
        int status = init();
        if (status != 0)
        {
            BackOff();
            s_log.LogInformation("[nvapi] Initialize returned {Status}", status);
            return false;
        }
        _initialised = true;
        return true;
    }

    // Releases the NvAPI session; the next read initialises it again.
    public static void Unload()
    {
        // There is nothing to release if the session was never initialised or is already unloaded.
        if (!_initialised) return;
        try
        {
            nint ptr = NvapiQueryInterface(NV_UNLOAD);
            if (ptr == nint.Zero) return;
            var unload = Marshal.GetDelegateForFunctionPointer<NvAPI_Unload_t>(ptr);
            int status = unload();
            if (status != 0)
                s_log.LogInformation("[nvapi] Unload returned {Status}", status);
        }
        catch (Exception ex)
        {
            s_log.LogInformation("[nvapi] Unload failed: {Type}: {Msg}", ex.GetType().Name, ex.Message);
        }
        finally
        {
            // Cleared even when unloading fails or throws, so the next read always calls
            // Initialise again.
            _initialised = false;
        }
    }
}

/// <summary>Per-adapter NvAPI reading; null TemperatureC means NvAPI failed for this GPU
/// and the caller should fall back to a different source.</summary>
internal sealed class NvapiAdapterSample
{
    public required int Index { get; init; }
    public float? TemperatureC { get; init; }
}
