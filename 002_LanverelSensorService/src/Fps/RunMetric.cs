namespace Lanverel.SensorService.Fps;

/// <summary>Describes a metric recorded for a run.</summary>
internal sealed record RunMetric(string Id, string Kind, string Unit, string Label);
