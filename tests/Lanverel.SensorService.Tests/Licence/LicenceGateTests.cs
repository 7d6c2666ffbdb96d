/*
 * Checks LicenseGate's static decisions one rule at a time, with no licence file and no native
 * library. Each case builds a verdict or relayed verdict directly and asserts the reason string
 * the gate returns. The Verified helper makes a NativeVerdict for licence id lic-1 whose binding,
 * when bound, is the 64-hex Bound fingerprint. A test's local fingerprint then matches it, is
 * absent, or differs.
 */
using Lanverel.SensorService.Licensing;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Lanverel.SensorService.Tests.Licence;

/// <summary>The licence refusals and the rules that need no verified licence; nothing here makes a licence pass.</summary>
public sealed class LicenceGateTests
{
    private const string Bound = "00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff";

    /// <summary>
    /// The third constructor argument is true only for status 1, and an unbound verdict carries no
    /// bound fingerprint.
    /// </summary>
    private static NativeVerdict Verified(int status = 0, bool control = true, uint seats = 1, bool bound = true, bool clutch = false,
        long coveredThrough = 0) =>
        new(status, control, status == 1, clutch, coveredThrough, seats, "lic-1") { MachineBound = bound, BoundFingerprint = bound ? Bound : null };

    /// <summary>Without the native library every verification ends in its refusal, before any field is read.</summary>
    [Fact]
    public void A_licence_file_is_refused_when_the_native_library_is_unavailable()
    {
        var verdict = LicenseGate.VerifyBytes(new byte[] { 1, 2, 3 }, 0, NullLogger.Instance);
        Assert.Equal("native_library_unavailable", verdict.PreflightReason);
        Assert.Equal("native_library_unavailable", LicenseGate.ToMonitor(verdict, Bound).Reason);
        Assert.Equal("native_library_unavailable", LicenseGate.ToClutch(verdict, Bound).Reason);
        // FingerprintFor also answers null here, so there is no local fingerprint to compare a
        // binding against.
        Assert.Null(LicenseGate.FingerprintFor(Bound, NullLogger.Instance));
    }

    /// <summary>The order of the reasons once a status came back: status, Control claim, seats, then the binding.</summary>
    [Theory]
    [InlineData(-4, true, 1u, true, Bound, "expired")]
    [InlineData(-3, true, 1u, true, Bound, "bad_signature")]
    [InlineData(-5, true, 1u, true, Bound, "not_yet_valid")]
    [InlineData(-2, true, 1u, true, Bound, "unsupported_version")]
    [InlineData(-1, true, 1u, true, Bound, "malformed")]
    [InlineData(7, true, 1u, true, Bound, "malformed")]
    [InlineData(0, false, 0u, false, null, "not_control")]
    [InlineData(0, true, 0u, false, null, "malformed")]
    [InlineData(0, true, 1u, false, Bound, "not_machine_bound")]
    [InlineData(1, true, 1u, true, null, "fingerprint_unavailable")]
    [InlineData(0, true, 1u, true, "ff", "machine_mismatch")]
    public void Control_is_refused_for_the_first_reason_that_applies(int status, bool control, uint seats, bool bound, string? local, string reason)
    {
        // The row order shows precedence. A non-Control verdict with zero seats and no binding
        // still reads not_control, and a Control verdict with zero seats reads malformed before
        // its missing binding is reached. Status 1 passes the status check and is stopped only by
        // the absent local fingerprint, while statuses 7 and -1 read malformed.
        var snapshot = LicenseGate.ToMonitor(Verified(status, control, seats, bound), local);
        Assert.False(snapshot.ControlLicensed);
        Assert.Equal(reason, snapshot.Reason);
    }

    /// <summary>
    /// Clutch's own claim is checked before its seat count. A seat count of zero and a coverage of
    /// long.MinValue both read malformed.
    /// </summary>
    [Theory]
    [InlineData(false, 1u, 5L, "not_clutch")]
    [InlineData(true, 0u, 5L, "malformed")]
    [InlineData(true, 1u, long.MinValue, "malformed")]
    public void Clutch_is_refused_for_its_own_claim_seats_and_coverage(bool clutch, uint seats, long covered, string reason)
    {
        var entitlement = LicenseGate.ToClutch(Verified(control: false, seats: seats, clutch: clutch, coveredThrough: covered), Bound);
        Assert.False(entitlement.Licensed);
        Assert.Equal(reason, entitlement.Reason);
    }

    /// <summary>A relayed verdict's checks, in their order, against this machine and the clock.</summary>
    [Theory]
    [InlineData(null, 1_000_000L, null, "fingerprint_unavailable")]
    [InlineData("ff", 1_000_000L, null, "other_machine")]
    [InlineData(Bound, 1_259_201L, null, "from_the_future")]
    [InlineData(Bound, 740_799L, null, "stale")]
    [InlineData(Bound, 740_800L, 740_800L, "replayed")]
    [InlineData(Bound, 1_259_200L, 740_800L, null)]
    public void A_relayed_verdict_is_refused_off_this_machine_out_of_time_or_replayed(string? local, long serverTime, long? lastApplied, string? reason)
    {
        var verdict = new RelayedVerdict(false, serverTime, "lic-1", Bound, false);
        // With the clock at 1_000_000, the window runs 259_200 seconds either way, inclusive.
        // 1_259_200 passes but 1_259_201 is from_the_future, and 740_800 passes but 740_799 is
        // stale. A server time equal to the last applied one is replayed, while a later one
        // passes.
        Assert.Equal(reason, LicenseGate.VerdictRefusal(verdict, local, 1_000_000, lastApplied));
    }

    /// <summary>
    /// The allowance is 31_708_800 seconds, inclusive. Counted from a write time of 0 it still
    /// holds at 31_708_800 and ends at 31_708_801. A check-in at 10 replaces the write time as the
    /// starting point and keeps it open. With neither time known, no refusal is given, even at
    /// 99_999_999.
    /// </summary>
    [Theory]
    [InlineData(null, null, 99_999_999L, null)]
    [InlineData(null, 0L, 31_708_800L, null)]
    [InlineData(null, 0L, 31_708_801L, LicenseGate.OfflineAllowanceEnded)]
    [InlineData(10L, 0L, 31_708_801L, null)]
    public void The_offline_allowance_counts_from_the_last_check_in_else_the_file(long? checkIn, long? written, long now, string? reason) =>
        Assert.Equal(reason, LicenseGate.OfflineRefusal(now, checkIn, written));

    /// <summary>A gate with no verified licence points no verdict at a file: every relayed verdict is not this licence's.</summary>
    [Fact]
    public void An_unlicensed_gate_targets_no_file()
    {
        var verdict = new RelayedVerdict(true, 1, "lic-1", Bound, false);
        // Even a verdict with its first flag set gets no target path from an unlicensed snapshot.
        Assert.Null(LicenseGate.TargetPath(verdict, LicenseSnapshot.Unlicensed("no_license_file")));
    }
}
