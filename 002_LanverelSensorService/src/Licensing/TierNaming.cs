/*
 * Names the product's shortcuts, its Apps entry icon and the arrival record after the tier the
 * licence gives: Clarity without a licence, Control or Clutch with one. Start applies the current
 * licence and follows every change of it. The statics are the pieces the installer verbs share:
 * where the product is installed, which shortcut folders and shortcuts are its own, and how its
 * registry values are taken out at uninstall.
 */
using Lanverel.SensorService.Uninstall;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Lanverel.SensorService.Licensing;

/// <summary>Keeps the shortcuts, the Apps entry icon and the arrival record named after the licensed tier.</summary>
internal sealed class TierNaming
{
    /// <summary>The monitor every tier shortcut starts.</summary>
    internal const string MonitorExe = "lanverel.exe";

    private const string Publisher = "Jaltalia Technologies";
    private const string ProductName = "Lanverel";

    private readonly LicenseGate _gate;
    private readonly ILogger<TierNaming> _logger;
    private readonly object _lock = new();
    private string? _named;

    public TierNaming(LicenseGate gate, ILogger<TierNaming> logger)
    {
        _gate = gate;
        _logger = logger;
    }

    /// <summary>Names everything after the current licence, and again whenever it changes.</summary>
    public void Start()
    {
        // Changed is raised on an evaluation thread that must not block, so the work runs apart.
        _gate.Changed += snapshot => Task.Run(() => Name(snapshot));
        Task.Run(() => Name(_gate.Current));
    }

    /// <summary>The tier shortcut's name for a licence.</summary>
    internal static string TierShortcut(LicenseSnapshot snapshot) =>
        snapshot.ControlLicensed ? UninstallTierShortcuts.ShortcutNames[1]
        : snapshot.ClutchLicensed ? UninstallTierShortcuts.ShortcutNames[2]
        : UninstallTierShortcuts.ShortcutNames[0];

    private void Name(LicenseSnapshot snapshot)
    {
        var tier = TierShortcut(snapshot);
        lock (_lock)
        {
            if (tier == _named) return;
            try
            {
                var installDir = FindInstallDir(MachineUninstallLocation(), AppContext.BaseDirectory, File.Exists);
                var monitor = installDir is null ? null : Path.Combine(installDir, MonitorExe);
                foreach (var dir in DefaultShortcutDirs())
                {
                    var to = Path.Combine(dir, tier);
                    foreach (var name in UninstallTierShortcuts.ShortcutNames.Where(n => n != tier))
                    {
                        var from = Path.Combine(dir, name);
                        // Only this installation's shortcut is renamed, and never over another.
                        if (!File.Exists(from) || File.Exists(to)) continue;
                        if (monitor != null && File.Exists(monitor) && !TargetsMonitor(from, monitor)) continue;
                        File.Move(from, to);
                        _logger.LogInformation("tier shortcut {From} renamed to {To}", from, to);
                    }
                }
                var label = Path.GetFileNameWithoutExtension(tier);
                using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                if (!snapshot.ControlLicensed && !snapshot.ClutchLicensed)
                {
                    _named = tier;
                    return;
                }
                // The arrival record says which paid tier arrived, and when.
                using (var arrival = hive.CreateSubKey(UninstallTierShortcuts.ArrivalKeyPath, writable: true))
                {
                    if (arrival.GetValue("Arrival") as string != label)
                    {
                        arrival.SetValue("Arrival", label, RegistryValueKind.String);
                        arrival.SetValue("ArrivalStamp", DateTimeOffset.UtcNow.ToString("o"), RegistryValueKind.String);
                    }
                }
                if (installDir != null)
                {
                    foreach (var sub in OwnAppsEntries(hive, UninstallTierShortcuts.UninstallRoot, null))
                    {
                        using var entry = hive.OpenSubKey(UninstallTierShortcuts.UninstallRoot + "\\" + sub, writable: true);
                        entry?.SetValue("DisplayIcon",
                            $"{Path.Combine(installDir, MonitorExe)},{UninstallTierShortcuts.ShortcutNames.ToList().IndexOf(tier)}",
                            RegistryValueKind.String);
                    }
                }
                _named = tier;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "tier naming for {Tier} failed; tried again on the next licence change", tier);
            }
        }
    }

    /// <summary>The first braced GUID among the arguments: the product code the installer passes.</summary>
    internal static string? ProductCodeArgument(string[] args) =>
        args.FirstOrDefault(a => a.Length == 38 && a[0] == '{' && Guid.TryParseExact(a, "B", out _));

    /// <summary>Runs msi-remove-tier-shortcuts: removes the shortcuts, the arrival record and the Apps entry icon in place.</summary>
    internal static void RemoveTierShortcuts(TextWriter log, string? productCode = null)
    {
        var installDir = FindInstallDir(MachineUninstallLocation(), AppContext.BaseDirectory, File.Exists);
        using (var hive = UninstallTierShortcuts.OpenMachineHive(log))
        {
            UninstallTierShortcuts.StageHeld(null, installDir, DefaultShortcutDirs(), hive,
                UninstallTierShortcuts.ArrivalKeyPath, UninstallTierShortcuts.UninstallRoot, productCode, log);
        }
    }

    /// <summary>
    /// The install folder: the registered location when the monitor is there, else the service's own
    /// folder or the one above it when the monitor is there; null when the monitor is found nowhere.
    /// </summary>
    internal static string? FindInstallDir(string? uninstallLocation, string baseDir, Func<string, bool> exists)
    {
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(uninstallLocation)) candidates.Add(uninstallLocation.Trim().Trim('"'));
        var own = Path.TrimEndingDirectorySeparator(baseDir);
        candidates.Add(own);
        if (Path.GetDirectoryName(own) is { Length: > 0 } parent) candidates.Add(parent);
        return candidates
            .Select(Path.TrimEndingDirectorySeparator)
            .FirstOrDefault(dir => exists(Path.Combine(dir, MonitorExe)));
    }

    /// <summary>The InstallLocation of this product's Apps entry on this machine, or null.</summary>
    internal static string? MachineUninstallLocation()
    {
        try
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            foreach (var sub in OwnAppsEntries(hive, UninstallTierShortcuts.UninstallRoot, null))
            {
                using var entry = hive.OpenSubKey(UninstallTierShortcuts.UninstallRoot + "\\" + sub);
                if (entry?.GetValue("InstallLocation") is string location && !string.IsNullOrWhiteSpace(location))
                    return location;
            }
        }
        catch
        {
            // No registry, no recorded location: the service's own folder is asked instead.
        }
        return null;
    }

    /// <summary>The machine-wide folders the installer puts shortcuts in: the Start menu's programs and the desktop.</summary>
    internal static IReadOnlyList<string> DefaultShortcutDirs() =>
        new[] { Environment.SpecialFolder.CommonPrograms, Environment.SpecialFolder.CommonDesktopDirectory }
            .Select(Security.InstallFolderLock.KnownFolder)
            // A folder the machine does not have is left out, never read as the current directory.
            .Where(d => d.Length > 0)
            .ToList();

    /// <summary>Whether a shortcut starts the given monitor executable.</summary>
    internal static bool TargetsMonitor(string lnk, string exe)
    {
        var target = OperatingSystem.IsWindows() ? ShellTarget(lnk) : Lanverel.StandIn.ShellFolders.ShortcutTarget(lnk);
        return target is not null
            && string.Equals(Path.GetFullPath(target), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A shortcut's target as the Windows shell reads it.</summary>
    private static string? ShellTarget(string lnk)
    {
        var shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        dynamic link = ((dynamic)shell).CreateShortcut(lnk);
        return link.TargetPath as string is { Length: > 0 } path ? path : null;
    }

    /// <summary>
    /// Takes DisplayIcon off this product's Apps entries (the one of the product code, or every one
    /// of this product when none is given), handing each to <paramref name="stage"/> first; a value
    /// the stage did not keep is deleted all the same.
    /// </summary>
    internal static void RemoveAppsEntryIcon(RegistryKey hive, string root, TextWriter log, string tag,
        Func<string, string, bool>? stage, string? productCode)
    {
        try
        {
            foreach (var sub in OwnAppsEntries(hive, root, productCode))
            {
                using var entry = hive.OpenSubKey(root + "\\" + sub, writable: true);
                if (entry?.GetValue("DisplayIcon") is not string icon) continue;
                if (stage != null && !stage(sub, icon))
                    log.WriteLine($"{tag}: Apps entry {sub}: DisplayIcon could not be moved aside; deleting it in place.");
                entry.DeleteValue("DisplayIcon", throwOnMissingValue: false);
                log.WriteLine($"{tag}: Apps entry {sub}: DisplayIcon removed");
            }
        }
        catch (Exception ex)
        {
            log.WriteLine($"{tag}: Apps entry icon: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>Deletes this product's Apps entry when nothing is left in it.</summary>
    internal static void RemoveEmptyAppsEntry(RegistryKey hive, string root, string productCode, TextWriter log, string tag)
    {
        try
        {
            var path = root + "\\" + productCode;
            using (var entry = hive.OpenSubKey(path))
            {
                if (entry == null) return;
                if (entry.ValueCount > 0 || entry.SubKeyCount > 0)
                {
                    log.WriteLine($"{tag}: Apps entry {productCode} still holds values; left.");
                    return;
                }
            }
            hive.DeleteSubKey(path, throwOnMissingSubKey: false);
            log.WriteLine($"{tag}: removed the empty Apps entry {productCode}");
        }
        catch (Exception ex)
        {
            log.WriteLine($"{tag}: Apps entry {productCode}: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>Deletes the key above <paramref name="keyPath"/> when it holds nothing.</summary>
    internal static void RemoveParentKeyIfEmpty(RegistryKey hive, string keyPath, TextWriter log, string tag)
    {
        var cut = keyPath.LastIndexOf('\\');
        if (cut <= 0) return;
        var parent = keyPath[..cut];
        try
        {
            using (var key = hive.OpenSubKey(parent))
            {
                if (key == null || key.ValueCount > 0 || key.SubKeyCount > 0) return;
            }
            hive.DeleteSubKey(parent, throwOnMissingSubKey: false);
            log.WriteLine($"{tag}: removed the empty {parent}");
        }
        catch (Exception ex)
        {
            log.WriteLine($"{tag}: {parent}: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>This product's Apps entries: the product code's, or those this publisher lists under the product's name.</summary>
    private static IReadOnlyList<string> OwnAppsEntries(RegistryKey hive, string root, string? productCode)
    {
        using var apps = hive.OpenSubKey(root);
        if (apps == null) return Array.Empty<string>();
        if (productCode != null)
            return apps.GetSubKeyNames().Where(s => string.Equals(s, productCode, StringComparison.OrdinalIgnoreCase)).ToList();
        return apps.GetSubKeyNames().Where(sub =>
        {
            using var entry = apps.OpenSubKey(sub);
            return entry?.GetValue("Publisher") as string == Publisher
                && (entry.GetValue("DisplayName") as string)?.StartsWith(ProductName, StringComparison.Ordinal) == true;
        }).ToList();
    }
}
