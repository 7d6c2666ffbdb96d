/*
 * Defines init-only data objects for GPUs, memory modules and storage devices, each with nullable
 * fields that stay null when not set.
 */
namespace Lanverel.SensorService.Lhm;

public sealed class GpuInfo
{
    public string? Model { get; init; }
    public string? Manufacturer { get; init; }
    public long? VramMb { get; init; }
    public string? DriverVersion { get; init; }
    public string? VideoProcessor { get; init; }
}

public sealed class MemoryModuleInfo
{
    public string? Manufacturer { get; init; }
    public string? PartNumber { get; init; }
    public long? CapacityMb { get; init; }
    public int? SpeedMhz { get; init; }
    public int? SpeedJedecMhz { get; init; }
    public string? Slot { get; init; }
    public string? FormFactor { get; init; }
}

public sealed class StorageDeviceInfo
{
    public string? Model { get; init; }
    /// <summary>
    /// A double, unlike the whole-number VramMb and CapacityMb, so fractional gigabytes are kept.
    /// </summary>
    public double? SizeGb { get; init; }
    public string? MediaType { get; init; }
    public string? InterfaceType { get; init; }
}
