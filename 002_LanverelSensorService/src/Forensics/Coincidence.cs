namespace Lanverel.SensorService.Forensics;

/// <summary>
/// One named degradation event inside a time window, with the metric it was seen on and its strength.
/// </summary>
internal sealed record Coincidence(CoincidenceKind Kind, string MetricId, string Detail, double Strength);
