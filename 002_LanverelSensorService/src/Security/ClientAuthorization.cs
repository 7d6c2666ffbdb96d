/*
 * Carries one IPC caller's identity and whether it may change state, with optional administrator,
 * session and process details set through init properties. Unknown builds the read-only fallback
 * whose Sid and Name both hold the UnknownPrincipal marker. SidOrNull turns that marker back into
 * null so it is never recorded or compared as a real SID.
 */
namespace Lanverel.SensorService.Security;

/// <summary>
/// The authorization decision for one IPC request: who the caller is, whether
/// it may change state, and why not when it may not.
/// </summary>
internal sealed record ClientAuthorization(
    /// <summary>The caller's user SID, or UnknownPrincipal when it could not be determined.</summary>
    string Sid,
    /// <summary>Human-readable caller name.</summary>
    string Name,
    /// <summary>Whether this caller may change state at all.</summary>
    bool MayMutate,
    /// <summary>Why the caller may not change state.</summary>
    string? DenyReason = null)
{
    /// <summary>
    /// The typed unknown caller: attributed read-only.
    /// </summary>
    internal const string UnknownPrincipal = "(unknown)";

    /// <summary>
    /// The reason is kept as DenyReason, while IsAdministrator stays false and SessionId and
    /// ProcessId stay null.
    /// </summary>
    public static ClientAuthorization Unknown(string reason) =>
        new(UnknownPrincipal, UnknownPrincipal, false, reason);

    /// <summary>The SID to record/compare, or null when the principal is unknown.</summary>
    public string? SidOrNull => Sid == UnknownPrincipal ? null : Sid;

    /// <summary>Whether the caller is an administrator.</summary>
    public bool IsAdministrator { get; init; }

    /// <summary>The caller's session id, when known.</summary>
    public uint? SessionId { get; init; }

    /// <summary>The caller's process id, when known.</summary>
    public int? ProcessId { get; init; }
}
