/*
 * Holds the summary for the reliability panel: an availability flag with its reason, incident
 * counts, the latest incident time and a short recent list.
 */
namespace Lanverel.SensorService.Stability;

/// <summary>
/// What the admin Reliability panel needs to answer "does this PC still
/// crash after I fixed it?" — a count, a time window, when last, and a
/// short recency list.
/// </summary>
internal sealed record StabilityReport(
    bool Available,
    string? Reason,
    int IncidentsSinceBoot,
    int Incidents24h,
    int Incidents7d,
    DateTime? LastIncidentUtc,
    ResetIncident[] Recent)
{
    /// <summary>
    /// Zeroes all counts, leaves the last time null and gives an empty, non-null Recent array.
    /// </summary>
    public static StabilityReport Unavailable(string reason) =>
        new(false, reason, 0, 0, 0, null, Array.Empty<ResetIncident>());
}
