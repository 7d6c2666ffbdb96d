/*
 * Captures a machine's board vendor, model, BIOS version and chip identities from the live
 * FanControlMachine view and compares two such snapshots. Of turns null chips into an empty list
 * and sorts them ordinally, so Matches can compare them in order. Known and Unreported say which
 * parts are missing.
 */
namespace Lanverel.SensorService.Fans.Pairing;

using Lanverel.SensorService.Fans.Control;

/// <summary>
/// The machine a pairing report is about: the board, its firmware and its chips — what
/// holds while the same machine is being talked to.
/// </summary>
internal sealed record FanPairingMachine
{
    public string? BoardVendor { get; init; }
    public string? BoardModel { get; init; }
    public string? BiosVersion { get; init; }
    /// <summary>
    /// Chips defaults to empty rather than null, so Length and SequenceEqual need no null check.
    /// </summary>
    public string[] Chips { get; init; } = [];

    /// <summary>The live view's identity, chips in ordinal order.</summary>
    public static FanPairingMachine Of(FanControlMachine machine) => new()
    {
        BoardVendor = machine.BoardVendor,
        BoardModel = machine.BoardModel,
        BiosVersion = machine.BiosVersion,
        Chips = [.. (machine.ChipIdentities ?? []).Order(StringComparer.Ordinal)],
    };

    /// <summary>
    /// True when the pairing's own testing may answer for the machine: a board, its
    /// firmware, and something talking on it.
    /// </summary>
    public bool Known => BoardVendor is not null && BoardModel is not null
        && BiosVersion is not null && Chips.Length > 0;

    /// <summary>The parts of the identity the machine doesn't report right now.</summary>
    public string[] Unreported
    {
        get
        {
            var parts = new List<string>(3);

            // Vendor and model count as one part: missing either one adds just "board".
            if (BoardVendor is null || BoardModel is null)
            {
                parts.Add("board");
            }

            if (BiosVersion is null)
            {
                parts.Add("bios");
            }

            if (Chips.Length == 0)
            {
                parts.Add("chips");
            }

            return [.. parts];
        }
    }

    /// <summary>
    /// The record's own equality compares the Chips array by reference, hence this check. Requiring
    /// only this side to be Known is enough, because equal non-null strings and an equal non-empty
    /// chip list make the other Known too.
    /// </summary>
    public bool Matches(FanPairingMachine other) =>
        Known
        && string.Equals(BoardVendor, other.BoardVendor, StringComparison.Ordinal)
        && string.Equals(BoardModel, other.BoardModel, StringComparison.Ordinal)
        && string.Equals(BiosVersion, other.BiosVersion, StringComparison.Ordinal)
        && Chips.SequenceEqual(other.Chips, StringComparer.Ordinal);
}
