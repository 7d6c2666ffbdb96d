/*
 * Turns presence evidence already gathered for fan headers into per-header FanHeader verdicts:
 * present, possible, absent or unknown, with the source or reason behind each. ForBoardChip sends
 * chip-owned headers either to the ECRAM path, which tests the enable byte of the header's fan-in
 * input from the last pass, or to the chip-pin answer. Disagrees checks those verdicts against the
 * fans seen turning, and Published replaces every non-null verdict with SourcesDisagree when they
 * conflict. Describe formats the result for the log, using the source or, failing that, the
 * reason.
 */
using System.Collections.Generic;
using System.Linq;
using LibreHardwareMonitor.Hardware;

namespace Lanverel.SensorService.Fans.Control;

/// <summary>
/// One reading of whether a header carries a fan, and which evidence said so.
/// </summary>
internal sealed record FanHeader(string State, string Source = null, string Reason = null, string Name = null);

/// <summary>
/// Presence evidence for fan headers. Nothing here reads the chip or programs it — each helper
/// turns material already gathered into a verdict.
/// </summary>
internal static class FanHeaderEvidence
{
    /// <summary>
    /// Address of the first fan-in enable byte; the enables follow one byte per input.
    /// </summary>
    internal const ushort FanInConfigFirst = 0x1C0;

    /// <summary>Bit of the enable byte that says the header is in use.</summary>
    internal const byte FanInPresent = 0x80;

    /// <summary>
    /// Headers below this index answer "unproven" rather than "absent" when their enable bit is clear.
    /// </summary>
    private const int FirstSystemChannel = 2;

    /// <summary>What a header looks like without evidence to decide it.</summary>
    public static readonly FanHeader Unproven = new("unknown", null, "unproven", null);

    /// <summary>No firmware read is held for this controller, so no header on it has a verdict.</summary>
    public static readonly FanHeader NotRead = new("unknown", null, "not_read", null);

    /// <summary>The fan map of the read is not confirmed, so no header on it is answered.</summary>
    public static readonly FanHeader FanMapUnconfirmed = new("unknown", null, "fan_map_unconfirmed", null);

    /// <summary>
    /// The sources answered the same header opposite ways. Published only by <see cref="Published"/>.
    /// </summary>
    public static readonly FanHeader SourcesDisagree = new("unknown", null, "sources_disagree", null);

    /// <summary>
    /// Shared verdict instances: the source names the evidence, and the reason stays null because
    /// the state itself is decided.
    /// </summary>
    private static readonly FanHeader FirmwarePresent = new("present", "board_firmware", null, null);
    private static readonly FanHeader FirmwareAbsent = new("absent", "board_firmware", null, null);
    private static readonly FanHeader PinsPresent = new("present", "chip_pins", null, null);
    private static readonly FanHeader PinsPossible = new("possible", "chip_pins", null, null);
    private static readonly FanHeader PinsAbsent = new("absent", "chip_pins", null, null);

    /// <summary>Series-800 fan-in inputs in header order (fan1..fan8), for mapping chip headers.</summary>
    internal static readonly int[] Series800Inputs = [0, 1, 15, 14, 13, 12, 11, 10];

    /// <summary>
    /// The header's evidence for a chip-owned header: an ECRAM chip is answered from its last read,
    /// any other from the chip-pin answer.
    /// </summary>
    public static FanHeader ForBoardChip(bool ecRam, int index, bool chipUnreadable, EcRamPass lastRead, (ChipPinState State, ChipPinAnswer Answer) pins = default) =>
        ecRam ? ForEcRamChannel(index, chipUnreadable, lastRead) : ForChipPins(index, pins.State, pins.Answer);

    /// <summary>
    /// Renders a chip-pin answer for one header; an inexact answer renders as "possible".
    /// </summary>
    public static FanHeader ForChipPins(int index, ChipPinState state, ChipPinAnswer answer)
    {
        // Not having read the pins yet is reported apart from an answer that cannot decide.
        if (state == ChipPinState.NotRead)
        {
            return NotRead;
        }

        // Any state other than Answered, or a missing answer, leaves the header unproven.
        if (state != ChipPinState.Answered || answer is null)
        {
            return Unproven;
        }

        // An index outside the answer's inputs reads as unproven rather than throwing.
        if (index < 0 || index >= answer.Inputs.Length)
        {
            return Unproven;
        }

        if (!answer.Inputs[index])
        {
            return PinsAbsent;
        }

        // A set input reads present only when the answer is exact, but a clear input reads absent
        // even when the answer is inexact.
        return answer.Exact ? PinsPresent : PinsPossible;
    }

    /// <summary>
    /// The header's evidence under ECRAM control, read from the enable byte of its fan-in input in
    /// the last pass.
    /// </summary>
    public static FanHeader ForEcRamChannel(int index, bool chipUnreadable, EcRamPass lastRead)
    {
        // An unreadable chip, no pass, or a pass without config all mean there is no firmware
        // read.
        if (chipUnreadable || lastRead is null || lastRead.Config is null)
        {
            return NotRead;
        }

        // Only a confirmed fan map lets the header index be trusted: Unknown and SoundPair stop
        // before any byte is read, and every other map value falls through.
        switch (lastRead.FanMap)
        {
            case EcRamFanMap.Unknown:
                return FanMapUnconfirmed;
            case EcRamFanMap.SoundPair:
                return Unproven;
        }

        // The index must fall within Series800Inputs, which covers headers fan1 to fan8.
        if (index < 0 || index >= Series800Inputs.Length)
        {
            return Unproven;
        }

        // The header index picks an input number, and that input's enable byte sits at
        // FanInConfigFirst plus the input number. A byte absent from the pass counts as not read.
        if (lastRead.ByteAt((ushort)(FanInConfigFirst + Series800Inputs[index])) is not { } config)
        {
            return NotRead;
        }

        var present = (config & FanInPresent) != 0;
        // The first two headers can only prove presence: a clear bit on them reads unproven, while
        // on later headers it reads absent.
        if (index < FirstSystemChannel)
        {
            return present ? FirmwarePresent : Unproven;
        }

        return present ? FirmwarePresent : FirmwareAbsent;
    }

    /// <summary>
    /// True when a turning fan sits on a header that is reported absent.
    /// </summary>
    public static bool Disagrees(IReadOnlyDictionary<int, FanHeader> headers, IEnumerable<int> turning) =>
        turning.Any(i => headers.TryGetValue(i, out var header) && header?.State == "absent");

    /// <summary>
    /// The headers to publish: when the sources disagree every known header answers
    /// <see cref="SourcesDisagree"/>; otherwise the headers pass through.
    /// </summary>
    public static IReadOnlyDictionary<int, FanHeader> Published(IReadOnlyDictionary<int, FanHeader> headers, bool disagreed) =>
        disagreed
            ? headers.ToDictionary(kv => kv.Key, kv => (FanHeader?)(kv.Value is null ? null : SourcesDisagree))
            : headers;

    /// <summary>
    /// Describes the headers for the log, with the fan's given name where there is one.
    /// </summary>
    public static string Describe(IEnumerable<(string Label, FanHeader Header)> channels) =>
        string.Join(", ", channels
            .Where(c => c.Header is not null)
            .Select(c => $"{c.Label} {c.Header!.State} ({c.Header.Source ?? c.Header.Reason})" +
                         (c.Header.Name is null ? "" : $" \"{c.Header.Name}\"")));
}
