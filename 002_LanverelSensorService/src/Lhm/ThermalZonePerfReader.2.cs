/*
 * Looks up Windows thermal zone performance counter instances, keeps those whose names contain one
 * of a fixed set of CPU-style tokens, and reads each one's Temperature counter. Kelvin values are
 * converted to Celsius, and only readings strictly between 20 and 110 °C compete for the maximum
 * that is returned. A missing category, no instances, no usable readings or any thrown exception
 * each end in an informational log and a null result, so callers never see an exception.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Lhm;

/// <summary>
/// Reads a CPU package temperature from the Thermal Zone Information
/// performance counter category, which reports the temperature in Kelvin.
/// </summary>
public static class ThermalZonePerfReader
{
    private static readonly ILogger s_log = ServiceLog.For(typeof(ThermalZonePerfReader));

    private static readonly string[] CpuZoneTokens =
        ["CPUZ", "TCPU", "TZCP", "PROC", "CORE", "CPU0", "CPU1"];

    public static float? ReadPackageTemp()
    {
        try
        {
            if (!PerformanceCounterCategory.Exists("Thermal Zone Information"))
            {
                s_log.LogInformation("[thermal-perf] category not present on this system");
                return null;
            }

            var category = new PerformanceCounterCategory("Thermal Zone Information");
            var names = category.GetInstanceNames();
            if (names.Length == 0)
            {
                s_log.LogInformation("[thermal-perf] no thermal zone instances reported");
                return null;
            }

            // Pick the hottest CPU-named zone rather than the first.
            float best = float.MinValue;
            // Counts in-range readings; best stays at float.MinValue until one is found, so this
            // count, not best, decides whether a value exists.
            int matched = 0;
            foreach (var inst in names)
            {
                if (!IsLikelyCpuZone(inst))
                {
                    s_log.LogInformation("[thermal-perf] skipping '{Inst}' (not a CPU zone)", inst);
                    continue;
                }

                try
                {
                    // The counter is opened read-only and disposed for each instance; any failure
                    // here only skips this zone and leaves the other zones in play.
                    using var ctr = new PerformanceCounter(
                        "Thermal Zone Information", "Temperature", inst, readOnly: true);
                    float raw = ctr.NextValue();
                    float celsius = raw - 273.15f;

                    s_log.LogInformation(
                        "[thermal-perf] CPU zone '{Inst}': {Celsius:F1}°C", inst, celsius);

                    // Readings outside the range are logged above but discarded: a raw 273.15
                    // gives 0 °C and is ignored, while 318.15 gives 45 °C and counts.
                    if (float.IsFinite(celsius) && celsius > 20f && celsius < 110f)
                    {
                        if (celsius > best) best = celsius;
                        matched++;
                    }
                }
                catch (Exception ex)
                {
                    s_log.LogInformation("[thermal-perf] instance '{Inst}' failed: {Type}", inst, ex.GetType().Name);
                }
            }

            if (matched == 0)
            {
                s_log.LogInformation("[thermal-perf] no CPU-named thermal zones produced a usable reading");
                return null;
            }
            return best;
        }
        catch (UnauthorizedAccessException uae)
        {
            s_log.LogInformation("[thermal-perf] denied: {Message}", uae.Message);
            return null;
        }
        catch (Exception ex)
        {
            s_log.LogInformation("[thermal-perf] {Type}: {Message}", ex.GetType().Name, ex.Message);
            return null;
        }
    }

    private static bool IsLikelyCpuZone(string instanceName)
    {
        foreach (var t in CpuZoneTokens)
            if (instanceName.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }
}
