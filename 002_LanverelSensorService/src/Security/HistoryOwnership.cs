/*
 * Decides whether a caller may read or clear the history file by comparing the caller's SID with
 * the file owner's SID. OwnerSidOf supplies the owner, and Refusal returns null or NotOwner.
 * RefusalCode then changes NotOwner to the elevated code when the owner is the Administrators
 * group. Administrators skip the owner comparison entirely.
 */
using System.Security.Principal;

namespace Lanverel.SensorService.Security;

/// <summary>
/// The owner check a read or clear of the history file passes: an account that is neither the file's owner nor an
/// administrator is refused.
/// </summary>
internal static class HistoryOwnership
{
    /// <summary>The file is some other account's.</summary>
    public const string NotOwner = "not_history_owner";

    /// <summary>The same refusal, when the file's owner is the Administrators group, as for a file an elevated run made.</summary>
    public const string NotOwnerActivatedElevated = "not_history_owner_elevated";

    /// <summary>The SID of the Builtin\Administrators group.</summary>
    internal const string AdministratorsSid = "S-1-5-32-544";

    /// <summary>Whether it may be read or erased, by whose session it is known to be.</summary>
    /// <returns>Null when it may; otherwise the code to report.</returns>
    /// <remarks>
    /// An administrator may; otherwise the caller must be known and be the file's known owner.
    /// </remarks>
    public static string? Refusal(string? callerSid, bool callerIsAdministrator, string? ownerSid)
    {
        // Administrator status is checked before anything else, so an unknown owner never blocks
        // an administrator.
        if (callerIsAdministrator)
        {
            return null;
        }
        // An unknown caller or unknown owner cannot be matched, so a non-administrator is refused.
        if (callerSid is null || ownerSid is null)
        {
            return NotOwner;
        }
        // SID strings are compared without regard to case.
        if (!string.Equals(callerSid, ownerSid, StringComparison.OrdinalIgnoreCase))
        {
            return NotOwner;
        }
        return null;
    }

    /// <summary>The code reported for a refusal: an owner refusal is told apart when the owner is the Administrators group.</summary>
    public static string RefusalCode(string refusal, string ownerSid)
    {
        // Any code other than NotOwner passes through unchanged.
        if (refusal != NotOwner)
        {
            return refusal;
        }
        // For example, an owner of "S-1-5-32-544" turns NotOwner into NotOwnerActivatedElevated.
        if (!string.Equals(ownerSid, AdministratorsSid, StringComparison.OrdinalIgnoreCase))
        {
            return NotOwner;
        }
        return NotOwnerActivatedElevated;
    }

    /// <summary>The SID of the account a file names as its owner, or null when there is nothing to ask.</summary>
    /// <remarks>
    /// A missing file owns nothing, and a reparse point is not asked.
    /// </remarks>
    public static string? OwnerSidOf(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A missing file and a reparse point both yield null, which Refusal turns into
            // NotOwner for non-administrators.
            if (!info.Exists || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return null;
            }
            return info.GetAccessControl(System.Security.AccessControl.AccessControlSections.Owner)
                .GetOwner(typeof(SecurityIdentifier))?.Value;
        }
        catch
        {
            // Any failure to read the owner also yields null, and so has the same outcome as an
            // unknown owner.
            return null;
        }
    }
}
