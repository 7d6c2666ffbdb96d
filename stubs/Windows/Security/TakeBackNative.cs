// Stand-in for the take-back's Windows native layer (NT handles opened relative to a held folder,
// renames and deletes by handle with their NTSTATUS codes, owner and DACL setting with the backup,
// restore and take-ownership privileges). Here: file descriptors opened O_PATH|O_NOFOLLOW, the *at
// calls relative to them, lstat/fstat for what an entry is, and the security stand-ins (owner from
// the file system, DACL kept with the file, mode bits set from it). errno maps to the NTSTATUS
// codes the callers test (0xC0000035 name collision, 0xC0000101 directory not empty).
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Lanverel.StandIn.Security;
using Microsoft.Win32.SafeHandles;

namespace Lanverel.SensorService.Security;

internal sealed class TakeBackNative : ITakeBackNative
{
    public static readonly TakeBackNative Instance = new();

    private const int O_RDONLY = 0, O_NOFOLLOW = 0x20000, O_CLOEXEC = 0x80000, O_PATH = 0x200000;
    private const int AT_FDCWD = -100, AT_REMOVEDIR = 0x200;
    private const uint RENAME_NOREPLACE = 1;
    private const uint AttributeDirectory = 0x10, AttributeNormal = 0x80, AttributeReparsePoint = 0x400;

    [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
    [DllImport("libc", SetLastError = true)] private static extern int openat(int dirfd, string path, int flags);
    [DllImport("libc", SetLastError = true)] private static extern int mkdirat(int dirfd, string path, uint mode);
    [DllImport("libc", SetLastError = true)] private static extern int renameat2(int olddirfd, string oldpath, int newdirfd, string newpath, uint flags);
    [DllImport("libc", SetLastError = true)] private static extern int unlinkat(int dirfd, string path, int flags);

    private TakeBackNative() { }

    public bool IsLocalAdministrator(SecurityIdentifier sid) =>
        sid == DataDirectoryTakeBack.Administrators
        || Sids.UidOf(sid) is { } uid && new WindowsPrincipal(new WindowsIdentity(uid)).IsInRole(DataDirectoryTakeBack.Administrators);

    // The service runs as root, which holds what the Windows privileges grant.
    public T Privileged<T>(Func<T> work) => work();

    public EntryLook Look(string path)
    {
        if (!UnixFile.TryLStat(path, out var st))
        {
            var error = UnixFile.Error(path);
            if (error is FileNotFoundException) return EntryLook.Missing;
            throw error;
        }
        SecurityDescriptorText sd;
        try
        {
            sd = UnixFile.Read(path);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException)
        {
            return new EntryLook(false, UnixFile.IsDirectory(st), UnixFile.IsLink(st), (uint)st.NLink, false, null!, null!);
        }
        return new EntryLook(false, UnixFile.IsDirectory(st), UnixFile.IsLink(st),
            UnixFile.IsDirectory(st) ? 1u : (uint)st.NLink, true, sd.Owner!, sd.Dacl!);
    }

    public string MoveAside(string path)
    {
        var folder = Path.GetDirectoryName(path) ?? throw new IOException(path + " has no folder");
        for (var tries = 0; ; tries++)
        {
            var aside = Path.Combine(folder, AsideName(Path.GetFileName(path)));
            if (renameat2(AT_FDCWD, path, AT_FDCWD, aside, RENAME_NOREPLACE) == 0)
                return aside;
            if (Marshal.GetLastPInvokeError() != 17 || tries == 3)
                throw UnixFile.Error(path);
        }
    }

    public IReadOnlyList<string> Entries(string folder) =>
        Directory.EnumerateFileSystemEntries(folder).ToList();

    public void Relock(string path, RawAcl dacl, SecurityIdentifier? owner) =>
        UnixFile.Write(path, owner, dacl, isProtected: true);

    public TakenFolder TakeFolder(string path, SecurityIdentifier owner, RawAcl dacl)
    {
        var st = UnixFile.LStat(path);
        if (!UnixFile.IsDirectory(st) || UnixFile.IsLink(st))
            return new TakenFolder(false, false, null, null);
        SecurityIdentifier? before = null;
        try { before = UnixFile.Read(path).Owner; }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException) { }
        string? ownerProblem = null;
        try { UnixFile.Write(path, owner, null, null); }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException) { ownerProblem = e.Message; }
        // The permissions are set whether or not the owner could be; a failure to set them is thrown.
        UnixFile.Write(path, null, dacl, isProtected: true);
        return new TakenFolder(true, ownerProblem is null, before, ownerProblem);
    }

    // ---- handles ----------------------------------------------------------------------------

    /// <summary>The entry at a path, held open; null when nothing is there.</summary>
    public static HeldEntry? Hold(string path) => Open(AT_FDCWD, path, path, hold: true);

    /// <summary>The entry by name in a held folder; null when nothing is there.</summary>
    public static HeldEntry? OpenIn(HeldEntry parent, string name, bool hold) =>
        Open((int)parent.Handle.DangerousGetHandle(), name, Path.Combine(parent.Path, name), hold);

    /// <summary>The entry at a path, opened to be removed; null when nothing is there.</summary>
    public static HeldEntry? OpenToRemove(string path) => Open(AT_FDCWD, path, path, hold: false);

    /// <summary>Makes a folder by name in a held folder and opens it.</summary>
    public static HeldEntry CreateFolderIn(HeldEntry parent, string name)
    {
        if (mkdirat((int)parent.Handle.DangerousGetHandle(), name, 0x1C0) != 0)
            throw UnixFile.Error(Path.Combine(parent.Path, name));
        return OpenIn(parent, name, hold: false) ?? throw new FileNotFoundException("the folder made went away", name);
    }

    /// <summary>Renames the held entry into a held folder under a new name, never replacing; an NTSTATUS.</summary>
    public static int RenameInto(HeldEntry entry, HeldEntry into, string newName)
    {
        var from = FinalPath(entry.Handle) ?? entry.Path;
        return renameat2(AT_FDCWD, from, (int)into.Handle.DangerousGetHandle(), newName, RENAME_NOREPLACE) == 0
            ? 0
            : Status(Marshal.GetLastPInvokeError());
    }

    /// <summary>Deletes the held entry (a folder only when empty); an NTSTATUS.</summary>
    public static int Delete(HeldEntry entry)
    {
        var path = FinalPath(entry.Handle) ?? entry.Path;
        return unlinkat(AT_FDCWD, path, entry.Look.IsFolder && !entry.Look.IsLink ? AT_REMOVEDIR : 0) == 0
            ? 0
            : Status(Marshal.GetLastPInvokeError());
    }

    /// <summary>An NTSTATUS in words.</summary>
    public static string Describe(int code) => unchecked((uint)code) switch
    {
        0 => "done",
        0xC0000035 => "0xC0000035: the name is taken",
        0xC0000101 => "0xC0000101: the folder is not empty",
        0xC0000034 => "0xC0000034: it is not there",
        0xC0000022 => "0xC0000022: access denied",
        0xC0000043 => "0xC0000043: it is in use",
        var other => $"0x{other:X8}",
    };

    /// <summary>A fresh name to set an entry aside under, ending in the aside suffix.</summary>
    public static string AsideName(string name) =>
        $"{name}.{Guid.NewGuid().ToString("N")[..8]}{DataDirectoryTakeBack.AsideSuffix}";

    /// <summary>The entries of a held folder by name, with their attributes (0x10 = folder).</summary>
    public static IReadOnlyList<(string Name, uint Attributes)> List(HeldEntry folder)
    {
        var path = FinalPath(folder.Handle) ?? folder.Path;
        var list = new List<(string, uint)>();
        foreach (var entry in Directory.EnumerateFileSystemEntries(path))
        {
            var attributes = AttributeNormal;
            if (UnixFile.TryLStat(entry, out var st))
                attributes = UnixFile.IsLink(st) ? AttributeReparsePoint
                    : UnixFile.IsDirectory(st) ? AttributeDirectory : AttributeNormal;
            list.Add((Path.GetFileName(entry), attributes));
        }
        return list;
    }

    /// <summary>Where the handle is now, or null when that cannot be told.</summary>
    public static string? FinalPath(SafeFileHandle handle)
    {
        try
        {
            var target = new FileInfo("/proc/self/fd/" + (int)handle.DangerousGetHandle()).LinkTarget;
            return target is null || target.EndsWith(" (deleted)", StringComparison.Ordinal) ? null : target;
        }
        catch (IOException) { return null; }
    }

    /// <summary>The path in the form FinalPath answers in.</summary>
    public static string LongPath(string path) => Path.TrimEndingDirectorySeparator(path);

    /// <summary>The volume and file index of what the handle holds.</summary>
    public static (uint Volume, ulong Index) Identity(SafeFileHandle handle)
    {
        var st = UnixFile.FStat((int)handle.DangerousGetHandle());
        return ((uint)st.Dev, st.Ino);
    }

    /// <summary>A file's bytes and times, read without following a link; null when it cannot be, or is larger than max.</summary>
    public static (byte[] Bytes, DateTime Creation, DateTime Write)? ReadFileAsItself(string path, int max)
    {
        var fd = open(path, O_RDONLY | O_NOFOLLOW | O_CLOEXEC);
        if (fd < 0) return null;
        using var handle = new SafeFileHandle(fd, ownsHandle: true);
        try
        {
            var length = RandomAccess.GetLength(handle);
            if (length > max) return null;
            var bytes = new byte[length];
            var read = RandomAccess.Read(handle, bytes, 0);
            return (bytes[..read], File.GetCreationTimeUtc(handle), File.GetLastWriteTimeUtc(handle));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static HeldEntry? Open(int dirfd, string name, string path, bool hold)
    {
        var fd = openat(dirfd, name, O_PATH | O_NOFOLLOW | O_CLOEXEC);
        if (fd < 0)
        {
            var error = UnixFile.Error(path);
            if (error is FileNotFoundException) return null;
            throw error;
        }
        var handle = new SafeFileHandle(fd, ownsHandle: true);
        try
        {
            // Nothing here keeps others from renaming what is open; an entry asked to be held counts as pinned.
            return new HeldEntry(path, Instance.Look(path), handle, pinned: hold);
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    private static int Status(int errno) => unchecked(errno switch
    {
        17 => (int)0xC0000035,
        39 => (int)0xC0000101,
        2 or 20 => (int)0xC0000034,
        1 or 13 => (int)0xC0000022,
        16 or 26 => (int)0xC0000043,
        _ => (int)0xC0000001,
    });
}
