using LibreHardwareMonitor.Hardware;

namespace Lanverel.SensorService.Lhm;

/// <summary>The driver calls the capture reads EC RAM through; the seam tests replace.</summary>
internal interface IEcRamBlocks
{
    EcRamPassOutcome Read(byte page, byte offset, int length, byte[] into);

    EcRamPassOutcome ReadOneCall(byte page, byte offset, int length, byte[] into);

    bool TryTakeBus();

    void ReleaseBus();
}

/// <summary>
/// A named run of EC RAM bytes from an absolute address (page in the high nibble). Its pieces are
/// the reads that fetch it: none crosses a page, and none touches the bytes the driver never
/// reads (0x174 to 0x17F), which stay zero in the result.
/// </summary>
internal sealed record EcRamRange(string Name, int First, int Length)
{
    public IEnumerable<(byte Block, byte Offset, int Count, int Into)> Pieces()
    {
        int at = First;
        int end = First + Length;
        while (at < end)
        {
            if (EcRamHex.NeverRead(at))
            {
                at = EcRamSequenceRules.ReadExcludedLast + 1;
                continue;
            }
            // A piece ends at the page's end, the range's end or the unread bytes, whichever
            // comes first. Example: 0xBF0 for 0x20 bytes gives 0xBF0..0xBFF, then 0xC00..0xC0F.
            int stop = Math.Min(end, (at & ~0xFF) + 0x100);
            if (at < EcRamSequenceRules.ReadExcludedFirst && stop > EcRamSequenceRules.ReadExcludedFirst)
                stop = EcRamSequenceRules.ReadExcludedFirst;
            yield return ((byte)(at >> 8), (byte)(at & 0xFF), stop - at, at - First);
            at = stop;
        }
    }
}

/// <summary>The ranges the board-chip capture watches, by cadence.</summary>
internal static class EcRamRanges
{
    /// <summary>Fan mode and duties, the 800-series enable and duties, the tachometers: every 100 ms while recording.</summary>
    public static readonly EcRamRange[] ControlStatus =
    [
        new("control_a00", EcRamSequenceRules.ClassicMode, EcRamSequenceRules.ClassicDutyLast - EcRamSequenceRules.ClassicMode + 1),
        new("enable_80f", EcRamSequenceRules.Enable800, 1),
        new("duty_260", EcRamSequenceRules.Series800DutyFirst, EcRamSequenceRules.Series800DutyLast - EcRamSequenceRules.Series800DutyFirst + 1),
        new("duty_8e9", EcRamSequenceRules.Series800DutySys7, 1),
        new("tachs_140", 0x140, 0x20),
    ];

    /// <summary>The fan curve blocks: once a second while recording.</summary>
    public static readonly EcRamRange[] Curves =
    [
        new("curves", EcRamSequenceRules.CurveFirst, EcRamSequenceRules.CurveLast - EcRamSequenceRules.CurveFirst + 1),
    ];

    /// <summary>The first duty byte and the handshake byte: every 20 ms for 3 s after a mark.</summary>
    public static readonly EcRamRange[] Burst =
    [
        new("control_a01", EcRamSequenceRules.ClassicMode + 1, 1),
        new("handshake", 0xCF8, 1),
    ];

    /// <summary>The change log's candidates, compared every 10 s.</summary>
    public static readonly EcRamRange[] ChangeLog =
    [
        new("firmware", 0x600, 0x20),
        new("config", 0x180, 0x40),
        .. ControlStatus,
        .. Curves,
    ];

    /// <summary>Each read on its own by the self-check.</summary>
    public static readonly EcRamRange[] SelfCheck =
    [
        new("sensors", 0x100, 0x80),
        new("config", 0x180, 0x40),
        new("firmware", 0x600, 0x20),
        .. ControlStatus,
    ];

    /// <summary>Read both as one call and in pieces by the self-check, which compares the two.</summary>
    public static readonly EcRamRange OneCallCheck = new("firmware", 0x600, 0x20);

    /// <summary>The reads that dump one whole page.</summary>
    public static IEnumerable<(byte Offset, int Count)> DumpPieces(int block) =>
        new EcRamRange("page", block << 8, 0x100).Pieces().Select(p => (p.Offset, p.Count));
}

/// <summary>How EC RAM addresses and bytes are written on the wire.</summary>
internal static class EcRamHex
{
    internal static bool NeverRead(int address) =>
        address is >= EcRamSequenceRules.ReadExcludedFirst and <= EcRamSequenceRules.ReadExcludedLast;

    /// <summary>Three hex digits: 0xA01 gives "0xA01".</summary>
    public static string Address(int address) => "0x" + address.ToString("X3");

    /// <summary>The start address and the bytes: 0x600 with 4D 53 gives "0x600:4D53".</summary>
    public static string Of(int first, ReadOnlySpan<byte> bytes) => Address(first) + ":" + Convert.ToHexString(bytes);

    /// <summary>Clears the bytes of a read that fall on addresses the driver never reads.</summary>
    public static void Mask(int first, byte[] bytes)
    {
        for (int i = 0; i < bytes.Length; i++)
            if (NeverRead(first + i)) bytes[i] = 0;
    }
}
