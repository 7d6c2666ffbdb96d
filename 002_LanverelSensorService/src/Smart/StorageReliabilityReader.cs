/*
 * Builds a map from disk index to model, bus type, health verdict, wear and power-on hours. It
 * queries physical disks in the Storage WMI namespace and follows each disk to its related
 * reliability counter. CollectByDriveIndex drives the whole pass, and the private helpers turn raw
 * WMI property values into nullable results, so a missing or unconvertible value becomes null
 * instead of an error. A failure reading one disk's counter leaves only that disk's wear and hours
 * null. A failure while connecting or enumerating returns whatever entries were gathered before
 * it, often none.
 */
using System.Management;

namespace Lanverel.SensorService.Smart;

/// <summary>
/// Reads storage-reliability data from the Storage Spaces WMI provider
/// (root\Microsoft\Windows\Storage): physical disk health status and the
/// related reliability counter's wear/power-on-hours, keyed by the disk's index.
///
/// Never throws; returns an empty map on any failure.
/// </summary>
internal static class StorageReliabilityReader
{
    internal sealed record StackHealth(
        string? Model,
        string? BusType,
        bool? HealthOk,
        double? WearPercent,
        ulong? PowerOnHours);

    public static Dictionary<int, StackHealth> CollectByDriveIndex()
    {
        var map = new Dictionary<int, StackHealth>();
        try
        {
            var scope = new ManagementScope("\\\\.\\root\\Microsoft\\Windows\\Storage");
            scope.Connect();

            using var searcher = new ManagementObjectSearcher(scope,
                new ObjectQuery("SELECT ObjectId, DeviceId, FriendlyName, BusType, HealthStatus FROM MSFT_PhysicalDisk"));
            using var disks = searcher.Get();

            foreach (ManagementObject disk in disks)
            {
                using (disk)
                {
                    var deviceId = disk["DeviceId"] as string;
                    // Only disks whose DeviceId parses as an integer are kept, because that number
                    // is the map key: a DeviceId of "0" gives key 0, and a non-numeric one drops
                    // the disk entirely.
                    if (deviceId is null || !int.TryParse(deviceId, out var index)) continue;

                    var model = disk["FriendlyName"] as string;
                    var busType = MapBusType(disk["BusType"]);
                    var healthOk = MapHealth(disk["HealthStatus"]);

                    // Wear / power-on-hours come from the disk's related
                    // reliability counter, when there is one.
                    double? wear = null;
                    ulong? hours = null;
                    try
                    {
                        // GetRelated walks the association to the reliability counter and the loop
                        // reads only the first one. Any exception from the association or its
                        // property reads is swallowed just here, so the disk still gets an entry
                        // with null wear and hours.
                        using var related = disk.GetRelated("MSFT_StorageReliabilityCounter");
                        foreach (ManagementBaseObject counter in related)
                        {
                            using (counter)
                            {
                                wear = ToDouble(counter["Wear"]);
                                hours = ToUInt64(counter["PowerOnHours"]);
                                break; // first counter only
                            }
                        }
                    }
                    catch { /* counter unsupported for this device */ }

                    // A later disk with the same index replaces the earlier entry. A blank or
                    // whitespace model is stored as null and any other model is trimmed. Wear and
                    // hours pass through the zero filters below.
                    map[index] = new StackHealth(
                        string.IsNullOrWhiteSpace(model) ? null : model.Trim(),
                        busType,
                        healthOk,
                        ReportedWear(wear),
                        ReportedHours(hours));
                }
            }
        }
        catch
        {
            // Storage WMI namespace unavailable - reliability simply unavailable.
        }

        return map;
    }

    // HealthStatus may be a string ("Healthy"/"Warning"/"Unhealthy") or a
    // number. null = unknown.
    private static bool? MapHealth(object? value)
    {
        if (value is null) return null;
        // Strings are matched after trimming and upper-casing, so " healthy" gives true. Any other
        // non-null value goes through Convert.ToInt32, and an unconvertible value or an unlisted
        // code yields null, not a verdict.
        if (value is string s) return s.Trim().ToUpperInvariant() switch
        {
            "HEALTHY" => true,
            "WARNING" or "UNHEALTHY" => false,
            _ => null,
        };
        try
        {
            return Convert.ToInt32(value) switch
            {
                0 => true,          // Healthy
                1 or 2 => false,    // Warning / Unhealthy
                _ => null,          // Unknown
            };
        }
        catch { return null; }
    }

    private static string? MapBusType(object? value)
    {
        if (value is null) return null;
        try
        {
            // Two codes both map to "sata". Any code not listed, or a value Convert.ToInt32
            // rejects, yields null.
            return Convert.ToInt32(value) switch
            {
                3 => "sata",    // ATA
                7 => "usb",
                8 => "raid",
                11 => "sata",
                17 => "nvme",
                _ => null,
            };
        }
        catch { return null; }
    }

    // Non-positive readings are treated as "not reported" rather than 0.
    internal static double? ReportedWear(double? wear) => wear is > 0 ? wear : null;

    /// <summary>
    /// Because the type is unsigned, only zero is filtered: 0 becomes null and 1500 stays 1500.
    /// ReportedWear likewise turns 0 or -3 into null and keeps 12.5.
    /// </summary>
    internal static ulong? ReportedHours(ulong? hours) => hours is > 0 ? hours : null;

    private static double? ToDouble(object? v)
    {
        if (v is null) return null;
        try { return Convert.ToDouble(v); } catch { return null; }
    }

    /// <summary>
    /// Convert throws for values it cannot represent in the target type, such as a negative number
    /// for ulong, and those become null just like a missing property.
    /// </summary>
    private static ulong? ToUInt64(object? v)
    {
        if (v is null) return null;
        try { return Convert.ToUInt64(v); } catch { return null; }
    }
}
