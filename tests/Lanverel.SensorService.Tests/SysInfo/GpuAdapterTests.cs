/*
 * Checks GPU adapter enumeration and the GPU engine-counter reader. Adapters are checked by
 * vendor, class, VRAM size, tier score and PnP id. Engine-instance names are parsed and aggregated
 * into 3D load per adapter and per process, plus each process's busiest engine.
 */
using Lanverel.SensorService.Lhm;
using Xunit;

namespace Lanverel.SensorService.Tests.SysInfo;

public sealed class GpuAdapterTests
{
    [Fact]
    public void Adapter_list_classifies_the_machine_files_video_controllers()
    {
        var adapters = GpuAdapterEnumerator.Enumerate();

        var nvidia = Assert.Single(adapters, a => a.Vendor == "nvidia");
        Assert.Equal("dgpu", nvidia.Class);
        // 12282 shifted left by 20 is 12282 MiB expressed in bytes.
        Assert.Equal(12282L << 20, nvidia.DedicatedVramBytes);          // registry size, not the 32-bit wrap
        Assert.Equal(1000 + 11 * 10 + 3, nvidia.TierScore);
        Assert.StartsWith(@"PCI\VEN_10DE&DEV_2786", nvidia.PnpId);
        var intel = Assert.Single(adapters, a => a.Vendor == "intel");
        Assert.Equal(("igpu", 201), (intel.Class, intel.TierScore));
        Assert.All(adapters, a => Assert.True(a.Present));
    }

    [Fact]
    public void Engine_rates_sum_3d_per_adapter_and_keep_each_process_busiest_engine()
    {
        // Three engines of pid 10 on adapter A, and one video-decode engine of pid 20 on adapter
        // B.
        var rates = new (string Instance, float Pct)[]
        {
            ("pid_10_luid_0x0_0xA_phys_0_eng_0_engtype_3D", 30),
            ("pid_10_luid_0x0_0xA_phys_0_eng_1_engtype_3D", 25),
            ("pid_10_luid_0x0_0xA_phys_0_eng_2_engtype_Compute_1", 60),
            ("pid_20_luid_0x0_0xB_phys_0_eng_5_engtype_VideoDecode", 12),
        }.Select(r => (GpuPerfCounterReader.ParseAnyEngineInstance(r.Instance)!.Value, r.Pct));

        var result = GpuPerfCounterReader.Aggregate(rates);

        // Adapter A's 3D load is 30 + 25 = 55; the compute engine's 60 is not added to it.
        Assert.Equal(55f, result.ByLuid["luid_0x0_0xA"]);
        // Adapter B has only a video-decode engine, so it gets no 3D entry at all.
        Assert.False(result.ByLuid.ContainsKey("luid_0x0_0xB"));
        Assert.Equal(55f, result.ByPid[10]);
        // Pid 10's busiest engine is the compute one at 60, above either 3D engine.
        Assert.Equal(new ProcessGpuReading(60, GpuEngineClass.Compute), result.Busiest[10]);
        Assert.Equal(new ProcessGpuReading(12, GpuEngineClass.VideoDecode), result.Busiest[20]);
        Assert.Equal(60f, result.BusiestByLuid["luid_0x0_0xA"]);
    }
}
