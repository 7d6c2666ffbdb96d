// Stand-in for the upstream LibreHardwareMonitor library's GPU nodes (GenericGpu, NvidiaGpu,
// AmdGpu), written from this repository's callers only. The machine file
// entry's "deviceId" is the PCI device id string; "fastLane" lists, per fast-lane part
// ("Clocks", "Load", "Power", "Throttle"), the milliseconds that part of the driver call takes.
// The fast update advances the sensors whose type that lane reads (clock, load, power, factor).
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace LibreHardwareMonitor.Hardware.Gpu;

public abstract class GenericGpu : Hardware
{
    private long _fastPass;

    protected GenericGpu(string name, Identifier identifier, ISettings settings) : base(name, identifier, settings)
    {
    }

    public string? DeviceId => Spec["deviceId"]?.GetValue<string>();

    private static readonly (string Part, SensorType Type)[] s_fastParts =
    {
        ("Clocks", SensorType.Clock), ("Load", SensorType.Load), ("Power", SensorType.Power), ("Throttle", SensorType.Factor),
    };

    /// <summary>One fast-lane part: waits what the machine file says the driver call costs, then reads that part's sensors.</summary>
    private double RunPart(string part, SensorType type, long pass)
    {
        long started = Stopwatch.GetTimestamp();
        double cost = Sensor.Number((Spec["fastLane"] as JsonObject)?[part]) ?? 0;
        // Waited out on the clock, not slept: a sleep rounds a fraction of a millisecond up to the timer's tick.
        long until = started + (long)(cost * Stopwatch.Frequency / 1000);
        while (Stopwatch.GetTimestamp() < until)
            Thread.SpinWait(20);
        foreach (Sensor sensor in OwnSensors().Where(s => s.SensorType == type))
            sensor.Advance(pass);
        return Stopwatch.GetElapsedTime(started).TotalMilliseconds;
    }

    public void UpdateFast() => TimeFastParts();

    public (string Section, double Ms)[] TimeFastParts()
    {
        long pass = Interlocked.Increment(ref _fastPass);
        return s_fastParts.Select(p => (p.Part, RunPart(p.Part, p.Type, pass))).ToArray();
    }

    public (string Section, double Ms)[] TimeSlowParts()
    {
        long started = Stopwatch.GetTimestamp();
        Update();
        return new[] { ("Update()", Stopwatch.GetElapsedTime(started).TotalMilliseconds) };
    }
}

public sealed class NvidiaGpu : GenericGpu
{
    internal NvidiaGpu(string name, Identifier identifier, ISettings settings) : base(name, identifier, settings)
    {
    }

    public override HardwareType HardwareType => HardwareType.GpuNvidia;
}

public sealed class AmdGpu : GenericGpu
{
    internal AmdGpu(string name, Identifier identifier, ISettings settings) : base(name, identifier, settings)
    {
    }

    public override HardwareType HardwareType => HardwareType.GpuAmd;
}
