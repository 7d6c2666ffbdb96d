/*
 * Gathers the CPU, motherboard, BIOS, OS, device lists, environment facts and warnings into one
 * immutable result object. Each array and the environment default to empty or fresh instances, so
 * readers need no null checks on them unless an initializer sets null; only the single-item
 * sections default to null.
 */
namespace Lanverel.SensorService.Lhm;

public sealed class SystemInfoResult
{
    public int SchemaVersion { get; init; } = 2;
    public CpuInfo? Cpu { get; init; }
    public MotherboardInfo? Motherboard { get; init; }
    public BiosInfo? Bios { get; init; }
    public OsInfo? Os { get; init; }
    public GpuInfo[] Gpus { get; init; } = Array.Empty<GpuInfo>();
    public MemoryModuleInfo[] Memory { get; init; } = Array.Empty<MemoryModuleInfo>();
    public StorageDeviceInfo[] Storage { get; init; } = Array.Empty<StorageDeviceInfo>();
    public NetworkAdapterInfo[] Network { get; init; } = Array.Empty<NetworkAdapterInfo>();
    public AudioDeviceInfo[] Audio { get; init; } = Array.Empty<AudioDeviceInfo>();
    public StartupAppInfo[] Startup { get; init; } = Array.Empty<StartupAppInfo>();
    /// <summary>
    /// VM / admin environment facts, kept separate from the hardware classes.
    /// </summary>
    public SystemEnvironment Environment { get; init; } = new();
    public ValidationWarning[] Warnings { get; init; } = Array.Empty<ValidationWarning>();
}

/// <summary>Machine-environment facts.</summary>
public sealed class SystemEnvironment
{
    /// <summary>
    /// A freshly created environment reports no virtual machine, no hypervisor and no admin rights.
    /// </summary>
    public bool VirtualMachine { get; init; }
    public string? Hypervisor { get; init; }
    public bool RunningAsAdmin { get; init; }
}
