namespace Lanverel.SensorService.Incidents;

/// <summary>
/// One column as recorded.
/// </summary>
internal sealed record IncidentColumn(string Id, string Label, string? Unit, string? Kind, string? Device);

/// <summary>
/// One sample: T (time in ms), V (the values), R (reason strings by index).
/// </summary>
internal sealed record IncidentFrame(long T, float[] V, Dictionary<int, string> R);

/// <summary>A gap from FromMs to ToMs.</summary>
internal sealed record IncidentGap(long FromMs, long ToMs);
