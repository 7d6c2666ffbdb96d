/*
 * Turns a monitoring chip's raw pin-setting bytes, as LibreHardwareMonitor's FanPinSettings reads
 * them, into a map of enabled fan inputs and a flag saying whether that map is exact or only an
 * upper bound. Ite and Nuvoton each decode one read record. For takes the chip from a provider
 * identifier, checks coverage and sends it to whichever decoder holds a read for it. Describe
 * renders the raw bytes with the decoded map for diagnostics, and nothing is cached: every call
 * decodes the read records again.
 */
using System;
using System.Linq;
using LibreHardwareMonitor.Hardware;

namespace Lanverel.SensorService.Fans.Control;

/// <summary>
/// Which of a chip's fan inputs its pin settings enable (LHM's FanPinSettings),
/// and whether that answer is exact or only a ceiling.
/// </summary>
internal sealed record ChipPinAnswer(bool[] Inputs, bool Exact);

internal static class ChipPinRules
{
    /// <summary>
    /// The ITE chips whose answer is exact; every other ITE answer is a ceiling.
    /// </summary>
    private static readonly string[] s_iteExact = ["IT8688E", "IT8689E", "IT8792E"];

    /// <summary>
    /// These chips' 0x0C register and GPIO bits add inputs 4 to 6; every other chip gets three
    /// inputs.
    /// </summary>
    private static readonly string[] s_iteSixInputs = ["IT8686E", "IT8688E", "IT8689E"];

    /// <summary>
    /// Bits count from 0: Bit(0x70, 4) is true and Bit(0x70, 3) is false.
    /// </summary>
    private static bool Bit(byte value, int bit) => (value & (1 << bit)) != 0;

    public static ChipPinAnswer? Ite(IteFanPinRead read)
    {
        // A null result becomes Silent in For and the nothing-said text in Describe.
        if ((read.Monitor13 & 0x70) == 0) return null; // 13's enables off: nothing

        // 0x0C's inputs exist only on the six-input chips.
        var extendsFourToSix = s_iteSixInputs.Contains(read.Chip, StringComparer.OrdinalIgnoreCase);
        var inputs = new bool[extendsFourToSix ? 6 : 3];
        // Bits 4, 5 and 6 of Monitor13 give inputs 1 to 3: a Monitor13 of 0x50 gives true, false,
        // true.
        for (var i = 0; i < 3; i++) inputs[i] = Bit(read.Monitor13, 4 + i);

        if (extendsFourToSix)
        {
            // 0x0C's inputs go only when its monitor bit and their GPIO switch
            // both release them:
            inputs[3] = Bit(read.Monitor0C, 4) && Bit(read.Gpio26, 5);
            // The pairings cross: input 4 takes monitor bit 4 with GPIO 0x26 bit 5, input 5 takes
            // monitor bit 5 with GPIO 0x26 bit 4, and input 6 takes monitor bit 2 with GPIO 0x29
            // bit 7.
            inputs[4] = Bit(read.Monitor0C, 5) && Bit(read.Gpio26, 4);
            inputs[5] = Bit(read.Monitor0C, 2) && Bit(read.Gpio29, 7);
        }

        // GPIO switches that tie inputs 2 and 3 to a fixed voltage rail: what
        // they feed is not controllable.
        if (Bit(read.Gpio29, 2)) inputs[1] = false; // GPIO29.2 set
        // These clears run after the enables, so a set switch turns an input off whatever 0x13
        // said. A chip listed in s_iteExact but not in s_iteSixInputs gets a three-slot exact
        // answer.
        if (Bit(read.Gpio27, 7)) inputs[2] = false; // GPIO27.7 set

        // Exact only for the chips in s_iteExact; elsewhere a ceiling.
        return new ChipPinAnswer(inputs, s_iteExact.Contains(read.Chip, StringComparer.OrdinalIgnoreCase));
    }

    public static ChipPinAnswer? Nuvoton(NuvotonFanPinRead r)
    {
        // Inputs 1 and 2 are always present; the CR 0x1C bits give inputs 3
        // to 5, and each derivative's case adds its own gates.
        var overridden = Bit(r.Cr2F, 3);
        var cr2FBit4Set = Bit(r.Cr2F, 4);
        var siliconC = Bit(r.Cr2F, 7);
        var legacyC = Bit(r.Cr2F, 0);
        // Clear bits enable: a Cr1C of 0x20 gives f1 false and f2 and f3 true. The 0xD800 case
        // re-reads bits 6 and 7 with a set bit meaning enabled.
        var f1 = !Bit(r.Cr1C, 5);  // CR 0x1C 0x20
        var f2 = !Bit(r.Cr1C, 6);  // 0x40
        var f3 = !Bit(r.Cr1C, 7);  // 0x80
        // Chip IDs the switch does not list keep inputs 6 and 7 off; whatever the ID, the answer
        // has seven inputs and is never marked exact.
        var f4 = false; // per the derivative's own rule
        var f5 = false;

        // Masking drops the low three bits, so 0xD806 & 0xFFF8 = 0xD800 and neighbouring IDs share
        // one case.
        switch (r.ChipId & 0xFFF8)
        {
            case 0xC800: // includes the H110's NCT6791D, 0xC803
                f4 = Bit(r.Cr2D, 1);
                break;
            case 0xC910:
                f4 = !overridden && Bit(r.Cr2D, 1);
                break;
            case 0xD120:
                f3 |= Bit(r.Cr1B, 5) || Bit(r.Ldn12EB, 5);
                // && binds tighter than ||, so LDN 0x12 0xEB bit 3 enables f4 even when the
                // override bit is set.
                f4 = !overridden && Bit(r.Cr2D, 1) || Bit(r.Ldn12EB, 3);
                break;
            case 0xD350:
                f3 |= Bit(r.Cr1B, 5) || Bit(r.Ldn12EB, 5);
                f4 = Bit(r.Cr2A, 4) && (!overridden || Bit(r.Ldn12ED, 4)) || Bit(r.Ldn12EB, 3);
                break;
            case 0xD420:
                // |= only adds to the Cr1C answer; LDN 0x12 0xE0 bit 3 counts only while Cr1B bit
                // 0 is clear.
                f3 |= Bit(r.Cr1B, 5) || Bit(r.Ldn12E0, 3) && !Bit(r.Cr1B, 0) || Bit(r.Ldn12EB, 5);
                f4 = Bit(r.Cr2A, 4) && (!overridden || Bit(r.Ldn12ED, 4)) || Bit(r.Ldn12EB, 3);
                f5 = !Bit(r.Cr2B, 2);
                break;
            case 0xD450:
                f3 |= !cr2FBit4Set && Bit(r.Cr1B, 5) || Bit(r.Ldn12EB, 5);
                f4 = Bit(r.Cr2A, 4) || Bit(r.Ldn12EB, 3);
                f5 = Bit(r.Cr1A, 1);
                break;
            case 0xD428:
                f4 = !Bit(r.Cr1B, 0) && Bit(r.Ldn12E0, 3) || Bit(r.Cr2A, 4) || Bit(r.Ldn12EB, 5);
                f5 = Bit(r.Cr1B, 5) || !Bit(r.Cr2B, 2) || Bit(r.Ldn12EB, 3);
                break;
            case 0xD800: // includes the Z890's NCT6701D, 0xD806
                f2 = Bit(r.Cr1C, 6); // 0x40 and 0x80 read the other way round here
                f3 = Bit(r.Cr1C, 7);
                // A set siliconC (Cr2F bit 7) closes only the Cr2A route; any of the other three
                // routes still enables f4.
                f4 = !Bit(r.Cr1B, 0) && Bit(r.Ldn12E0, 3) || Bit(r.Ldn0BE6, 5) || Bit(r.Ldn12EB, 5)
                     || !siliconC && Bit(r.Cr2A, 4);
                f5 = Bit(r.Cr1B, 5) || !legacyC && !Bit(r.Cr2B, 2) || Bit(r.Ldn12EB, 3);
                break;
        }

        // The first two inputs are never gated.
        return new ChipPinAnswer([true, true, f1, f2, f3, f4, f5], false);
    }

    /// <summary>
    /// The chip's own pin contribution for a provider identifier of
    /// /lpc/&lt;chip&gt;/..., under the directions' safe rule: NotCovered on a subject the answers cannot attest — not an
    /// LPC chip, or one LibreHardwareMonitor's settings do not cover — so the
    /// reading's safety stays the switches'; Answered with an exactness flag the
    /// rendering may show once; Silent when the chip's settings set no marks;
    /// NotRead when a covered chip's settings were not read.
    /// </summary>
    public static (ChipPinState State, ChipPinAnswer? Answer) For(string identifier)
    {
        // Only identifiers whose second segment is "lpc" name a chip.
        var parts = identifier.Split('/');
        // "/lpc/abc/0" splits into "", "lpc", "abc", "0", so the leading slash puts the chip at
        // index 2; the test on "lpc" is case-sensitive.
        if (parts.Length < 3 || parts[1] != "lpc")
            return (ChipPinState.NotCovered, null);

        var chip = parts[2];
        // Covers is given the upper-cased name, while the list lookups below ignore case.
        if (!FanPinSettings.Covers(chip.ToUpperInvariant())) return (ChipPinState.NotCovered, null);

        var ite = FanPinSettings.Ite.FirstOrDefault(
            r => string.Equals(r.Chip, chip, StringComparison.OrdinalIgnoreCase));
        if (ite is not null)
        {
            var answer = Ite(ite);
            // The Ite list is searched first, so a chip with an Ite read never reaches the Nuvoton
            // list.
            return answer is not null ? (ChipPinState.Answered, answer) : (ChipPinState.Silent,null);
        }

        var nuvoton = FanPinSettings.Nuvoton.FirstOrDefault(
            r => string.Equals(r.Chip, chip, StringComparison.OrdinalIgnoreCase));
        // Nuvoton never returns null, so a Nuvoton read always yields Answered and never Silent.
        return nuvoton is not null
            ? (ChipPinState.Answered, Nuvoton(nuvoton))
            // Covered but its settings weren't read: nothing said, either way.
            : (ChipPinState.NotRead, null);
    }

    /// <summary>
    /// A family's raw pin-setting bytes for the diagnostics surfaces, with the
    /// inputs they enable.
    /// </summary>
    public static string Describe(IteFanPinRead r) =>
        $"{r.Chip} on 0x{r.Port:X2}: monitor 0x0C={r.Monitor0C:X2} 0x13={r.Monitor13:X2}, " +
        $"GPIO 0x26={r.Gpio26:X2} 0x27={r.Gpio27:X2} 0x29={r.Gpio29:X2}; {Inputs(Ite(r))}";

    public static string Describe(NuvotonFanPinRead r) =>
        $"{r.Chip} on 0x{r.Port:X2}: 0x1A={r.Cr1A:X2} 0x1B={r.Cr1B:X2} 0x1C={r.Cr1C:X2} " +
        $"0x2A={r.Cr2A:X2} 0x2B={r.Cr2B:X2} 0x2D={r.Cr2D:X2} 0x2F={r.Cr2F:X2}, " +
        $"LDN 0x0B 0xE6={r.Ldn0BE6:X2}, " +
        $"LDN 0x12 0xE0={r.Ldn12E0:X2} 0xEB={r.Ldn12EB:X2} 0xED={r.Ldn12ED:X2}; " +
        $"{Inputs(Nuvoton(r))}";

    /// <summary>
    /// Only Ite can return null, so the 0x13 wording fits. Example: inputs true, false, true with
    /// Exact set render as "2 inputs enabled (1 - 3), exact".
    /// </summary>
    private static string Inputs(ChipPinAnswer? answer) => answer is null
        ? "the settings say nothing (0x13's enables are off)"
        : $"{answer.Inputs.Count(i => i)} inputs enabled " +
          $"({string.Join(" ", answer.Inputs.Select((on, i) => on ? $"{i + 1}" : "-"))}), " +
          $"{(answer.Exact ? "exact" : "a ceiling")}";
}
