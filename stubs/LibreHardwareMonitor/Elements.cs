// Stand-in for the upstream LibreHardwareMonitor library's element surface (IComputer, IHardware,
// ISensor, IControl, their enums, Identifier and ISettings), written from this repository's callers
// only. The simulated machine behind it is built by Computer from the machine file's "lhm" section.
namespace LibreHardwareMonitor.Hardware;

public delegate void HardwareEventHandler(IHardware hardware);

public delegate void SensorEventHandler(ISensor sensor);

public enum HardwareType
{
    Motherboard,
    SuperIO,
    Cpu,
    GpuNvidia,
    GpuAmd,
    GpuIntel,
    Storage,
    Cooler,
    EmbeddedController
}

public enum SensorType
{
    Voltage,
    Current,
    Power,
    Clock,
    Temperature,
    Load,
    Fan,
    Flow,
    Control,
    Level,
    Factor,
    Data,
    SmallData,
    Throughput
}

public enum ControlMode
{
    Undefined,
    Default,
    Software
}

/// <summary>Settings store handed to sensors; the repository reads none of it.</summary>
public interface ISettings
{
}

/// <summary>A path-like identifier such as /lpc/it8688e/0 or /lpc/it8688e/0/fan/1.</summary>
public sealed class Identifier
{
    private readonly string _path;

    internal Identifier(string path) => _path = path.StartsWith('/') ? path : "/" + path;

    public override string ToString() => _path;
}

public interface IComputer
{
    IList<IHardware> Hardware { get; }

    event HardwareEventHandler HardwareAdded;
}

public interface IHardware
{
    HardwareType HardwareType { get; }

    Identifier Identifier { get; }

    string Name { get; }

    IHardware? Parent { get; }

    ISensor[] Sensors { get; }

    IHardware[] SubHardware { get; }

    void Update();

    event SensorEventHandler SensorAdded;
}

public interface ISensor
{
    IControl? Control { get; }

    int Index { get; }

    string Name { get; }

    SensorType SensorType { get; }

    float? Value { get; }

    TimeSpan ValuesTimeWindow { get; set; }
}

public interface IControl
{
    ControlMode ControlMode { get; }

    float MaxSoftwareValue { get; }

    float MinSoftwareValue { get; }

    float SoftwareValue { get; }

    void SetDefault();

    void SetSoftware(float value);
}
