using System;
using System.Collections.Generic;
using System.Management;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Lanverel.SensorService;

/// <summary>
/// One display adapter row.
/// </summary>
internal sealed class AdapterDescriptor
{
    /// <summary>Opaque handle: the WMI index and a hash of the PNP device id.</summary>
    public required string Luid { get; init; }

    /// <summary>The adapter's display name.</summary>
    public required string Name { get; init; }

    /// <summary>nvidia | amd | intel | microsoft | unknown, from the PCI vendor id, then the driver's
    /// self-description, then the name.</summary>
    public required string Vendor { get; init; }

    /// <summary>dgpu | igpu | unknown, from vendor and name, falling back to adapter ram (below 256 MB is
    /// taken as an integrated GPU).</summary>
    public required string Class { get; init; }

    public required long DedicatedVramBytes { get; init; }

    /// <summary>Higher = preferred GPU0. 1000 for dGPU, 200 for iGPU, 0 for unknown. Plus 10 per
    /// GB of VRAM, plus 3 for NVIDIA, 2 for AMD, 1 for Intel. Dedicated-first by design.</summary>
    public required int TierScore { get; init; }

    /// <summary>False when WMI's Status field was "Error" (the device failed to start). An offline row
    /// stays in the enumeration.</summary>
    public required bool Present { get; init; }

    /// <summary>The WMI <c>PNPDeviceID</c>, the instance id the GPU sleep plan is keyed by.</summary>
    public string? PnpId { get; init; }
}

/// <summary>
/// Lists the display adapters from WMI and the registry, behind a cache.
/// </summary>
internal static class GpuAdapterEnumerator
{
    private static readonly ILogger s_log = ServiceLog.For(typeof(GpuAdapterEnumerator));

    /// <summary>
    /// How long an adapter list is reused before it is enumerated again.
    /// </summary>
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromSeconds(60);

    /// <summary>Time the query is left to get a driver's answer before it is abandoned.</summary>
    private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(60);

    /// <summary>Registry class key of the display adapters.</summary>
    private const string DisplayClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    private static readonly TimeSpan RetryAfterFailure = TimeSpan.FromSeconds(5);

    private static readonly AdapterListCache Cache = new(
        enumerate: EnumerateUncached,
        nowMilliseconds: () => Environment.TickCount64,
        cacheLifetimeMilliseconds: (long)CacheLifetime.TotalMilliseconds,
        retryAfterFailureMilliseconds: (long)RetryAfterFailure.TotalMilliseconds,
        runOutside: refresh => Task.Run(refresh),
        syncRefreshIntervalMilliseconds: 30_000);

    public static List<AdapterDescriptor> Enumerate() => Cache.Get();

    /// <summary>
    /// The adapter rows themselves, without the cache. The registry VRAM map is read first.
    /// </summary>
    private static List<AdapterDescriptor> EnumerateUncached()
    {
        var descriptors = new List<AdapterDescriptor>();
        // Read before the WMI query so each row can be matched against it. A registry failure
        // leaves the map empty, and rows keep the WMI value.
        var registryVramByDevice = ReadRegistryVramByDevice();

        try
        {
            // Only the properties actually used, not SELECT *.
            var scope = new ManagementScope(@"root\CIMV2");
            var query = new ObjectQuery(
                "SELECT Name, AdapterCompatibility, AdapterRAM, PNPDeviceID, Status, Availability FROM Win32_VideoController");
            // Timeout bounds how long the enumeration waits for a driver's answer.
            var options = new System.Management.EnumerationOptions { ReturnImmediately = true,
                Timeout = QueryTimeout };

            using var searcher = new ManagementObjectSearcher(scope, query, options);

            var index = 0;

            foreach (ManagementObject video in searcher.Get())
            {
                using (video)
                {
                    var name = (video["Name"] as string)?.Trim() ?? "GPU";
                    var vendorRaw = ((video["AdapterCompatibility"] as string) ?? string.Empty).Trim();
                    var pnp = ((video["PNPDeviceID"] as string) ?? string.Empty).Trim();
                    var availability = video["Availability"] is ushort av ? av : (ushort)0;
                    var status = ((video["Status"] as string) ?? "OK").Trim();
                    // The PCI VEN_xxxx&DEV_xxxx pair, the key of the registry VRAM map.
                    var luid = ExtractVenDev(pnp);

                    var adapterRam = 0L;

                    try
                    {
                        // AdapterRAM may be null or of a type Convert cannot take, and either way
                        // the row keeps 0. Negative values are clamped to 0 below.
                        adapterRam = Convert.ToInt64(video["AdapterRAM"] ?? 0L);
                    }
                    catch
                    {
                        adapterRam = 0;
                    }

                    if (adapterRam < 0) adapterRam = 0;

                    // Prefer the registry value when there is one: AdapterRAM is a 32-bit field.
                    if (luid is not null &&
                        registryVramByDevice.TryGetValue(luid, out var regVram) &&
                        regVram > 0)
                    {
                        adapterRam = regVram;
                    }
                    else if (adapterRam is >= 4288675840L and <= 4294967296L)
                    {
                        // The 32-bit ceiling sentinel.
                        adapterRam = 0;
                    }

                    // Vendor classification: PCI vendor id first, AdapterCompatibility second
                    // (driver self-description), name keyword third (fallback).
                    var vendor = ClassifyVendor(vendorRaw, name, pnp);
                    var classification = ClassifyClass(vendor, adapterRam, name);

                    // A missing Status defaults to "OK", so only an explicit Error marks the row
                    // as not present.
                    var present = !string.Equals(status, "Error", StringComparison.OrdinalIgnoreCase);

                    // The index counts only rows that got this far, so two adapters with the same
                    // PNP id still get distinct Luids. The hash stays stable across runs, unlike
                    // string.GetHashCode.
                    descriptors.Add(new AdapterDescriptor
                    {
                        Luid = $"wmi_{index}_{StableHash(pnp)}",
                        Name = name,
                        Vendor = vendor,
                        Class = classification,
                        DedicatedVramBytes = adapterRam,
                        TierScore = ComputeTierScore(vendor, classification, adapterRam),
                        // Only "Error" marks an adapter as not present.
                        Present = present,
                        PnpId = pnp,
                    });

                    index++;
                }
            }
        }
        catch (Exception ex)
        {
            s_log.LogInformation("[gpu-enum] WMI Win32_VideoController failed: " + ex.GetType().Name + ": " + ex.Message);

            // Rows gathered before the failure are dropped, so callers get an empty list, never a
            // partial one.
            descriptors.Clear();
        }

        return descriptors;
    }

    /// <summary>Open <c>HKLM\…\Class\{4d36e968-e325-11ce-bfc1-08002be10318}</c>, enumerate all four-digit
    /// subkeys, and return the largest memory size keyed by lower-case VEN_xxxx&amp;DEV_xxxx. The value is
    /// read from <c>HardwareInformation.qwMemorySize</c>. It may be a qword, a dword or a REG_BINARY, so the
    /// read tolerates any width.</summary>
    private static Dictionary<string, long> ReadRegistryVramByDevice()
    {
        var map = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using var parent = Registry.LocalMachine.OpenSubKey(DisplayClassKey);

            if (parent is null) return map;

            foreach (var childName in parent.GetSubKeyNames())
            {
                // Only four-digit numeric subkeys are adapter instances; anything else under the
                // class key is skipped.
                if (childName.Length != 4 || !int.TryParse(childName, out _)) continue;

                using var child = parent.OpenSubKey(childName);

                if (child is null) continue;

                var ram = ReadQwMemorySize(child);

                if (ram <= 0) continue;

                var venDev = ExtractVenDev(child.GetValue("MatchingDeviceId") as string);

                if (venDev is null) continue;

                // Several instances can share one VEN&DEV pair, and the largest size is kept.
                if (!map.TryGetValue(venDev, out var prev) || ram > prev)
                {
                    map[venDev] = ram;
                }
            }
        }
        catch (Exception ex)
        {
            s_log.LogInformation("[gpu-enum] registry VRAM read failed: " + ex.GetType().Name + ": " + ex.Message);
        }

        return map;
    }

    private static long ReadQwMemorySize(RegistryKey key)
    {
        var raw = key.GetValue("HardwareInformation.qwMemorySize");

        // A REG_QWORD arrives as long and a REG_DWORD as int. From binary, the first 8 bytes are
        // read as a 64-bit value. Failing that, the first 4 are read as unsigned, so a size above
        // 2 GB stays positive. Anything else gives 0, which the caller skips.
        return raw switch
        {
            long v => v,

            int v => (uint)v,

            byte[] bytes when bytes.Length >= 8 => BitConverter.ToInt64(bytes, 0),

            byte[] bytes when bytes.Length >= 4 => BitConverter.ToUInt32(bytes, 0),

            _ => 0L,
        };
    }

    /// <summary>Pull VEN_xxxx&amp;DEV_xxxx out of a PNPDeviceID string like
    /// <c>PCI\VEN_10DE&amp;DEV_2D04&amp;SUBSYS_…</c>; lower-cased to match the registry composite.</summary>
    private static string? ExtractVenDev(string? deviceId)
    {
        if (string.IsNullOrEmpty(deviceId)) return null;

        var lower = deviceId.ToLowerInvariant();

        var venStart = lower.IndexOf("ven_", StringComparison.Ordinal);

        var devStart = lower.IndexOf("dev_", StringComparison.Ordinal);

        // Each token is "ven_" or "dev_" plus four characters, eight in all; a token cut short by
        // the end of the string gives null. For example, PCI\VEN_10DE&DEV_2D04&SUBSYS… gives
        // ven_10de&dev_2d04.
        if (venStart < 0 || devStart < 0 || venStart + 8 > lower.Length || devStart + 8 > lower.Length) return null;

        return lower.Substring(venStart, 8) + "&" + lower.Substring(devStart, 8);
    }

    /// <summary>Resolve a vendor string from PCI VendorId (primary), AdapterCompatibility
    /// (the driver's self-reported string), and a name-keyword classifier (fallback).</summary>
    private static string ClassifyVendor(string vendorRaw, string name, string pnp)
    {
        var v = vendorRaw.ToLowerInvariant();

        var nm = name.ToLowerInvariant();

        var pnpLower = pnp.ToLowerInvariant();

        // PCI SIG vendor identity wins.
        if (pnpLower.Contains("ven_10de")) return "nvidia";

        if (pnpLower.Contains("ven_1002") || pnpLower.Contains("ven_1022")) return "amd";

        if (pnpLower.Contains("ven_8086")) return "intel";

        if (pnpLower.Contains("ven_1414")) return "microsoft";

        // AdapterCompatibility fallback when PCI id is not in the VEN_ prefix.
        if (v.Contains("nvidia")) return "nvidia";

        if (v.Contains("amd") || v.Contains("ati") || v.Contains("advanced micro")) return "amd";

        if (v.Contains("intel")) return "intel";

        if (v.Contains("microsoft")) return "microsoft";

        // Last resort: name keyword, for drivers that do not advertise the proper vendor id.
        if (nm.Contains("nvidia") || nm.Contains("geforce") || nm.Contains("quadro") || nm.Contains("rtx")) return "nvidia";

        if (nm.Contains("radeon") || nm.Contains("ryzen")) return "amd";

        if (nm.Contains("uhd") || nm.Contains("iris") || nm.Contains("arc")) return "intel";

        if (nm.Contains("microsoft basic")) return "microsoft";

        return "unknown";
    }

    /// <summary>Vendor first, then name keywords (Intel Arc and AMD encode the discrete signal in names),
    /// then AdapterRam.</summary>
    private static string ClassifyClass(string vendor, long adapterRamBytes, string name)
    {
        // A Microsoft adapter never gets a GPU class, so its score starts from a base of 0.
        if (vendor == "microsoft") return "unknown";

        var nameLower = name.ToLowerInvariant();

        if (vendor == "intel")
        {
            // For Intel the name alone decides; memory size is not looked at.
            if (nameLower.Contains("arc")) return "dgpu";

            return "igpu";
        }

        if (vendor == "nvidia") return "dgpu";

        if (vendor == "amd")
        {
            // Radeon RX / Pro W / Instinct are always discrete; an integrated "Radeon Graphics"
            // usually carries "Graphics" instead of a brand keyword.
            if (nameLower.Contains("rx ") || nameLower.Contains("pro w") || nameLower.Contains("instinct")) return "dgpu";

            if (nameLower.Contains("graphics")) return "igpu";

            // When memory is unknown (0, as after the sentinel), this fallback calls the adapter
            // integrated.
            if (adapterRamBytes < 256L * 1024 * 1024) return "igpu";

            return "dgpu";
        }

        // The same rule applies to any other vendor: below 256 MB, including an unknown 0, counts
        // as integrated.
        if (adapterRamBytes < 256L * 1024 * 1024) return "igpu";

        return "dgpu";
    }

    /// <summary>Dedicated-primary scoring: NVIDIA and AMD dedicated always outrank Intel integrated
    /// regardless of VRAM size. iGPU base 200, dGPU base 1000, unknown 0. Added to that are 10 per GB of
    /// VRAM (at most 64 GB) and a small vendor tiebreak (NVIDIA 3, AMD 2, Intel 1).</summary>
    private static int ComputeTierScore(string vendor, string classification, long adapterRamBytes)
    {
        var basePoints = classification switch { "dgpu" => 1000, "igpu" => 200, _ => 0, };

        // Whole gigabytes, rounded down and capped at 64. An 8 GB NVIDIA dGPU scores 1000 + 80 + 3
        // = 1083. An Intel iGPU with 0 bytes scores 200 + 0 + 1 = 201. The VRAM share tops out at
        // 640, below the 800 gap between the bases, so a dGPU always outranks an iGPU.
        var vramPoints = (int)Math.Min(adapterRamBytes / (1024L * 1024 * 1024), 64L);

        var vendorPoints = vendor switch { "nvidia" => 3, "amd" => 2, "intel" => 1, _ => 0, };

        return basePoints + vramPoints * 10 + vendorPoints;
    }

    /// <summary>
    /// FNV-1a hash of the input as eight hex digits; "x" for an empty input.
    /// </summary>
    private static string StableHash(string input)
    {
        // An empty PNP id gives "x" rather than the bare seed value.
        if (string.IsNullOrEmpty(input)) return "x";

        unchecked
        {
            uint hash = 2166136261;

            foreach (var ch in input)
            {
                // Each UTF-16 char is folded in whole, not byte by byte. Unchecked lets the
                // multiply wrap modulo 2^32.
                hash = (hash ^ ch) * 16777619u;
            }

            return hash.ToString("x8");
        }
    }
}
