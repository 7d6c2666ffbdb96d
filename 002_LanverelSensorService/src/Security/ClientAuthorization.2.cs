using System.Runtime.Versioning;
using System.Security.Principal;

namespace Lanverel.SensorService.Security;

// The outcome of deciding what to trust a client that connected to the pipe with.
//
// The restriction is applied per command rather than on the pipe itself: read-only commands
// answer anyone, control commands answer only who passes this check.
[SupportedOSPlatform("windows")]
internal sealed record ClientAuthorization(
    string Sid,
    string Name,
    bool MayMutate,
    string? DenyReason)
{
    /// <summary>
    /// Used as both Sid and Name for an unknown client. SidOrNull turns it back into null, so
    /// callers can tell that no identity was established.
    /// </summary>
    internal const string UnknownPrincipal = "(unknown)";

    // A client whose identity could not be established (older Windows, a transport error).
    //
    // Fail CLOSED: it may not mutate.
    public static ClientAuthorization Unknown(string reason) =>
        new(UnknownPrincipal, UnknownPrincipal, MayMutate: false, DenyReason: reason);

    // The SID, or null where the identity could not be established.
    public string? SidOrNull => Sid == UnknownPrincipal ? null : Sid;

    // Whether the client holds Administrators membership.
    //
    // NOT the same question as MayMutate: MayMutate asks whether THIS CLIENT may act; Administrators
    // membership is a separate, stronger grant.
    public bool IsAdministrator { get; init; }
}
