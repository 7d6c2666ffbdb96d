/*
 * Keeps the registry of fan-chip families and decides, from build flags and gate properties, which
 * entry of each family is live, so callers learn whether a named chip may be driven or only read.
 * Entries are fixed static records, and the switched-on variants are with-copies of the
 * readings-only ones; small selector methods pick between them. All is rebuilt on every access, so
 * Of, OfEnumName and IsControllable always see the current Nct6701d and EC-RAM choices, and those
 * lookups report any Nct6701d hit to BankSelectReleasedPath. Static initialisers run in text
 * order, so each entry must sit below every entry and set it copies or names.
 */
using System.Collections.Generic;
using System.Linq;
using LibreHardwareMonitor.Hardware;

namespace Lanverel.SensorService.Fans.Control;

/// <summary>
/// The write table the owner's registered boards' chips give (D113,
/// ADR 0015 Decision 7). Its content is for the owner's and the pairing
/// testers' confirmation only. Where the write bytes are not settled, state
/// is ReadingsOnly with the reading attested, and "controllable" waits.
/// </summary>
internal static class ChipFamilies
{
    /// <summary>
    /// Prepended to NuvotonNct6701dOff's evidence; NuvotonNct6701dOn spells the same opening out in
    /// full rather than using this constant, so a change to one text needs the same change in the
    /// other.
    /// </summary>
    private const string Nct6701dEvidence =
        "The ASUS ROG STRIX Z890-F GAMING WIFI's chip (0xD806 @ 0x0290, BIOS 0703), " +
        "read through the board's own table (#571); its seven fan banks read as the " +
        "NCT6799D's on 26 October 2026. ";

    /// <summary>
    /// Carries the same wording that NuvotonEcRamReleased's evidence writes out as its own literal,
    /// so the two texts move together only by hand.
    /// </summary>
    private const string EcRamEvidence =
        "Driver 1.4's write build bounds its writes (ADR 0017). D218 keeps its fan control " +
        "off until the supervised MSI sitting passes (D228); D233 and D237 open it in a " +
        "-EcRamTest build only, and only with the owner's sequence file on the session PC.";

    /// <summary>
    /// The bank-select family, choosing the signing-time state: off keeps it
    /// readings only, on makes it controllable (ADR 0015 Decision 7).
    /// </summary>
    internal static ChipFamily BankSelectFamilyFor(bool switchOn)
    {
        // Both results are prebuilt entries, so repeated calls return the same object;
        // NuvotonBankSelect is fixed with true at type initialisation and does not follow any
        // later switch.
        return switchOn ? NuvotonBankSelectOn : NuvotonBankSelectOff;
    }

    /// <summary>
    /// The NCT6701D family, choosing its state by whether its release gate is
    /// open (D252, #771).
    /// </summary>
    internal static ChipFamily Nct6701dFamilyFor(bool open)
    {
        // Unlike NuvotonBankSelect, the public NuvotonNct6701d property calls this on every read,
        // so it tracks BankSelectReleasedPath.Nct6701dOpen as that value changes.
        return open ? NuvotonNct6701dOn : NuvotonNct6701dOff;
    }

    /// <summary>
    /// The NCT6701D family as the release reads it (D252): readings only until the release
    /// gate opens on its own evidence, rig check Z. The ASUS Z890 is rig check Z's machine.
    /// </summary>
    public static ChipFamily NuvotonNct6701d =>
        Nct6701dFamilyFor(BankSelectReleasedPath.Nct6701dOpen);

    /// <summary>
    /// The EC-RAM family as this build reads it (ADR 0017, D218, D233, D237, D287).
    /// </summary>
    internal static ChipFamily EcRamFamilyFor(bool ecRamTest, bool sittingFile,
        bool releasedPath = false)
    {
        // In a test build, a sequence file gives NuvotonEcRamSitting (controllable) and no file
        // gives NuvotonEcRamTestBuild (readings only, writes bounded); outside one, releasedPath
        // picks NuvotonEcRamReleased800 (controllable) or NuvotonEcRamReleased (readings only).
        if (ecRamTest)
        {
            return sittingFile ? NuvotonEcRamSitting : NuvotonEcRamTestBuild;
        }

        // releasedPath is ignored inside a test build and defaults to false, so EcRamNotDriven,
        // which passes only two arguments, never lands on the 800-series entry.
        return releasedPath ? NuvotonEcRamReleased800 : NuvotonEcRamReleased;
    }

    /// <summary>
    /// The EC-RAM family's controllability (D218): fan control stays off until
    /// the supervised MSI sitting's evidence is complete (D228). A -EcRamTest
    /// build carrying the owner's sequence file opens it (D233), as does the
    /// 800-series released path outside such a build (D287); a -EcRamTest build
    /// without the file is for listings and tests.
    /// </summary>
    public static ChipFamily NuvotonEcRam => EcRamFamilyFor(
        BuildFlags.EcRamTest,
        EcRamSittingFilePresent,
        // The released path applies only outside a -EcRamTest build.
        !BuildFlags.EcRamTest && EcRamReleasedPath.Open);

    /// <summary>
    /// The one gate for every EC-RAM write surface (ADR 0017 Decision 7): the
    /// banks, the tach averaging mode and the no-duty-change mode, which may move
    /// nothing while this build cannot drive the family (D219). Open in a
    /// -EcRamTest build with the owner's sequence file on the session PC (D233),
    /// and on the 800-series released path (D287, amending D218).
    /// </summary>
    public static bool EcRamGateOpen => NuvotonEcRam.State == FamilyState.Controllable;

    /// <summary>
    /// Whether the classic-layout EC-RAM boards may be driven: a -EcRamTest
    /// build, or the 800-series classic boards under the released path (D287).
    /// </summary>
    public static bool EcRamClassicDriven => BuildFlags.EcRamTest || EcRamReleasedPath.ClassicOpen;

    /// <summary>
    /// Whether the chip, trimmed and compared case-insensitively, is one of the
    /// EC-RAM family's chips.
    /// </summary>
    internal static bool IsEcRamChip(string? chip)
    {
        // The blank check comes first so Trim never runs on null; matching then uses EcRamChips'
        // ignore-case comparer, so " nct6687d " counts while "NCT6687-D" does not, because hyphens
        // are kept here.
        return !string.IsNullOrWhiteSpace(chip) && EcRamChips.Contains(chip.Trim());
    }

    /// <summary>
    /// Fixed false as written, so inside a -EcRamTest build NuvotonEcRam resolves to
    /// NuvotonEcRamTestBuild and EcRamGateOpen reads false.
    /// </summary>
    private static bool EcRamSittingFilePresent => false;

    /// <summary>All the families this build knows; ITE first then Nuvoton (D68).</summary>
    public static IReadOnlyList<ChipFamily> All =>
    [
        IteExtendedDuty,
        NuvotonBankSelect,
        NuvotonNct6701d,
        !EcRamGateOpen ? EcRamNotDriven
        : BuildFlags.EcRamTest ? NuvotonEcRamSitting
        : NuvotonEcRamReleased800,
    ];

    /// <summary>
    /// The family that drives the named chip, or null for a chip this build
    /// lists nowhere. The name is trimmed and matched case-insensitively;
    /// OfEnumName matches spellings with hyphens removed.
    /// </summary>
    public static ChipFamily? Of(string? chip,
        IReadOnlyList<ChipFamily>? registry = null)
    {
        // Null, empty or blank names return null without touching the registry or noting anything.
        if (string.IsNullOrWhiteSpace(chip)) return null;
        var token = chip.Trim();
        // When no registry is passed, registry ?? All builds a fresh list, so the gates are read
        // now; the first family whose Chips contains the trimmed name wins, in list order. Case is
        // ignored through the Chips set's own comparer, which Set supplies for the built-in
        // entries; a caller's registry keeps whatever comparer its sets carry.
        return NoteNct6701d((registry ?? All).FirstOrDefault(f =>
            f.Chips.Contains(token)));
    }

    /// <summary>
    /// The family whose Chips name has this spelling when squashed (case and hyphens
    /// removed). Null for a spelling none of them names.
    /// </summary>
    public static ChipFamily? OfEnumName(string? enumName,
        IReadOnlyList<ChipFamily>? registry = null)
    {
        if (string.IsNullOrWhiteSpace(enumName)) return null;
        // Example: "Nct6792DA" squashes to "NCT6792DA", the same as the listed "NCT6792D-A", so it
        // matches here although Of would miss it.
        var name = Squash(enumName);
        // Every listed name is squashed again on each comparison, and both sides are upper-cased,
        // so plain ordinal equality is enough.
        return NoteNct6701d((registry ?? All).FirstOrDefault(f =>
            f.Chips.Any(c => Squash(c) == name)));
    }

    /// <summary>
    /// Tells BankSelectReleasedPath when the NCT6701D family was found, and
    /// whether it was the switched-on entry (D252).
    /// </summary>
    private static ChipFamily? NoteNct6701d(ChipFamily? family)
    {
        // Only the two Nct6701d entries themselves, compared with ReferenceEquals, trigger the
        // note; null and every other family pass through untouched.
        if (ReferenceEquals(family, NuvotonNct6701dOn) || ReferenceEquals(family, NuvotonNct6701dOff))
        {
            // Passes true when the switched-on entry matched and false for the readings-only one.
            BankSelectReleasedPath.NoteChipFound(ReferenceEquals(family, NuvotonNct6701dOn));
        }

        return family;
    }

    /// <summary>
    /// Trims, then removes hyphens, then upper-cases: " nct6796d-r" becomes "NCT6796DR".
    /// SharesBoardController also uses it against BoardControllerChips, which holds hyphen-less
    /// names.
    /// </summary>
    private static string Squash(string chip) =>
        chip.Trim().Replace("-", "").ToUpperInvariant();

    /// <summary>True if this app offers duty control on the chip. D100.</summary>
    public static bool IsControllable(string? chip,
        IReadOnlyList<ChipFamily>? registry = null)
    {
        // An unknown or blank chip gets null from Of, and null does not match Controllable, so the
        // answer is false; the lookup may still note an Nct6701d hit as a side effect.
        return Of(chip, registry)?.State is FamilyState.Controllable;
    }

    /// <summary>
    /// Whether the named chip is one of the ITE controllers that share a
    /// Gigabyte board's Super I/O ports (D224). Only port 0x4E counts (D226).
    /// </summary>
    public static bool SharesBoardController(string? enumName, string? boardVendor, ushort port) =>
        port == 0x4E &&
        BoardSupport.NormaliseVendor(boardVendor) == "Gigabyte" &&
        !string.IsNullOrWhiteSpace(enumName) &&
        BoardControllerChips.Contains(Squash(enumName));

    /// <summary>
    /// Every set the registry uses is built here with OrdinalIgnoreCase, so membership ignores case
    /// but not spaces or hyphens, and a name given twice is kept once.
    /// </summary>
    private static IReadOnlySet<string> Set(params string[] chips) =>
        new HashSet<string>(chips, System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The attested write build (rig checks A to L, docs/fan-control-rig-checks.md):
    /// the owner's Z390 and B550M.
    /// </summary>
    public static readonly ChipFamily IteExtendedDuty = new(
        "ite-extended-duty", "ITE with extended duty", Set(
            // Spelled the way LibreHardwareMonitor names them, hyphen-less.
            // Only IT8688E and IT8689E are checked on rigs.
            "IT8721F", "IT8728F", "IT8665E", "IT8686E", "IT8688E", "IT8689E",
            "IT8628E", "IT8625E", "IT8620E", "IT8613E", "IT8655E", "IT8631E",
            "IT8696E"),
        true,
        FamilyState.Controllable,
        "Checked on the owner's Gigabyte Z390 AORUS PRO WIFI-CF (IT8688E: CPU_FAN on " +
        "channel 0, chassis fans on channels 1 and 2, counted from 0 as rig check B " +
        "observed them, Fan #2 and Fan #3), against the attested write build: rig checks " +
        "A to L (docs/fan-control-rig-checks.md), 2026-09-30 to 10-05. The B550M GAMING X " +
        "WIFI6 (IT8689E) has C and L; B, D and I are owed there. Owed before pairing " +
        "ships: Find my fans reproducing both rigs' maps (D119 answer 5, rig check N).");
    /// <summary>
    /// The bank-select family with its switch off: readings only.
    /// </summary>
    private static readonly ChipFamily NuvotonBankSelectOff = new(
        "nuvoton-bank-select", "Nuvoton bank-select",
        Set("NCT6779D", "NCT6791D", "NCT6792D", "NCT6792D-A", "NCT6793D",
            "NCT6795D", "NCT6796D", "NCT6796D-R", "NCT6797D", "NCT6798D", "NCT6799D"),
        BankSelect: true,
        FamilyState.ReadingsOnly,
        // One statement per subject (D254).
        "Driver 1.2.0.0 and later carry its read and write tables. Readings checked on " +
        "the owner's ASRock H110 Pro BTC+ (NCT6791D 0xC803 @ 0x0290, driver 1.4.0.6, 2026-10-30). " +
        "ADR 0015 Decision 7's service work is built (#755). Readings only while " +
        "BankSelectReleasedPath's switch is off.");

    /// <summary>
    /// The ASUS ROG STRIX Z890-F GAMING WIFI's chip (D252, #771) with its gate
    /// closed: readings only.
    /// </summary>
    private static readonly ChipFamily NuvotonNct6701dOff = new(
        "nuvoton-nct6701d", "Nuvoton NCT6701D", Set("NCT6701D"),
        BankSelect: false,
        FamilyState.ReadingsOnly,
        // One statement per subject (D254).
        Nct6701dEvidence +
        "Driver 1.4.0.6 and earlier give it no write channel; 1.4.0.7 gives it " +
        "seven (D252). Readings only until that driver serves and the switch is on.");

    /// <summary>
    /// A with-copy of NuvotonNct6701dOff that keeps its id, name, chip set and bankSelect flag. It
    /// must stay below that field, because static initialisers run in text order and copying an
    /// entry that is not yet assigned would fail at type initialisation.
    /// </summary>
    private static readonly ChipFamily NuvotonNct6701dOn = NuvotonNct6701dOff with
    {
        // Writes bounded by driver 1.4.0.7 and later (D252, #771).
        DriverBoundsWrites = true,
        State = FamilyState.Controllable,
        Evidence =
            "The ASUS ROG STRIX Z890-F GAMING WIFI's chip (0xD806 @ 0x0290, BIOS 0703), " +
            "read through the board's own table (#571); its seven fan banks read as the " +
            "NCT6799D's on 26 October 2026. D252: controllable on driver 1.4.0.7 or later " +
            "once rig check Z passes on the Z890 (docs/fan-control-rig-checks.md). " +
            "Check Z on signed 1.1.42 with the attested driver 1.4.0.8: Z4 to Z8 passed " +
            "15 November 2026, Z10 passed 17 November 2026. Z9 OWED, and this entry " +
            "merges only after it passes, with its date here. The AIO pump on the chip's " +
            "last bank stays with the board (D121).",
    };

    /// <summary>
    /// The bank-select family with its switch on (ADR 0015 Decision 7, #755), on the
    /// owner's ASRock H110 Pro BTC+ (NCT6791D 0xC803 @ 0x0290): its bar is rig
    /// check W (D294).
    /// </summary>
    private static readonly ChipFamily NuvotonBankSelectOn = NuvotonBankSelectOff with
    {
        State = FamilyState.Controllable,
        Evidence =
            "D294, as amended 2026-11-12: controllable once rig check W passes on the " +
            "owner's ASRock H110 Pro BTC+ (NCT6791D 0xC803 @ 0x0290, driver 1.4.0.6; " +
            "docs/fan-control-rig-checks.md), the bar the owner set; an ASUS board adds " +
            "to it. Check W on the H110: D, G, H, I and K passed on 17 November 2026 on " +
            "signed 1.1.42; F passed the same night on a test service (1.1.42 + #1108 at " +
            "24e89f17, driver 1.4.0.8, FanControl V286), its step 3 hand-back fixed by " +
            "#1108 (D196). Owed on signed 1.1.43: F step 3 again to confirm, E2 steps 6 " +
            "and 7, J and J9, and L at the firmware setup. ADR 0015 Decision 7's service " +
            "work (#755): the chip match, the mode register read for manual and the " +
            "hand-back, duty before mode (D44); W's steps 2 to 5 confirm D40 and D42. " +
            "The pump stays with the board (D121).",
    };

    /// <summary>
    /// The bank-select family as the release reads it: the switched-on entry (D294).
    /// </summary>
    public static readonly ChipFamily NuvotonBankSelect = BankSelectFamilyFor(true);

    /// <summary>
    /// Shared by IsEcRamChip and by every EC-RAM entry, since each is a with-copy of
    /// NuvotonEcRamReleased and keeps this set; it must stay above NuvotonEcRamReleased for the
    /// same text-order reason.
    /// </summary>
    private static readonly IReadOnlySet<string> EcRamChips =
        Set("NCT6683D", "NCT6686D", "NCT6687D");

    /// <summary>
    /// The EC-RAM family in ordinary released builds off the 800-series path:
    /// readings only (ADR 0017, D218).
    /// </summary>
    private static readonly ChipFamily NuvotonEcRamReleased = new(
        "nuvoton-ec-ram", "Nuvoton EC-RAM", EcRamChips,
        BankSelect: false,
        FamilyState.ReadingsOnly,
        // Content for the owner's and pairing testers' confirmation only (D113).
        "Driver 1.4's write build bounds its writes (ADR 0017). D218 keeps its fan " +
        "control off until the supervised MSI sitting passes (D228); D233 and D237 open " +
        "it in a -EcRamTest build only, and only with the owner's sequence file on the " +
        "session PC.");

    /// <summary>
    /// A -EcRamTest build without the owner's sequence file: the write build
    /// bounds its writes, and the family stays readings only.
    /// </summary>
    private static readonly ChipFamily NuvotonEcRamTestBuild = NuvotonEcRamReleased with
    {
        DriverBoundsWrites = true,
    };

    /// <summary>
    /// The write build with bounds meeting the supervised sitting's evidence (ADR
    /// 0017): controllable in a -EcRamTest build carrying the owner's sequence file
    /// on the session PC (D233); inert builds carry NuvotonEcRamTestBuild.
    /// </summary>
    private static readonly ChipFamily NuvotonEcRamSitting = NuvotonEcRamTestBuild with
    {
        State = FamilyState.Controllable,
    };

    /// <summary>
    /// The released build's EC-RAM family on the 800-series path: controllable
    /// (D287, amending D218 and D237).
    /// </summary>
    private static readonly ChipFamily NuvotonEcRamReleased800 = NuvotonEcRamReleased with
    {
        DriverBoundsWrites = true,
        State = FamilyState.Controllable,
        Evidence =
            "Driver 1.4's write build bounds its writes (ADR 0017). D287 opens the " +
            "800-series system fans in released builds, amending D218 and D237: an " +
            "NCT6687D identified exactly, its tach layout shown by a turning fan, each " +
            "header marked present by the board, the sequences the sitting proved built " +
            "in; the CPU fan once a system fan has paired (D234); the pump stays with the " +
            "board (D121). Rig check M3 on the owner's B850M GAMING PLUS WIFI6E and the " +
            "tester's MAG B850 TOMAHAWK. Classic-layout boards too with driver 1.4.0.8, " +
            "every duty change inside a request, each system fan once Find my fans pairs " +
            "it (the owner's 14 November 2026 row, D-next; rig check M4 on the owner's " +
            "B760M GAMING PLUS WIFI)."
    };

    /// <summary>
    /// The EC-RAM family when its gate is closed: this build's family without
    /// the sequence file or the released path.
    /// </summary>
    private static readonly ChipFamily EcRamNotDriven =
        EcRamFamilyFor(BuildFlags.EcRamTest, false);

    /// <summary>
    /// The ITE controllers SharesBoardController names, squashed (D224).
    /// </summary>
    private static readonly IReadOnlySet<string> BoardControllerChips =
        Set("IT8790E", "IT8792E", "IT87952E");
}
