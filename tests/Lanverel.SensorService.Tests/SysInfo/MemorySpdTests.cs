using Lanverel.SensorService.Memory;
using Xunit;

namespace Lanverel.SensorService.Tests.SysInfo;

public sealed class MemorySpdTests
{
    [Fact]
    public void MemorySpd_lists_the_machine_files_modules_with_their_rated_speeds()
    {
        var result = MemorySpdReader.Read();

        Assert.True(result.Available);
        Assert.Equal(2, result.PopulatedSlots);
        Assert.Equal(2, result.PopulatedChannels);
        Assert.Equal(4800u, result.RunningSpeedMhz);
        Assert.Equal(6000u, result.RatedSpeedMhz);
        Assert.Equal("partNumber", result.RatedSpeedSource);
        Assert.Equal("DDR5", result.Generation);
        Assert.All(result.Modules, m =>
        {
            Assert.Equal(16384ul, m.CapacityMb);
            Assert.Equal("KF560C36-16", m.PartNumber);
        });
    }

    [Theory]
    [InlineData("F4-3600C18-16GVK", 3600u)]        // loose four-digit scan
    [InlineData("KF432C16BB/16", 3200u)]           // Kingston Fury: two digits scaled by a hundred
    [InlineData("KVR26N19S8/8", 2666u)]            // Kingston ValueRAM: 26 is 2666, not 2600
    [InlineData("BL2K16G36C16U4B", 3600u)]         // Crucial Ballistix kit
    [InlineData("CT16G4DFRA32A", null)]            // Crucial family without a rate: no loose scan
    [InlineData("HMA81GU6CJR8N-12800", null)]      // "1280" is tested and rejected
    [InlineData("", null)]
    public void Rated_speed_is_decoded_from_the_part_number(string partNumber, uint? expected)
    {
        Assert.Equal(expected, MemorySpdReader.ParseRatedFromPartNumber(partNumber));
    }

    [Theory]
    [InlineData(3200u, 3600u, 3200u, 3600u, "partNumber")] // part number at least SMBIOS wins
    [InlineData(3200u, null, 2666u, 3200u, "smbios")]      // SMBIOS above the running speed
    [InlineData(2666u, null, 2666u, null, null)]           // SMBIOS equal to running says nothing
    [InlineData(3600u, 3200u, 3600u, 3200u, "partNumber")] // lower part number as last resort
    public void Rated_speed_source_follows_the_rules(uint? smbios, uint? part, uint? running, uint? speed, string? source)
    {
        Assert.Equal((speed, source), MemorySpdReader.ChooseRated(smbios, part, running));
    }
}
