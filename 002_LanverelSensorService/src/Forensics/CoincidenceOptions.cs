namespace Lanverel.SensorService.Forensics;

/// <summary>
/// The thresholds coincidence detection uses. The Ms values are milliseconds.
/// </summary>
internal sealed record CoincidenceOptions(
    long WindowPadMs = 100,
    long BaselineMs = 10000,
    double PowerLimitPct = 98,
    double ClockDropFraction = 0.15,
    double TemperatureStepC = 3,
    double FanRampFraction = 0.2,
    double FanRampMinRpm = 200,
    double GpuBoundRatio = 0.85,
    double CpuBoundRatio = 0.5)
{
    /// <summary>
    /// A shared instance with every threshold at its default; because it is a record,
    /// with-expressions make variants without changing it.
    /// </summary>
    public static readonly CoincidenceOptions Default = new();
}
