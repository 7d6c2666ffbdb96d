/*
 * Finds the folders where the installer placed the product's installed versions by reading the
 * Windows registry. Read packs the upgrade code as it appears under UpgradeCodes and lists the
 * packed product codes recorded there. It unpacks each one into a braced GUID and reads
 * InstallLocation from that version's Uninstall entry. Squish and Unsquish apply the same digit
 * reordering in opposite directions.
 */
using Microsoft.Win32;

namespace Lanverel.SensorService.Security;

/// <summary>
/// The locations the product's own installer has recorded for its installed versions: read back from Windows'
/// UpgradeCodes registration and each version's Uninstall entry rather than taken on faith from a path shape.
/// </summary>
internal static class UpdatedFolders
{
    private const string UpgradeCodes = @"SOFTWARE\Classes\Installer\UpgradeCodes\";
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

    /// <returns>The installed versions' locations, with trailing separators removed; empty when there are none.</returns>
    internal static IReadOnlyList<string> Read(string upgradeCode, Action<string> say)
    {
        var folders = new List<string>();
        // An upgrade code that is not a GUID yields an empty list without touching the registry.
        var squished = Squish(upgradeCode);
        if (squished is null)
        {
            return folders;
        }
        try
        {
            // The 64-bit view is read regardless of the process's own bitness.
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var product = machine.OpenSubKey(UpgradeCodes + squished);
            if (product is null)
            {
                return folders;
            }
            // Each value name under the upgrade code's key is one version's packed product code.
            foreach (var squishedCode in product.GetValueNames())
            {
                var code = Unsquish(squishedCode);
                if (code is null)
                {
                    continue;
                }
                // A version with no Uninstall entry, or with a blank InstallLocation, is skipped.
                using var version = machine.OpenSubKey(Uninstall + code);
                if (version?.GetValue("InstallLocation") is not string location || string.IsNullOrWhiteSpace(location))
                {
                    continue;
                }
                try
                {
                    // For example, "C:\Program Files\Lanverel\" is stored as "C:\Program
                    // Files\Lanverel".
                    folders.Add(Path.TrimEndingDirectorySeparator(Path.GetFullPath(location.Trim())));
                }
                catch
                {
                    // A location that cannot be a path names no folder, and so protects none either.
                }
            }
        }
        catch (Exception ex)
        {
            // Folders gathered before the error are still returned, so the list may be partial.
            say("the Apps entries could not be read (" + ex.Message + "); no folder counts as an installed version's.");
        }
        return folders;
    }

    // A guid as it is written under UpgradeCodes: its first three groups of hex digits reversed, the rest with each pair swapped.
    private static readonly int[] Order = { 7, 6, 5, 4, 3, 2, 1, 0, 11, 10, 9, 8, 15, 14, 13, 12, 17, 16, 19, 18, 21, 20, 23, 22, 25, 24, 27, 26, 29, 28, 31, 30 };

    /// <summary>
    /// For example, "12345678-9ABC-DEF0-1234-56789ABCDEF0" becomes
    /// "87654321CBA90FED21436587A9CBED0F". Each output position j takes hex[Order[j]].
    /// </summary>
    internal static string? Squish(string? guid)
    {
        if (guid is null || !Guid.TryParse(guid.Trim(), out var value))
        {
            return null;
        }
        var hex = value.ToString("N").ToUpperInvariant();
        return new string(Order.Select(i => hex[i]).ToArray());
    }

    internal static string? Unsquish(string? packed)
    {
        // Anything other than 32 hex digits, in either case, is not a packed code.
        if (packed is null || packed.Length != 32 || !packed.All(Uri.IsHexDigit))
        {
            return null;
        }
        var hex = new char[32];
        for (var i = 0; i < 32; i++)
        {
            // Each position in Order only reverses a group or swaps a pair, so this writes the
            // digits back to where Squish took them from.
            hex[Order[i]] = packed[i];
        }
        // The result is upper case, in dashed form, inside braces, which is the form used for the
        // Uninstall subkey names read above.
        return "{" + Guid.ParseExact(new string(hex), "N").ToString("D").ToUpperInvariant() + "}";
    }
}
