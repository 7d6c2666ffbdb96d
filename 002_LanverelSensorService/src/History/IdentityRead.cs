/*
 * Records one probe's result for one identity kind: a list on success, or a reason on failure.
 */
namespace Lanverel.SensorService.History;

/// <summary>
/// One reading probe's answer: what this boot's identity read came back as, so
/// an empty identity list means the platform lacks this identity kind — not that
/// the probe learned nothing — and a failed read carries its reason in
/// <see cref="Unread"/> instead of being mistaken for one.
/// </summary>
internal sealed record IdentityRead(string Kind, IReadOnlyList<ChangeIdentity>? Identities, string? Unread)
{
    /// <summary>
    /// A success carries no reason, and a failure carries no identity list.
    /// </summary>
    public static IdentityRead Ok(string kind, IReadOnlyList<ChangeIdentity> identities) =>
        new(kind, identities, null);

    public static IdentityRead Failed(string kind, string reason) => new(kind, null, reason);
}
