/*
 * The values of a licence server verdict that a client relayed, once the native library verified
 * it; who relayed it; what the gate made of it; and how this machine presents a fingerprint for a
 * binding a licence names.
 */
namespace Lanverel.SensorService.Licensing;

/// <summary>A verified server verdict: a check-in, or a withdrawal of the licence or of a seat.</summary>
internal sealed record RelayedVerdict(bool Withdraws, long ServerTime, string LicenseId, string Fingerprint, bool SeatWithdrawal);

/// <summary>Whether a relayed verdict was applied, and the outcome or refusal reason sent back.</summary>
internal sealed record VerdictOutcome(bool Applied, string Outcome);

/// <summary>The pipe client that relayed a verdict: its account and whether it is an administrator.</summary>
internal sealed record VerdictRelayer(string? Sid, bool IsAdministrator);

/// <summary>The fingerprint this machine presents for a bound fingerprint, or null when none is available.</summary>
internal delegate string? PresentedFingerprint(string bound);
