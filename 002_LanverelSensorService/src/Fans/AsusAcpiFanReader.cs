/*
 * Reads ASUS fan speeds over WMI and labels them by board. Read runs ReadFans, which calls the
 * DSTS method on the first AsusAtkWmi_WMNB instance for each fan device ID and keeps only the IDs
 * whose status decodes to a reading. It then passes those IDs, with the Win32_BaseBoard
 * manufacturer and product, to AsusFanProfile.Resolve to get labels. Each fan is reported under an
 * ID built from its hex device ID, such as asus-acpi/0x00110013. An empty result or any exception
 * yields null rather than an empty group.
 */
using System.Management;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Lanverel.SensorService.Fans;

/// <summary>
/// Reads fan tachometers through ASUS's own ACPI management methods,
/// exposed by the <c>AsusAtkWmi_WMNB</c> WMI class in <c>root\wmi</c>.
///
/// Device IDs queried:
///   0x00110013  CPU fan
///   0x00110014  GPU fan
///   0x00110015  System fan
///
/// DSTS return is a u32 with a packed layout:
///
///   bit 16        presence
///   bits 0-15     tachometer, where 1 unit = 100 RPM
///   0xFFFFFFFE    unsupported device (firmware refuses this ID)
/// </summary>
internal static class AsusAcpiFanReader
{
    // WMI-invokable: DSTS(Device_ID:u32) returns device_status:u32.
    private static readonly uint[] FanDeviceIds = { 0x00110013, 0x00110014, 0x00110015 };

    private const uint UnsupportedDeviceId = 0xFFFFFFFE;
    private const uint PresenceBit = 1u << 16;
    private const uint ValueMask = 0xFFFF;
    private const int RpmPerUnit = 100;

    /// <summary>
    /// Reads every fan the firmware reports as present. Returns null when no fan
    /// answers or the WMI provider cannot be queried.
    /// </summary>
    public static FanGroupResult? Read()
    {
        try
        {
            // InvalidHandle makes RunImpersonated run ReadFans under the process's own identity
            // instead of any impersonated thread token.
            List<FanResult> fans = WindowsIdentity.RunImpersonated(SafeAccessTokenHandle.InvalidHandle, ReadFans);
            // Zero present fans maps to null, so callers never see an empty group.
            return fans.Count > 0 ? new FanGroupResult("asus-acpi", fans.ToArray()) : null;
        }
        catch (ManagementException)
        {
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
        catch (Exception)
        {
            // Any other failure also collapses to null, so a sensor poll never throws from here.
            return null;
        }
    }

    private static List<FanResult> ReadFans()
    {
        var samples = new List<(uint DeviceId, int Rpm)>(FanDeviceIds.Length);

        var scope = new ManagementScope(@"\\.\root\wmi");
        var query = new ObjectQuery("SELECT * FROM AsusAtkWmi_WMNB");
        using var searcher = new ManagementObjectSearcher(scope, query);
        using var collection = searcher.Get();

        foreach (ManagementBaseObject entry in collection)
        {
            using var instance = (ManagementObject)entry;
            foreach (uint deviceId in FanDeviceIds)
            {
                int? rpm = ReadRpm(instance, deviceId);
                if (rpm is int r)
                {
                    samples.Add((deviceId, r));
                }
            }
            // Only the first instance is queried, and any further instances are ignored.
            break; // single instance
        }

        var presentIds = new List<uint>(samples.Count);
        foreach (var sample in samples)
        {
            presentIds.Add(sample.DeviceId);
        }

        var (vendor, model) = ReadBoardIdentity();
        // Resolve sorts the IDs itself, so the order of the samples here does not matter.
        IReadOnlyList<FanChannelIdentity> identities = AsusFanProfile.Resolve(vendor, model, presentIds);
        var labels = new Dictionary<uint, string>(identities.Count);
        foreach (FanChannelIdentity identity in identities)
        {
            labels[identity.DeviceId] = identity.Label;
        }

        var fans = new List<FanResult>(samples.Count);
        foreach (var (deviceId, rpm) in samples)
        {
            // The hex fallback applies only to an ID for which Resolve returned no identity.
            string label = labels.TryGetValue(deviceId, out string? known) ? known : $"0x{deviceId:X8}";
            fans.Add(new FanResult($"asus-acpi/0x{deviceId:X8}", label, rpm, null));
        }
        return fans;
    }

    private static (string? Vendor, string? Model) ReadBoardIdentity()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Product FROM Win32_BaseBoard");
            using var collection = searcher.Get();
            foreach (ManagementBaseObject entry in collection)
            {
                using var board = (ManagementObject)entry;
                string? vendor = board["Manufacturer"] as string;
                string? model = board["Product"] as string;
                // The first baseboard row wins.
                return (vendor, model);
            }
        }
        catch (ManagementException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        // With no board row or a failed query, both values are null and Resolve falls back to
        // positional names like "Fan 1".
        return (null, null);
    }

    private static int? ReadRpm(ManagementObject instance, uint deviceId)
    {
        uint status;
        try
        {
            using var inParams = instance.GetMethodParameters("DSTS");
            inParams["Device_ID"] = deviceId;
            using var outParams = instance.InvokeMethod("DSTS", inParams, null);
            // A missing out-parameter object or property is treated as no reading, not as zero
            // RPM.
            object? raw = outParams?["device_status"];
            if (raw is null)
            {
                return null;
            }
            status = Convert.ToUInt32(raw);
        }
        catch (ManagementException)
        {
            // A ManagementException for one ID drops only that fan, and the remaining IDs are
            // still tried.
            return null;
        }

        // This is checked before the presence bit because 0xFFFFFFFE has bit 16 set and would
        // otherwise decode to 0xFFFE * 100 = 6,553,400 RPM.
        if (status == UnsupportedDeviceId)
        {
            return null;
        }
        if ((status & PresenceBit) == 0)
        {
            return null;
        }

        // For example, status 0x0001001E has the presence bit set and a low word of 0x1E = 30,
        // giving 3000 RPM; the largest value, 0xFFFF * 100 = 6,553,500, fits in an int.
        int rpm = (int)(status & ValueMask) * RpmPerUnit;
        return rpm;
    }
}
