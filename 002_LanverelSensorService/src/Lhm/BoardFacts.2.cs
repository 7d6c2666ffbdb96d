using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Lanverel.SensorService.Lhm;

/// <summary>
/// Pure normalization rules for the physical-hardware section of the inventory
/// snapshot: placeholder sentinels, chipset naming, BIOS dates, memory module
/// counts and secure-boot state. Kept free of any OS or LibreHardwareMonitor API
/// calls so the rules are testable on any platform.
/// </summary>
public static class BoardFacts
{
    /// <summary>
    /// OEM placeholder sentinels that are not real firmware values (case-insensitive).
    /// </summary>
    private static readonly HashSet<string> Placeholders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Default string", "To be filled by O.E.M.", "Not Applicable", "Not Specified",
        "None", "N/A", "System Product Name", "System Version",
    };

    // "X"-style revision placeholders: "X", "x", "x.x", "X.xx", "Rev X", "rev.x".
    private static readonly Regex XPlaceholder = new(
        @"^(rev\.?\s*)?x(\.[x0]+)*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Intel chipsets appear in LHM as "(<model>...)" - e.g. "Intel (C225 - SKU 33) LPC Controller".
    private static readonly Regex IntelChipsetInParentheses = new(
        @"\(([A-Z]{1,2}\d{2,3}[A-Z]?)\b[^)]*\)", RegexOptions.CultureInvariant);

    /// <summary>True when a firmware/model/serial string is a vendor sentinel rather than data - either a known placeholder or an "X" revision marker.</summary>
    public static bool IsPlaceholder(string value)
    {
        // Trimming lets padded values such as " N/A " match. The value must not be null.
        var trimmed = value.Trim();
        // The pattern also matches "x.0" and "X.00".
        return Placeholders.Contains(trimmed) || XPlaceholder.IsMatch(trimmed);
    }

    /// <summary>
    /// The firmware revision to report, or <c>null</c> when the raw value is absent
    /// or a sentinel - "X" is worth no more than the field being unknown.
    /// </summary>
    public static string? FirmwareString(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        // The reported value is trimmed.
        return IsPlaceholder(raw) ? null : raw.Trim();
    }

    /// <summary>
    /// The chipset name derived from LHM's LPC/eSPI bus device name
    /// ("Intel (C225 - SKU 33) LPC Controller") as "Intel C225", or <c>null</c> when
    /// no such device name carries one. The naming is LHM's convention, not a primary
    /// register - hence the name: this is not a raw sensor read.
    /// </summary>
    public static string? ChipsetFromDeviceNames(IEnumerable<string> deviceNames)
    {
        foreach (var name in deviceNames)
        {
            if (string.IsNullOrWhiteSpace(name))
                continue;
            var isLpc = name.Contains("LPC", StringComparison.OrdinalIgnoreCase)
                || name.Contains("eSPI", StringComparison.OrdinalIgnoreCase);
            if (!isLpc || !name.StartsWith("Intel", StringComparison.OrdinalIgnoreCase))
                continue;
            // The pattern is case-sensitive: 1–2 uppercase letters then 2–3 digits. The first
            // qualifying device name wins, so input order matters.
            var match = IntelChipsetInParentheses.Match(name);
            if (match.Success)
                return "Intel " + match.Groups[1].Value;
        }
        return null;
    }

    /// <summary>
    /// The WMI BIOS ReleaseDate ("20240115000000.000000+000") or a US "MM/dd/yyyy"
    /// date as an ISO date ("2024-01-15"); <c>null</c> for absent or unparseable values.
    /// </summary>
    public static string? BiosDateIso(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        var trimmed = raw.Trim();

        DateTime date;
        // WMI form: eight date digits, then six time characters (digits or '*'), then a dot.
        // "20240115000000.000000+000" keeps "20240115", giving "2024-01-15". Time and offset are
        // dropped, so no time-zone shift can move the day.
        var digits = Regex.Match(trimmed, @"^(\d{8})[\d*]{6}\.");
        // A string in WMI form with an impossible date such as "20241399…" gives null and is never
        // tried as MM/dd/yyyy.
        var parsed = digits.Success
            ? DateTime.TryParseExact(digits.Groups[1].Value, "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out date)
            : DateTime.TryParseExact(trimmed, "MM/dd/yyyy", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out date);
        return parsed ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// The installed-module count from physical memory array records: the sum of the
    /// used slots of the arrays whose type is 3 and that have at least one used slot.
    /// <c>null</c> when no such array gives a usable value - "not reported" rather
    /// than a fabricated 0.
    /// </summary>
    public static int? MemorySlotCount(IEnumerable<(int? MemoryType, int? UsedSlots)> arrays)
    {
        // Arrays with a null type, or null or zero used slots, are skipped. Two type-3 arrays with
        // 2 slots each give 4; a type-4 array adds nothing.
        var populated = arrays
            .Where(a => a.MemoryType == 3 && a.UsedSlots is > 0)
            .Select(a => a.UsedSlots!.Value)
            .ToArray();
        // LINQ's int Sum is checked, so an overflowing total throws instead of wrapping.
        return populated.Length > 0 ? populated.Sum() : (int?)null;
    }

    /// <summary>
    /// The secure-boot vocabulary ("on", "off", "notReported", "legacyBios") from
    /// the UEFI variable reads. Legacy BIOS has no secure boot by definition, so it
    /// gets its own value rather than the ambiguous "notReported". With the state
    /// key present the value is "on"/"off" per the SecureBoot payload, or
    /// "notReported" when that payload is absent or unexpected.
    /// </summary>
    /// <param name="stateKeyPresent">Whether the UEFI secure-boot state key exists.</param>
    /// <param name="uefiSecureBootEnabled">The SecureBoot variable payload (0/1), or null when absent/unreadable.</param>
    /// <param name="peFirmwareType">The Win32_ComputerSystem PEFirmwareType (1 = BIOS, 2 = UEFI), or null when unknown.</param>
    public static string SecureBootState(bool stateKeyPresent, int? uefiSecureBootEnabled, int? peFirmwareType)
    {
        // Any payload other than 0 or 1 is treated as unreadable.
        if (stateKeyPresent)
            return uefiSecureBootEnabled switch
            {
                1 => "on",
                0 => "off",
                _ => "notReported",
            };
        // Without the state key, only PEFirmwareType 2 (UEFI) gives "notReported"; 1, any other
        // value and null all give "legacyBios".
        return peFirmwareType == 2 ? "notReported" : "legacyBios";
    }
}
