namespace Lanverel.SensorService.Stability;

/// <summary>
/// One automatic PC restart or unexpected power loss, as recorded by
/// Windows. This is what the admin Reliability panel reasons about.
/// </summary>
internal readonly record struct ResetEvent(
    DateTime WhenUtc,
    ResetKind Kind,
    string? Detail,
    string? Report = null,
    DateTime? DumpUtc = null,
    DateTime? DumpUtcLater = null);
