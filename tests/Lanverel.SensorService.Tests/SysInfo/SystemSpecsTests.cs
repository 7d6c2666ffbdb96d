/*
 * Checks SystemInfoCollector. Collect must assemble motherboard, BIOS, CPU, memory, GPU, storage,
 * network, audio, OS and startup entries with the expected values and no warnings.
 * DisambiguateSlots must give repeated memory slot locators distinct labels.
 */
using Lanverel.SensorService.Lhm;
using Xunit;

namespace Lanverel.SensorService.Tests.SysInfo;

public sealed class SystemSpecsTests
{
    [Fact]
    public void SystemSpecs_assembles_the_machine_file_inventory()
    {
        var specs = SystemInfoCollector.Collect();

        Assert.Equal("Gigabyte Technology Co., Ltd.", specs.Motherboard?.Manufacturer);
        Assert.Equal("Z790 AORUS ELITE AX", specs.Motherboard?.Model);
        Assert.Null(specs.Motherboard?.Version);                 // "x.x" is OEM filler
        Assert.Equal("Intel Z790", specs.Motherboard?.Chipset);
        Assert.Equal(4, specs.Motherboard?.MemorySlots);
        Assert.Equal(2, specs.Motherboard?.MemorySlotsUsed);
        Assert.Equal("2023-11-03", specs.Bios?.ReleaseDate);
        Assert.Equal("on", specs.Bios?.SecureBoot);
        Assert.Equal("12th Gen Intel Core i7-12700K", specs.Cpu?.Model);
        Assert.Equal("Intel", specs.Cpu?.Manufacturer);
        Assert.Equal("Alder Lake", specs.Cpu?.CodeName);
        Assert.Equal(2, specs.Memory.Length);
        // The first module reports a speed of 4800 MHz.
        Assert.Equal(4800, specs.Memory[0].SpeedMhz);
        // The registry's 64-bit size wins over the wrapped 32-bit AdapterRAM.
        var rtx = Assert.Single(specs.Gpus, g => g.Model == "NVIDIA GeForce RTX 4070");
        Assert.Equal(12282, rtx.VramMb);
        // A 1000.2 GB NVMe SSD and a SATA hard disk must both be listed.
        Assert.Contains(specs.Storage, s => s is { MediaType: "SSD", InterfaceType: "NVMe", SizeGb: 1000.2 });
        Assert.Contains(specs.Storage, s => s is { MediaType: "HDD", InterfaceType: "SATA" });
        // Only enabled physical adapters that are not tunnels or virtual switches.
        var nic = Assert.Single(specs.Network);
        Assert.Equal(("Ethernet", 1000L), (nic.Name, nic.SpeedMbps));
        Assert.Equal(2, specs.Audio.Length);
        Assert.Equal("Microsoft Windows 11 Pro", specs.Os?.Name);
        // Startup entries keep their enabled flag; Steam is listed but disabled.
        Assert.Contains(specs.Startup, s => s.Name == "Steam" && !s.Enabled);
        Assert.Contains(specs.Startup, s => s.Name == "SecurityHealth" && s.Enabled);
        Assert.Empty(specs.Warnings);
    }

    /// <summary>
    /// When a locator repeats and the banks differ, each copy gets its bank in brackets. When banks
    /// repeat too (DIMM0 and dimm0 both on BANK 0, compared without case), each gets its list
    /// position as "slot n". A unique locator such as DIMM1 is left unchanged.
    /// </summary>
    [Theory]
    [InlineData(new[] { "ChannelA-DIMM0", "ChannelA-DIMM0" }, new[] { "BANK 0", "BANK 2" },
        new[] { "ChannelA-DIMM0 (BANK 0)", "ChannelA-DIMM0 (BANK 2)" })]
    [InlineData(new[] { "DIMM0", "dimm0", "DIMM1" }, new[] { "BANK 0", "BANK 0", "BANK 1" },
        new[] { "DIMM0 (slot 0)", "dimm0 (slot 1)", "DIMM1" })]
    [InlineData(new[] { "DIMM_A1", "DIMM_B1" }, new string[0], new[] { "DIMM_A1", "DIMM_B1" })]
    public void Repeated_slot_locators_get_distinct_labels(string[] slots, string[] banks, string[] expected)
    {
        // An empty bank list does not matter when no locator repeats; the locators come back
        // unchanged.
        Assert.Equal(expected, SystemInfoCollector.DisambiguateSlots(slots, banks));
    }
}
