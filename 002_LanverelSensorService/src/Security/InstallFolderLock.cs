/*
 * Checks a requested install folder and, if it passes, gives it a fixed protected DACL and
 * re-locks everything inside it. The public Run gathers the previously installed locations and
 * passes them, with the real native helper and the Program Files and Windows paths, to the
 * testable Run overload. That overload refuses empty or unparsable paths, drive roots and the
 * Windows tree, and returns early for anything under Program Files. Inside native.Privileged it
 * checks the folder's kind and owner, uses Foreign to refuse unknown content in a folder not
 * installed to before, takes the folder with the Dacl result, and calls Walk to re-grant or move
 * aside each entry. Every refusal is logged and returns 1; success returns 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Lanverel.SensorService.Security;

/// <summary>
/// Locks the folder setup installs into, from the installer itself: administrators and SYSTEM
/// may change what is in it, everyone else may read and run it.
/// </summary>
internal static class InstallFolderLock
{
    /// <summary>How deep into the folder the protection goes.</summary>
    internal const int MaxDepth = 8;

    /// <summary>
    /// Prefix on every log line written by both Run overloads, so this step's lines can be picked
    /// out of the log.
    /// </summary>
    private const string Tag = "msi-lock-install-folder";

    internal const string FolderName = "Lanverel";

    /// <summary>
    /// Granted read-and-run in Dacl so that packaged and restricted apps can still load the
    /// installed files.
    /// </summary>
    private static readonly SecurityIdentifier AllApplicationPackages
        = new("S-1-15-2-1"); // ALL APPLICATION PACKAGES

    private static readonly SecurityIdentifier AllRestrictedApplicationPackages
        = new("S-1-15-2-2"); // ALL RESTRICTED APPLICATION PACKAGES

    /// <summary>The SID of <c>NT SERVICE\TrustedInstaller</c>.</summary>
    internal static readonly SecurityIdentifier TrustedInstaller
        = new("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");

    /// <summary>
    /// The protected DACL of a locked folder: full control for SYSTEM, the Administrators group,
    /// the installing account where no group covers it, TrustedInstaller and CREATOR OWNER, and
    /// reading and running for users and application packages.
    /// </summary>
    internal static RawAcl Dacl(ProcessAccount account)
    {
        // Used only as a builder: the rules are collected here, then the binary descriptor is
        // reparsed into a RawAcl at the end.
        var security = new DirectorySecurity();

        // By default each rule uses container and object inheritance with no propagation flags, so
        // it applies to the folder itself and flows to every subfolder and file.
        void Allow(
            SecurityIdentifier sid,
            FileSystemRights rights,
            InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            PropagationFlags propagate = PropagationFlags.None)
        {
            security.AddAccessRule(new FileSystemAccessRule(sid, rights, inherit, propagate, AccessControlType.Allow));
        }

        // Protecting the DACL drops the ACEs the folder would inherit from its parent, so only the
        // rules added below apply.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        Allow(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            FileSystemRights.FullControl);

        Allow(
            DataDirectoryTakeBack.Administrators,
            FileSystemRights.FullControl);

        // The installing account gets its own ACE only when neither an enabled Administrators
        // group nor being SYSTEM already gives it full control; a null Sid adds nothing.
        if (!account.CoveredByGroups)
        {
            if (account.Sid is { } sid)
            {
                Allow(sid, FileSystemRights.FullControl);
            }
        }

        // ContainerInherit alone: TrustedInstaller's full control reaches this folder and its
        // subfolders but not files, because ObjectInherit is left out.
        Allow(TrustedInstaller, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit);

        Allow(
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            FileSystemRights.ReadAndExecute);

        Allow(AllApplicationPackages, FileSystemRights.ReadAndExecute);
        Allow(AllRestrictedApplicationPackages, FileSystemRights.ReadAndExecute);

        // InheritOnly keeps this ACE off the folder itself; it only gives whoever creates an item
        // inside full control over that item.
        Allow(
            new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null),
            FileSystemRights.FullControl,
            inherit: InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            propagate: PropagationFlags.InheritOnly);

        // The descriptor is serialized and reparsed so that callers get a RawAcl to hand to
        // TakeFolder and ChildDacl; a null DACL is an error.
        var da = new RawSecurityDescriptor(security.GetSecurityDescriptorBinaryForm(), 0).DiscretionaryAcl
            ?? throw new InvalidOperationException("the install folder's DACL is missing");

        return da;
    }

    /// <summary>Runs <c>msi-lock-install-folder</c>: locks the given folder.</summary>
    /// <remarks>
    /// The folders recorded for the upgrade code, together with the previous install location,
    /// count as where an installed version of this product is.
    /// </remarks>
    internal static int Run(string folder, string upgradeCode, string previous, TextWriter log)
    {
        // Problems reported by UpdatedFolders.Read are logged with the same prefix; the result is
        // copied into a list so the previous location can be appended.
        var installed = UpdatedFolders.Read(upgradeCode, line => log.WriteLine(Tag + ": " + line)).ToList();

        if (Previous(previous) is { } was)
        {
            installed.Add(was);
        }

        return Run(
            folder,
            log,
            TakeBackNative.Instance,
            KnownFolder(Environment.SpecialFolder.ProgramFiles),
            KnownFolder(Environment.SpecialFolder.Windows),
            ours: PackageFiles.Lanverel,
            installed: installed);
    }

    /// <summary>A shell folder's path; off Windows, the stand-in machine's (Linux has neither folder).</summary>
    internal static string KnownFolder(Environment.SpecialFolder folder) =>
        OperatingSystem.IsWindows() ? Environment.GetFolderPath(folder) : Lanverel.StandIn.ShellFolders.Path(folder);

    /// <summary>The previous install location, trimmed of quotes, or nothing for an empty value, a <c>.</c> or an unresolved property reference.</summary>
    internal static string? Previous(string previous)
    {
        // A null argument stays null and is rejected by the next check. Whitespace is trimmed
        // before quotes, so "  \"C:\\App\\\" " becomes C:\App\ here.
        var folder = previous?.Trim().Trim('"');

        // A value containing '[' is taken as an unresolved property reference and is never treated
        // as a folder.
        if (string.IsNullOrEmpty(folder) || folder == "." || folder.Contains('['))
        {
            return null;
        }

        try
        {
            // Normalized the same way the folder is in the other Run, so the case-insensitive
            // comparison matches: C:\App\ and C:\App both become C:\App.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        }
        catch
        {
            // A path that GetFullPath cannot parse is dropped instead of failing the whole run.
            return null;
        }
    }

    /// <inheritdoc cref="Run(string, string, string, TextWriter)"/>
    /// <param name="ours">What the package ships; a folder that is not where an installed version is may hold nothing else.</param>
    /// <param name="installed">The folders where an installed version of this product is or was.</param>
    internal static int Run(
        string folder,
        TextWriter log,
        ITakeBackNative native,
        string programFiles,
        string windows,
        SecurityIdentifier? self = null,
        PackageFiles? ours = null,
        IReadOnlyList<string>? installed = null)
    {
        void Say(string line) => log.WriteLine(Tag + ": " + line);

        if (string.IsNullOrWhiteSpace(folder))
        {
            Say("no folder was given; refusing.");
            return 1;
        }

        string full;

        try
        {
            // Quotes are removed after whitespace and the trailing separator is trimmed, so the
            // checks below against installed paths and the drive root compare like with like.
            full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder.Trim().Trim('"')));
        }
        catch (Exception ex)
        {
            Say($"'{folder}' is not a folder's path ({ex.Message}); refusing.");
            return 1;
        }

        // Within needs a separator after the Program Files path, so Program Files itself does not
        // match and falls through to the remaining checks; a match returns 0 without touching any
        // permissions.
        if (Within(full, programFiles))
        {
            Say(full + " is under Program Files, whose permissions it has; nothing to do.");
            return 0;
        }

        // For C:\ both sides stay C:\, because trimming keeps a root's separator; for C:\Data the
        // root is C:\, which differs from full, so only a root itself is refused.
        if (string.Equals(Path.TrimEndingDirectorySeparator(Path.GetPathRoot(full) ?? ""), full, StringComparison.OrdinalIgnoreCase))
        {
            Say(full + " is a drive's root, which setup never installs into; refusing.");
            return 1;
        }

        // Within covers everything below the Windows folder, and the equality check covers the
        // folder itself.
        if (Within(full, windows) || string.Equals(full, Path.TrimEndingDirectorySeparator(windows), StringComparison.OrdinalIgnoreCase))
        {
            Say(full + " is in the Windows folder; refusing.");
            return 1;
        }

        // Exact case-insensitive match only: a subfolder of an installed location does not count
        // as updated.
        var updated = (installed ?? Array.Empty<string>()).Any(f => string.Equals(f, full, StringComparison.OrdinalIgnoreCase));

        if (updated)
        {
            Say(full + " is where Windows lists, or listed when setup started, an installed version of this product.");
        }

        // Trust is built from the SID passed in, or from the process's own account when none is
        // given.
        var trust = new DataDirectoryTakeBack.Trust(self ?? ProcessAccount.Current.Sid, native, false);

        // All file-system work runs inside native.Privileged; any exception in it is logged and
        // turned into 1 by the catch below.
        return native.Privileged(() =>
        {
            try
            {
                // The folder is inspected before anything is changed, so a missing path, a link or
                // a file is refused untouched.
                var folder = native.Look(full);

                if (folder.Gone)
                {
                    Say(full + " is not there; refusing.");
                    return 1;
                }

                if (folder.IsLink || !folder.IsFolder)
                {
                    Say(full + " is " + (folder.IsLink ? "a link" : "a file") + ", not a folder; refusing.");
                    return 1;
                }

                // The owner must pass the Strong test or be TrustedInstaller; an owner that passes
                // only the weaker Trusted test is accepted only when the folder is already an
                // installed location. An unreadable owner is always refused.
                if (folder.Owner is not { } owned
                    || (!trust.Strong(owned)
                        && owned != TrustedInstaller
                        && (!updated || !trust.Trusted(owned))))
                {
                    Say($"{full} is owned by {(folder.Owner is { } o ? DataDirectoryTakeBack.Name(o) : "an account that may not be read")}, not by SYSTEM, the Administrators group or TrustedInstaller; refusing, and leaving it as it is.");
                    return 1;
                }

                // Only a folder that is not an installed location is checked for unknown content;
                // for an installed location, untrusted entries are instead moved aside by Walk.
                if (!updated && (Foreign(full, "", ours, 0, native) is { } taken))
                {
                    Say($"{full} holds {taken}, which this install did not put there, and is not where an installed version is; refusing, and leaving it as it is.");
                    return 1;
                }

                // The DACL is built for the process's own account, not for the self parameter, so
                // self affects only the owner checks.
                var folderDacl = Dacl(ProcessAccount.Current);

                var take = native.TakeFolder(full, DataDirectoryTakeBack.Administrators, folderDacl);

                if (!take.IsFolder)
                {
                    Say(full + " is not a real folder; refusing.");
                    return 1;
                }

                // A failed owner change is tolerated only when the owner seen before already
                // passed the Strong test; any other owner could rewrite the new DACL.
                if (!take.OwnerSet && (take.OwnerBefore is not { } before || !trust.Strong(before)))
                {
                    Say($"the owner of {full} could not be changed ({take.OwnerProblem ?? "no reason given"}); refusing.");
                    return 1;
                }

                // Each child's DACL is derived from folderDacl; Walk returns false if any entry
                // could be neither relocked nor moved aside.
                if (Walk(full, folderDacl, 0, trust, Say, native))
                {
                    Say($"locked {full}: administrators and SYSTEM may change it, everyone else may read and run it.");
                    return 0;
                }

                // The top folder stays locked even here; only the result is a refusal.
                Say(full + " is locked, but not everything in it could be; refusing.");
                return 1;
            }
            catch (Exception ex)
            {
                Say($"could not lock {full} ({ex.GetType().Name}: {ex.Message}); refusing.");

                return 1;
            }
        });
    }

    /// <summary>The first entry of the folder that the package does not ship, or nothing for a folder with only the package's files in it.</summary>
    /// <remarks>
    /// Links, files with more than one name, entries that cannot be looked at and folders nested
    /// deeper than the lock goes all count as foreign.
    /// </remarks>
    private static string? Foreign(string folder, string relative, PackageFiles? ours, int depth, ITakeBackNative native)
    {
        foreach (var path in native.Entries(folder))
        {
            var name = Path.GetFileName(path);

            // Entries named *.ignored are skipped by both Foreign and Walk, so they never make a
            // folder foreign and are never relocked.
            if (name.EndsWith(".ignored", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Builds the package-relative path with backslashes, such as bin and then bin\x64,
            // which is what ours.IsFolder and IsFile are asked about.
            var under = relative.Length == 0 ? name : relative + "\\" + name;

            EntryLook look;

            try
            {
                look = native.Look(path);
            }
            catch
            {
                // An entry that cannot be inspected is itself returned as the foreign entry.
                return path;
            }

            // An entry that disappeared between listing and inspecting is skipped.
            if (look.Gone)
            {
                continue;
            }

            // Without a package list every present entry is foreign, so only an empty folder
            // passes.
            if (ours is null || look.IsLink)
            {
                return path;
            }

            if (look.IsFolder)
            {
                // The top folder's entries are at depth 0, so a folder at depth 7 is foreign; Walk
                // stops at the same depth, so no folder it would leave unvisited is accepted here.
                if (!ours.IsFolder(under) || depth + 1 >= MaxDepth)
                {
                    return path;
                }

                if (Foreign(path, under, ours, depth + 1, native) is { } taken)
                {
                    return taken;
                }
            }
            else if (look.Names > 1 || !ours.IsFile(under))
            {
                // Reached for a file that has more than one name, or whose path the package does
                // not ship.
                return path;
            }
        }

        // Null means every entry, at every level, matched the package.
        return null;
    }

    /// <summary>
    /// True only for paths strictly below the folder: the added separator keeps C:\Program FilesX
    /// from matching C:\Program Files, and the folder itself does not match. An empty folder path
    /// matches nothing.
    /// </summary>
    private static bool Within(string path, string folder)
    {
        if (string.IsNullOrEmpty(folder))
        {
            return false;
        }

        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));

        return path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Re-grants every entry of the tree, recursing into folders; links, second names of files and entries of untrusted or unreadable owners are moved aside instead.</summary>
    private static bool Walk(string folder, RawAcl folderDacl, int depth, DataDirectoryTakeBack.Trust trust, Action<string> say, ITakeBackNative native)
    {
        // Stays true only if every entry was either relocked or moved aside; failures are logged
        // and the walk goes on with the remaining entries.
        var clean = true;

        foreach (var path in native.Entries(folder))
        {
            if (Path.GetFileName(path).EndsWith(".ignored", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            EntryLook look;

            try
            {
                look = native.Look(path);
            }
            catch
            {
                // Unlike in Foreign, a failed look does not stop the walk; the entry is treated as
                // unreadable.
                look = EntryLook.Unreadable;
            }

            if (look.Gone)
            {
                continue;
            }

            string? wrong = null;

            // Reasons are checked in order: link, then extra file name, then owner. An entry whose
            // security could not be read is moved aside as well.
            if (look.IsLink)
            {
                wrong = "it is a link";
            }
            else if (!look.IsFolder && look.Names > 1)
            {
                wrong = "it is a second name for a file kept elsewhere";
            }
            else if (look.SecurityRead)
            {
                if (look.Owner is not { } owner)
                {
                    wrong = "it has no owner";
                }
                else if (!trust.Trusted(owner) && owner != TrustedInstaller)
                {
                    wrong = "another account made it (" + DataDirectoryTakeBack.Name(owner) + ")";
                }
            }
            else
            {
                wrong = "its owner may not be read";
            }

            if (wrong is not null)
            {
                try
                {
                    // FileNotFoundException means the entry vanished in the meantime, so it counts
                    // neither as moved nor as a failure.
                    var aside = native.MoveAside(path);

                    say($"moved {path} aside to {aside}, which nothing loads: {wrong}.");
                }
                catch (FileNotFoundException)
                {
                }
                catch (Exception ex)
                {
                    say($"could not move {path} aside ({wrong}; {ex.Message}).");

                    clean = false;
                }

                // An entry that was moved, or could not be moved, is never relocked or descended
                // into.
                continue;
            }

            // The owner is non-null here because every entry with a missing or unread owner was
            // moved aside above.
            var owner2 = look.Owner!;
            // An owner that passes Trusted but not Strong, and is not TrustedInstaller, keeps its
            // entry, but the child DACL is built with Administrators in its place, and Relock is
            // given Administrators rather than null.
            var foreign = !trust.Strong(owner2) && owner2 != TrustedInstaller;
            var dacl = DataDirectoryTakeBack.ChildDacl(folderDacl, look.IsFolder, foreign ? DataDirectoryTakeBack.Administrators : owner2);

            try
            {
                native.Relock(path, dacl, foreign ? DataDirectoryTakeBack.Administrators : null);
            }
            catch (Exception ex)
            {
                say($"could not lock {path} ({ex.Message}).");

                clean = false;

                // A folder that could not be relocked is not descended into.
                continue;
            }

            if (look.IsFolder)
            {
                // Same depth limit as Foreign: a folder at depth 7 is relocked, but its contents
                // are left as they are and the walk is reported as not clean.
                if (depth + 1 >= MaxDepth)
                {
                    say(path + " is nested deeper than the lock goes.");

                    clean = false;
                }
                else
                {
                    // Each subfolder's DACL becomes the parent DACL for its children; &= keeps a
                    // failure anywhere below from being lost to a later success.
                    clean &= Walk(path, dacl, depth + 1, trust, say, native);
                }
            }
        }

        return clean;
    }
}
