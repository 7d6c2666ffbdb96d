/*
 * Tests the EC-RAM diagnostics without hardware. RamBlocks answers for the driver over 4 KiB in
 * which every byte equals the low byte of its address, so dumped and changed values follow from
 * the address alone. One test checks that the default build answers not_in_this_build. Another
 * drives EcRamCapture tick by tick on a hand-moved clock. A theory checks how ranges are split
 * into page-bound pieces.
 */
using Lanverel.SensorService.Lhm;
using LibreHardwareMonitor.Hardware;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Lanverel.SensorService.Tests.Sensors;

public sealed class BoardChipTests
{
    /// <summary>An EC's 4 KiB of RAM, read as the driver would: never across a page.</summary>
    private sealed class RamBlocks : IEcRamBlocks
    {
        public byte[] Ram { get; } = Enumerable.Range(0, 0x1000).Select(i => (byte)i).ToArray();
        public bool BusBusy { get; set; }

        public EcRamPassOutcome Read(byte page, byte offset, int length, byte[] into)
        {
            // A span that would run past offset 0xFF is refused whole, since each page is 256
            // bytes.
            if (offset + length > 0x100) return EcRamPassOutcome.Refused;
            Array.Copy(Ram, (page << 8) + offset, into, 0, length);
            return EcRamPassOutcome.Read;
        }

        public EcRamPassOutcome ReadOneCall(byte page, byte offset, int length, byte[] into) =>
            Read(page, offset, length, into);

        public bool TryTakeBus() => !BusBusy;

        public void ReleaseBus() { }
    }

    [Fact]
    public void Board_chip_verbs_answer_not_in_this_build_by_default()
    {
        Assert.False(BuildFlags.EcRamTest);
        var service = new EcRamDiagnosticsService(NullLogger<EcRamDiagnosticsService>.Instance);

        var chunk = service.Chunk(null, 0)!;
        var (status, error) = service.Recording("start", 5);

        Assert.Equal(("unavailable", "not_in_this_build"), (chunk.Status, chunk.Reason));
        Assert.Equal(("unavailable", "not_in_this_build", (string?)null), (status.State, status.Reason, error));
    }

    [Fact]
    public void Capture_dumps_logs_changed_bytes_and_records_a_marked_burst()
    {
        long now = 0;
        var ec = new RamBlocks();
        // The clock is a local the test advances by hand and the wall time is fixed, so only the
        // order of the ticks decides what is logged.
        var capture = new EcRamCapture(ec, () => now, 1000, () => new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc));

        capture.Tick();                                     // first dump and change-log baseline
        // Byte 0x605 held 0x05, so the change log below reads 0x605:05>EE.
        ec.Ram[0x605] = 0xEE;                               // a firmware byte changes
        now += 10_000;
        capture.Tick();
        Assert.NotNull(capture.StartRecording(1));
        Assert.Equal(1, capture.Mark());
        now += 100;
        capture.Tick();
        Assert.True(capture.StopRecording());

        var view = capture.Snapshot();
        var page1 = view.Dumps[0].Pages[1]!;
        Assert.StartsWith("0x100:000102", page1);
        // Page 1 shows bytes 0x174 to 0x17F as 24 zero digits because the range pieces skip them.
        // The 0x100/0x100 theory row reads 116 bytes from offset 0, ending at 0x73, then resumes
        // at offset 0x80.
        Assert.EndsWith("7273" + new string('0', 24) + "808182838485868788898A8B8C8D8E8F909192939495969798999A9B9C9D9E9FA0A1A2A3A4A5A6A7A8A9AAABACADAEAFB0B1B2B3B4B5B6B7B8B9BABBBCBDBEBFC0C1C2C3C4C5C6C7C8C9CACBCCCDCECFD0D1D2D3D4D5D6D7D8D9DADBDCDDDEDFE0E1E2E3E4E5E6E7E8E9EAEBECEDEEEFF0F1F2F3F4F5F6F7F8F9FAFBFCFDFEFF", page1);
        Assert.Equal(["0x605:05>EE"], Assert.Single(view.Changes).Bytes);
        var recording = Assert.Single(view.Recordings);
        Assert.Equal("stopped", recording.StopReason);
        Assert.Equal(1, Assert.Single(recording.Bursts).Mark);
        Assert.Equal("01", recording.Bursts[0].Samples[0].A01);
        Assert.Equal(1, recording.Samples[0].Mark);
    }

    [Theory]
    [InlineData(0xBF0, 0x20, "11:F0:16:0 12:00:16:16")]
    [InlineData(0x170, 0x10, "1:70:4:0")]
    [InlineData(0x100, 0x100, "1:00:116:0 1:80:128:128")]
    public void Ranges_read_in_pieces_that_stay_in_a_page_and_off_the_unread_bytes(int first, int length, string pieces)
    {
        // Each piece prints as block in decimal, offset in hex, count, and position in the
        // destination. 0xBF0 plus 0x20 crosses from block 11 into block 12, so that range splits
        // into 16 bytes and 16 bytes.
        var got = new EcRamRange("r", first, length).Pieces()
            .Select(p => $"{p.Block}:{p.Offset:X2}:{p.Count}:{p.Into}");

        Assert.Equal(pieces, string.Join(' ', got));
    }
}
