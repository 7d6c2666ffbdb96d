/*
 * Creates and locks the service's data folders. Harden makes a folder (under a data root this start
 * secured) and takes it back with the service's permissions: SYSTEM and Administrators in full,
 * CREATOR OWNER in full on what is made inside, and users as much as UserAccess says. IsRedirected
 * tells a folder that is a link; RefusedRootOf names the data root this start could not secure.
 */
using System.Collections.Concurrent;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Security;

internal static class DataDirectorySecurity
{
    /// <summary>What users may do in a folder: nothing, read it, or read it and add files.</summary>
    internal enum UserAccess
    {
        None,
        ReadOnly,
        ReadAndAddFiles,
    }

    // FILE_ADD_FILE (0x2) and FILE_ADD_SUBDIRECTORY (0x4) on a folder.
    private const int AddFiles = 0x2 | 0x4;

    /// <summary>Data roots this start could not secure, compared without case.</summary>
    private static readonly ConcurrentDictionary<string, bool> s_roots = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Records how a data root came out of this start (or a later take-back).</summary>
    internal static void Record(string root, bool secured) => s_roots[Full(root)] = secured;

    /// <summary>The refused data root the path is in (or is), or null when its root was secured or never judged.</summary>
    internal static string? RefusedRootOf(string path)
    {
        var full = Full(path);
        foreach (var (root, secured) in s_roots)
        {
            if (secured) continue;
            if (string.Equals(full, root, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return root;
        }
        return null;
    }

    /// <summary>The protected DACL of a service folder with the given user access.</summary>
    internal static RawAcl Dacl(UserAccess users)
    {
        var security = new DirectorySecurity();
        void Allow(SecurityIdentifier sid, FileSystemRights rights,
            InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            PropagationFlags propagate = PropagationFlags.None) =>
            security.AddAccessRule(new FileSystemAccessRule(sid, rights, inherit, propagate, AccessControlType.Allow));
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        Allow(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), FileSystemRights.FullControl);
        Allow(DataDirectoryTakeBack.Administrators, FileSystemRights.FullControl);
        Allow(new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null), FileSystemRights.FullControl,
            propagate: PropagationFlags.InheritOnly);
        var usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
        if (users != UserAccess.None)
            Allow(usersSid, FileSystemRights.ReadAndExecute);
        // Adding files is granted on the folder itself only, so what is added stays its maker's.
        if (users == UserAccess.ReadAndAddFiles)
            Allow(usersSid, (FileSystemRights)AddFiles, InheritanceFlags.None);
        return new RawSecurityDescriptor(security.GetSecurityDescriptorBinaryForm(), 0).DiscretionaryAcl
               ?? throw new InvalidOperationException("the folder's DACL is missing");
    }

    /// <summary>
    /// Creates the folder and locks it: anything in its place that another account made is moved
    /// aside first, then the folder is taken back and what is inside re-locked. False when it may
    /// not be used (its data root was refused at this start, or the take-back failed).
    /// </summary>
    internal static bool Harden(string dir, UserAccess users, ILogger logger)
    {
        if (RefusedRootOf(dir) is { } root)
        {
            logger.LogError("{Dir} is not used: its data folder {Root} could not be secured at this start", dir, root);
            return false;
        }
        var native = TakeBackNative.Instance;
        try
        {
            if (!DataDirectoryTakeBack.ClearTheWay(dir, logger, native))
                return false;
            Directory.CreateDirectory(dir);
            return DataDirectoryTakeBack.TakeBack(dir, Dacl(users), lookInside: true, logger, native);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "could not secure {Dir}; it is not used", dir);
            return false;
        }
    }

    /// <summary>Whether the folder is a link (a reparse point) to somewhere else; such a folder is not used.</summary>
    internal static bool IsRedirected(string dir, ILogger logger)
    {
        try
        {
            var info = new DirectoryInfo(dir);
            if (!info.Exists || !info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                return false;
            logger.LogError("{Dir} is a link to {Target}; it is not used", dir, info.LinkTarget ?? "an unknown place");
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "could not tell whether {Dir} is a link; it is not used", dir);
            return true;
        }
    }

    private static string Full(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}
