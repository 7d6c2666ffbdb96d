// Stand-in for System.IO.FileSystemAclExtensions (GetAccessControl / SetAccessControl), which
// throws off Windows: the owner comes from the file system, the DACL is the one code set (kept with
// the file) or one read from the mode bits; setting changes the file's owner and mode and keeps both.
using System.Security.AccessControl;
using Lanverel.StandIn.Security;

namespace System.IO;

public static class FileSystemAclExtensions
{
    public static FileSecurity GetAccessControl(this FileInfo fileInfo, AccessControlSections includeSections) =>
        Fill(new FileSecurity(), fileInfo.FullName);

    public static DirectorySecurity GetAccessControl(this DirectoryInfo directoryInfo, AccessControlSections includeSections) =>
        Fill(new DirectorySecurity(), directoryInfo.FullName);

    public static void SetAccessControl(this FileInfo fileInfo, FileSecurity fileSecurity) =>
        UnixFile.Write(fileInfo.FullName, fileSecurity.Owner, fileSecurity.Dacl, fileSecurity.Protected);

    public static void SetAccessControl(this DirectoryInfo directoryInfo, DirectorySecurity directorySecurity) =>
        UnixFile.Write(directoryInfo.FullName, directorySecurity.Owner, directorySecurity.Dacl, directorySecurity.Protected);

    private static T Fill<T>(T security, string path) where T : FileSystemSecurity
    {
        var sd = UnixFile.Read(path.TrimEnd('/') is { Length: > 0 } p ? p : "/");
        security.Owner = sd.Owner;
        security.Dacl = sd.Dacl;
        security.Protected = sd.Protected;
        return security;
    }
}
