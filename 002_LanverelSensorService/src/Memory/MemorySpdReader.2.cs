using System.Management;
using System.Text.RegularExpressions;

namespace Lanverel.SensorService.Memory;

/// <summary>
/// Reads RAM module identity via WMI Win32_PhysicalMemory and surfaces the
/// <em>rated</em> speed of each module next to the speed WMI reports.
/// The rated speed is decoded from the 4-digit speed in the part number
/// (DDR4-3200, DDR5-5600...) when that is higher than the reported speed.
/// </summary>
internal static class MemorySpdReader
{
    /// <summary>
    /// Construct a snapshot from per-module WMI objects.
    /// </summary>
    public static MemorySpdResult Read()
    {
        try
        {
            var gens = new List<MemorySpdModule>();
            using var searcher = new ManagementObjectSearcher(
                "SELECT DeviceLocator, BankLabel, PartNumber, Manufacturer, " +
                "Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType " +
                "FROM Win32_PhysicalMemory");
            using var coll = searcher.Get();

            foreach (ManagementObject row in coll)
            {
                // Each row is disposed as soon as it has been read, because every ManagementObject
                // holds a COM object.
                using (row)
                {
                    string? partNumber = CleanString(row["PartNumber"]);
                    // Capacity is in bytes and is floored to MiB, so 17179869184 becomes 16384. A
                    // zero or unparsable value stays null.
                    ulong? capacityMb = TryUlong(row["Capacity"], out var cb)
                        && cb > 0 ? cb / (1024UL * 1024UL) : null;

                    // A zero speed is treated as not reported, so it never wins a maximum. The
                    // module's running speed is ConfiguredClockSpeed, while Speed only feeds the
                    // rated value.
                    uint? configured = TryUint(row["ConfiguredClockSpeed"], out var cc)
                        && cc > 0 ? cc : null;
                    uint? running    = TryUint(row["Speed"], out var sp)
                        && sp > 0 ? sp : null;
                    uint? ratedFromPart = ParseRatedFromPartNumber(partNumber);

                    // Pick most-credible rated number:
                    //   1. Part-number decoded value when it is higher than the
                    //      reported speed (DDR4-3200 vs reported 2133).
                    //   2. Fallback: Win32_PhysicalMemory.Speed.
                    uint? rated = MaxNullable(ratedFromPart, running);
                    // The source is "partNumber" only when the decoded value is strictly higher
                    // than Speed. On a tie, such as 3200 against 3200, it is "smbios", which
                    // matches the MaxNullable result.
                    string? ratedSource = ratedFromPart.HasValue && (!running.HasValue || ratedFromPart.Value > running.Value)
                        ? "partNumber"
                        : (running.HasValue ? "smbios" : null);

                    uint smbios = TryUint(row["SMBIOSMemoryType"], out var st) ? st : 0;
                    string? gen = DdrGeneration(smbios);

                    gens.Add(new MemorySpdModule(
                        ChannelLabel:   CleanString(row["DeviceLocator"]),
                        BankLabel:      CleanString(row["BankLabel"]),
                        PartNumber:     partNumber,
                        Manufacturer:   CleanString(row["Manufacturer"]),
                        CapacityMb:     capacityMb,
                        RatedSpeedMhz:  rated,
                        RatedSpeedSource: ratedSource,
                        RunningSpeedMhz: configured,
                        Generation:     gen));
                }
            }

            // An empty query result is reported as a failure rather than as a successful snapshot
            // with zero modules.
            if (gens.Count == 0)
                return new MemorySpdResult(false, "no_memory_modules_reported", 0, 0,
                    null, null, null, null, Array.Empty<MemorySpdModule>());

            uint? aggRunning = MaxOrNull(gens.Select(m => m.RunningSpeedMhz));
            uint? aggRated = MaxOrNull(gens.Select(m => m.RatedSpeedMhz));
            // When several modules share the highest rated speed, the first of them in WMI order
            // supplies the aggregate source.
            string? aggSource = aggRated.HasValue
                ? gens.FirstOrDefault(m => m.RatedSpeedMhz == aggRated)?.RatedSpeedSource
                : null;
            // The machine generation comes from the first module whose SMBIOS type maps to a known
            // DDR name, and mixed kits are not compared.
            string? aggGeneration = gens.Select(m => m.Generation).FirstOrDefault(g => !string.IsNullOrEmpty(g));
            int channels = gens.Select(m => m.ChannelLabel)
                .Where(c => !string.IsNullOrEmpty(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            // If no module reports a DeviceLocator, each module is counted as its own channel.
            if (channels == 0) channels = gens.Count;

            return new MemorySpdResult(true, null, gens.Count, channels,
                aggRunning, aggRated, aggSource, aggGeneration, gens.ToArray());
        }
        catch (Exception ex)
        {
            // Any exception, including a missing WMI class or a denied query, becomes a failure
            // result tagged with the exception type, so the caller never sees a throw.
            return new MemorySpdResult(false, "wmi_error:" + ex.GetType().Name, 0, 0,
                null, null, null, null, Array.Empty<MemorySpdModule>());
        }
    }

    private static uint? MaxOrNull(IEnumerable<uint?> values)
    {
        uint? best = null;
        foreach (var v in values)
            if (v.HasValue && (!best.HasValue || v.Value > best.Value)) best = v.Value;
        return best;
    }

    private static uint? MaxNullable(uint? a, uint? b)
    {
        // A missing value never hides a present one, and the result is null only when both are
        // null.
        if (!a.HasValue) return b;
        if (!b.HasValue) return a;
        return Math.Max(a.Value, b.Value);
    }

    /// <summary>
    /// Extract rated speed in MT/s from Win32_PhysicalMemory.PartNumber.
    /// Known formats: `DDR4-3200`, `DDR5-5600`, `2933MHz`, `SK24D42133`, etc.
    /// We only need to find a 4-digit DDR speed inside a 1600-8400 range;
    /// anything else returns null.
    /// </summary>
    internal static uint? ParseRatedFromPartNumber(string? partNumber)
    {
        if (string.IsNullOrEmpty(partNumber)) return null;
        // Take the first plausible 4-digit DDR speed.
        foreach (Match m in Regex.Matches(partNumber, @"\d{4}(?!\d)"))
        {
            // The first 4-digit run from 1600 to 8400 wins, and later runs are ignored. For
            // example, "DDR4-3200" gives 3200 and "2933MHz" gives 2933. Digit runs are taken left
            // to right, and only the last four digits of each run are considered.
            if (uint.TryParse(m.Value, out uint v) && v >= 1600 && v <= 8400)
                return v;
        }
        return null;
    }

    private static string? CleanString(object? value)
    {
        string? s = value as string;
        return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }

    private static bool TryUint(object? value, out uint result)
    {
        result = 0;
        // Parsing goes through ToString because WMI hands back boxed integers of differing widths.
        return value != null && uint.TryParse(value.ToString(), out result);
    }

    private static bool TryUlong(object? value, out ulong result)
    {
        result = 0;
        return value != null && ulong.TryParse(value.ToString(), out result);
    }

    private static string? DdrGeneration(uint smbiosType)
    {
        // Win32_PhysicalMemory.SMBIOSMemoryType (DMTF): 18=DDR, 19=DDR2, 24=DDR3, 26=DDR4, 34/35=DDR5.
        return smbiosType switch
        {
            18 => "DDR",
            19 => "DDR2",
            24 => "DDR3",
            26 => "DDR4",
            34 or 35 => "DDR5",
            _  => null
        };
    }
}
