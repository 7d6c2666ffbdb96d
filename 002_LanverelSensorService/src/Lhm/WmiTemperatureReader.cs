/*
 * Reads CPU temperature from WMI. It queries MSAcpi_ThermalZoneTemperature in root\WMI and turns
 * each zone's tenths of Kelvin into Celsius. It returns the highest value if that value is
 * positive and finite. No zone is filtered by name, so any thermal zone can supply the result.
 * Every failure is logged and ends in null.
 */
using System;
using System.Management;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Lhm;

/// <summary>
/// Reads CPU temperature from the WMI thermal zone class, taking the max across zones.
/// </summary>
public static class WmiTemperatureReader
{
    private static readonly ILogger s_log = ServiceLog.For(typeof(WmiTemperatureReader));

    /// <summary>Max thermal zone temperature in °C, or null if unreadable.</summary>
    public static float? ReadPackageTemp()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                @"root\WMI",
                "SELECT InstanceName, CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");

            float best = float.MinValue;
            int count = 0;

            foreach (ManagementObject obj in searcher.Get())
            {
                using (obj)
                {
                    var name = obj["InstanceName"]?.ToString() ?? "";
                    var raw = obj["CurrentTemperature"];
                    // A zone with no temperature value is skipped and not counted.
                    if (raw == null) continue;

                    ulong deciKelvin;
                    // A value that can't become a ulong skips only that zone.
                    try { deciKelvin = Convert.ToUInt64(raw); }
                    catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { continue; }

                    // WMI gives Kelvin in tenths; convert to Celsius.
                    var celsius = (float)deciKelvin / 10f - 273.15f;
                    // For example, a raw value of 3182 gives 318.2 − 273.15 = 45.05°C.
                    s_log.LogInformation($"[wmi] ThermalZone '{name}': {celsius:F1}°C (raw={deciKelvin})");
                    // Every converted zone is counted, whatever its value, so count > 0 only shows
                    // that something was read.
                    count++;
                    if (celsius > best) best = celsius;
                }
            }

            // The best > 0 test rejects the result when even the highest zone reads 0°C or below.
            if (count > 0 && best > 0 && float.IsFinite(best))
            {
                s_log.LogInformation($"[wmi] Best thermal zone: {best:F1}°C");
                return best;
            }

            s_log.LogInformation("[wmi] No valid thermal zone readings");
            return null;
        }
        catch (ManagementException mex)
        {
            s_log.LogInformation($"[wmi] ManagementException: {mex.ErrorCode} {mex.Message}");
            return null;
        }
        catch (Exception ex)
        {
            s_log.LogInformation("[wmi] Exception: " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }
}
