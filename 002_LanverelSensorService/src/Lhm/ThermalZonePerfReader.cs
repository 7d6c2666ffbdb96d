/*
 * Reads CPU temperature from the Windows performance counters. It checks that the Thermal Zone
 * Information category exists, keeps only the instances whose names carry a CPU-like token, and
 * reads each one's Temperature counter in Kelvin. It converts that to Celsius and keeps the
 * highest reading strictly between 20 and 110°C. Each failure is logged at Information level and
 * ends in null, whether it is a missing category, no instances, no acceptable reading or an
 * exception. The class holds no state between calls.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Lhm;

/// <summary>
/// Reads CPU temperature from the <c>Thermal Zone Information</c> performance counters.
///
/// <para>
/// Only instances whose names look like a CPU zone are read, and the max across those that
/// give a plausible reading is returned, so a non-CPU zone never wins by reading higher.
/// </para>
/// </summary>
public static class ThermalZonePerfReader
{
    private static readonly ILogger s_log = ServiceLog.For(typeof(ThermalZonePerfReader));

    /// <summary>
    /// Matched as case-insensitive substrings anywhere in the instance name. For example, "tzcpu0"
    /// matches on both "TZCP" and "CPU0".
    /// </summary>
    private static readonly string[] CpuZoneTokens =
        ["CPUZ", "TCPU", "TZCP", "PROC", "CORE", "CPU0", "CPU1"];

    /// <summary>Max CPU zone temperature in °C, or null if no CPU-named zone read cleanly.</summary>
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
            var instances = category.GetInstanceNames();
            if (instances.Length == 0)
            {
                s_log.LogInformation("[thermal-perf] no thermal zone instances reported");
                return null;
            }

            // best starts at float.MinValue and is never returned as it stands, because used stays
            // 0 until an accepted reading replaces it.
            float best = float.MinValue;
            int used = 0;

            foreach (var instance in instances)
            {
                if (!IsLikelyCpuZone(instance))
                {
                    s_log.LogInformation("[thermal-perf] skipping '" + instance + "' (not a CPU zone)");
                    continue;
                }

                try
                {
                    using var counter = new PerformanceCounter(
                        "Thermal Zone Information", "Temperature", instance, readOnly: true);
                    // The counter gives Kelvin. For example, 318.15 becomes 45.0°C.
                    var kelvin = counter.NextValue();
                    var celsius = kelvin - 273.15f;
                    s_log.LogInformation($"[thermal-perf] CPU zone '{instance}': {celsius:F1}°C");

                    // NaN, infinities and values at or outside 20–110°C are logged above but
                    // neither raise best nor count in used.
                    if (float.IsFinite(celsius) && celsius is > 20f and < 110f)
                    {
                        if (celsius > best)
                        {
                            best = celsius;
                        }
                        used++;
                    }
                }
                catch (Exception ex)
                {
                    // A failure in one zone skips only that zone; the other CPU zones are still
                    // read.
                    s_log.LogInformation("[thermal-perf] instance '" + instance + "' failed: " + ex.GetType().Name);
                }
            }

            if (used == 0)
            {
                s_log.LogInformation("[thermal-perf] no CPU-named thermal zones produced a usable reading");
                return null;
            }

            return best;
        }
        catch (UnauthorizedAccessException ex)
        {
            s_log.LogInformation("[thermal-perf] denied: " + ex.Message);
            return null;
        }
        catch (Exception ex)
        {
            s_log.LogInformation("[thermal-perf] " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    private static bool IsLikelyCpuZone(string instanceName)
    {
        foreach (var token in CpuZoneTokens)
        {
            if (instanceName.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }
        return false;
    }
}
