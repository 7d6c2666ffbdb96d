using System.Management;

namespace Lanverel.SensorService.Smart;

// Per-drive SMART from WMI, for drives the device table knows nothing about.
//
// The device table covers the drives that speak x86's native storage dialects (SATA registers, NVMe
// log pages). This adds a second, weaker, source: Windows's own storage-class SMART. NOT universal --
// RAID set members may still read nothing, because that is a property of the array.
//
// Three classes, joined on the disk's normalised instance name:
//   Win32_DiskDrive                        Index, PNPDeviceID
//   MSStorageDriver_FailurePredictData     InstanceName, VendorSpecific
//   MSStorageDriver_FailurePredictStatus   InstanceName, PredictFailure
// VendorSpecific is the drive's raw SMART sector: the ATA SMART data structure -- offset 0 the
// structure version, then 30 attributes x 12 bytes, id / flags(2) / current / worst / raw(6),
// little-endian. So WMI rows decode with the SATA decoder.
//
// Must run OFF the main thread -- WMI queries are slow.
internal static class WmiSmartReader
{
    // One entry per drive the WMI side knows about: the raw ATA SMART sector (AttributeData), and
    // whether Windows assesses the drive as predicting failure. Either may be absent.
    // PredictFailure is null where Windows said nothing at all (no row), which is not the same as
    // false (a row that said "this disk is healthy").
    internal sealed record WmiSmart(byte[]? AttributeData, bool? PredictFailure);

    // Keyed by the physical drive's numeric index (\\.\PhysicalDrive<N>) -- the key the device table
    // already uses, so the two sources can be merged without a third identifier.
    public static Dictionary<int, WmiSmart> CollectByDriveIndex()
    {
        // Stays empty unless the final join runs, so any failure before it returns no entries at
        // all.
        var result = new Dictionary<int, WmiSmart>();
        try
        {
            // Drive index -> instance name. PNPDeviceID is all there is to key on: the storage class's
            // instance name is a form of it, so both are normalised before they are matched.
            var driveByInstance = new Dictionary<int, string>();
            using (var searcher = new ManagementObjectSearcher(
                       "SELECT Index, PNPDeviceID FROM Win32_DiskDrive"))
            using (var disks = searcher.Get())
            {
                // Each ManagementObject is disposed inside the loop, because the collection does
                // not release the rows it hands out.
                foreach (ManagementObject disk in disks)
                {
                    using (disk)
                    {
                        // A disk with no Index or no string PNPDeviceID cannot be keyed, so it is
                        // left out of the join.
                        if (disk["Index"] is null || disk["PNPDeviceID"] is not string pnp)
                        {
                            continue;
                        }
                        // A repeated Index overwrites the earlier one, so the last row wins.
                        driveByInstance[Convert.ToInt32(disk["Index"])] = Normalize(pnp);
                    }
                }
            }

            // SMART data sectors, keyed by instance name. Missing entirely on a box whose WMI side
            // is not instrumented -- that is normal, and is not reported as a failure: absence
            // of this class means "this source has nothing to say", not "the drive cannot be read".
            var smartByInstance = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            // Own try, so a missing data class still lets the status class be read below.
            try
            {
                using var searcher = new ManagementObjectSearcher(
                    "root\\wmi",
                    "SELECT InstanceName, VendorSpecific FROM MSStorageDriver_FailurePredictData");
                using var collection = searcher.Get();
                foreach (ManagementObject row in collection)
                {
                    using (row)
                    {
                        if (row["InstanceName"] is not string instance)
                        {
                            continue;
                        }
                        var raw = ToByteArray(row["VendorSpecific"]);
                        // A null or zero-length sector is not stored, so the drive can still get
                        // an entry from its verdict alone.
                        if (raw is { Length: > 0 })
                        {
                            smartByInstance[Normalize(instance)] = raw;
                        }
                    }
                }
            }
            catch
            {
                // left empty; reported as no raw data from this source, not a read failure
            }

            // Windows's own prediction, joined in too. Best-effort: a host with the data class but
            // not the status class simply has no verdict on any drive.
            var predictByInstance = new Dictionary<string, bool>(StringComparer.Ordinal);
            // Separate try from the data query: either class can be absent without losing the
            // other.
            try
            {
                using var searcher = new ManagementObjectSearcher(
                    "root\\wmi",
                    "SELECT InstanceName, PredictFailure FROM MSStorageDriver_FailurePredictStatus");
                using var collection = searcher.Get();
                foreach (ManagementObject row in collection)
                {
                    using (row)
                    {
                        if (row["InstanceName"] is not string instance)
                        {
                            continue;
                        }
                        // A null here is Windows saying nothing, not "false", so the join leaves it
                        // null rather than defaulting.
                        if (row["PredictFailure"] is bool predict)
                        {
                            predictByInstance[Normalize(instance)] = predict;
                        }
                    }
                }
            }
            catch
            {
                // left empty; every drive then reads as "Windows did not report"
            }

            // Only drives listed by Win32_DiskDrive get entries; storage-class rows whose instance
            // name matches no drive are dropped.
            foreach (var (index, hardwareId) in driveByInstance)
            {
                // A drive gets an entry if either the data sector or the verdict is present.
                smartByInstance.TryGetValue(hardwareId, out var data);
                bool? predict = predictByInstance.TryGetValue(hardwareId, out var p) ? p : null;
                // With neither a sector nor a verdict the drive gets no key at all, rather than an
                // entry holding two nulls.
                if (data is not null || predict is not null)
                {
                    result[index] = new WmiSmart(data, predict);
                }
            }
        }
        catch
        {
            // WMI unavailable or the classes absent: every drive simply produces no WMI candidate.
        }
        return result;
    }

    // EVERY physical drive Windows can name, inventoried by model alone.
    public static List<(int DriveIndex, string Model)> ListPhysicalDrives()
    {
        var result = new List<(int, string)>();
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Index, Model FROM Win32_DiskDrive");
            using var collection = searcher.Get();
            foreach (ManagementObject disk in collection)
            {
                using (disk)
                {
                    if (disk["Index"] is null)
                    {
                        continue;
                    }
                    // Converted because WMI returns Index boxed as an unsigned integer, not as an
                    // int.
                    var index = Convert.ToInt32(disk["Index"]);
                    var model = disk["Model"] as string;
                    // A blank or missing model falls back to "Physical drive N", so every listed
                    // index has a readable name.
                    result.Add((index, string.IsNullOrWhiteSpace(model) ? $"Physical drive {index}" : model.Trim()));
                }
            }
        }
        catch
        {
            // best-effort; a failure just leaves the list empty
        }
        return result;
    }

    // WBEMTYPE_UINT8[] arrives as a byte[]; some WMI providers hand back the array as an Array of
    // objects, which a bare cast would silently turn into null. Convert both, defensively.
    private static byte[]? ToByteArray(object? value)
    {
        if (value is byte[] direct)
        {
            return direct;
        }
        // Each element goes through Convert.ToByte. A value above 255, or one that cannot be
        // converted, throws and drops the whole array, not just that element.
        if (value is Array arr)
        {
            var bytes = new byte[arr.Length];
            try
            {
                for (var idx = 0; idx < arr.Length; idx++)
                {
                    bytes[idx] = Convert.ToByte(arr.GetValue(idx));
                }
            }
            catch
            {
                return null;
            }
            // A zero-length Array gives an empty byte[]. The caller treats that the same as null.
            return bytes;
        }
        return null;
    }

    // "DISK&VEN_X&PROD_Y\5&AABB&1&000000000000" -> a form WMI's InstanceName and PNPDeviceID can be
    // compared in. InstanceName appends an instance suffix ("..._0") that PNPDeviceID does not carry,
    // so that suffix is stripped and case is folded before either string is used as a key.
    private static string Normalize(string s)
    {
        s = s.Trim().ToUpperInvariant();
        // Only the exact "_0" suffix is removed. For example, "ABC_0" becomes "ABC", and "ABC_1"
        // is left as it is.
        if (s.EndsWith("_0", StringComparison.Ordinal))
        {
            s = s[..^2];
        }
        return s;
    }
}
