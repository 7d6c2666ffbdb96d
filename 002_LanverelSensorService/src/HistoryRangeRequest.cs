namespace Lanverel.SensorService;

// =======================================================================================
//  Contracts.cs — the request shape the service reads for a history range.
// =======================================================================================

/// <summary>A request for the stored readings of one sensor metric between two instants.</summary>
internal sealed record HistoryRangeRequest(
    string Type,
    string Id,
    string Metric,
    long FromUnix,
    long ToUnix,
    int? MaxPoints);
