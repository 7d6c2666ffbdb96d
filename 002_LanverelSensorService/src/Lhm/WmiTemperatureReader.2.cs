/*
 * Reads a CPU temperature from ACPI thermal zones through WMI and returns the hottest zone. Each
 * result object's value is converted from tenths of Kelvin to Celsius and logged, while missing or
 * non-numeric values are skipped. Any query failure is logged and yields null, as does a best
 * reading that is not positive and finite.
 */
using System.Management;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Lhm;

/// <summary>
/// Last-resort thermal reader. Queries the standard ACPI Thermal Zone object.
///
/// WMI class: MSAcpi_ThermalZoneTemperature (root\WMI)
/// Value: CurrentTemperature in tenths of Kelvin
/// </summary>
public static class WmiTemperatureReader
{
    private static readonly ILogger s_log = ServiceLog.For(typeof(WmiTemperatureReader));

    public static float? ReadPackageTemp()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "root\\WMI",
                "SELECT InstanceName, CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");

            // Starts below any real reading, and found records whether best was ever set.
            float best = float.MinValue;
            int found = 0;
            foreach (ManagementObject obj in searcher.Get())
            {
                // Disposes each result object, even when the loop continues early.
                using (obj)
                {
                    string inst = obj["InstanceName"]?.ToString() ?? "";
                    object? rawObj = obj["CurrentTemperature"];
                    if (rawObj is null) continue;

                    ulong raw;
                    // Values that cannot become an unsigned 64-bit integer are skipped without a
                    // log. For example, a raw 3182 gives 318.2 K, which is about 45.05 °C.
                    try { raw = Convert.ToUInt64(rawObj); }
                    catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
                    {
                        continue;
                    }

                    // Kelvin tenths -> Celsius
                    float celsius = raw / 10.0f - 273.15f;
                    s_log.LogInformation("[wmi] ThermalZone '{Inst}': {Celsius:F1}°C (raw={Raw})",
                        inst, celsius, raw);
                    found++;
                    if (celsius > best) best = celsius;
                }
            }

            // Requiring found and a positive result rejects the float.MinValue start value and any
            // zone at or below 0 °C; no upper bound is applied here.
            if (found > 0 && best > 0 && float.IsFinite(best))
            {
                s_log.LogInformation("[wmi] Best thermal zone: {Best:F1}°C", best);
                return best;
            }

            s_log.LogInformation("[wmi] No valid thermal zone readings");
            return null;
        }
        catch (ManagementException me)
        {
            s_log.LogInformation("[wmi] ManagementException: {Code} {Msg}", me.ErrorCode, me.Message);
            return null;
        }
        catch (Exception ex)
        {
            s_log.LogInformation("[wmi] Exception: {Type}: {Msg}", ex.GetType().Name, ex.Message);
            return null;
        }
    }
}
