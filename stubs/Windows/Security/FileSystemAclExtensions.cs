// Stand-in for System.IO.FileSystemAclExtensions (GetAccessControl), which throws off Windows: the
// owner comes from the file system, the DACL is the one code set (kept with the file) or one read
// from the mode bits.
using System.Security.AccessControl;
using Lanverel.StandIn.Security;

namespace System.IO;

public static class FileSystemAclExtensions
{
    public static FileSecurity GetAccessControl(this FileInfo fileInfo, AccessControlSections includeSections) =>
        Fill(new FileSecurity(), fileInfo.FullName);

    private static T Fill<T>(T security, string path) where T : FileSystemSecurity
    {
        var sd = UnixFile.Read(path.TrimEnd('/') is { Length: > 0 } p ? p : "/");
        security.Owner = sd.Owner;
        security.Dacl = sd.Dacl;
        security.Protected = sd.Protected;
        return security;
    }
}
