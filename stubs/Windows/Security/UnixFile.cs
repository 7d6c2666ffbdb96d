// Stand-in helper for the Windows security stand-ins: this machine's file facts (lstat: owner uid,
// mode, link count, device and inode), lchown, and the security descriptor that code set on a
// file, kept in the root-only extended attribute trusted.lanverel.sd so that it moves with the file
// and a later read sees it.
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Lanverel.StandIn.Security;

internal static class UnixFile
{
    private const string SdAttribute = "trusted.lanverel.sd";

    [StructLayout(LayoutKind.Sequential)]
    internal struct Stat
    {
        public ulong Dev;
        public ulong Ino;
        public ulong NLink;
        public uint Mode;
        public uint Uid;
        public uint Gid;
        private int _pad0;
        public ulong RDev;
        public long Size;
        public long BlkSize;
        public long Blocks;
        public long ATime, ATimeNs, MTime, MTimeNs, CTime, CTimeNs;
        private long _r0, _r1, _r2;
    }

    [DllImport("libc", SetLastError = true, EntryPoint = "lstat")]
    private static extern int lstat_(string path, out Stat buf);

    [DllImport("libc", SetLastError = true, EntryPoint = "fstat")]
    private static extern int fstat_(int fd, out Stat buf);

    [DllImport("libc", SetLastError = true)]
    private static extern int lchown(string path, uint owner, uint group);

    [DllImport("libc", SetLastError = true)]
    private static extern nint lgetxattr(string path, string name, byte[]? value, nint size);

    [DllImport("libc", SetLastError = true)]
    private static extern int lsetxattr(string path, string name, byte[] value, nint size, int flags);

    public static bool TryLStat(string path, out Stat st) => lstat_(path, out st) == 0;

    public static Stat LStat(string path) =>
        lstat_(path, out var st) == 0 ? st : throw Error(path);

    public static Stat FStat(int fd) =>
        fstat_(fd, out var st) == 0 ? st : throw Error("fd " + fd);

    public static bool IsDirectory(in Stat st) => (st.Mode & 0xF000) == 0x4000;
    public static bool IsLink(in Stat st) => (st.Mode & 0xF000) == 0xA000;

    public static Exception Error(string what)
    {
        var errno = Marshal.GetLastPInvokeError();
        return errno switch
        {
            2 or 20 => new FileNotFoundException($"{what}: {Marshal.GetPInvokeErrorMessage(errno)}", what),
            1 or 13 => new UnauthorizedAccessException($"{what}: {Marshal.GetPInvokeErrorMessage(errno)}"),
            _ => new IOException($"{what}: {Marshal.GetPInvokeErrorMessage(errno)}", errno),
        };
    }

    /// <summary>The owner: the SID code set, while the file system still gives it to that account; else the file's uid.</summary>
    public static SecurityIdentifier OwnerOf(in Stat st, SecurityDescriptorText? kept)
    {
        if (kept?.Owner is { } owner && Sids.UidOf(owner) == st.Uid)
            return owner;
        return Sids.OfUid(st.Uid);
    }

    /// <summary>The descriptor code set on this file, or null (none set, or this process may not read it).</summary>
    public static SecurityDescriptorText? Kept(string path)
    {
        var size = lgetxattr(path, SdAttribute, null, 0);
        if (size <= 0) return null;
        var buffer = new byte[size];
        size = lgetxattr(path, SdAttribute, buffer, size);
        return size <= 0 ? null : SecurityDescriptorText.Parse(buffer.AsSpan(0, (int)size).ToArray());
    }

    /// <summary>The whole descriptor as this machine has it: the kept one, or one read from the owner and mode bits.</summary>
    public static SecurityDescriptorText Read(string path)
    {
        var st = LStat(path);
        var kept = Kept(path);
        var owner = OwnerOf(st, kept);
        var dacl = kept?.Dacl ?? FromMode(path, st, owner);
        return new SecurityDescriptorText(owner, dacl, kept?.Protected ?? false);
    }

    /// <summary>
    /// Sets owner and/or DACL: the owner becomes the file's uid where the SID has one, the DACL sets
    /// the mode bits (what Users or Authenticated Users may do becomes group and other),
    /// and both are kept for later reads.
    /// </summary>
    public static void Write(string path, SecurityIdentifier? owner, RawAcl? dacl, bool? isProtected)
    {
        var st = LStat(path);
        var kept = Kept(path);
        if (owner is not null && Sids.UidOf(owner) is { } uid && uid != st.Uid && lchown(path, uid, uint.MaxValue) != 0)
            throw Error(path);
        var merged = new SecurityDescriptorText(
            owner ?? kept?.Owner ?? OwnerOf(st, kept),
            dacl ?? kept?.Dacl,
            isProtected ?? kept?.Protected ?? false);
        if (dacl is not null && !IsLink(st))
            File.SetUnixFileMode(path, ModeOf(dacl, IsDirectory(st), st.Mode));
        var bytes = merged.ToBytes();
        if (lsetxattr(path, SdAttribute, bytes, bytes.Length, 0) != 0)
            throw Error(path);
    }

    private const int ReadBit = 0x1, WriteBit = 0x2 | 0x4, ExecuteBit = 0x20;
    private const int GenericAll = 0x10000000, GenericExecute = 0x20000000, GenericWrite = 0x40000000;
    private const int GenericRead = unchecked((int)0x80000000);

    private static UnixFileMode ModeOf(RawAcl dacl, bool folder, uint before)
    {
        var others = 0;
        var e = dacl.GetEnumerator();
        while (e.MoveNext())
        {
            if (e.Current is not QualifiedAce { AceQualifier: AceQualifier.AccessAllowed } ace) continue;
            if ((ace.AceFlags & AceFlags.InheritOnly) != 0) continue;
            if (ace.SecurityIdentifier.Value is not (Sids.Users or Sids.AuthenticatedUsers)) continue;
            var mask = ace.AccessMask;
            if ((mask & GenericAll) != 0) mask |= 0x1FF;
            if ((mask & GenericRead) != 0) mask |= ReadBit;
            if ((mask & GenericWrite) != 0) mask |= WriteBit;
            if ((mask & GenericExecute) != 0) mask |= ExecuteBit;
            others |= mask;
        }
        // The owner keeps what it had (a folder's owner always lists and enters it).
        var mode = (UnixFileMode)(before & 0x1C0) | UnixFileMode.UserRead | UnixFileMode.UserWrite;
        if (folder) mode |= UnixFileMode.UserExecute;
        if ((others & ReadBit) != 0) mode |= UnixFileMode.GroupRead | UnixFileMode.OtherRead;
        // A file is run by others only where its owner may run it.
        if (folder ? (others & (ReadBit | ExecuteBit)) != 0 : (others & ExecuteBit) != 0 && (before & 0x40) != 0)
            mode |= UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;
        if ((others & WriteBit) != 0)
        {
            mode |= UnixFileMode.GroupWrite | UnixFileMode.OtherWrite;
            // Users may add files to a folder but not remove another's.
            if (folder) mode |= UnixFileMode.StickyBit;
        }
        return mode;
    }

    /// <summary>
    /// A DACL read from the mode bits: the owner's bits for the owner, the other bits for Users where
    /// its folder lets others in (a folder others may not search bars them from what it holds).
    /// </summary>
    private static RawAcl FromMode(string path, in Stat st, SecurityIdentifier owner)
    {
        var folder = IsDirectory(st);
        var inherit = folder ? AceFlags.ObjectInherit | AceFlags.ContainerInherit : AceFlags.None;
        static int Rights(uint bits, bool folder) =>
            ((bits & 4) != 0 ? 0x120089 : 0) | ((bits & 2) != 0 ? 0x130116 | (folder ? 0x40 : 0) : 0) | ((bits & 1) != 0 ? 0x1200A0 : 0);
        var acl = new RawAcl(GenericAcl.AclRevision, 2);
        var ownerRights = Rights((st.Mode >> 6) & 7, folder) | 0xD0000; // the owner may change permissions and owner
        acl.InsertAce(acl.Count, new CommonAce(inherit, AceQualifier.AccessAllowed, ownerRights, owner, false, null));
        var otherRights = Path.GetDirectoryName(path) is { Length: > 0 } parent && TryLStat(parent, out var up) && (up.Mode & 1) == 0
            ? 0 : Rights(st.Mode & 7, folder);
        if (otherRights != 0)
            acl.InsertAce(acl.Count, new CommonAce(inherit, AceQualifier.AccessAllowed, otherRights,
                new SecurityIdentifier(Sids.Users), false, null));
        return acl;
    }
}
