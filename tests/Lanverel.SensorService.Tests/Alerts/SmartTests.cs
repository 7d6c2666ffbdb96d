/*
 * Checks the SMART reader on the disks the test host reports and on a hand-built attribute sector.
 * It also checks how sector data and storage-stack health merge, with the stack's values taking
 * precedence.
 */
using Lanverel.SensorService.Smart;
using Xunit;

namespace Lanverel.SensorService.Tests.Alerts;

public sealed class SmartTests
{
    [Fact]
    public void Every_disk_of_the_machine_is_listed_and_one_without_SMART_data_says_why()
    {
        var disks = SmartReader.Read();

        // Three disks: an NVMe with full data, a disk with counts but no wear figure, and a card
        // listed as unavailable because it has no SMART data.
        Assert.Equal(3, disks.Length);
        var nvme = disks[0];
        Assert.Equal(("nvme", true, 3f, 1840ul, true), (nvme.BusType, nvme.Available, nvme.WearPercent, nvme.PowerOnHours, nvme.SmartHealthOk));
        var hdd = disks[1];
        Assert.Equal((21432ul, 8ul, 2ul, SmartReader.WearNotReported), (hdd.PowerOnHours, hdd.ReallocatedSectors, hdd.MediaErrors, hdd.WearUnavailableReason));
        var card = disks[2];
        Assert.False(card.Available);
        Assert.Equal(SmartReader.NoSmartData, card.FailureReason);
    }

    [Fact]
    public void A_raw_sector_decodes_into_attributes_and_the_sources_merge_with_the_stack_first()
    {
        var sector = new byte[512];
        // Writes one attribute entry: entries are 12 bytes apart from offset 2, with the id at
        // byte 0, the current value at bytes 3 and 4, and six raw bytes, low byte first, from byte
        // 5.
        void Put(int slot, byte id, byte current, ulong raw)
        {
            var at = 2 + slot * 12;
            sector[at] = id;
            sector[at + 3] = current;
            sector[at + 4] = current;
            for (var b = 0; b < 6; b++) sector[at + 5 + b] = (byte)(raw >> (8 * b));
        }
        Put(0, 5, 100, 0x0102);
        Put(1, 9, 90, 0x0001_0000_0010); // the hours sit in the low four bytes
        // Slot 2 stays all zero, and Decode returns only the three filled ids, in slot order.
        Put(3, 177, 93, 0);

        var attributes = SmartReader.Decode(sector);
        Assert.Equal(new[] { 5, 9, 177 }, attributes.Select(a => a.Id));
        Assert.Equal(0x0102ul, attributes[0].Raw);

        // With no stack health, the expected wear of 7 is 100 less the current value 93 of
        // attribute 177, and the hours are 0x10 from the low bytes of attribute 9.
        var wmiOnly = SmartReader.Merge("SSD", new WmiSmartReader.WmiSmart(sector, true), null);
        Assert.Equal((7f, 0x10ul, 0x0102ul, false), (wmiOnly.WearPercent, wmiOnly.PowerOnHours, wmiOnly.ReallocatedSectors, wmiOnly.SmartHealthOk));

        var both = SmartReader.Merge("SSD", new WmiSmartReader.WmiSmart(sector, true),
            new StorageReliabilityReader.StackHealth("Stack SSD", "sata", true, 12.5, 500));
        Assert.Equal(("Stack SSD", 12.5f, 500ul, true), (both.Model, both.WearPercent, both.PowerOnHours, both.SmartHealthOk));
    }
}
