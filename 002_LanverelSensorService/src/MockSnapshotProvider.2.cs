/*
 * Returns fixed, hand-built results for every ISnapshotProvider query so the service can run
 * without a sensor backend. No state is kept between calls, and each call builds new arrays and
 * records. ReadBundle fills its Fans field by calling QueryFanSnapshot, so the bundle and the
 * standalone fan query return equal data. ReadFastLane is the only method that reads anything
 * live: it stamps the current Stopwatch timestamp. The same figures repeat across results. The 42
 * C package temperature, the 28.5 W package power and the 1180 rpm first fan each appear both as a
 * reading and in an aggregate record.
 */
using System.Diagnostics;
using Lanverel.SensorService.Fans;
using Lanverel.SensorService.Lhm;
using Lanverel.SensorService.Incidents;

namespace Lanverel.SensorService;

// Deterministic provider for end-to-end tests on hardware without a real sensor backend.
internal sealed class MockSnapshotProvider : ISnapshotProvider
{
    /// <summary>
    /// Pairs the flat per-sensor readings with aggregate records that repeat several of their
    /// values. Cpu carries 42.0 like cpu.0.package.temperature, CpuPower carries 28.5 like
    /// cpu.0.package.power, and the storage entry carries 38.0 like storage.0.temperature. Gpu and
    /// the single Gpus adapter hold identical positional values. A change to one figure needs the
    /// matching change in the other places, or the bundle contradicts itself.
    /// </summary>
    public BundleResult ReadBundle()
    {
        // Limit readings such as tjmax (100), tjmax-offset (0) and the storage warning (84) use
        // kind "limit" and share the Device of the temperature they belong to. The memory-junction
        // entry shows the unavailable form: status "unavailable", a null value and the reason
        // "no_reading" instead of a number. Every other entry has status "ok" and a null reason.
        var readings = new[]
        {
            new SensorReadingResult(
                "cpu.0.package.temperature", "temperature", "C", "ok",
                42.0f, null,
                Source: "lhm/cpu", Device: "/mockcpu/0", Label: "CPU Package"),
            new SensorReadingResult(
                "cpu.0.package.temperature.tjmax", "limit", "C", "ok",
                100.0f, null,
                Source: "lhm/cpu", Device: "/mockcpu/0", Label: "TjMax"),
            new SensorReadingResult(
                "cpu.0.package.temperature.tjmax-offset", "limit", "C", "ok",
                0.0f, null,
                Source: "lhm/cpu", Device: "/mockcpu/0", Label: "TjMax offset"),
            new SensorReadingResult(
                "cpu.0.package.power", "power", "W", "ok",
                28.5f, null,
                Source: "lhm/cpu", Device: "/mockcpu/0", Label: "CPU Package"),
            new SensorReadingResult(
                "gpu.0.temperature.hotspot", "temperature", "C", "ok",
                61.0f, null,
                Source: "lhm/nvapi", Device: "/gpu-mock/0", Label: "GPU Hot Spot"),
            new SensorReadingResult(
                "gpu.0.temperature.memory-junction", "temperature", "C", "unavailable",
                null, "no_reading",
                Source: "lhm/nvapi", Device: "/gpu-mock/0", Label: "GPU Memory Junction"),
            new SensorReadingResult(
                "storage.0.temperature", "temperature", "C", "ok",
                38.0f, null,
                Source: "lhm/storage", Device: "/nvme-mock/0", Label: "Temperature"),
            new SensorReadingResult(
                "storage.0.temperature.warning", "limit", "C", "ok",
                84.0f, null,
                Source: "lhm/storage", Device: "/nvme-mock/0", Label: "Warning temperature"),
            new SensorReadingResult(
                "board.0.fan.1.rpm", "fan", "rpm", "ok",
                1180.0f, null,
                Source: "lhm/superio", Device: "/lpc/mock/0", Label: "Fan #1"),
        };

        // Reused rather than rebuilt, so the bundle's fan data stays equal to what
        // QueryFanSnapshot returns.
        var fans = QueryFanSnapshot();

        // The bundle schema version is 4, separate from the version 2 used by QuerySystemSpecs.
        // ProcessGpu is empty and Sample is null, so consumers get those fields without data.
        return new BundleResult(
            SchemaVersion: 4,
            Cpu: new CpuTemperatureResult(
                42.0f, "CPU Package (mock)", "mock-service", "high", "live", null),
            CpuPower: new CpuPowerResult(28.5f),
            Gpu: new GpuResult(
                "Mock GPU", "live",
                12.0f,
                51.0f,
                1024.0f, 8192.0f,
                35.0f,
                1500.0f,
                7000.0f,
                1200.0f,
                null),
            Gpus: new[]
            {
                new GpuAdapterResult(
                    Luid: "mock-adapter-0",
                    Class: "dgpu", Vendor: "mock", Name: "Mock GPU", TierScore: 1000u,
                    Present: true, InUse: true,
                    Status: "live",
                    12.0f,
                    51.0f,
                    1024.0f, 8192.0f,
                    35.0f,
                    1500.0f,
                    7000.0f,
                    1200.0f,
                    null),
            },
            Storage: new[]
            {
                new StorageTempResult("Mock NVMe", 38.0f),
            },
            ProcessGpu: new Dictionary<uint, float>(),
            Sample: null,
            Readings: readings,
            Fans: fans,
            null);
    }

    /// <summary>
    /// The out timestamp is set before anything else, and Sample is null just as in ReadBundle. So
    /// the returned record carries no timing of its own.
    /// </summary>
    public FastLaneResult ReadFastLane(out long sampledAtQpc)
    {
        // Raw Stopwatch ticks, not milliseconds; convert with Stopwatch.Frequency when comparing
        // against wall time.
        sampledAtQpc = Stopwatch.GetTimestamp();
        // These readings use Source "mock" rather than the "lhm/..." sources of ReadBundle. The
        // flag reading has an empty unit string.
        var readings = new[]
        {
            new SensorReadingResult(
                "gpu.0.clock.core", "clock", "MHz", "ok",
                1500.0f, null,
                Source: "mock", Device: "/gpu-mock/0", Label: "GPU Core"),
            new SensorReadingResult(
                "gpu.0.throttle.power-cap", "flag", "", "ok",
                0.0f, null,
                Source: "mock", Device: "/gpu-mock/0", Label: "Throttle Power Cap"),
        };
        // Only these two readings are returned here, and neither repeats a key from ReadBundle.
        return new FastLaneResult(Sample: null, Readings: readings);
    }

    /// <summary>
    /// Returns two disks, an NVMe and a SATA drive. The NVMe entry has null in the seventh position
    /// where the SATA entry has 3, so consumers see both the empty and the filled form of that
    /// field.
    /// </summary>
    public SmartDiskResult[] QuerySmart() => new[]
    {
        new SmartDiskResult("Mock NVMe 1TB", "nvme", true, null, 4.0f, 1240UL, null, true, null),
        new SmartDiskResult("Mock SATA SSD", "sata", true, null, 82.0f, 19400UL, 3UL, true, null),
    };

    /// <summary>
    /// These are fixed figures. SampleCount is only reported, nothing here takes samples.
    /// </summary>
    public CpuBoostResult QueryCpuBoost() => new(
        Available: true,
        null,
        RatedBoostMhz: 4800f,
        PeakObservedMhz: 4750f,
        SustainedMhz: 4400f,
        PerCoreMhz: new[] { 4400f, 4380f, 4410f, 4395f },
        SampleCount: 30);

    /// <summary>
    /// The summary fields must agree with Modules. Two modules fill two slots on two channels, so
    /// the counts are 2 and 2. Each is rated 6000 MHz and runs at 4800 MHz, and 2 x 16384 MiB
    /// gives 32768 MiB in total.
    /// </summary>
    public MemorySpdResult QueryMemorySpd() => new(
        Available: true, null, PopulatedSlots: 2, PopulatedChannels: 2,
        RunningSpeedMhz: 4800, RatedSpeedMhz: 6000,
        RatedSpeedSource: "partNumber",
        Generation: "DDR5",
        Modules: new[]
        {
            new MemorySpdModule(
                Slot: "DIMM 0",
                ChannelLabel: "P0 CHANNEL A",
                PartNumber: "MOCK-DDR5-6000",
                Manufacturer: "MockRAM",
                CapacityMb: 16384,
                RatedSpeedMhz: 6000,
                RatedSpeedSource: "partNumber",
                RunningSpeedMhz: 4800,
                Generation: "DDR5"),
            new MemorySpdModule(
                Slot: "DIMM 1",
                ChannelLabel: "P0 CHANNEL B",
                PartNumber: "MOCK-DDR5-6000",
                Manufacturer: "MockRAM",
                CapacityMb: 16384,
                RatedSpeedMhz: 6000,
                RatedSpeedSource: "partNumber",
                RunningSpeedMhz: 4800,
                Generation: "DDR5"),
        });

    /// <summary>
    /// TotalFans must equal the number of FanResult entries across all groups: 4 in the first group
    /// plus 1 in the second gives 5. Adding or removing a fan means updating the count by hand. Two
    /// fans report 0 rpm, and three have null as their last value, so zero and missing values both
    /// occur.
    /// </summary>
    public FanSnapshotResult QueryFanSnapshot() => new(
        Groups: new[]
        {
            new FanGroupResult(
                Source: "Nuvoton NCT6798D (mock)",
                Fans: new[]
                {
                    new FanResult("mock/sio/0", "CPU Fan", 1180, 42),
                    new FanResult("mock/sio/1", "System Fan #1", 0, 35),
                    new FanResult("mock/sio/2", "System Fan #2", 0, null),
                    new FanResult("mock/sio/3", "Chassis Fan", 940, null),
                }),
            new FanGroupResult(
                Source: "Mock GPU",
                Fans: new[]
                {
                    new FanResult("mock/gpu/0", "GPU Fan", 1650, null),
                }),
        },
        TotalFans: 5,
        null);

    /// <summary>
    /// clientUserSid is not read, so every caller gets the same specs whatever its identity.
    /// </summary>
    public Lanverel.SensorService.Lhm.SystemInfoResult QuerySystemSpecs(string? clientUserSid)
    {
        // Only the CPU, motherboard, OS and environment sections are set. Any other property of
        // SystemInfoResult keeps its initializer default.
        return new Lanverel.SensorService.Lhm.SystemInfoResult
        {
            SchemaVersion = 2,
            Cpu = new Lanverel.SensorService.Lhm.CpuInfo
            {
                Model = "Mock Core i9-9900K",
                Manufacturer = "Intel",
                Cores = 8,
                Threads = 16,
            },
            Motherboard = new Lanverel.SensorService.Lhm.MotherboardInfo
            {
                Manufacturer = "MockBoards",
                Model = "Z390 MOCK",
            },
            Os = new Lanverel.SensorService.Lhm.OsInfo
            {
                Name = "Windows 11 Pro",
                Build = "26100",
                Architecture = "64-bit",
            },
            Environment = new Lanverel.SensorService.Lhm.SystemEnvironment
            {
                VirtualMachine = false,
                RunningAsAdmin = true,
            },
        };
    }
}
