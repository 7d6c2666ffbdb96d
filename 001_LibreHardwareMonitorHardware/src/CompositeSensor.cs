/*
 * Computes a read-only sensor value on each read by folding a caller-supplied reducer over the
 * component sensors, starting from a seed; assigning the value throws.
 */
using System;
using System.Linq;

namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// Sensor whose value is aggregated from other sensors.
/// </summary>
internal class CompositeSensor : Sensor
{
    private readonly ISensor[] _components;
    private readonly Func<float, ISensor, float> _reducer;
    private readonly float _seedValue;

    public CompositeSensor(string name, int index, SensorType sensorType, Hardware hardware, ISettings settings, ISensor[] components, Func<float, ISensor, float> reducer, float seedValue = 0) : base(name, index, sensorType, hardware, settings)
    {
        _components = components;
        _reducer = reducer;
        _seedValue = seedValue;
    }

    public override float? Value
    {
        // An empty component array yields the seed; with seed 0 and an adding reducer, components
        // reading 3 and 4 give 7.
        get => _components.Aggregate(_seedValue, _reducer);
        set => throw new NotSupportedException();
    }
}
