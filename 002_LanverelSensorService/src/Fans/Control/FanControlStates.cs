/*
 * The small verdicts and switches fan control reads: whether a tach follows the duty, whether a
 * write reads back, what a chip's pin settings said, whether a chip family is driven, the release
 * switches the family registry reads, and the vendor name a chip probe reports.
 */
namespace Lanverel.SensorService.Fans.Control;

/// <summary>Whether a channel's tach follows the duty written to it.</summary>
internal enum FanFollowVerdict { NoEvidence, Follows, Ambiguous, Refuted }

/// <summary>What one tick's read-back says about the last write.</summary>
internal enum FanWriteVerdict { NotCommanded, Unverified, Accepted, Mismatch, Overridden }

/// <summary>What a chip's fan pin settings said about its headers.</summary>
internal enum ChipPinState { NotCovered, Answered, Silent, NotRead }

/// <summary>Whether this build drives a chip family or only reads it.</summary>
internal enum FamilyState { ReadingsOnly, Controllable }

/// <summary>
/// The NCT6701D release gate: closed until its hardware check has passed in full. Records whether
/// the chip was met, and in which state, for the status and the logs.
/// </summary>
internal static class BankSelectReleasedPath
{
    /// <summary>The check is owed, so the gate stays closed.</summary>
    public static bool Nct6701dOpen => false;

    /// <summary>Null until an NCT6701D was looked up; then whether the driven entry matched.</summary>
    public static bool? ChipFoundDriven { get; private set; }

    public static void NoteChipFound(bool driven) => ChipFoundDriven = driven;
}

/// <summary>
/// The EC-RAM released path: the 800-series system fans are driven
/// in released builds. The classic-layout boards wait for their own decision. Whether the driver serves the control is checked apart from this (EcRamControlMissing).
/// </summary>
internal static class EcRamReleasedPath
{
    public static bool Open => true;

    public static bool ClassicOpen => false;
}

/// <summary>The vendor a Super I/O probe reports, in the one spelling the notes use.</summary>
internal static class BoardChipVendor
{
    public static string FromReport(string? vendor)
    {
        if (string.IsNullOrWhiteSpace(vendor)) return "unknown";
        var value = vendor.Trim();
        foreach (var known in new[] { "ITE", "Nuvoton", "Winbond", "Fintek", "SMSC" })
        {
            if (value.StartsWith(known, StringComparison.OrdinalIgnoreCase)) return known;
        }
        return value;
    }
}

/// <summary>
/// Marks in the saved settings which channels fan control has driven at them, so after a
/// restart a setting saved but never driven waits for the user to apply it.
/// </summary>
internal static class SavedSettingMarker
{
    /// <summary>The config with the ids added to its driven list; null when every id is listed already.</summary>
    public static FanControlConfig? WithDriven(FanControlConfig config, IEnumerable<string> ids)
    {
        var driven = new SortedSet<string>(config.DrivenChannels ?? [], StringComparer.Ordinal);
        var added = false;
        foreach (var id in ids) added |= driven.Add(id);
        return added ? config with { DrivenChannels = [.. driven] } : null;
    }
}
