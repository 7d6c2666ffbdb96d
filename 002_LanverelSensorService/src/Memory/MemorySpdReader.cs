/*
 * Queries WMI's Win32_PhysicalMemory once and turns each row into a module record with trimmed
 * strings, a size, a running speed, a rated speed with its source, and a DDR generation name.
 * ChooseRated picks the rated speed from the SMBIOS Speed value and a value that
 * ParseRatedFromPartNumber finds by trying fixed prefix patterns before a four-digit scan. Read
 * then folds all modules into one result with maximum speeds, a generation and a channel count,
 * and returns a failed result on any exception instead of throwing.
 */
using System.Management;
using System.Text.RegularExpressions;

namespace Lanverel.SensorService.Memory;

internal static class MemorySpdReader
{
    /// <summary>
    /// The first three patterns each capture two digits that FromHundreds scales by a hundred; the
    /// (?!\d) lookahead makes a pattern fail when a third digit follows.
    /// </summary>
    private static readonly Regex KingstonGeneration = new(@"^(?:KF|HX|KCP)[345](\d{2})(?!\d)", RegexOptions.CultureInvariant);
    private static readonly Regex KingstonValue = new(@"^K(?:VR|SM)(\d{2})(?!\d)", RegexOptions.CultureInvariant);
    private static readonly Regex CrucialRate = new(@"^(?:CT|CP|BL)(?:\d+K)?\d+G(\d{2})(?!\d)", RegexOptions.CultureInvariant);
    /// <summary>
    /// This pattern captures nothing and only marks a prefixed family, and a match here without a
    /// rate stops the four-digit fallback.
    /// </summary>
    private static readonly Regex CrucialShape = new(@"^(?:CT|CP|BLS?|BLE|BLT|BLM)\d", RegexOptions.CultureInvariant);

    public static MemorySpdResult Read()
    {
        try
        {
            var modules = new List<MemorySpdModule>();
            using var searcher = new ManagementObjectSearcher("SELECT DeviceLocator, BankLabel, PartNumber, Manufacturer, Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType FROM Win32_PhysicalMemory");
            using var results = searcher.Get();

            foreach (ManagementObject item in results)
            {
                using (item)
                {
                    var partNumber = CleanString(item["PartNumber"]);
                    // Capacity is in bytes, so dividing by 1048576 stores mebibytes despite the
                    // variable name, e.g. 8589934592 becomes 8192; a zero or unparsable value
                    // becomes null.
                    ulong? capacityBytes = TryUlong(item["Capacity"], out var capacity) && capacity > 0 ? capacity / 1048576UL : null;
                    // Zero counts as unknown for both speeds, so the maximum and the comparisons
                    // later only see real values.
                    uint? runningSpeed = TryUint(item["ConfiguredClockSpeed"], out var configured) && configured > 0 ? configured : null;
                    uint? smbiosSpeed = TryUint(item["Speed"], out var smbios) && smbios > 0 ? smbios : null;
                    var (ratedSpeed, ratedSpeedSource) = ChooseRated(smbiosSpeed, ParseRatedFromPartNumber(partNumber), runningSpeed);
                    var generation = DdrGeneration(TryUint(item["SMBIOSMemoryType"], out var type) ? type : 0);

                    modules.Add(new MemorySpdModule(
                        CleanString(item["DeviceLocator"]),
                        CleanString(item["BankLabel"]),
                        partNumber,
                        CleanString(item["Manufacturer"]),
                        capacityBytes,
                        ratedSpeed,
                        ratedSpeedSource,
                        runningSpeed,
                        generation));
                }
            }

            // An empty query result is reported as a failure with zero counts, not as a success
            // with an empty list.
            if (modules.Count == 0)
            {
                return new MemorySpdResult(false, "no_memory_modules_reported", 0, 0, null, null, null, null, Array.Empty<MemorySpdModule>());
            }

            uint? runningAgg = MaxOrNull(modules.Select(m => m.RunningSpeedMhz));
            uint? ratedAgg = MaxOrNull(modules.Select(m => m.RatedSpeedMhz));
            // When several modules share the top rated speed, the source of the first one in query
            // order is reported.
            var ratedSource = ratedAgg is null ? null : modules.FirstOrDefault(m => m.RatedSpeedMhz == ratedAgg)?.RatedSpeedSource;
            var generationAgg = modules.Select(m => m.Generation).FirstOrDefault(g => !string.IsNullOrEmpty(g));
            // Counts distinct non-empty channel labels ignoring case, so "BANK 0" and "bank 0"
            // count once; if no module has a label, each module counts as its own channel.
            var uniqueChannels = modules.Select(m => m.ChannelLabel).Where(c => !string.IsNullOrEmpty(c)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            if (uniqueChannels == 0)
            {
                uniqueChannels = modules.Count;
            }

            return new MemorySpdResult(
                true,
                null,
                modules.Count,
                uniqueChannels,
                runningAgg,
                ratedAgg,
                ratedSource,
                generationAgg,
                modules.ToArray());
        }
        catch (Exception ex)
        {
            return new MemorySpdResult(false, $"wmi_error:{ex.GetType().Name}", 0, 0, null, null, null, null, Array.Empty<MemorySpdModule>());
        }
    }

    private static uint? MaxOrNull(IEnumerable<uint?> values)
    {
        uint? best = null;
        foreach (var value in values)
        {
            if (value is null)
            {
                continue;
            }

            var raw = value.Value;
            if (best is null || raw > best.Value)
            {
                best = raw;
            }
        }

        return best;
    }

    private static uint? MaxNullable(uint? a, uint? b)
    {
        if (a is null)
        {
            return b;
        }

        if (b is null)
        {
            return a;
        }

        return Math.Max(a.Value, b.Value);
    }

    /// <summary>
    /// Part number wins if it is at least the SMBIOS value; otherwise SMBIOS is used if it differs
    /// from running (a null running always differs); otherwise a lower part-number value is used.
    /// E.g. SMBIOS 3200, running 3200, part 3600 gives 3600 from partNumber; SMBIOS 3200, running
    /// 2666, no part gives 3200 from smbios; SMBIOS 2666 equal to running, no part gives null.
    /// </summary>
    internal static (uint? Speed, string? Source) ChooseRated(uint? smbiosSpeed, uint? partNumberRated, uint? running)
    {
        if (partNumberRated is not null && (smbiosSpeed is null || partNumberRated.Value >= smbiosSpeed.Value))
        {
            return (partNumberRated.Value, "partNumber");
        }

        if (smbiosSpeed is not null && smbiosSpeed.Value != running)
        {
            return (smbiosSpeed.Value, "smbios");
        }

        if (partNumberRated is not null)
        {
            return (partNumberRated.Value, "partNumber");
        }

        return (null, null);
    }

    internal static uint? ParseRatedFromPartNumber(string? partNumber)
    {
        if (string.IsNullOrEmpty(partNumber))
        {
            return null;
        }

        // A prefix-family match that yields no valid rate still counts as encoded, so null is
        // returned and the loose scan is skipped.
        var (encoded, hasEncoded) = ParseEncodedRated(partNumber);
        if (hasEncoded)
        {
            return encoded;
        }

        // Takes the first non-overlapping four-digit run between 1600 and 8400; in "12800" only
        // "1280" is tested, and it is rejected.
        foreach (Match match in Regex.Matches(partNumber, @"\d{4}"))
        {
            if (uint.TryParse(match.Value, out var value) && value is >= 1600 and <= 8400)
            {
                return value;
            }
        }

        return null;
    }

    private static (uint? Rated, bool HasEncoded) ParseEncodedRated(string partNumber)
    {
        var upper = partNumber.ToUpperInvariant();

        foreach (Regex pattern in new[] { KingstonGeneration, KingstonValue, CrucialRate })
        {
            var match = pattern.Match(upper);
            if (match.Success)
            {
                var hundreds = FromHundreds(match.Groups[1].Value);
                return (hundreds, true);
            }
        }

        return (null, CrucialShape.IsMatch(upper));
    }

    private static uint? FromHundreds(string twoDigits)
    {
        if (!uint.TryParse(twoDigits, out var hundreds))
        {
            return null;
        }

        // A few codes map to non-round speeds, so 26 gives 2666 while 32 gives 3200 by the
        // default; results outside 1600 to 8800 become null.
        var raw = hundreds switch
        {
            13 => 1333u,
            18 => 1866u,
            21 => 2133u,
            26 => 2666u,
            29 => 2933u,
            _ => hundreds * 100u,
        };

        return raw is < 1600u or > 8800u ? null : raw;
    }

    private static string? CleanString(object? value)
    {
        var text = value as string;
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    private static bool TryUint(object? value, out uint result)
    {
        result = 0;
        return value is not null && uint.TryParse(value.ToString(), out result);
    }

    private static bool TryUlong(object? value, out ulong result)
    {
        result = 0;
        return value is not null && ulong.TryParse(value.ToString(), out result);
    }

    private static string? DdrGeneration(uint smbiosType) => smbiosType switch
    {
        18 => "DDR",
        19 => "DDR2",
        24 => "DDR3",
        26 => "DDR4",
        34 => "DDR5",
        35 => "DDR5",
        _ => null,
    };
}
