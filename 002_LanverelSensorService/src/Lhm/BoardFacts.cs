/*
 * Turns raw board-inventory readings into reportable values, returning null for anything absent or
 * unusable. Each method stands alone and shares only the readonly pattern and lookup tables, so
 * calls need no order. FirmwareString screens text through IsPlaceholder. The chipset comes either
 * from Intel bridge device names or from AMD USB controller ids. Separate methods convert BIOS
 * dates to ISO form, sum memory sockets and map the Secure Boot inputs to fixed labels.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Lanverel.SensorService.Lhm;

/// <summary>Pure helpers joining the OEM board inventory fields (WMI + SMBIOS + registry).</summary>
public static class BoardFacts
{
    /// <summary>
    /// Exact whole-string matches, ignoring case only, so callers must trim first, as IsPlaceholder
    /// does.
    /// </summary>
    private static readonly HashSet<string> Placeholders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Default string",
        "To be filled by O.E.M.",
        "Not Applicable",
        "Not Specified",
        "None",
        "N/A",
        "System Product Name",
        "System Version",
    };

    // OEM placeholder values such as "X.X", "X.X.X.X", or "Rev X.X" are filler, not a real
    // firmware version. The dot between X groups is mandatory so a genuine version like "X2"
    // is not swallowed.
    private static readonly Regex XPlaceholder = new(
        @"^(rev\.?\s*)?x(\.[x0]+)*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Chipset SKU off the Intel PCI LPC/eSPI bridge device name, e.g.
    // "Intel(R) 300 Series Chipset LPC/eSPI Controller (Q370) - A309" -> "Q370". The SKU is the
    // alphanumeric (B365, Z390, H410...) right after the paren; the trailing dash-revision is not.
    private static readonly Regex IntelChipsetInParentheses = new(
        @"\(([A-Z]{1,2}\d{2,3}[A-Z]?)\b[^)]*\)",
        RegexOptions.CultureInvariant);

    // AMD USB host controller PCI device ids -> chipset series label.
    private static readonly Dictionary<string, string> AmdSeriesByUsbControllerId =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["43EE"] = "AMD 500 Series",
            ["43FC"] = "AMD 800 Series",
        };

    /// <summary>
    /// Captures the four hex digits after DEV_ so they can be looked up in
    /// AmdSeriesByUsbControllerId; the anchor requires the id to begin with the PCI prefix.
    /// </summary>
    private static readonly Regex AmdPciDevice = new(
        @"^PCI\\VEN_1022&DEV_([0-9A-F]{4})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Firmware/board strings are full of OEM placeholders: "Default string",
    /// "To be filled by O.E.M." and the "X.X" / "X.X.X.X" filler used for version fields.
    /// All read as absent rather than as values.
    /// </summary>
    public static bool IsPlaceholder(string value)
    {
        // Requires a non-null value, since Trim is called on it directly. Padding such as " None "
        // must be removed before the exact set lookup.
        var trimmed = value.Trim();
        // For example, "rev. x.0" and "x.x.0" match the pattern, while "1.0" does not, because the
        // text must start with x.
        return Placeholders.Contains(trimmed) || XPlaceholder.IsMatch(trimmed);
    }

    /// <summary>Firmware version string, null when absent or a known placeholder.</summary>
    public static string? FirmwareString(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // IsPlaceholder trims internally, but the returned value is trimmed separately so callers
        // get it without padding.
        return IsPlaceholder(raw) ? null : raw.Trim();
    }

    /// <summary>
    /// Chipset SKU off the Intel PCI LPC/eSPI bridge, e.g. "Intel Q370", taken from the
    /// parentheses in the device name.
    /// </summary>
    public static string? ChipsetFromDeviceNames(IEnumerable<string> deviceNames)
    {
        foreach (var name in deviceNames)
        {
            // Skips any name that is not an Intel device mentioning LPC or eSPI, so other
            // controllers with parenthesised codes are never parsed.
            if (string.IsNullOrWhiteSpace(name)
                || !(name.Contains("LPC", StringComparison.OrdinalIgnoreCase)
                     || name.Contains("eSPI", StringComparison.OrdinalIgnoreCase))
                || !name.StartsWith("Intel", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The pattern is case-sensitive, so only uppercase SKUs match. For example, "(B365
            // PCH)" yields B365, because the word boundary allows trailing text inside the
            // parentheses.
            var match = IntelChipsetInParentheses.Match(name);
            if (match.Success)
            {
                // The first matching name wins, so the input order decides the result when several
                // bridges qualify.
                return "Intel " + match.Groups[1].Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Chipset series for AMD boards, mapped from known USB host-controller PCI device ids.
    /// Null when none is found or the matched controllers disagree.
    /// </summary>
    public static string? AmdChipsetSeriesFromDeviceIds(IEnumerable<string> deviceIds)
    {
        string? series = null;
        foreach (var deviceId in deviceIds)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                continue;
            }

            var match = AmdPciDevice.Match(deviceId.Trim());
            // Ids that are not in the table are ignored rather than treated as conflicts.
            if (!match.Success || !AmdSeriesByUsbControllerId.TryGetValue(match.Groups[1].Value, out var mapped))
            {
                continue;
            }

            // Repeated controllers of the same series are accepted. Two ids ending 43EE give "AMD
            // 500 Series", but 43EE followed by 43FC returns null straight away.
            if (series is not null && series != mapped)
            {
                return null;
            }

            series = mapped;
        }

        return series;
    }

    /// <summary>
    /// Win32_BIOS.ReleaseDate is a CIM datetime ("20150503000000.000000+000"). Returns ISO
    /// yyyy-MM-dd, accepting both the CIM form and a bare MM/dd/yyyy, null when unparseable.
    /// </summary>
    public static string? BiosDateIso(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var trimmed = raw.Trim();
        // The six time characters may be digits or asterisks, so "20150503******.******+***" still
        // yields its date part.
        var cim = System.Text.RegularExpressions.Regex.Match(trimmed, @"^(\d{8})[\d*]{6}\.");
        // Both branches write to cimDate, so one formatting step serves either input form. For
        // example, "05/03/2015" fails the CIM pattern, parses as month/day/year and becomes
        // "2015-05-03".
        var parsed = cim.Success
            ? DateTime.TryParseExact(
                cim.Groups[1].Value,
                "yyyyMMdd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var cimDate)
            : DateTime.TryParseExact(
                trimmed,
                "MM/dd/yyyy",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out cimDate);

        return parsed ? cimDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// SMBIOS DIMM slot count: the sum of type 16 "maximum socketed modules" over the memory
    /// arrays located on the system board (location 0x03) that report a positive count.
    /// Null when nothing usable was reported. Takes (location, maximumSockets) pairs.
    /// </summary>
    public static int? MemorySlotCount(IEnumerable<(int? Location, int? MaximumSockets)> arrays)
    {
        var fromArrays = arrays
            .Where(a => a.Location == 0x03 && a.MaximumSockets is > 0)
            .Select(a => a.MaximumSockets!.Value)
            .ToArray();

        // Returns null instead of 0 when nothing qualifies, so "unknown" stays distinct from zero.
        // For example, the pairs (3,4), (3,4), (3,null) and (1,8) sum to 8.
        return fromArrays.Length > 0 ? fromArrays.Sum() : null;
    }

    /// <summary>
    /// Secure Boot state. When the state key is present, <paramref name="uefiSecureBootEnabled"/>
    /// answers by itself: 0 is "off", 1 is "on", anything else "notReported". Without the key,
    /// a PE firmware type of 2 (UEFI) gives "notReported"; any other or missing type reads as
    /// "legacyBios".
    /// </summary>
    public static string SecureBootState(bool stateKeyPresent, int? uefiSecureBootEnabled, int? peFirmwareType)
    {
        if (stateKeyPresent)
        {
            // A null uefiSecureBootEnabled also falls to the discard arm, so a present key without
            // a readable value gives "notReported".
            return uefiSecureBootEnabled switch
            {
                0 => "off",
                1 => "on",
                _ => "notReported",
            };
        }

        return peFirmwareType == 2 ? "notReported" : "legacyBios";
    }
}
