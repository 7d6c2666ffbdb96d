/*
 * Works on folder trees only through open handles: it holds a root, checks each entry against a
 * FolderRule, and removes entries or moves refused ones aside into a held folder. HoldRoot opens
 * the root and confirms that the path still leads to the held handle. Remove and RemoveContents
 * then recurse over children, opened by name relative to their held parent. RemoveIfEmpty and
 * RemoveRootIfEmpty delete folders that are left empty. Every outcome is reported through the say
 * callback rather than thrown.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;

using Microsoft.Win32.SafeHandles;

namespace Lanverel.SensorService.Security;

/// <summary>
/// What is about to be worked on is fixed by a handle, then asked by path.
///
/// Checking the path and then working on it by name lets a name meant for a folder be put anywhere between: Windows only
/// consults it on later use, so the rest of the path can follow the check. So the path is never the thing acted on, only
/// what is looked up; what is looked up is a handle first, and it is only on that handle, held, that a path is asked again,
/// so a second name put in between is caught by asking again.
/// </summary>
internal static class HeldTree
{
    /// <remarks>How deep folders within folders are gone through; one nested deeper is left, so a loop ends.</remarks>
    internal const int MaxDepth = 16;
    /// <summary>
    /// The directory bit in the attributes that a parent listing returns for each name.
    /// </summary>
    private const uint AttributeDirectory = 0x10;

    /// <summary>The one trust every standing arrangement is proved against: what the services folder is.</summary>
    /// <remarks><para>Only the services' own accounts are trusted; administrators get no standing.</para>
    /// <para>Built once from the identity the service runs under, or the one given, instead of asked on every look.</para></remarks>
    internal static FolderRule ServicesOwn(SecurityIdentifier? self = null)
    {
        // An explicit identity lets a caller check against an account other than the running one.
        var identity = self ?? ProcessAccount.Current.Sid;
        var trust = new DataDirectoryTakeBack.Trust(identity, TakeBackNative.Instance, servicesOwnOnly: true);
        // The returned rule ignores its path argument and judges only the entry's look against the
        // captured trust.
        return (look, _) => DataDirectoryTakeBack.WhyNotTheServicesFolder(look, trust);
    }

    /// <summary>Opens a held handle at a root path, or says why when there is nothing to open.</summary>
    /// <param name="mustPin">The entry must be pinned, so what is inside is worked on only through its handle; one that
    /// cannot be pinned is refused, the same as a root no handle can open at all.</param>
    /// <returns>The held entry, or null when there is nothing there to hold, it cannot be opened at all, or the rule or
    /// its place refuses it.</returns>
    internal static HeldEntry? HoldRoot(string path, FolderRule rule, Action<string> say, bool mustPin = false)
    {
        HeldEntry held;
        try
        {
            // A null result means nothing exists at the path, which is a quiet no-op rather than
            // an error.
            var current = TakeBackNative.Hold(path);
            if (current is null)
            {
                say(path + " is not there; nothing to do.");
                return null;
            }
            held = current;
        }
        catch (Exception ex)
        {
            say(path + " could not be opened (" + ex.Message + "); nothing in it is touched.");
            return null;
        }
        // Because of ??, the path is re-checked against the handle only when the rule has already
        // accepted the entry.
        var problem = rule(held.Look, path) ?? WhyNotAt(held.Handle, path);
        if (problem is null && !held.Pinned)
        {
            // Something opened the folder with permission to rename it: what is inside is worked on by its own handle, and
            // the folder itself is left, because the name could be changed between the check of it and anything done to
            // what is inside by path.
            if (mustPin)
            {
                held.Dispose();
                say(path + " is held open by another program that shares nothing, so it cannot be held still; nothing in it is worked on by path.");
                return null;
            }
            say(path + " is held open by another program that shares nothing; what is in it is worked on through its handle only, and the folder itself is left.");
        }
        if (problem is null)
        {
            return held;
        }
        // Every refusal releases the handle before returning, so a null result never leaves the
        // root held.
        held.Dispose();
        say(path + " is not used: " + problem + ". Nothing in it is moved or deleted.");
        return null;
    }

    /// <returns>null when this path is the place that handle is; otherwise a reason why not.</returns>
    /// <remarks>
    /// The path that was checked is asked again, and has to come back to the same place: a link on the way does not
    /// change what is held open, but it changes which folder the path finds, so the place found is compared with the
    /// place the path spells out.
    /// </remarks>
    internal static string? WhyNotAt(SafeFileHandle handle, string path)
    {
        // This is where the held handle actually resolves on disk.
        var place = TakeBackNative.FinalPath(handle);
        if (place is null)
        {
            return "Windows would not say where it is";
        }
        // The path is made absolute and passed through LongPath so that both sides are in the same
        // form before they are compared.
        var named = TakeBackNative.LongPath(Path.GetFullPath(path));
        return Same(place, named) ? null : "Windows finds it at " + place + ", so a link on the way leads elsewhere";
    }

    /// <summary>
    /// Compares case-insensitively and ignores trailing backslashes, so "C:\Data\" and "c:\data"
    /// count as the same place.
    /// </summary>
    private static bool Same(string a, string b) =>
        a.TrimEnd('\\').Equals(b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    // opening, moving and deleting, over a held tree.

    /// <summary>Opens a child folder by its name, on a handle held to its parent, and says why when it is not one to be changed.</summary>
    /// <returns>The folder's held entry when it is present and as the rule describes a folder; null when it is not there,
    /// or the rule refuses it and it is set aside.</returns>
    /// <param name="hold">Whether the folder is opened to be held; a refused one is then opened again without holding
    /// before it is set aside.</param>
    internal static HeldEntry? Folder(HeldEntry parent, string name, HeldEntry aside, FolderRule rule, Action<string> say, out bool found, bool hold = false)
    {
        // found tells the caller whether the folder was absent or was present and refused.
        found = false;
        var folder = TakeBackNative.OpenIn(parent, name, hold);
        if (folder is null)
        {
            return null;
        }
        found = true;
        // A folder the rule refuses is moved aside, on its handle.
        var why = rule(folder.Look, folder.Path);
        if (why is null)
        {
            return folder;
        }
        using (folder)
        {
            if (hold)
            {
                // The held handle is let go of first, so it does not keep the folder from being moved aside.
                folder.Dispose();
                // If the folder vanished between closing and reopening, nothing is set aside, yet
                // the method still returns null with found true.
                using var observed = TakeBackNative.OpenIn(parent, name, hold: false);
                if (observed is not null)
                {
                    SetAside(observed, aside, why, say);
                }
            }
            else
            {
                SetAside(folder, aside, why, say);
            }
        }
        return null;
    }

    /// <param name="into">The directory the entry is moved into, by its handle.</param>
    /// <returns>True when it is out of the way; false when it is still in it, said about, and left.</returns>
    internal static bool SetAside(HeldEntry entry, HeldEntry into, string why, Action<string> say)
    {
        var name = Path.GetFileName(entry.Path);
        // Each try asks AsideName for a fresh name, up to three in total.
        for (var tries = 0; tries < 3; tries++)
        {
            var new_name = TakeBackNative.AsideName(name);
            var code = TakeBackNative.RenameInto(entry, into, new_name);
            // A code of zero or above counts as success.
            if (code >= 0)
            {
                say($"moved {entry.Path} aside to {Path.Combine(into.Path, new_name)}, which nothing reads or deletes: {why}.");
                return true;
            }
            // Only this status makes the loop try another name, which the final message reports as
            // every name being taken. Any other failure ends the attempt at once.
            if (code != unchecked((int)0xC0000035))
            {
                say($"could not move {entry.Path} aside ({TakeBackNative.Describe(code)}); it is left where it is, untouched: {why}.");
                return false;
            }
        }
        say($"could not move {entry.Path} aside (every name tried was taken); it is left where it is, untouched: {why}.");
        return false;
    }

    /// <summary>Removes an entry from its parent tree and from disk, or sets what the rule refuses aside, and says when it did neither.</summary>
    /// <remarks>
    /// Removed by its own open handle, so what is deleted is what is there, not a folder the path has since come to reach.
    /// </remarks>
    internal static bool Remove(HeldEntry parent, string name, HeldEntry aside, FolderRule rule, Action<string> say)
    {
        return Remove(parent, name, 0, aside, rule, say, listedAsFolder: null);
    }

    private static bool Remove(HeldEntry parent, string name, int depth, HeldEntry aside, FolderRule rule, Action<string> say,
        bool? listedAsFolder)
    {
        HeldEntry? entry;
        try
        {
            entry = TakeBackNative.OpenIn(parent, name, hold: false);
        }
        catch (Exception ex)
        {
            say($"could not open {Path.Combine(parent.Path, name)} to remove it ({ex.Message}); it is left.");
            return false;
        }
        if (entry is null)
        {
            // An entry that is not there counts as already removed.
            return true;
        }
        using var _ = entry;
        var look = entry.Look;
        // Its own attributes when they can be read; otherwise what listing its parent said, and a folder when nothing was listed.
        var asFolder = look == EntryLook.Unreadable ? (listedAsFolder ?? true) : look.IsFolder;
        if (asFolder || (look.IsLink && look.IsFolder))
        {
            // Only folders face the rule, so files are deleted without being checked.
            var why = rule(look, entry.Path);
            if (why is not null)
            {
                return SetAside(entry, aside, why, say);
            }
            // Top-level calls start at depth 0, and each level down adds one, so a folder at depth
            // 16 is reported and left unemptied.
            if (depth >= MaxDepth)
            {
                say(entry.Path + " is nested deeper than the removal goes; it is left.");
                return false;
            }
            // Contents go first, and a folder with anything left in it is not deleted, so the
            // whole call reports false.
            if (!RemoveContents(entry, depth, aside, rule, say))
            {
                return false;
            }
        }
        // The delete goes through the entry's own handle, so it removes the object that was
        // opened.
        var code = TakeBackNative.Delete(entry);
        if (code >= 0)
        {
            return true;
        }
        say($"could not remove {entry.Path} ({TakeBackNative.Describe(code)}); it is left.");
        return false;
    }

    /// <summary>Removes each entry in a held folder, or sets aside what the rule refuses, and says about what it leaves.</summary>
    /// <returns>True when the folder is now empty.</returns>
    internal static bool RemoveContents(HeldEntry folder, HeldEntry aside, FolderRule rule, Action<string> say) =>
        RemoveContents(folder, 0, aside, rule, say);

    private static bool RemoveContents(HeldEntry folder, int depth, HeldEntry aside, FolderRule rule, Action<string> say)
    {
        IReadOnlyList<(string Name, uint Attributes)> names;
        try
        {
            names = TakeBackNative.List(folder);
        }
        catch (Exception ex)
        {
            say($"could not list {folder.Path} ({ex.Message}); it is left.");
            return false;
        }
        // &= keeps going after a failure, so every entry is attempted and a single false marks the
        // folder as not emptied.
        var ok = true;
        foreach (var (name, attributes) in names)
        {
            var listedAsFolder = (attributes & AttributeDirectory) != 0;
            ok &= Remove(folder, name, depth + 1, aside, rule, say, listedAsFolder);
        }
        return ok;
    }

    /// <summary>Removes an empty folder of its own, and says when one is there and cannot be removed.</summary>
    /// <returns>True when the folder is not there afterward.</returns>
    internal static bool RemoveIfEmpty(HeldEntry parent, string name, FolderRule rule, Action<string> say)
    {
        try
        {
            using var entry = TakeBackNative.OpenIn(parent, name, hold: false);
            if (entry is null)
            {
                return true;
            }
            // A refused folder is left silently, and false tells the caller it is still there.
            if (rule(entry.Look, entry.Path) is not null)
            {
                return false;
            }
            var code = TakeBackNative.Delete(entry);
            if (code >= 0)
            {
                say("removed the empty " + entry.Path);
                return true;
            }
            // This one failure status is not reported; the caller gets false with no message.
            if (code != unchecked((int)0xC0000101))
            {
                say($"could not remove {entry.Path} ({TakeBackNative.Describe(code)}).");
            }
            return false;
        }
        catch (Exception ex)
        {
            say("could not remove " + Path.Combine(parent.Path, name) + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>Removes a held root folder, when what it reached at start is what is still there and it is empty.</summary>
    /// <remarks>
    /// What was reached is asked again from the path and compared with what was held, before anything is deleted:
    /// Windows removes the folder by name, and the handle on it does not stop that.
    /// </remarks>
    internal static void RemoveRootIfEmpty(HeldEntry root, Action<string> say)
    {
        var path = root.Path;
        (uint Volume, ulong Index) was;
        try
        {
            // The volume and file index identify the folder independently of its path.
            was = TakeBackNative.Identity(root.Handle);
        }
        catch (Exception ex)
        {
            say("could not remove " + path + ": " + ex.Message);
            return;
        }
        finally
        {
            // finally disposes the root on every path, including failure, so the caller must not
            // use root after this call.
            root.Dispose();
        }
        try
        {
            // The folder is reopened by path, because the delete acts on whatever the path now
            // reaches.
            using var entry = TakeBackNative.OpenToRemove(path);
            if (entry is null)
            {
                return;
            }
            // A link, a non-folder, or a different identity means the path no longer reaches the
            // folder that was held.
            if (entry.Look.IsLink || !entry.Look.IsFolder || TakeBackNative.Identity(entry.Handle) != was)
            {
                say(path + " changed while it was held; it is left.");
                return;
            }
            var code = TakeBackNative.Delete(entry);
            if (code >= 0)
            {
                say("removed the empty " + path);
            }
            else if (code != unchecked((int)0xC0000101))
            {
                say($"could not remove {path} ({TakeBackNative.Describe(code)}).");
            }
        }
        catch (Exception ex)
        {
            say("could not remove " + path + ": " + ex.Message);
        }
    }
}
