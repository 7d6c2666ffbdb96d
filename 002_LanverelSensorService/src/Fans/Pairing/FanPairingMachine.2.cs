using System;
using System.Linq;

using Lanverel.SensorService.Fans.Control;

namespace Lanverel.SensorService.Fans.Pairing;

/// <summary>
/// What identifies the machine a fan pairing was learned on: board vendor, board model, BIOS version,
/// and the fan chips seen on the bus ("Machine identity"). A pairing is used only when ALL of them
/// match this machine now ("Using the store"), because a fan chip is an address on an I²C bus, and an
/// address means something else on another board — sending a duty at the wrong BIOS is not wasting a
/// write, it is sending a fan to the wrong place. A match on the BOARD alone is not a match: the same
/// board runs many BIOS revisions with different tables in them.
///
/// <para>Chips are a SET: held sorted and compared ordinally, so two collections of the same chips
/// compare equal however they were discovered. The chips on the bus now must be exactly the chips a
/// pairing was learned with.</para>
/// </summary>
internal sealed record FanPairingMachine
{
    public string BoardVendor { get; init; } = "";
    public string BoardModel  { get; init; } = "";
    public string BiosVersion { get; init; } = "";
    /// <summary>
    /// Chips must be held in ordinal sorted order, as Of does. Matches compares them position by
    /// position, so an unsorted array would not match the same set.
    /// </summary>
    public string[]     Chips      { get; init; } = [];

    /// <summary>
    /// Whether this identity says anything at all. NO identity — the reader could not be opened, or
    /// found nothing — is not a license to reuse a stored pairing: "two unknowns are not two matches"
    /// ("Using the store", reason 2). A machine this build cannot identify starts from zero.
    /// </summary>
    public bool Known => BoardVendor 
                      != null 
                      && BoardModel 
                      != null 
                      && BiosVersion 
                      != null 
                      && Chips.Length != 0;

    /// <summary>
    /// This machine against a pairing's `Machine`: all four of board vendor, board model, BIOS
    /// version, and the chips. Done here so the whole identity comparison is one definition, and
    /// derived from `Known` so there is no second place the definition of "an identity to compare"
    /// lives.
    /// </summary>
    public bool Matches(FanPairingMachine other)
    {
        // Only this side is checked. If every field then matches, `other` has the same non-null
        // strings and the same non-empty chips, so it is known too.
        if (!Known)
        {
            return false;
        }

        // Ordinal comparison is case-sensitive, so "ASUS" and "Asus" count as different boards.
        return string.Equals(BoardVendor, other.BoardVendor, StringComparison.Ordinal)
            && string.Equals(BoardModel,  other.BoardModel,  StringComparison.Ordinal)
            && string.Equals(BiosVersion, other.BiosVersion, StringComparison.Ordinal)
            && Chips.SequenceEqual(other.Chips, StringComparer.Ordinal);
    }

    /// <summary>
    /// The identity of `machine`, as its own type. The chips are sorted — not kept in the order the
    /// tables named their devices, which is BIOS-chosen — under the same ordinal comparison
    /// `Matches` uses, so the order the chips were discovered in does not change the identity.
    /// </summary>
    public static FanPairingMachine Of(FanControlMachine machine)
    {
        // A null ChipIdentities becomes an empty array, which makes the identity not Known.
        // Example: chips discovered as ["b", "a"] are stored as ["a", "b"], so the order of
        // discovery does not matter.
        return new FanPairingMachine
        {
            BoardVendor = machine.BoardVendor,
            BoardModel  = machine.BoardModel,
            BiosVersion = machine.BiosVersion,
            Chips       = (machine.ChipIdentities ?? [])
                              .Order(StringComparer.Ordinal)
                              .ToArray(),
        };
    }
}
