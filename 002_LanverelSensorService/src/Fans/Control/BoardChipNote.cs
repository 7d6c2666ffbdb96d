/*
 * Builds the list of board chips that were found but not named, read or driven, and normalises the
 * board vendor strings that this depends on. Notes takes three inputs in turn. Probed chips at
 * addresses nobody claimed become "not_recognised", name-form controllers at unrecognised ports
 * become "not_read", and read chips whose family is not controllable become "not_driven". Ports
 * claimed by recognised chips or by a controller are left out of the probing pass, so one address
 * is never reported under both of the first two states. NormaliseVendor feeds HoldsBoard, and a
 * true answer sends every read chip on the matching board to the not_driven list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Lanverel.SensorService.Fans.Control;

/// <summary>A chip found on the board that no decode path could name, read or drive.</summary>
/// <param name="State">"not_recognised" for a chip at an address whose identity word is not recognised, "not_read" for a board controller found by its name form, "not_driven" for a read chip whose fan control is not driven.</param>
/// <param name="Name">The chip's name, where one is known.</param>
/// <param name="Vendor">The chip's vendor, where it can be told.</param>
/// <param name="ChipId">The chip's identifying word, in hex, for a chip that is not recognised.</param>
/// <param name="Reason">Why the chip was not driven, where the reason is known: "board_controller" for a chip that shares the board's controller.</param>
internal sealed record BoardChipNote(string State, string Name, string Vendor, string ChipId, string Reason = null)
{
}

/// <summary>
/// A chip that decode completed on, read or not, with the port it was found at.
/// </summary>
internal sealed record DecodedChip(string Name, string Chip, bool Read, ushort Port = 0)
{
}

/// <summary>A chip found at an address by probing.</summary>
internal sealed record ProbedChip(string Vendor, ushort ChipId, ushort Port)
{
}

/// <summary>A board controller found by its name form rather than by its identity word.</summary>
internal sealed record IdentifiedChip(string Name, ushort Port)
{
}

/// <summary>Board-level knowledge shared by the control identity and its decoders: board vendors are not chip vendors.</summary>
internal static class BoardSupport
{
    /// <summary>
    /// Normalises a board vendor to the short name the fan-control decodes use.
    /// </summary>
    /// <param name="vendor">The board vendor as reported.</param>
    /// <returns>The normalised vendor.</returns>
    public static string NormaliseVendor(string vendor)
    {
        // Null, empty and blank input comes back unchanged and untrimmed, so callers comparing the
        // result must allow for null.
        if (string.IsNullOrWhiteSpace(vendor))
        {
            return vendor;
        }

        // Prefix checks run on the trimmed value, so " Giga-Byte Technology " becomes "Gigabyte".
        var value = vendor.Trim();

        if (value.StartsWith("ASUSTeK", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("ASUS", StringComparison.OrdinalIgnoreCase))
        {
            return "ASUS";
        }

        if (value.StartsWith("Gigabyte", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("Giga-Byte", StringComparison.OrdinalIgnoreCase))
        {
            return "Gigabyte";
        }

        // MSI is matched whole while Micro-Star is matched as a prefix, so "MSI Computer" falls
        // through and is returned as it came.
        if (value.StartsWith("Micro-Star", StringComparison.OrdinalIgnoreCase)
            || value.Equals("MSI", StringComparison.OrdinalIgnoreCase))
        {
            return "MSI";
        }

        if (value.StartsWith("ASRock", StringComparison.OrdinalIgnoreCase))
        {
            return "ASRock";
        }

        // Any other vendor is returned trimmed, with its original casing kept.
        return value;
    }

    /// <summary>
    /// Derives the board's not-decoded chip notes from what was decoded, what probing found, and the decode registry.
    /// </summary>
    /// <param name="decoded">The chips decode completed on — read or not.</param>
    /// <param name="probed">Chips found at an address by probing.</param>
    /// <param name="recognisedPorts">Addresses whose chip is already recognised.</param>
    /// <param name="registry">The chip-family registry the providers decode against; the built-in one when omitted.</param>
    /// <param name="notRead">Board controllers found by their name form.</param>
    /// <param name="boardVendor">The board's vendor, for whether a chip shares the board's controller.</param>
    /// <param name="boardModel">The board's model, for the board whose chip identity word is borrowed.</param>
    /// <returns>The notes, without duplicates.</returns>
    public static BoardChipNote[] Notes(
        System.Collections.Generic.IEnumerable<DecodedChip> decoded,
        System.Collections.Generic.IEnumerable<ProbedChip> probed,
        System.Collections.Generic.IEnumerable<ushort> recognisedPorts,
        System.Collections.Generic.IReadOnlyList<ChipFamily> registry = null,
        System.Collections.Generic.IEnumerable<IdentifiedChip> notRead = null,
        string boardVendor = null,
        string boardModel = null)
    {
        // Computed once, and when true it overrides the family check for every read chip below.
        var held = BorrowedChipIds.HoldsBoard(boardVendor, boardModel);
        var readPorts = new System.Collections.Generic.HashSet<ushort>(recognisedPorts);
        // Controllers at a recognised port are dropped, and only the first controller per port is
        // kept, so two names at one address give a single not_read note.
        var controllers = (notRead ?? System.Linq.Enumerable.Empty<IdentifiedChip>())
            .Where(c => !readPorts.Contains(c.Port))
            .GroupBy(c => c.Port)
            .Select(g => g.First())
            .ToList();
        // The probing pass skips claimed ports, so a controller's address is reported as not_read
        // rather than not_recognised.
        var claimed = new System.Collections.Generic.HashSet<ushort>(System.Linq.Enumerable.Concat(
            readPorts,
            controllers.Select(c => c.Port)));
        var notes = new System.Collections.Generic.List<BoardChipNote>();

        // One note per unclaimed port: the vendor when the chips found there agree, "unknown" when they do not.
        foreach (var group in probed.Where(c => !claimed.Contains(c.Port)).GroupBy(c => c.Port))
        {
            // Vendor strings go through BoardChipVendor.FromReport before Distinct, so differing
            // reports that map to one vendor still agree.
            var vendors = group.Select(c => BoardChipVendor.FromReport(c.Vendor)).Distinct().ToList();
            // Only the first probe's identity word is kept, as four uppercase hex digits, so 0x1A
            // gives "001A".
            var note = new BoardChipNote(
                "not_recognised",
                null,
                vendors.Count == 1 ? vendors[0] : "unknown",
                group.First().ChipId.ToString("X4", System.Globalization.CultureInfo.InvariantCulture),
                null);
            // Records compare by value, so two ports with the same vendor and word yield one note.
            if (!notes.Contains(note))
            {
                notes.Add(note);
            }
        }

        foreach (var controller in controllers)
        {
            var note = new BoardChipNote("not_read", controller.Name, null, null, null);
            if (!notes.Contains(note))
            {
                notes.Add(note);
            }
        }

        foreach (var chip in decoded)
        {
            // Unread chips are never noted in this pass; only chips that decode could read reach
            // the family check.
            if (!chip.Read)
            {
                continue;
            }

            // A read chip of a controllable family is driven, not noted, unless the board borrows its identity word.
            if (held || ChipFamilies.OfEnumName(chip.Chip, registry)?.State != FamilyState.Controllable)
            {
                // If the registry lookup yields null, the lifted comparison with Controllable is
                // true, so a read chip with no family is noted as well. The reason is set only
                // when SharesBoardController reports that the chip shares the board's controller.
                var reason = ChipFamilies.SharesBoardController(chip.Chip, boardVendor, chip.Port)
                    ? "board_controller"
                    : null;
                // Reason is part of value equality, so the same chip name with and without a
                // reason stays as two notes.
                var note = new BoardChipNote("not_driven", chip.Name, null, null, reason);
                if (!notes.Contains(note))
                {
                    notes.Add(note);
                }
            }
        }

        // The notes keep the order of the passes: not_recognised, then not_read, then not_driven.
        return notes.ToArray();
    }
}

/// <summary>The board whose chip identity word does not name the chip's own family.</summary>
internal static class BorrowedChipIds
{
    /// <summary>
    /// Whether the board pair is the one board whose super-IO identity word is borrowed.
    /// </summary>
    /// <param name="boardVendor">The board vendor, as reported.</param>
    /// <param name="boardModel">The board model, as reported.</param>
    /// <returns><see langword="true"/> for an ASRock board whose model contains "X870E Nova"; otherwise <see langword="false"/>.</returns>
    public static bool HoldsBoard(string boardVendor, string boardModel)
    {
        // The vendor goes through NormaliseVendor, so " asrock" matches. The model test ignores
        // case, so "x870e nova wifi" returns true.
        return string.Equals(BoardSupport.NormaliseVendor(boardVendor), "ASRock", StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(boardModel)
            && boardModel.IndexOf("X870E Nova", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// The token a super-IO identity word decodes under on this pair: the word itself, unless the chip is a super-IO chip
    /// on the board that borrows its word, where there is none.
    /// </summary>
    /// <param name="chipToken">The chip identity word as read.</param>
    /// <param name="superIo">Whether the chip is a motherboard super-IO chip.</param>
    /// <param name="boardHeld">Whether the board pair holds such a word.</param>
    /// <returns>The token to decode under, or <see langword="null"/>.</returns>
    public static string FamilyToken(string chipToken, bool superIo, bool boardHeld)
    {
        // Null comes back only when the chip is super-IO and the board is held; every other pair
        // returns the token unchanged, including a null token.
        if (!(superIo && boardHeld))
        {
            return chipToken;
        }

        return null;
    }
}
