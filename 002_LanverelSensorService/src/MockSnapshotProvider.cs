/*
 * Builds fixed, internally consistent hardware readings so the service can run without real
 * sensors. ReadBundle assembles one full snapshot from hard-coded records and reuses
 * QueryFanSnapshot for its fan section, so the bundle and the standalone fan query always agree.
 * ReadFastLane stamps its output with the current Stopwatch timestamp, while the SMART, CPU boost,
 * memory SPD and system-spec queries each return the same literal data on every call. The class
 * holds no state, so its methods can be called in any order.
 */
using System.Diagnostics;
using Lanverel.SensorService.Fans.Control;
using Lanverel.SensorService.Incidents;
using Lanverel.SensorService.Lhm;
using Lanverel.SensorService.Stability;

namespace Lanverel.SensorService;

/// <summary>Fabricated data for dev; not a real <see cref="SystemCollector"/>.</summary>
internal sealed class MockSnapshotProvider : ISnapshotProvider
{
    /// <summary>
    /// Each call builds new records from constants, so repeated calls give equal but separate
    /// results.
    /// </summary>
    public BundleResult ReadBundle()
    {
        const int schemaVersion = 4;

        // The 42 here matches the cpu.0.package.temperature reading below; change both together to
        // keep the mock self-consistent.
        var cpuTemp = new CpuTemperatureResult(
            42,
            "CPU Package (mock)",
            "mock-service",
            "high",
            "live",
            null);
        // The 28.5 matches the cpu.0.package.power reading in sensorReadings.
        var cpuPower = new CpuPowerResult(28.5f);
        var gpu = new GpuResult(
            "Mock GPU",
            "live",
            12,
            51,
            1_024,
            8_192,
            35,
            1_500,
            7_000,
            1_200,
            null,
            null);
        // A single adapter whose name and figures repeat the GpuResult above.
        var gpuAdapters = new[]
        {
            new GpuAdapterResult(
                "mock-adapter-0",
                "dgpu",
                "mock",
                "Mock GPU",
                1000u,
                true,
                true,
                "live",
                12,
                51,
                1_024,
                8_192,
                35,
                1_500,
                7_000,
                1_200,
                null),
        };
        // The 38 matches the storage.0.temperature reading.
        var storageTemps = new[] { new StorageTempResult("Mock NVMe", 38) };
        // An empty dictionary rather than null, so consumers that iterate per-process GPU data
        // simply find no entries.
        var processGpu = new Dictionary<uint, float>();
        // No sample metadata is produced; ReadFastLane likewise passes null.
        var sample = null as SampleInfo;
        // Readings use a status of "ok" with a value and a null reason, and one entry shows the
        // other shape: "unavailable" with a null value and the reason "no_reading".
        var sensorReadings = new[]
        {
            new SensorReadingResult(
                "cpu.0.package.temperature", "temperature", "C",
                "ok", 42, null, "lhm/cpu", "/mockcpu/0",
                "CPU Package"),
            new SensorReadingResult(
                "cpu.0.package.temperature.tjmax", "limit", "C",
                "ok", 100, null, "lhm/cpu", "/mockcpu/0",
                "TjMax"),
            new SensorReadingResult(
                "cpu.0.package.temperature.tjmax-offset", "limit", "C",
                "ok", 0, null, "lhm/cpu", "/mockcpu/0",
                "TjMax offset"),
            new SensorReadingResult(
                "cpu.0.package.power", "power", "W",
                "ok", 28.5f, null, "lhm/cpu", "/mockcpu/0",
                "CPU Package"),
            new SensorReadingResult(
                "gpu.0.temperature.hotspot", "temperature", "C",
                "ok", 61, null, "lhm/nvapi", "/gpu-mock/0",
                "GPU Hot Spot"),
            new SensorReadingResult(
                "gpu.0.temperature.memory-junction", "temperature", "C",
                "unavailable", null, "no_reading",
                "lhm/nvapi", "/gpu-mock/0", "GPU Memory Junction"),
            new SensorReadingResult(
                "storage.0.temperature", "temperature", "C",
                "ok", 38, null, "lhm/storage", "/nvme-mock/0",
                "Temperature"),
            new SensorReadingResult(
                "storage.0.temperature.warning", "limit", "C",
                "ok", 84, null, "lhm/storage", "/nvme-mock/0",
                "Warning temperature"),
            new SensorReadingResult(
                "board.0.fan.1.rpm", "fan", "rpm",
                "ok", 1180, null, "lhm/superio", "/lpc/mock/0",
                "Fan #1"),
        };
        // Taken from QueryFanSnapshot instead of being built again, so both paths report identical
        // fans.
        var fans = QueryFanSnapshot();
        // The bundle carries no fast-lane section; fast-lane data comes only from ReadFastLane.
        var fastLane = null as FastLaneResult;
        // Empty rather than null, like processGpu.
        var processGpuOnly = new Dictionary<uint, ProcessGpuReading>();
        var gpuSleep = null as GpuSleepStatus;
        // No held-power entries are reported.
        var heldPower = null as ThrottleHeldResult[];

        // The argument order must follow the BundleResult constructor, since the parameters are
        // positional.
        return new BundleResult(
            schemaVersion,
            cpuTemp,
            cpuPower,
            gpu,
            gpuAdapters,
            storageTemps,
            processGpu,
            sample,
            sensorReadings,
            fans,
            fastLane,
            processGpuOnly,
            gpuSleep,
            heldPower);
    }

    /// <summary>
    /// Sets the timestamp out parameter first and then returns two fixed readings: a core clock and
    /// a throttle flag whose unit is an empty string.
    /// </summary>
    public FastLaneResult ReadFastLane(out long sampledAtQpc)
    {
        // Stopwatch.GetTimestamp gives raw high-resolution ticks, not a DateTime, so callers must
        // compare it with other Stopwatch timestamps.
        sampledAtQpc = Stopwatch.GetTimestamp();
        var sample = null as SampleInfo;
        var readings = new[]
        {
            new SensorReadingResult(
                "gpu.0.clock.core", "clock", "MHz",
                "ok", 1500, null, "mock", "/gpu-mock/0",
                "GPU Core"),
            new SensorReadingResult(
                "gpu.0.throttle.power-cap", "flag", "",
                "ok", 0, null, "mock", "/gpu-mock/0",
                "Throttle Power Cap"),
        };
        // The sample is null here, as in ReadBundle.
        return new FastLaneResult(sample, readings);
    }

    /// <summary>
    /// Two disks, one of type "nvme" and one "sata", so both code paths in consumers get data.
    /// </summary>
    public SmartDiskResult[] QuerySmart() => new[]
    {
        new SmartDiskResult(
            "Mock NVMe 1TB",
            "nvme",
            true,
            null,
            4,
            1240ul,
            null,
            true,
            null,
            null,
            null,
            null,
            null,
            null),
        new SmartDiskResult(
            "Mock SATA SSD",
            "sata",
            true,
            null,
            82,
            19_400ul,
            3ul,
            true,
            null,
            null,
            null,
            null,
            null,
            null),
    };

    /// <summary>
    /// CpuLoad is not a constructor parameter and is set through the object initializer after
    /// construction.
    /// </summary>
    public CpuBoostResult QueryCpuBoost() => new(
        true, null,
        4800f, 4750f, 4400f,
        new[] { 4400f, 4380f, 4410f, 4395f },
        30)
    { CpuLoad = "scalar-1" };

    /// <summary>
    /// Both modules carry the same part, size and speeds, matching the summary values passed before
    /// the module array.
    /// </summary>
    public MemorySpdResult QueryMemorySpd() => new(
        true,
        null,
        2,
        2,
        4800u,
        6000u,
        "partNumber",
        "DDR5",
        new[]
        {
            new MemorySpdModule("DIMM 0", "P0 CHANNEL A", "MOCK-DDR5-6000", "MockRAM", 16384ul, 6000u, "partNumber", 4800u, "DDR5"),
            new MemorySpdModule("DIMM 1", "P0 CHANNEL B", "MOCK-DDR5-6000", "MockRAM", 16384ul, 6000u, "partNumber", 4800u, "DDR5"),
        });

    /// <summary>
    /// The fan list includes fans that read 0 next to spinning ones, and the second group is named
    /// after the mock GPU.
    /// </summary>
    public FanSnapshotResult QueryFanSnapshot() => new(
        new[]
        {
            new FanGroupResult(
                "Nuvoton NCT6798D (mock)",
                new[]
                {
                    new FanResult("mock/sio/0", "CPU Fan", 1180, 42),
                    new FanResult("mock/sio/1", "System Fan #1", 0, 35),
                    new FanResult("mock/sio/2", "System Fan #2", 0, null),
                    new FanResult("mock/sio/3", "Chassis Fan", 940, null),
                }),
            new FanGroupResult(
                "Mock GPU",
                new[] { new FanResult("mock/gpu/0", "GPU Fan", 1650, null) }),
        },
        5,
        (BoardChipNote[]?)null);

    /// <summary>
    /// clientUserSid is ignored, so every caller gets the same specs.
    /// </summary>
    public SystemInfoResult QuerySystemSpecs(string? clientUserSid) => new()
    {
        SchemaVersion = 2,
        Cpu = new CpuInfo { Model = "Mock Core i9-9900K", Manufacturer = "Intel", Cores = 8, Threads = 16 },
        Motherboard = new MotherboardInfo { Manufacturer = "MockBoards", Model = "Z390 MOCK" },
        Os = new OsInfo { Name = "Windows 11 Pro", Build = "26100", Architecture = "64-bit" },
        Environment = new SystemEnvironment { VirtualMachine = false, RunningAsAdmin = true },
    };
}
