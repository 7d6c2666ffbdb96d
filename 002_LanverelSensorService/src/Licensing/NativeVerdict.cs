/*
 * One licence file's verification as the native library returned it, or the reason it was refused
 * before the library was asked (no file, an unreadable file, a library that failed its preflight).
 */
namespace Lanverel.SensorService.Licensing;

/// <summary>The native verification of one licence file; <see cref="Status"/> is the library's return code.</summary>
internal sealed record NativeVerdict(
    int Status, bool Control, bool InGrace, bool Clutch, long ClutchCoveredThrough, uint SeatCount, string LicenseId)
{
    /// <summary>Whether the licence names the machine it is bound to.</summary>
    public bool MachineBound { get; init; }

    /// <summary>The bound fingerprint in lowercase hex, when the licence is machine bound.</summary>
    public string? BoundFingerprint { get; init; }

    /// <summary>Set when the verdict was refused before verification; the status then means nothing.</summary>
    public string? PreflightReason { get; init; }

    /// <summary>A refusal decided before the native library verified anything.</summary>
    public static NativeVerdict Preflight(string reason) =>
        new(NativeLicense.AK_ERR_MALFORMED, false, false, false, long.MinValue, 0, string.Empty) { PreflightReason = reason };
}
