namespace Lanverel.SensorService.Stability;

/// <summary>
/// A burst of reset events collapsed into one incident; the number of
/// events in the burst is kept separately in <see cref="EventCount"/>.
/// </summary>
internal sealed record ResetIncident(
    DateTime WhenUtc,
    int EventCount,
    ResetKind Worst,
    string? Detail);
