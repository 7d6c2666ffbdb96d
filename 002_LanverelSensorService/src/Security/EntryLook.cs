/*
 * Immutable snapshot of one entry's kind, flags and security, with preset values for absent and
 * unreadable entries.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace Lanverel.SensorService.Security;

internal readonly record struct EntryLook(
    bool Gone,
    bool IsFolder,
    bool IsLink,
    uint Names,
    bool SecurityRead,
    SecurityIdentifier Owner,
    RawAcl Dacl)
{
    public static EntryLook Missing => new(true, false, false, 0u, false, null, null);

    /// <summary>
    /// Unlike Missing, Gone is false and Names is 1; Owner and Dacl stay null in both.
    /// </summary>
    public static EntryLook Unreadable => new(false, false, false, 1u, false, null, null);
}
