/*
 * The shapes the take-back shares: what a start secured (StartupFolders), the rule a held tree
 * judges an entry by (FolderRule), the native layer the take-back works through (ITakeBackNative,
 * with TakenFolder as the answer of TakeFolder), and an entry held open by handle (HeldEntry).
 */
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Lanverel.SensorService.Security;

/// <summary>Why an entry is not one to be changed, or null when it is.</summary>
internal delegate string? FolderRule(EntryLook look, string path);

/// <summary>What the start secured: the data folder, and the service's own folder in it.</summary>
internal readonly record struct StartupFolders(bool RootSecured, bool SensorFolderSecured);

/// <summary>
/// What TakeFolder found and did: whether the path is a real folder, whether its owner was set, who
/// owned it before (null when that could not be read) and, when the owner was not set, why.
/// </summary>
internal readonly record struct TakenFolder(bool IsFolder, bool OwnerSet, SecurityIdentifier? OwnerBefore, string? OwnerProblem);

/// <summary>The operating-system calls the take-back is made of, so tests can stand in for them.</summary>
internal interface ITakeBackNative
{
    /// <summary>Whether the account is a member of the local Administrators group.</summary>
    bool IsLocalAdministrator(SecurityIdentifier sid);

    /// <summary>Runs the work with the backup, restore and take-ownership privileges enabled.</summary>
    T Privileged<T>(Func<T> work);

    /// <summary>What the entry is, without following a link; Missing when nothing is there.</summary>
    EntryLook Look(string path);

    /// <summary>Renames the entry aside in its folder and returns the new path; FileNotFoundException when it is gone.</summary>
    string MoveAside(string path);

    /// <summary>The full paths of a folder's entries.</summary>
    IReadOnlyList<string> Entries(string folder);

    /// <summary>Sets the entry's DACL (protected), and its owner when one is given.</summary>
    void Relock(string path, RawAcl dacl, SecurityIdentifier? owner);

    /// <summary>Makes the owner own the folder and sets its protected DACL.</summary>
    TakenFolder TakeFolder(string path, SecurityIdentifier owner, RawAcl dacl);
}

/// <summary>An entry opened by handle: its path when opened, what it was, and whether it is held still.</summary>
internal sealed class HeldEntry : IDisposable
{
    public HeldEntry(string path, EntryLook look, SafeFileHandle handle, bool pinned)
    {
        Path = path;
        Look = look;
        Handle = handle;
        Pinned = pinned;
    }

    public string Path { get; }
    public EntryLook Look { get; }
    public SafeFileHandle Handle { get; }
    /// <summary>Opened so that nothing else may rename or delete it while held.</summary>
    public bool Pinned { get; }

    public void Dispose() => Handle.Dispose();
}
