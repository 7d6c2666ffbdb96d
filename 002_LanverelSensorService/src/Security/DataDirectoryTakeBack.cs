/*
 * Judges the service's data folder and the entries in it, and moves aside or re-locks whatever
 * another account could have made, linked or loosened. ClearTheRoot and ClearTheWay judge a folder
 * path itself, CarryLicences copies verifying licence files out of a root that was moved aside,
 * SweepRoot judges the folders directly in the root, and TakeBack sets owner and permissions and
 * then walks the tree. Every public step runs inside native.Privileged and builds a fresh Trust,
 * so its administrator cache lasts only for that step. Permissions are compared by rebuilding what
 * a child would inherit from its folder (ChildDacl) and summing allow grants per account (Grants).
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Linq;
using Lanverel.SensorService.Licensing;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Security;

internal static class DataDirectoryTakeBack
{
    /// <summary>
    /// Entry names ending in this suffix, compared without case, are skipped by SweepRoot and Walk,
    /// so an entry carrying it is never judged or moved again.
    /// </summary>
    internal const string AsideSuffix = ".ignored";

    /// <summary>
    /// Walk starts at depth 0 and enters a subfolder only while depth + 1 stays below this. With 4,
    /// the root is listed at depth 0, a/ at 1, a/b/ at 2 and a/b/c/ at 3; a/b/c/d/ is judged and
    /// re-locked as an entry, but its contents are not listed.
    /// </summary>
    internal const int MaxDepth = 4;

    /// <summary>
    /// Rights mask tested by WhyNotTrusted: if an account that is neither neutral nor trusted holds
    /// any of these bits in an effective grant, the entry is set aside.
    /// </summary>
    internal const int ChangeRights = 0x000D0116;

    /// <summary>
    /// Rights mask tested by WhyNotTheServicesFolder against the effective grants of accounts that
    /// are neither neutral nor strong; any shared bit rejects the folder.
    /// </summary>
    internal const int PermissionRights = 0x000C0000;

    /// <summary>
    /// Generic access bits, which sit in the top four bits of a mask; Specific folds them into the
    /// file-specific masks below before any comparison is made.
    /// </summary>
    private const int GenericAll = unchecked((int)0x10000000);
    private const int GenericExecute = unchecked((int)0x20000000);
    private const int GenericWrite = unchecked((int)0x40000000);
    private const int GenericRead = unchecked((int)0x80000000);
    /// <summary>
    /// File-specific equivalents that Specific ORs in for each generic bit that is set.
    /// </summary>
    private const int FileAllAccess = 0x001F01FF;
    private const int FileGenericRead = 0x00120089;
    private const int FileGenericWrite = 0x00120116;
    private const int FileGenericExecute = 0x001200A0;

    /// <summary>
    /// Upper bound passed to the reader in CarryLicences; a larger file is logged and left behind.
    /// </summary>
    internal const int MaxLicenceBytes = 65536;

    /// <summary>
    /// Owner that TakeBack gives the data folder, that Walk gives entries with a non-strong owner,
    /// and that CarryLicences gives a copied licence whose old owner is unknown.
    /// </summary>
    internal static readonly SecurityIdentifier Administrators =
        new(WellKnownSidType.BuiltinAdministratorsSid, null);

    /// <summary>
    /// ChildDacl replaces CREATOR OWNER with the child's owner. It and the two SIDs below are
    /// Neutral, so their grants never make an entry untrusted or wider.
    /// </summary>
    private static readonly SecurityIdentifier CreatorOwner =
        new(WellKnownSidType.CreatorOwnerSid, null);

    private static readonly SecurityIdentifier CreatorGroup =
        new(WellKnownSidType.CreatorGroupSid, null);

    private static readonly SecurityIdentifier OwnerRights =
        new("S-1-3-4"); // OWNER RIGHTS well-known group

    /// <summary>
    /// Answers whether an account may own or hold rights on entries. Strong accepts only what
    /// KeptCheckIn.TrustedOwner accepts for the given self; Trusted also accepts local
    /// administrators unless servicesOwnOnly is set.
    /// </summary>
    internal sealed class Trust
    {
        private readonly SecurityIdentifier _self;
        private readonly ITakeBackNative _native;
        private readonly bool _servicesOwnOnly;
        /// <summary>
        /// Caches the administrator answer per SID, including a false stored after a failed lookup,
        /// so each account is asked of the native layer at most once per instance.
        /// </summary>
        private readonly Dictionary<SecurityIdentifier, bool> _administrators = new();

        public Trust(SecurityIdentifier self, ITakeBackNative native,
            bool servicesOwnOnly = false)
        {
            _self = self;
            _native = native;
            _servicesOwnOnly = servicesOwnOnly;
        }

        /// <summary>
        /// The self SID may be null here; its string, or null, is passed on as it is.
        /// </summary>
        public bool Strong(SecurityIdentifier sid) =>
            KeptCheckIn.TrustedOwner(sid.Value, _self?.Value);

        public bool Trusted(SecurityIdentifier sid)
        {
            if (Strong(sid))
            {
                return true;
            }
            // ClearTheWay, ClearTheRoot and SweepRoot always set this, so in those steps only a
            // strong account passes and administrators get no standing.
            if (_servicesOwnOnly)
            {
                return false;
            }
            if (!_administrators.TryGetValue(sid, out var isAdministrator))
            {
                try
                {
                    isAdministrator = _native.IsLocalAdministrator(sid);
                }
                catch
                {
                    isAdministrator = false;
                }
                _administrators[sid] = isAdministrator;
            }
            return isAdministrator;
        }
    }

    /// <summary>
    /// Returns true when the entry at path is absent, already acceptable, or was moved aside.
    /// Returns false only when it had to move and could not.
    /// </summary>
    internal static bool ClearTheWay(string path, ILogger logger,
        ITakeBackNative native, SecurityIdentifier? self = null)
    {
        var trust = new Trust(self ?? CurrentUser(), native, true);
        return native.Privileged(() =>
        {
            string? why;
            try
            {
                var look = native.Look(path);
                if (look.Gone)
                {
                    return true;
                }
                why = WhyNotTheServicesFolder(look, trust);
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "could not look at {Path}", path);
                why = "the service could not open it to see what it is";
            }
            return why is null || SetAside(path, why, logger, native);
        });
    }

    /// <summary>
    /// Ok false means the root must not be used on this start. Make asks for a new folder to be
    /// created, because the path was absent or was moved aside. MovedAside holds the new path only
    /// when a real folder was moved, since only then can licence files be carried from it.
    /// </summary>
    internal readonly record struct RootClearing(
        bool Ok, string? MovedAside, bool Make);

    internal static RootClearing ClearTheRoot(string path, ILogger logger,
        ITakeBackNative native, SecurityIdentifier? self = null)
    {
        var trust = new Trust(self ?? CurrentUser(), native, true);
        return native.Privileged(() =>
        {
            EntryLook look;
            try
            {
                look = native.Look(path);
            }
            catch (Exception ex)
            {
                // An unreadable root is neither moved nor used: Ok is false and no new folder is
                // asked for.
                logger.LogError(ex,
                    "could not open {Path} to see what it is; it is not used until a start can",
                    path);
                return new RootClearing(false, null, false);
            }
            // Nothing is there, so the root can simply be created.
            if (look.Gone)
            {
                return new RootClearing(true, null, true);
            }
            var why = WhyNotTheServicesFolder(look, trust);
            if (why is null)
            {
                return new RootClearing(true, null, false);
            }
            // A link to a folder counts as a link here, so its target is never offered for licence
            // carrying.
            var folder = !look.IsLink && look.IsFolder;
            try
            {
                var aside = native.MoveAside(path);
                if (folder)
                {
                    logger.LogWarning(
                        "moved {Path} aside to {Aside}, which nothing reads: {Why}. "
                        + "A new folder is made in its place, and the licence files in the old one "
                            + "that verify are copied into it; the history, the fan settings and the rest start again, "
                        + "and the folder moved aside is kept and never merged.",
                        path, aside, why);
                    return new RootClearing(true, aside, true);
                }
                logger.LogWarning(
                    "moved {Path} aside to {Aside}, which nothing reads or follows: {Why}. "
                    + "A new folder is made in its place.",
                    path, aside, why);
                return new RootClearing(true, null, true);
            }
            catch (FileNotFoundException)
            {
                return new RootClearing(true, null, true);
            }
            catch (Exception ex)
            {
                // Any other failure leaves the entry in place and the root unused.
                logger.LogError(ex,
                    "could not move {Path} aside ({Why}); it is not used. Something holds it open; "
                    + "signing out or restarting Windows closes that, and the next start moves it aside.",
                    path, why);
                return new RootClearing(false, null, false);
            }
        });
    }

    /// <summary>
    /// Copies each .aklc file from the folder moved aside into the new root when it is a plain file
    /// with one name, readable within MaxLicenceBytes, and accepted by verifies. Each file is
    /// handled on its own: a failure is logged and the loop goes on to the next.
    /// </summary>
    internal static void CarryLicences(string aside, string root,
        RawAcl rootDacl, Func<byte[], bool> verifies, ILogger logger,
        ITakeBackNative native)
    {
        native.Privileged(() =>
        {
            IReadOnlyList<string> entries;
            try
            {
                entries = native.Entries(aside);
            }
            catch (Exception ex)
            {
                logger.LogError(ex,
                    "could not list {Aside}; no licence file is copied from it",
                    aside);
                // This 0 is only a value for Privileged to return; nothing reads it.
                return 0;
            }
            foreach (var entry in entries)
            {
                var name = Path.GetFileName(entry);
                if (!name.EndsWith(".aklc", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                try
                {
                    var look = native.Look(entry);
                    if (look.Gone)
                    {
                        continue;
                    }
                    // A folder, a link or a file with more than one name (a hard link) is skipped,
                    // so only bytes stored in this entry alone are verified and copied.
                    if (look.IsLink || look.IsFolder || look.Names != 1)
                    {
                        logger.LogWarning(
                            "{Path} is not copied into {Root}: it is not a plain file with one name",
                            entry, root);
                        continue;
                    }
                    (byte[] Bytes, DateTime Creation, DateTime Write) file;
                    {
                        // A null result covers both a file that cannot be read as itself and one
                        // over the size limit.
                        if (TakeBackNative.ReadFileAsItself(entry, MaxLicenceBytes) is { } read)
                        {
                            file = read;
                        }
                        else
                        {
                            logger.LogWarning(
                                "{Path} is not copied into {Root}: it could not be read as itself, or is larger than a licence file",
                                entry, root);
                            continue;
                        }
                    }
                    if (!verifies(file.Bytes))
                    {
                        logger.LogWarning(
                            "{Path} is not copied into {Root}: it does not verify", entry, root);
                        continue;
                    }
                    var copy = Path.Combine(root, name);
                    // CreateNew throws when a file of that name already exists in the root, so an
                    // existing licence is never overwritten; the catch below logs this, and the
                    // file stays in the folder moved aside.
                    using (var stream = new FileStream(
                        copy, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        stream.Write(file.Bytes);
                    }
                    // The original creation and write times are set after the write, since writing
                    // would otherwise leave the current time on the copy.
                    File.SetCreationTimeUtc(copy, file.Creation);
                    File.SetLastWriteTimeUtc(copy, file.Write);
                    // The copy keeps its old owner, or Administrators when that owner was not
                    // known. It gets the permissions a file made in the root would inherit, with
                    // CREATOR OWNER turned into that owner.
                    var owner = look.Owner ?? Administrators;
                    native.Relock(copy, ChildDacl(rootDacl, false, owner), owner);
                    logger.LogWarning(
                        "copied {Name} into {Root} from the folder moved aside: it verifies, and {Owner} still owns it",
                        name, root, Name(owner));
                }
                catch (Exception ex)
                {
                    logger.LogError(ex,
                        "could not copy {Path} into {Root}; it stays in the folder moved aside",
                        entry, root);
                }
            }
            return 0;
        });
    }

    /// <summary>
    /// Moves aside each folder, link, or unjudgeable folder-like entry directly in the root when
    /// its name is not in own, does not end in AsideSuffix, and its owner is not strong. Plain
    /// files are not judged here. Returns false when listing fails or any move fails, but every
    /// entry is still tried.
    /// </summary>
    internal static bool SweepRoot(string root, IReadOnlyCollection<string> own,
        ILogger logger, ITakeBackNative native, SecurityIdentifier? self = null)
    {
        var trust = new Trust(self ?? CurrentUser(), native, true);
        return native.Privileged(() =>
        {
            IReadOnlyList<string> entries;
            try
            {
                entries = native.Entries(root);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "could not list {Path} to look for folders that are not the service's", root);
                return false;
            }
            var allGood = true;
            foreach (var entry in entries)
            {
                var name = Path.GetFileName(entry);
                if (name.EndsWith(AsideSuffix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (own.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }
                EntryLook look;
                try
                {
                    look = native.Look(entry);
                }
                catch (Exception ex)
                {
                    logger.LogDebug(ex, "could not look at {Path}", entry);
                    // A failed look continues as the Unreadable placeholder rather than being
                    // skipped.
                    look = EntryLook.Unreadable;
                }
                if (look.Gone)
                {
                    continue;
                }
                if (!IsFolderLike(look, entry))
                {
                    continue;
                }
                var why = WhyNotTheServicesInRoot(look, trust);
                if (why is not null)
                {
                    // The &= keeps a failure recorded while the loop goes on to the remaining
                    // entries.
                    allGood &= SetAside(entry, why, logger, native);
                }
            }
            return allGood;
        });
    }

    /// <summary>
    /// A real look answers from its flags. Only the Unreadable placeholder, whose flags say
    /// nothing, falls back to the file attributes; if even those fail, the entry is not treated as
    /// a folder and is left alone.
    /// </summary>
    private static bool IsFolderLike(EntryLook look, string path)
    {
        if (look.IsFolder || look.IsLink)
        {
            return true;
        }
        if (look != EntryLook.Unreadable)
        {
            return false;
        }
        try
        {
            return File.GetAttributes(path).HasFlag(FileAttributes.Directory);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Lighter than WhyNotTheServicesFolder: only the link, security-read and owner checks apply,
    /// so permissions are not inspected here. Null means the entry stays.
    /// </summary>
    internal static string? WhyNotTheServicesInRoot(EntryLook look, Trust trust)
    {
        if (look.IsLink)
        {
            return "it is a link, which neither Clarity nor Control makes";
        }
        if (!look.SecurityRead)
        {
            return "the service may not read who owns it";
        }
        var owner = look.Owner;
        if (owner is null)
        {
            return "it has no owner";
        }
        return trust.Strong(owner)
            ? null
            : $"another account made it ({Name(owner)})";
    }

    /// <summary>
    /// Also returns true when the look fails, so false comes only from a look that reports Gone.
    /// </summary>
    internal static bool IsThere(string path, ITakeBackNative native)
    {
        try
        {
            return !native.Look(path).Gone;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Returns null when the folder may be used, or else the reason that is logged when it is moved
    /// aside. The checks run in a fixed order, and the first that fails names the reason: link,
    /// unreadable security, not a folder, no owner, owner not strong, no permissions list, and then
    /// a grant that lets another account change permissions.
    /// </summary>
    internal static string? WhyNotTheServicesFolder(EntryLook look, Trust trust)
    {
        if (look.IsLink)
        {
            return "it is a link, which neither Clarity nor Control makes";
        }
        if (!look.SecurityRead)
        {
            return "the service may not read who owns it";
        }
        if (!look.IsFolder)
        {
            return "it is a file, not a folder";
        }
        var owner = look.Owner;
        if (owner is null)
        {
            return "it has no owner";
        }
        if (!trust.Strong(owner))
        {
            return $"another account made it ({Name(owner)})";
        }
        var dacl = look.Dacl;
        if (dacl is null)
        {
            return "it has no permissions list, so any account may change it";
        }
        // Only effective grants are checked, since inherit-only entries do not act on this folder.
        // Grants skips deny entries, so they neither pass nor reject a folder.
        foreach (var (sid, rights) in Grants(dacl).Named)
        {
            if (Neutral(sid) || trust.Strong(sid))
            {
                continue;
            }
            if ((rights & PermissionRights) != 0)
            {
                return $"{Name(sid)} may change its permissions";
            }
        }
        return null;
    }

    /// <summary>
    /// Judges each entry of the folder. It moves aside those that WhyNotTrusted rejects, re-locks
    /// those with a non-strong owner or with rights wider than the folder passes down, and descends
    /// into folders up to MaxDepth. Returns false if any move or re-lock fails. An exception from
    /// listing the folder itself is not caught here and propagates to the caller.
    /// </summary>
    private static bool Walk(string folder, RawAcl folderDacl, int depth,
        Trust trust, ILogger logger, ITakeBackNative native)
    {
        var allGood = true;
        foreach (var entry in native.Entries(folder))
        {
            if (Path.GetFileName(entry).EndsWith(AsideSuffix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            EntryLook look;
            try
            {
                look = native.Look(entry);
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "could not look at {Path}", entry);
                // A failed look becomes the Unreadable placeholder, which WhyNotTrusted then
                // judges like any other entry.
                look = EntryLook.Unreadable;
            }
            if (look.Gone)
            {
                continue;
            }
            // Entries rejected here are moved, not re-locked, and are not descended into.
            var why = WhyNotTrusted(look, trust);
            if (why is not null)
            {
                allGood &= SetAside(entry, why, logger, native);
                continue;
            }
            var dacl = look.Dacl;
            // WhyNotTrusted returned null, so Owner and Dacl are both known to be non-null here.
            var owner = look.Owner!;
            // An owner is strange when it passed only as a trusted administrator and not as a
            // strong account. Such an entry is handed to Administrators, and CREATOR OWNER grants
            // in the rebuilt list go to Administrators as well.
            var strange = !trust.Strong(owner);
            var desired = ChildDacl(folderDacl, look.IsFolder, strange ? Administrators : owner);
            // WiderThanItsFolder uses the strong test, so an administrator account's extra rights
            // still count as wider and lead to a re-lock.
            var wider = WiderThanItsFolder(look, desired, trust);
            if (strange || wider is not null)
            {
                try
                {
                    // The owner argument is Administrators only for a strange owner, and null
                    // otherwise.
                    native.Relock(entry, desired, strange ? Administrators : null);
                    // After a re-lock, the children are compared with the new list, which is what
                    // they will inherit from.
                    dacl = desired;
                    if (strange)
                    {
                        logger.LogWarning(
                            "gave {Path} to the Administrators group, with its folder's permissions: "
                            + "it was owned by {Owner}, an administrator's account whose programs "
                            + "could change it without elevation",
                            entry, Name(owner));
                    }
                    else
                    {
                        logger.LogWarning(
                            "re-locked {Path}: {Who} had rights to it that its folder does not give; "
                            + "it now has its folder's permissions",
                            entry, Name(wider!));
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex,
                        "could not re-lock {Path}; {Folder} is not used until it can be",
                        entry, folder);
                    allGood = false;
                    // A folder that could not be re-locked is not descended into.
                    continue;
                }
            }
            if (look.IsFolder && depth + 1 < MaxDepth)
            {
                allGood &= Walk(entry, dacl!, depth + 1, trust, logger, native);
            }
        }
        return allGood;
    }

    /// <summary>
    /// Makes Administrators the owner of path and sets dacl on it through TakeFolder. When
    /// lookInside is true, it then walks the contents with dacl as the parent list. Returns false
    /// when path is not a real folder, or when ownership could not be taken and the previous owner
    /// is unknown or not trusted.
    /// </summary>
    internal static bool TakeBack(string path, RawAcl dacl, bool lookInside,
        ILogger logger, ITakeBackNative native, SecurityIdentifier? self = null,
        bool servicesOwnOnly = false)
    {
        var trust = new Trust(self ?? CurrentUser(), native, servicesOwnOnly);
        return native.Privileged(() =>
        {
            var taken = native.TakeFolder(path, Administrators, dacl);
            if (!taken.IsFolder)
            {
                logger.LogError("{Path} is not a real folder; refusing to use it", path);
                return false;
            }
            // Ownership did not change, so the folder is kept only if its current owner is
            // trusted; this includes administrators unless servicesOwnOnly was passed.
            if (!taken.OwnerSet)
            {
                var owner = taken.OwnerBefore;
                if (owner is null || !trust.Trusted(owner))
                {
                    logger.LogError(
                        "{Path} is owned by {Owner} and the service could not take it back ({Why}); it is not used",
                        path, owner is null ? "an account the service may not read" : Name(owner),
                        taken.OwnerProblem ?? "no reason given");
                    return false;
                }
                logger.LogWarning(
                    "could not make the Administrators group the owner of {Path} ({Why}); it stays with {Owner}",
                    path, taken.OwnerProblem ?? "no reason given", Name(owner));
            }
            else
            {
                // Ownership moved to Administrators. The old owner is logged only when it was not
                // strong or could not be read; a strong previous owner goes unlogged.
                var owner = taken.OwnerBefore;
                if (owner is not null && !trust.Strong(owner))
                {
                    logger.LogWarning(
                        "{Path} was owned by {Owner}, not by the service; the Administrators group owns it now",
                        path, Name(owner));
                }
                else if (taken.OwnerBefore is null)
                {
                    logger.LogWarning(
                        "the service could not read who owned {Path}; the Administrators group owns it now",
                        path);
                }
            }
            // With lookInside false, the walk is skipped and the result is true.
            return !lookInside || Walk(path, dacl, 0, trust, logger, native);
        });
    }

    /// <summary>
    /// Returns true when the entry was moved or was already gone, and false when it is still in
    /// place. The warning appends WhatHappensNext, so the log says what the service does instead.
    /// </summary>
    private static bool SetAside(string path, string why, ILogger logger,
        ITakeBackNative native)
    {
        try
        {
            var aside = native.MoveAside(path);
            logger.LogWarning(
                "moved {Path} aside to {Aside}, which nothing reads: {Why}.{Next}",
                path, aside, why, WhatHappensNext(path));
            return true;
        }
        catch (FileNotFoundException)
        {
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex,
                "could not move {Path} aside ({Why}); {Folder} is not used until it can be",
                path, why, Path.GetDirectoryName(path));
            return false;
        }
    }

    /// <summary>
    /// Follows the same order of checks as WhyNotTheServicesFolder, but for entries inside the
    /// folder. Administrators count as trusted unless servicesOwnOnly is set, hard-linked files are
    /// rejected, and the grant test uses ChangeRights rather than PermissionRights.
    /// </summary>
    internal static string? WhyNotTrusted(EntryLook look, Trust trust)
    {
        if (look.IsLink)
        {
            return "it is a link, which neither Clarity nor Control makes";
        }
        // Folders are exempt because only files can carry more than one name.
        if (!look.IsFolder && look.Names > 1)
        {
            return "it is a second name for a file kept elsewhere";
        }
        if (!look.SecurityRead)
        {
            return "the service may not read its permissions";
        }
        var owner = look.Owner;
        if (owner is null)
        {
            return "it has no owner";
        }
        if (!trust.Trusted(owner))
        {
            return $"another account owns it ({Name(owner)})";
        }
        var dacl = look.Dacl;
        if (dacl is null)
        {
            return "it has no permissions list, so any account may change it";
        }
        foreach (var (sid, rights) in Grants(dacl).Named)
        {
            if (Neutral(sid) || trust.Trusted(sid))
            {
                continue;
            }
            if ((rights & ChangeRights) != 0)
            {
                return $"{Name(sid)} may change it";
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the first account, neither neutral nor strong, that holds a right the rebuilt list
    /// would not give it, or null. For example, if Users now holds FileAllAccess and desired gives
    /// Users FileGenericRead, the bits of FileAllAccess outside FileGenericRead are non-zero, so
    /// Users is returned. An account missing from desired is allowed 0, so any right it holds
    /// counts.
    /// </summary>
    internal static SecurityIdentifier? WiderThanItsFolder(EntryLook look,
        RawAcl desired, Trust trust)
    {
        var current = Grants(look.Dacl);
        var wanted = Grants(desired);
        foreach (var (sid, rights) in current.Named)
        {
            if (Neutral(sid) || trust.Strong(sid))
            {
                continue;
            }
            if ((rights & ~wanted.Named.GetValueOrDefault(sid)) != 0)
            {
                return sid;
            }
        }
        // Files pass nothing on, so only folders also compare the grants they hand down to their
        // own children.
        if (!look.IsFolder)
        {
            return null;
        }
        foreach (var (sid, rights) in current.Inherited)
        {
            if (Neutral(sid) || trust.Strong(sid))
            {
                continue;
            }
            if ((rights & ~wanted.Inherited.GetValueOrDefault(sid)) != 0)
            {
                return sid;
            }
        }
        return null;
    }

    /// <summary>
    /// Rebuilds the list that a new child of a folder with the parent list would inherit, with
    /// every entry marked Inherited. Files take ObjectInherit entries. Folders take
    /// ContainerInherit entries and keep the inherit flags unless NoPropagateInherit is set. An
    /// entry that only has ObjectInherit stays on a folder as inherit-only for its files. Entries
    /// that are not CommonAce are dropped.
    /// </summary>
    internal static RawAcl ChildDacl(RawAcl parent, bool childIsFolder,
        SecurityIdentifier childOwner)
    {
        var acl = new RawAcl(GenericAcl.AclRevision, parent.Count);
        // Copies the qualifier, mask, callback flag and opaque data; only the flags and the SID
        // change, and entries are appended in parent order.
        void Add(AceFlags flags, CommonAce from, SecurityIdentifier sid) =>
            acl.InsertAce(acl.Count, new CommonAce(flags | AceFlags.Inherited,
                from.AceQualifier, from.AccessMask, sid, from.IsCallback, from.GetOpaque()));
        var aces = parent.GetEnumerator();
        while (aces.MoveNext())
        {
            if (aces.Current is not CommonAce ace)
            {
                continue;
            }
            var toFiles = (ace.AceFlags & AceFlags.ObjectInherit) != 0;
            var toFolders = (ace.AceFlags & AceFlags.ContainerInherit) != 0;
            var stops = (ace.AceFlags & AceFlags.NoPropagateInherit) != 0;
            // CREATOR OWNER becomes a real grant only on the child, where it is made out to
            // childOwner.
            var forCreator = ace.SecurityIdentifier == CreatorOwner;
            if (!childIsFolder)
            {
                if (toFiles)
                {
                    Add(AceFlags.None, ace, forCreator ? childOwner : ace.SecurityIdentifier);
                }
            }
            else if (toFolders)
            {
                // NoPropagateInherit means the entry stops at this child: it applies here but
                // passes nothing further down.
                var passOn = stops
                    ? AceFlags.None
                    : ace.AceFlags & (AceFlags.ObjectInherit | AceFlags.ContainerInherit);
                // For example, CREATOR OWNER with ObjectInherit and ContainerInherit, on a folder
                // owned by X, yields a grant to X that acts on the folder plus an inherit-only
                // CREATOR OWNER entry, so deeper children get their own owners.
                if (forCreator)
                {
                    Add(AceFlags.None, ace, childOwner);
                    if (passOn != AceFlags.None)
                    {
                        Add(passOn | AceFlags.InheritOnly, ace, CreatorOwner);
                    }
                }
                else
                {
                    Add(passOn, ace, ace.SecurityIdentifier);
                }
            }
            else if (toFiles && !stops)
            {
                // A folder does not use a files-only entry itself, but keeps it inherit-only so
                // that files created inside still receive it.
                Add(AceFlags.ObjectInherit | AceFlags.InheritOnly, ace, ace.SecurityIdentifier);
            }
        }
        return acl;
    }

    /// <summary>
    /// Sums the allow entries of acl per account, after Specific. Named holds entries that act on
    /// the object itself (not InheritOnly); Inherited holds those with any inherit flag, so one
    /// entry may count in both. Deny and non-qualified entries are skipped, so the sums show what
    /// is granted, not what is finally allowed.
    /// </summary>
    internal static (Dictionary<SecurityIdentifier, int> Named,
        Dictionary<SecurityIdentifier, int> Inherited) Grants(RawAcl acl)
    {
        var named = new Dictionary<SecurityIdentifier, int>();
        var inherited = new Dictionary<SecurityIdentifier, int>();
        var aces = acl.GetEnumerator();
        while (aces.MoveNext())
        {
            if (aces.Current is not QualifiedAce { AceQualifier: AceQualifier.AccessAllowed })
            {
                continue;
            }
            var ace = (QualifiedAce)aces.Current;
            var rights = Specific(ace.AccessMask);
            if ((ace.AceFlags & AceFlags.InheritOnly) == 0)
            {
                named[ace.SecurityIdentifier] =
                    named.GetValueOrDefault(ace.SecurityIdentifier) | rights;
            }
            if ((ace.AceFlags & (AceFlags.ObjectInherit | AceFlags.ContainerInherit)) != 0)
            {
                inherited[ace.SecurityIdentifier] =
                    inherited.GetValueOrDefault(ace.SecurityIdentifier) | rights;
            }
        }
        return (named, inherited);
    }

    /// <summary>
    /// Folds each generic bit into its file-specific rights, then clears the top four bits where
    /// the generic bits sit. For example, a mask of GenericRead alone becomes exactly
    /// FileGenericRead, so it compares equal to a grant written out in specific rights.
    /// </summary>
    private static int Specific(int mask)
    {
        if ((mask & GenericAll) != 0)
        {
            mask |= FileAllAccess;
        }
        if ((mask & GenericWrite) != 0)
        {
            mask |= FileGenericWrite;
        }
        if ((mask & GenericRead) != 0)
        {
            mask |= FileGenericRead;
        }
        if ((mask & GenericExecute) != 0)
        {
            mask |= FileGenericExecute;
        }
        return mask & 0x0FFFFFFF;
    }

    /// <summary>
    /// These SIDs name whoever owns or created the object rather than a fixed account, so every
    /// rights test passes over them.
    /// </summary>
    private static bool Neutral(SecurityIdentifier sid) =>
        sid == CreatorOwner || sid == CreatorGroup || sid == OwnerRights;

    /// <summary>
    /// Text appended after the reason in SetAside's warning. The name is lowercased first, so
    /// matching ignores case, and unknown names add nothing. Each text starts with a space because
    /// the message places it right after a full stop.
    /// </summary>
    internal static string WhatHappensNext(string path)
    {
        return Path.GetFileName(path).ToLowerInvariant() switch
        {
            "handshake.key" =>
                " A new handshake key is made.",
            "control-history.db" or "control-history.db-wal" or "control-history.db-shm" or "control-history.db-journal" =>
                " The history starts again; the file moved aside is kept and never merged.",
            "fan-control.json" =>
                " The fans stay with the board until fan settings are saved again.",
            "fan-pairing.json" =>
                " No fan is driven until Find my fans runs again.",
            "alert-rules.json" =>
                " The default alert rules apply until rules are saved.",
            "alert-log.json" =>
                " The alert log starts again.",
            "inpoutx64-orphan.json" =>
                " The check for an orphaned inpoutx64 driver runs again.",
            "ecram-sequences.lab" =>
                " MSI fan control stays off until an administrator puts the file back.",
            "gpu-sleep.json" =>
                " The graphics card on battery is back to Let it sleep, and its notice shows once more.",
            "license.akvd" =>
                " The year offline counts from the licence file's date until the next check-in is kept.",
            "sensorservice" =>
                " A new folder is made in its place, with a new handshake key.",
            "history" =>
                " A new folder is made in its place and the history starts again; the folder moved aside is kept and never merged.",
            "fancontrol" =>
                " A new folder is made in its place. The fans stay with the board until Find my fans runs and fan settings are saved again.",
            "alerts" =>
                " A new folder is made in its place. The default alert rules apply and the alert log starts again.",
            "gpu" =>
                " A new folder is made in its place. The graphics card on battery is back to Let it sleep, and its notice shows once more.",
            "ecramlab" =>
                " A new folder is made in its place. MSI fan control stays off until an administrator puts the file back.",
            _ => "",
        };
    }

    /// <summary>
    /// Gives the account name with the SID in brackets for the logs. When translation throws, as
    /// for an account that no longer resolves, only the SID string is returned.
    /// </summary>
    internal static string Name(SecurityIdentifier sid)
    {
        try
        {
            return sid.Translate(typeof(NTAccount)) + " (" + sid.Value + ")";
        }
        catch
        {
            return sid.Value;
        }
    }

    /// <summary>
    /// Default self for every public step when the caller passes none.
    /// </summary>
    private static SecurityIdentifier? CurrentUser() =>
        ProcessAccount.Current.Sid;
}
