/*
 * Joins three WMI queries into a per-disk map. Win32_DiskDrive supplies each disk's index and PNP
 * device ID, and two driver classes in root\wmi supply a raw attribute blob and a predict-failure
 * flag keyed by instance name. Both kinds of key pass through Normalize so that the ID and the
 * instance name for one disk compare equal as ordinal strings. Each driver query has its own
 * catch, so one absent class leaves the other's results usable. A failure in the disk listing ends
 * the pass with an empty map. ListPhysicalDrives is a separate query of indexes and models.
 */
using System.Management;

namespace Lanverel.SensorService.Smart;

/// <summary>
/// Reads storage data from the storage drivers' WMI classes in root\wmi
/// (MSStorageDriver_FailurePredictData / MSStorageDriver_FailurePredictStatus),
/// keyed by DeviceIndex via the Win32_DiskDrive PNPDeviceID.
///
/// Never throws: every failure degrades to an empty (or partial) result.
/// </summary>
internal static class WmiSmartReader
{
    internal sealed record WmiSmart(byte[]? AttributeData, bool? PredictFailure);

    /// <summary>
    /// DeviceIndex -> { AttributeData, PredictFailure } for drives whose storage
    /// WMI data could be matched. Drives with neither data nor a verdict are omitted.
    /// </summary>
    public static Dictionary<int, WmiSmart> CollectByDriveIndex()
    {
        var map = new Dictionary<int, WmiSmart>();
        try
        {
            // 1) DeviceIndex <-> PNPDeviceID
            var pnpByIndex = new Dictionary<int, string>();
            using (var searcher = new ManagementObjectSearcher("SELECT Index, PNPDeviceID FROM Win32_DiskDrive"))
            using (var disks = searcher.Get())
            {
                foreach (ManagementObject obj in disks)
                {
                    using (obj)
                    {
                        // Rows without an index or a string PNP ID are skipped. If Convert.ToInt32
                        // throws here, only the outer catch applies and the method returns an
                        // empty map.
                        if (obj["Index"] is null || obj["PNPDeviceID"] is not string pnp) continue;
                        // A repeated index overwrites the PNP ID stored earlier for it.
                        pnpByIndex[Convert.ToInt32(obj["Index"])] = Normalize(pnp);
                    }
                }
            }

            // 2) instance -> SMART-READ blob
            var dataByInstance = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            try
            {
                using var searcher = new ManagementObjectSearcher("root\\wmi",
                    "SELECT InstanceName, VendorSpecific FROM MSStorageDriver_FailurePredictData");
                using var rows = searcher.Get();
                foreach (ManagementObject obj in rows)
                {
                    using (obj)
                    {
                        if (obj["InstanceName"] is not string name) continue;
                        var data = ToByteArray(obj["VendorSpecific"]);
                        // Empty or unconvertible blobs are not stored, so such a drive can still
                        // appear with null AttributeData if it has a verdict. A later row that
                        // normalizes to the same key overwrites an earlier one.
                        if (data is { Length: > 0 }) dataByInstance[Normalize(name)] = data;
                    }
                }
            }
            catch { /* driver exposes no failure-predict data class */ }

            // 3) instance -> predict-failure verdict
            var failByInstance = new Dictionary<string, bool>(StringComparer.Ordinal);
            try
            {
                using var searcher = new ManagementObjectSearcher("root\\wmi",
                    "SELECT InstanceName, PredictFailure FROM MSStorageDriver_FailurePredictStatus");
                using var rows = searcher.Get();
                foreach (ManagementObject obj in rows)
                {
                    using (obj)
                    {
                        if (obj["InstanceName"] is not string name) continue;
                        // Only a real boolean is stored. A missing or non-boolean PredictFailure
                        // leaves the drive with no verdict instead of counting as false.
                        if (obj["PredictFailure"] is bool fail) failByInstance[Normalize(name)] = fail;
                    }
                }
            }
            catch { /* driver exposes no failure-predict status class */ }

            // 4) join
            foreach (var (index, pnp) in pnpByIndex)
            {
                // Driver rows whose normalized name matches no disk's PNP ID are never read. A
                // disk that matches neither dictionary gets no entry, so callers must treat a
                // missing key as no data.
                dataByInstance.TryGetValue(pnp, out var data);
                bool? predictFail = failByInstance.TryGetValue(pnp, out var fail) ? fail : null;
                if (data is null && predictFail is null) continue;
                map[index] = new WmiSmart(data, predictFail);
            }
        }
        catch
        {
            // WMI unavailable entirely.
        }

        return map;
    }

    /// <summary>
    /// Physical drives present in WMI, as (DeviceIndex, trimmed Model), with a
    /// generic name when the model is missing.
    /// </summary>
    public static List<(int Index, string Model)> ListPhysicalDrives()
    {
        var list = new List<(int, string)>();
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Index, Model FROM Win32_DiskDrive");
            using var disks = searcher.Get();
            foreach (ManagementObject obj in disks)
            {
                using (obj)
                {
                    if (obj["Index"] is null) continue;
                    int index = Convert.ToInt32(obj["Index"]);
                    var model = obj["Model"] as string;
                    // A missing or blank model falls back to a generic label, so index 2 gives
                    // "Physical drive 2". If enumeration throws partway, the drives already added
                    // are still returned.
                    list.Add((index, string.IsNullOrWhiteSpace(model) ? $"Physical drive {index}" : model.Trim()));
                }
            }
        }
        catch { }
        return list;
    }

    private static byte[]? ToByteArray(object? value)
    {
        // A byte[] value is handed back as the same array, and a non-array value gives null.
        if (value is byte[] direct) return direct;
        if (value is Array arr)
        {
            // Any other array is converted element by element.
            var bytes = new byte[arr.Length];
            try
            {
                // Convert.ToByte throws for an element outside 0 to 255, such as 300. That
                // discards the whole blob instead of returning a partial one.
                for (int i = 0; i < arr.Length; i++) bytes[i] = Convert.ToByte(arr.GetValue(i));
            }
            catch { return null; }
            return bytes;
        }
        return null;
    }

    private static string Normalize(string s)
    {
        s = s.Trim().ToUpperInvariant();
        // Keys are trimmed and upper-cased, then one trailing "_0" is removed, so " abc_0" and
        // "ABC" both become "ABC". The join in CollectByDriveIndex matches instance names to PNP
        // IDs only through this form.
        if (s.EndsWith("_0", StringComparison.Ordinal)) s = s[..^2];
        return s;
    }
}
