/*
 * Takes a product's tier shortcuts, the arrival registry values and the uninstall entries'
 * DisplayIcon values out of their places during an uninstall, and keeps copies under a staging
 * folder in the machine data folder so they can be put back or discarded. StageMachine and
 * RestoreMachine resolve the machine paths and the 64-bit HKLM hive, then pass them to Stage and
 * Restore. Stage and Restore hold the data root and the staging folder under elevated rights, then
 * run StageHeld or RestoreHeld against the folder's path. The staging layout is arrival for the
 * two values, apps-entry with one folder per subkey name, and shortcuts-N for shortcut directory
 * index N, so restore must get the directories in the same order. CommitMachine deletes the
 * staging folder and then the emptied uninstall entry, and every step logs its failure and carries
 * on.
 */
using Lanverel.SensorService.Licensing;
using Lanverel.SensorService.Security;
using Microsoft.Win32;

namespace Lanverel.SensorService.Uninstall;

/// <summary>
/// Moves the tier shortcuts, the arrival record and the Apps entry icons aside during the MSI's
/// uninstall, so a rolled-back uninstall can put them back, and deletes what they were moved to when
/// the uninstall completes.
///
/// <c>StageMachine</c> moves each shortcut and the arrival record into the uninstall staging folder
/// under the machine data folder. <c>CommitMachine</c> deletes the staging folder and, when the
/// product code is known, the emptied Apps entry. <c>RestoreMachine</c> puts the staged items back.
///
/// Everything here is best-effort - a failure is logged and the uninstall carries on. A shortcut is
/// only staged when <c>TargetsMonitor</c> says it points at this installation's monitor, rather than
/// trusting the filename.
/// </summary>
internal static class UninstallTierShortcuts
{
    /// <summary>The staging folder under the machine data folder.</summary>
    internal const string StagingFolderName = "uninstall-shortcuts";

    /// <summary>The HKLM subkey holding the arrival record.</summary>
    internal const string ArrivalKeyPath = @"SOFTWARE\Jaltalia Technologies\Lanverel";

    /// <summary>The uninstall registry's parent key for the product's Apps entries.</summary>
    internal const string UninstallRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>The sub-folder carrying the arrival record's two values.</summary>
    internal const string ArrivalFolderName = "arrival";

    /// <summary>The sub-folder, one per Apps entry, holding the icon values taken from it.</summary>
    internal const string AppsEntryFolderName = "apps-entry";

    /// <summary>The tag written before each log line.</summary>
    private const string Tag = "msi-tier-shortcuts";

    /// <summary>The sub-folder for shortcut directory number <paramref name="index"/>.</summary>
    internal static string ShortcutFolderName(int index) => "shortcuts-" + index;

    /// <summary>
    /// The three licensed tiers' shortcut names.
    /// </summary>
    internal static readonly IReadOnlyList<string> ShortcutNames = new[]
    {
        "Lanverel Clarity.lnk",
        "Lanverel Control.lnk",
        "Lanverel Clutch.lnk",
    };

    /// <summary>
    /// Stages this machine's shortcuts, arrival record and Apps entry icons under the machine data
    /// folder, for the installation found from the machine's uninstall location.
    /// </summary>
    /// <param name="log">The log, already attributed to the custom action.</param>
    /// <param name="productCode">The brace-wrapped product GUID, or null when it could not be read.</param>
    internal static void StageMachine(
        TextWriter log,
        string? productCode = null)
    {
        // File.Exists is passed in as the probe used to find the installation; when this yields
        // null, StageHeld has no monitor path to compare against and handles every shortcut by its
        // name alone.
        var installDir = TierNaming.FindInstallDir(TierNaming.MachineUninstallLocation(), AppContext.BaseDirectory, File.Exists);
        // The hive may be null; Stage then skips the arrival record and the Apps entry icons but
        // still handles the shortcuts.
        using var hive = OpenMachineHive(log);
        // When the keepCommit callback returns false, Stage drops the staging folder and
        // everything is deleted in place rather than kept for a rollback.
        Stage(
            UninstallDataPurge.MachineDataPath,
            installDir,
            TierNaming.DefaultShortcutDirs(),
            hive,
            ArrivalKeyPath,
            log,
            name => UninstallCommitShim.Keep(name, log),
            appsRoot: UninstallRoot,
            productCode: productCode);
    }

    /// <summary>
    /// Deletes what the uninstall staged, once it cannot roll back, and then removes this product's
    /// Apps entry when it is left empty.
    /// </summary>
    internal static void CommitMachine(
        TextWriter log,
        string? productCode = null)
    {
        // The staging folder is committed first; without a product code the Apps entry's subkey
        // name is not known, so the entry is left as it is.
        UninstallDataPurge.Commit(UninstallDataPurge.MachineDataPath, StagingFolderName, Tag, log);
        if (productCode == null) return;
        using var hive = OpenMachineHive(log);
        // Without an open hive the registry part of the commit is skipped, and only the staging
        // folder was handled.
        if (hive != null) CommitAppsEntry(hive, UninstallRoot, productCode, log);
    }

    /// <summary>
    /// Deletes whatever is left of this machine's own Apps entry, once its icon values are gone -
    /// see <c>TierNaming.RemoveEmptyAppsEntry</c>.
    /// </summary>
    internal static void CommitAppsEntry(RegistryKey hive, string appsRoot, string productCode, TextWriter log) =>
        TierNaming.RemoveEmptyAppsEntry(hive, appsRoot, productCode, log, Tag);

    /// <summary>
    /// Puts the staged shortcuts back and restores the arrival record and Apps entry icons from
    /// their staged values. Anything that exists again is left as it is.
    /// </summary>
    internal static void RestoreMachine(TextWriter log)
    {
        // No product code is needed here: RestoreAppsIcons walks every subkey folder that staging
        // wrote under apps-entry.
        using var hive = OpenMachineHive(log);
        Restore(
            UninstallDataPurge.MachineDataPath,
            TierNaming.DefaultShortcutDirs(),
            hive, ArrivalKeyPath, log,
            appsRoot: UninstallRoot);
    }

    /// <summary>
    /// Stages the shortcuts, the arrival record and the Apps entry icons under the given machine
    /// data folder. When the staging folder cannot be prepared or kept, they are deleted in place.
    /// </summary>
    internal static void Stage(
        string machineData, string? installDir, IReadOnlyList<string> shortcutDirs, RegistryKey? hive,
        string arrivalKeyPath, TextWriter log, Func<string, bool> keepCommit, FolderRule? rule = null,
        string? appsRoot = null, string? productCode = null)
    {
        // say writes tagged lines to the same log; without a rule, the folder rule from
        // HeldTree.ServicesOwn is used for holding both folders.
        var say = UninstallDataPurge.Say(log, Tag);
        rule ??= HeldTree.ServicesOwn();
        HeldEntry? root = null;
        HeldEntry? held = null;
        try
        {
            // Only the holding of the root and the staging folder runs inside Privileged; the
            // moves in StageHeld run afterwards with just the held path.
            UninstallDataPurge.Privileged(() =>
            {
                // When the root cannot be held, held stays null and StageHeld deletes everything
                // in place.
                root = HeldTree.HoldRoot(machineData, rule, say, mustPin: true);
                if (root == null) return;
                held = UninstallDataPurge.PrepareStaging(root, StagingFolderName, rule, say);
                // If the commit step cannot be kept, staged copies would not be deleted after the
                // uninstall, so the staging folder is released and the items are deleted in place
                // instead.
                if (held != null && !keepCommit(StagingFolderName))
                {
                    say("the commit step could not be kept; deleting in place.");
                    held.Dispose();
                    held = null;
                    // Removes the staging folder again when PrepareStaging left it empty.
                    HeldTree.RemoveIfEmpty(root, StagingFolderName, rule, say);
                }
            });
            // A null path here means delete in place. Stage has no catch, so an exception from
            // holding the folders reaches the caller once the finally block has released both.
            StageHeld(held?.Path, installDir, shortcutDirs, hive, arrivalKeyPath, appsRoot, productCode, log);
        }
        finally
        {
            // The staging folder is released before the root that contains it.
            held?.Dispose();
            root?.Dispose();
        }
    }

    /// <summary>
    /// The staging half, from a staging folder the caller has already held, or null to delete in
    /// place.
    /// </summary>
    internal static void StageHeld(
        string? staging, string? installDir, IReadOnlyList<string> shortcutDirs, RegistryKey? hive,
        string arrivalKeyPath, string? appsRoot, string? productCode, TextWriter log)
    {
        // The aside trees are child folders of the held staging folder.
        var tiered = staging != null;
        // With no hive, both registry parts are skipped and only shortcuts are handled.
        if (hive != null)
        {
            // A null aside folder makes StageArrival delete the values without a copy; likewise a
            // null callback gives RemoveAppsEntryIcon nowhere to stage the icon, and
            // StageAppsIcon's bool tells it whether the file was written.
            StageArrival(hive, arrivalKeyPath, tiered ? Path.Combine(staging!, ArrivalFolderName) : null, log);
            // The Apps entry's own icon, aside for a rollback.
            if (appsRoot != null)
                TierNaming.RemoveAppsEntryIcon(hive, appsRoot, log, Tag,
                    tiered
                        ? (sub, icon) => StageAppsIcon(Path.Combine(staging!, AppsEntryFolderName), sub, icon, log)
                        : null,
                    productCode);
        }

        // Stays null when the install folder is unknown, which turns off the target check below.
        var monitorTarget = installDir is null ? null : Path.Combine(installDir, "lanverel.exe");
        // The index i names the shortcuts-i folder, so RestoreHeld pairs each staged shortcut with
        // its directory only if it is given the same list in the same order.
        for (int i = 0; i < shortcutDirs.Count; i++)
        {
            foreach (var name in ShortcutNames)
            {
                var path = Path.Combine(shortcutDirs[i], name);
                try
                {
                    // An absent shortcut is skipped without a log line. The target check below
                    // runs only when the monitor executable still exists; otherwise a shortcut is
                    // handled by its name alone.
                    if (!File.Exists(path)) continue;
                    // A shortcut pointing somewhere other than this installation's monitor is
                    // never staged.
                    if (monitorTarget != null && File.Exists(monitorTarget) &&
                        !TierNaming.TargetsMonitor(path, monitorTarget)) continue;
                    if (tiered)
                    {
                        try
                        {
                            // The shortcuts from directory i go to their own aside folder, because
                            // the same file name can exist in several directories.
                            var aside = Path.Combine(staging!, ShortcutFolderName(i));
                            Directory.CreateDirectory(aside);
                            var to = Path.Combine(aside, name);
                            // File.Move throws if the destination already exists, which sends the
                            // shortcut to the delete-in-place path below.
                            File.Move(path, to);
                            log.WriteLine($"{Tag}: moved {path} aside to {to}; deleted when the uninstall completes.");
                            // Skips the delete below, since the file is already gone from its
                            // place.
                            continue;
                        }
                        catch (Exception moveFailed)
                        {
                            // A failed move falls through to File.Delete, so the shortcut is
                            // removed either way.
                            log.WriteLine($"{Tag}: could not move {path} aside ({moveFailed.GetType().Name}: {moveFailed.Message}); deleting it in place.");
                        }
                    }
                    // Reached when there is no staging folder or the move failed.
                    File.Delete(path);
                    log.WriteLine($"{Tag}: removed {path}");
                }
                catch (Exception ex)
                {
                    // Catches each shortcut's failure on its own, so one locked file does not stop
                    // the rest.
                    log.WriteLine($"{Tag}: {path}: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Restores the staged shortcuts, the arrival record and the Apps entry icons, then removes the
    /// staging folder when it is empty.
    /// </summary>
    internal static void Restore(
        string machineData, IReadOnlyList<string> shortcutDirs, RegistryKey? hive,
        string arrivalKeyPath, TextWriter log, FolderRule? rule = null, string? appsRoot = null)
    {
        // Same defaults as Stage, so both hold the same root and staging folder under the same
        // rule.
        var say = UninstallDataPurge.Say(log, Tag);
        rule ??= HeldTree.ServicesOwn();
        HeldEntry? root = null;
        HeldEntry? held = null;
        try
        {
            UninstallDataPurge.Privileged(() =>
            {
                root = HeldTree.HoldRoot(machineData, rule, say, mustPin: true);
                if (root == null) return;
                // RestoreHeld runs whenever a folder is held; when nothing was staged, its aside
                // folders are absent and each part returns without doing anything.
                held = HeldTree.Folder(root, StagingFolderName, root, rule, say, out bool exists, hold: true);
                if (!exists) say("nothing staged; nothing to restore.");
            });
            if (held != null) RestoreHeld(held.Path, shortcutDirs, hive, arrivalKeyPath, appsRoot, log);
        }
        catch (Exception ex)
        {
            // Unlike Stage, Restore logs its own failure instead of passing it on.
            say($"restore failed: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            held?.Dispose();
            // Runs after the staging folder is released. The folder is removed only when every
            // staged item went back; anything left in it, such as a shortcut that exists again,
            // keeps it in place.
            if (root != null)
                UninstallDataPurge.Privileged(() => HeldTree.RemoveIfEmpty(root, StagingFolderName, rule, say));
            root?.Dispose();
        }
    }

    /// <summary>
    /// The restore half, from a staging folder the caller has already held.
    /// </summary>
    private static void RestoreHeld(
        string staging, IReadOnlyList<string> shortcutDirs, RegistryKey? hive,
        string arrivalKeyPath, string? appsRoot, TextWriter log)
    {
        // The registry values are restored before the shortcuts, and neither is tried without a
        // hive.
        if (hive != null)
        {
            RestoreArrival(hive, arrivalKeyPath, Path.Combine(staging, ArrivalFolderName), log);
            if (appsRoot != null) RestoreAppsIcons(hive, appsRoot, Path.Combine(staging, AppsEntryFolderName), log);
        }
        for (int i = 0; i < shortcutDirs.Count; i++)
        {
            var aside = Path.Combine(staging, ShortcutFolderName(i));
            // A missing shortcuts-i folder means nothing was staged from directory i.
            if (!Directory.Exists(aside)) continue;
            foreach (var name in ShortcutNames)
            {
                var from = Path.Combine(aside, name);
                var to = Path.Combine(shortcutDirs[i], name);
                try
                {
                    if (!File.Exists(from)) continue;
                    // Something created this shortcut again after staging, possibly a reinstall;
                    // it is kept, and the staged copy stays in the aside folder.
                    if (File.Exists(to))
                    {
                        log.WriteLine($"{Tag}: {to} exists again; {name} left in {aside}.");
                        continue;
                    }
                    // The uninstall may have removed the directory itself, so it is created again
                    // before the move.
                    Directory.CreateDirectory(shortcutDirs[i]);
                    File.Move(from, to);
                    log.WriteLine($"{Tag}: restored {to}");
                }
                catch (Exception ex)
                {
                    log.WriteLine($"{Tag}: restore of {to} failed: {ex.GetType().Name}: {ex.Message}");
                }
            }
            // Removes shortcuts-i only when every staged shortcut in it went back.
            RemoveIfEmpty(aside, log);
        }
    }

    /// <summary>The arrival record's two values.</summary>
    internal static readonly IReadOnlyList<string> ArrivalValueNames = new[] { "Arrival", "ArrivalStamp" };

    /// <summary>
    /// The arrival values' disk encoding is UTF-8 without a byte-order mark.
    /// </summary>
    private static readonly System.Text.Encoding Utf8NoBom = new System.Text.UTF8Encoding(false);

    /// <summary>
    /// Copies each of the arrival key's string values into the aside folder, when one is given, and
    /// then deletes the value from the registry. A value whose copy fails is deleted in place.
    /// Afterwards the key is deleted when it is empty, along with its parent when that is empty too.
    /// </summary>
    private static void StageArrival(RegistryKey hive, string keyPath, string? asideDir, TextWriter log)
    {
        try
        {
            // The key is opened writable because its values are deleted through it.
            using (var key = hive.OpenSubKey(keyPath, writable: true))
            {
                if (key == null) { log.WriteLine($"{Tag}: no arrival record present."); return; }
                foreach (var name in ArrivalValueNames)
                {
                    // An absent value is skipped; the loop handles Arrival and ArrivalStamp
                    // independently.
                    if (key.GetValue(name) == null) continue;
                    // Only REG_SZ values are copied aside; a value of any other kind is still
                    // deleted below, without a copy.
                    if (asideDir is not null && key.GetValueKind(name) == RegistryValueKind.String
                        && key.GetValue(name) is string text)
                    {
                        try
                        {
                            Directory.CreateDirectory(asideDir);
                            var dest = Path.Combine(asideDir, name);
                            // Writing to a .tmp file and then renaming it means the final file
                            // either holds the whole text or was not replaced; overwrite replaces
                            // a copy left by an earlier staging.
                            File.WriteAllText(dest + ".tmp", text, Utf8NoBom);
                            File.Move(dest + ".tmp", dest, overwrite: true);
                            log.WriteLine($"{Tag}: arrival value {name} moved aside to {dest}; deleted when the uninstall completes.");
                        }
                        catch (Exception moveFailed)
                        {
                            log.WriteLine($"{Tag}: could not move arrival value {name} aside ({moveFailed.GetType().Name}: {moveFailed.Message}); deleting it in place.");
                        }
                    }
                    // Deleted whether the copy succeeded or not, so the value always leaves the
                    // registry.
                    key.DeleteValue(name, throwOnMissingValue: false);
                }
                // The key stays when it still holds other values or subkeys; leaving the using
                // block first closes the handle before DeleteSubKey runs.
                if (key.ValueCount > 0 || key.SubKeyCount > 0) return;
            }
            hive.DeleteSubKey(keyPath, throwOnMissingSubKey: false);
            log.WriteLine($"{Tag}: arrival record removed");
            // The parent of the arrival key is removed only when it is empty as well.
            TierNaming.RemoveParentKeyIfEmpty(hive, keyPath, log, Tag);
        }
        catch (Exception ex) { log.WriteLine($"{Tag}: arrival record: {ex.GetType().Name}: {ex.Message}"); }
    }

    /// <summary>
    /// Rebuilds each absent arrival value from its aside file, then removes the staging
    /// sub-folder when it is empty. A value the registry already holds is left as it is, and its
    /// aside file stays where it is.
    /// </summary>
    private static void RestoreArrival(RegistryKey hive, string keyPath, string asideDir, TextWriter log)
    {
        try
        {
            // With no aside folder, nothing was staged, and the method returns before touching the
            // registry.
            if (!Directory.Exists(asideDir)) return;
            var pending = ArrivalValueNames
                .Select(name => (name, file: Path.Combine(asideDir, name)))
                .Where(v => File.Exists(v.file))
                .ToList();
            // Returning before CreateSubKey avoids recreating an empty arrival key when no file is
            // waiting.
            if (pending.Count == 0) return;
            // CreateSubKey opens the key or creates it again, since staging may have deleted it.
            using (var key = hive.CreateSubKey(keyPath, writable: true))
            {
                foreach (var (name, file) in pending)
                {
                    try
                    {
                        // A value present again is kept, and its file stays, so the arrival folder
                        // is not removed afterwards.
                        if (key.GetValue(name) != null)
                        {
                            log.WriteLine($"{Tag}: arrival value {name} exists again; left in {file}.");
                            continue;
                        }
                        // Each value is written back as REG_SZ, the only kind staging copied; its
                        // file is deleted only after the write succeeded.
                        key.SetValue(name, File.ReadAllText(file, Utf8NoBom), RegistryValueKind.String);
                        File.Delete(file);
                        log.WriteLine($"{Tag}: restored arrival value {name}");
                    }
                    catch (Exception ex)
                    {
                        log.WriteLine($"{Tag}: restore of arrival value {name} failed: {ex.GetType().Name}: {ex.Message}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            log.WriteLine($"{Tag}: arrival record restore failed: {ex.GetType().Name}: {ex.Message}");
        }
        // Removes the arrival folder only when every file in it was restored.
        RemoveIfEmpty(asideDir, log);
    }

    /// <summary>
    /// Moves the Apps entry's <c>DisplayIcon</c> value aside, keyed by the subkey's own name. The
    /// value is written to a file first; the return tells whether that succeeded. A subkey name that
    /// is not a plain single path component is skipped.
    /// </summary>
    private static bool StageAppsIcon(string appsDir, string sub, string icon, TextWriter log)
    {
        try
        {
            // sub becomes a folder name, so empty names, dot names and names with invalid
            // file-name characters are refused to keep the path a direct child of appsDir.
            if (sub.Length == 0 || sub is "." or ".." || sub.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return false;
            var dir = Path.Combine(appsDir, sub);
            Directory.CreateDirectory(dir);
            var dest = Path.Combine(dir, "DisplayIcon");
            // Uses the same .tmp-then-rename pattern as the arrival values.
            File.WriteAllText(dest + ".tmp", icon, Utf8NoBom);
            File.Move(dest + ".tmp", dest, overwrite: true);
            log.WriteLine($"{Tag}: Apps entry {sub}: DisplayIcon moved aside to {dest}; deleted when the uninstall completes.");
            // True only once the icon text is in its final file.
            return true;
        }
        catch (Exception ex)
        {
            log.WriteLine($"{Tag}: Apps entry {sub}: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Rebuilds each missing <c>DisplayIcon</c> value from its aside file, then removes each
    /// subkey sub-folder when it is empty - and the parent folder when every sub-folder is. A value
    /// the Apps entry already holds is left as it is; a missing Apps entry likewise leaves its file
    /// in place.
    /// </summary>
    private static void RestoreAppsIcons(RegistryKey hive, string appsRoot, string appsDir, TextWriter log)
    {
        try
        {
            if (!Directory.Exists(appsDir)) return;
            // The list is taken up front because RemoveIfEmpty deletes folders from appsDir during
            // the loop.
            foreach (var sub in Directory.EnumerateDirectories(appsDir).ToList())
            {
                var name = Path.GetFileName(sub);
                var file = Path.Combine(sub, "DisplayIcon");
                try
                {
                    if (!File.Exists(file)) continue;
                    // The folder name is the subkey name that StageAppsIcon used, so it leads back
                    // to the same Apps entry.
                    using var key = hive.OpenSubKey($"{appsRoot}\\{name}", writable: true);
                    // A missing entry is not recreated; the file stays so that nothing is lost.
                    if (key == null)
                    {
                        log.WriteLine($"{Tag}: Apps entry {name} is gone; DisplayIcon left in {file}.");
                        continue;
                    }
                    if (key.GetValue("DisplayIcon") != null)
                    {
                        log.WriteLine($"{Tag}: Apps entry {name} has a DisplayIcon again; left in {file}.");
                        continue;
                    }
                    key.SetValue("DisplayIcon", File.ReadAllText(file, Utf8NoBom), RegistryValueKind.String);
                    File.Delete(file);
                    log.WriteLine($"{Tag}: restored DisplayIcon on the Apps entry {name}");
                }
                catch (Exception ex)
                {
                    log.WriteLine($"{Tag}: restore of the Apps entry {name} failed: {ex.GetType().Name}: {ex.Message}");
                }
                finally
                {
                    // Runs on every path, including the skips, and removes the subkey folder only
                    // when its file is gone.
                    RemoveIfEmpty(sub, log);
                }
            }
        }
        catch (Exception ex)
        {
            log.WriteLine($"{Tag}: Apps entry restore failed: {ex.GetType().Name}: {ex.Message}");
        }
        // Removes apps-entry only when every subkey folder under it was removed.
        RemoveIfEmpty(appsDir, log);
    }

    private static void RemoveIfEmpty(string dir, TextWriter log)
    {
        try
        {
            // Directory.Delete without recursion, called only on an empty folder, so staged files
            // are never deleted here.
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        }
        catch (Exception ex) { log.WriteLine($"{Tag}: could not remove {dir}: {ex.GetType().Name}: {ex.Message}"); }
    }

    /// <summary>
    /// The 64-bit HKLM hive, or null when it could not be opened (the arrival record is then left
    /// alone).
    /// </summary>
    internal static RegistryKey? OpenMachineHive(TextWriter log)
    {
        // Registry64 opens the 64-bit view of HKLM whatever the bitness of the process running the
        // custom action.
        try { return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64); }
        catch (Exception ex)
        {
            // Callers treat null as no hive and skip their registry steps.
            log.WriteLine($"{Tag}: could not open HKLM ({ex.GetType().Name}: {ex.Message}); the arrival record is left alone.");
            return null;
        }
    }
}
