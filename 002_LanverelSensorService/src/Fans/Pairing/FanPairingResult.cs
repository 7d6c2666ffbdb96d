using System;

namespace Lanverel.SensorService.Fans.Pairing;

/// <summary>
/// A stored pairing: when the run finished, the rules it was decided under, the outcome of every
/// output it tested, and when it was reverted, if it was. "This pairing answers this output"
/// ("Outcomes and surface states") and "this surface state is reachable" ("Reachability") are read
/// from the same fields, with no second copy of either definition to drift.
/// </summary>
internal sealed record FanPairingResult
{
    public DateTime FinishedUtc { get; init; }
    /// <summary>
    /// The rules these outcomes were decided under — the build's own, not the file's. It is in the
    /// result and not only in the file because the file's version is the BLOB wrap's, not this
    /// build's.
    /// </summary>
    public int RulesVersion { get; init; }
    /// <summary>
    /// Record equality compares this array by reference. Two results with identical outputs in
    /// separate arrays are therefore not equal, so use SequenceEqual to compare contents.
    /// </summary>
    public FanPairingOutput[] Outputs { get; init; } = [];
    public DateTime? RevertedUtc { get; init; }
}
