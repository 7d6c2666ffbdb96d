namespace Lanverel.SensorService.Forensics;

/// <summary>The degradation a <see cref="Coincidence"/> names.</summary>
internal enum CoincidenceKind
{
    Throttle,
    PowerLimit,
    ClockDrop,
    TemperatureStep,
    FanRamp,
}
