/*
 * Data shapes for the hardware inventory report. SystemInfoResult gathers one record per component
 * kind, plus the run environment and validation warnings. Single components are nullable, and
 * lists default to empty arrays. Every property is init-only, so each object gets its values once,
 * in its object initializer, and keeps them after that. The types hold no behaviour of their own.
 */
using LibreHardwareMonitor.Hardware;

namespace Lanverel.SensorService.Lhm;

/// <summary>
/// The root of one report. A collection that is never set serialises and enumerates as an empty
/// array rather than null, so a consumer can loop over it without a null check.
/// </summary>
public sealed class SystemInfoResult
{
    /// <summary>
    /// Defaults to 2, so every report carries that value unless its initializer sets another.
    /// </summary>
    public int SchemaVersion { get; init; } = 2;

    public CpuInfo? Cpu { get; init; }
    public GpuInfo[] Gpus { get; init; } = [];
    public MotherboardInfo? Motherboard { get; init; }
    public BiosInfo? Bios { get; init; }
    public MemoryModuleInfo[] Memory { get; init; } = [];
    public StorageDeviceInfo[] Storage { get; init; } = [];
    public NetworkAdapterInfo[] Network { get; init; } = [];
    public AudioDeviceInfo[] Audio { get; init; } = [];
    public OsInfo? Os { get; init; }
    public StartupAppInfo[] Startup { get; init; } = [];
    /// <summary>
    /// Starts as a fresh instance, so it is never null by default. Its flags read false and
    /// Hypervisor reads null until they are set.
    /// </summary>
    public SystemEnvironment Environment { get; init; } = new();
    public ValidationWarning[] Warnings { get; init; } = [];
}

/// <summary>
/// How this PC is set up to be read.
/// </summary>
public sealed class SystemEnvironment
{
    /// <summary>The OS reports it is running under a hypervisor.</summary>
    public bool VirtualMachine { get; init; }

    /// <summary>The hypervisor's name, when one could be identified.</summary>
    public string? Hypervisor { get; init; }

    /// <summary>
    /// Whether the service's process token is elevated.
    /// </summary>
    public bool RunningAsAdmin { get; init; }
}

/// <summary>
/// A <see cref="SystemInfoResult.Warnings"/> entry. <see cref="MessageSay"/> is the parameterised
/// form of <see cref="Message"/>.
/// </summary>
public sealed class ValidationWarning
{
    /// <summary>
    /// Code and Message are required, so the compiler rejects an initializer that leaves either one
    /// out. MessageSay and Field may stay null.
    /// </summary>
    public required string Code { get; init; }
    public required string Message { get; init; }
    public Said? MessageSay { get; init; }
    public string? Field { get; init; }
}

public sealed class CpuInfo
{
    public string? Model { get; init; }
    public string? Manufacturer { get; init; }
    public string? CodeName { get; init; }
    /// <summary>
    /// These are nullable, so a value that was never set stays null and can't be mistaken for a
    /// real count of 0.
    /// </summary>
    public int? Cores { get; init; }
    public int? Threads { get; init; }
    public int? DefaultClockMhz { get; init; }
    public string? SocketType { get; init; }
    public int? L2CacheKb { get; init; }
    public int? L3CacheKb { get; init; }
}

public sealed class GpuInfo
{
    public string? Model { get; init; }
    public string? Manufacturer { get; init; }
    /// <summary>
    /// A long, so amounts above the int range still fit.
    /// </summary>
    public long? VramMb { get; init; }
    public string? DriverVersion { get; init; }
    public string? VideoProcessor { get; init; }
}

public sealed class MotherboardInfo
{
    public string? Manufacturer { get; init; }
    public string? Model { get; init; }
    public string? Version { get; init; }
    public string? Chipset { get; init; }
    public int? MemorySlots { get; init; }
    public int? MemorySlotsUsed { get; init; }
}

public sealed class BiosInfo
{
    public string? Manufacturer { get; init; }
    public string? Version { get; init; }
    public string? ReleaseDate { get; init; }
    public string? SecureBoot { get; init; }
}

public sealed class MemoryModuleInfo
{
    public string? Manufacturer { get; init; }
    public string? PartNumber { get; init; }
    /// <summary>
    /// A long, so a module's capacity is not limited by the int range.
    /// </summary>
    public long? CapacityMb { get; init; }
    public int? SpeedMhz { get; init; }
    /// <summary>
    /// Kept beside SpeedMhz so the two speeds can be reported side by side.
    /// </summary>
    public int? SpeedJedecMhz { get; init; }
    public string? Slot { get; init; }
    public string? FormFactor { get; init; }   // DIMM, SODIMM, CSODIMM, MicroSDIMM, LP-DDR-SODIMM...
}

public sealed class StorageDeviceInfo
{
    public string? Model { get; init; }
    /// <summary>
    /// A double, so fractional sizes are kept rather than rounded.
    /// </summary>
    public double? SizeGb { get; init; }
    public string? MediaType { get; init; }   // SSD, HDD, NVMe
    public string? InterfaceType { get; init; } // SATA, M.2, USB, PCIe NVMe
}

public sealed class NetworkAdapterInfo
{
    public string? Name { get; init; }
    public string? Description { get; init; }
    public string? MacAddress { get; init; }
    public string? AdapterType { get; init; }
    public long? SpeedMbps { get; init; }
    /// <summary>
    /// Reads "physical" unless the initializer sets another classification.
    /// </summary>
    public string Classification { get; init; } = "physical";
}

public sealed class AudioDeviceInfo
{
    public string? Name { get; init; }
    public string? Manufacturer { get; init; }
}

public sealed class OsInfo
{
    public string? Name { get; init; }
    public string? Version { get; init; }
    public string? Build { get; init; }
    public string? Architecture { get; init; }
}

public sealed class StartupAppInfo
{
    public string? Name { get; init; }
    public string? DisplayName { get; init; }
    public string? Publisher { get; init; }
    public string? Command { get; init; }
    public string? Location { get; init; }
    public string? User { get; init; }
    /// <summary>
    /// False unless it is set, so an entry built without this flag reads as disabled.
    /// </summary>
    public bool Enabled { get; init; }
}
