/*
 * The licence gate's published verdict: whether Control is licensed (and in grace), the licence
 * id, seats and binding it rests on, and Clutch's entitlement beside it. Both are immutable
 * records, so the gate compares two evaluations by value and raises Changed only on a difference.
 */
namespace Lanverel.SensorService.Licensing;

/// <summary>What the licence files on this machine allow, as one immutable value.</summary>
internal sealed record LicenseSnapshot(bool ControlLicensed, bool InGrace, string? LicenseId, string? Reason)
{
    /// <summary>The seats the verified Control licence carries; zero while unlicensed.</summary>
    public uint SeatCount { get; init; }

    /// <summary>The verified bound fingerprint, matched against relayed verdicts.</summary>
    public string? Binding { get; init; }

    /// <summary>Clutch's entitlement, decided from its own file.</summary>
    public ClutchEntitlement Clutch { get; init; } = ClutchEntitlement.None("not_yet_evaluated");

    public bool ClutchLicensed => Clutch.Licensed;

    /// <summary>Control refused for <paramref name="reason"/>.</summary>
    public static LicenseSnapshot Unlicensed(string reason) => new(false, false, null, reason);
}

/// <summary>Clutch's entitlement: licensed through <see cref="CoveredThrough"/>, or the reason it is not.</summary>
internal sealed record ClutchEntitlement(bool Licensed, long CoveredThrough, string? LicenseId, uint SeatCount, string? Reason)
{
    /// <summary>The verified bound fingerprint of the Clutch licence.</summary>
    public string? Binding { get; init; }

    /// <summary>No Clutch entitlement, for <paramref name="reason"/>.</summary>
    public static ClutchEntitlement None(string reason) => new(false, 0, null, 0, reason);
}
