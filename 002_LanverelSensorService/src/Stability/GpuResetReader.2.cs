using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Stability;

/// <summary>One GPU reset or crash event read from the event log.</summary>
internal readonly record struct ResetEvent(DateTime WhenUtc, ResetKind Kind, string? Detail);

/// <summary>A cluster of reset events merged within MergeWindow, with its worst kind
/// and first known detail.</summary>
internal sealed record ResetIncident(DateTime WhenUtc, int EventCount, ResetKind Worst, string? Detail);

/// <summary>
/// System-wide GPU stability summary built from the driver reset evidence in the event logs.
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
    public static StabilityReport Unavailable(string reason) =>
        new(false, reason, 0, 0, 0, null, Array.Empty<ResetIncident>());
}

/// <summary>
/// Reads GPU reset evidence from the Windows event logs. It takes Display 4101 events
/// (display driver recovered) from the System log and LiveKernelEvent 117/141 reports
/// (Event 1001) from the Application log. It then clusters them into incidents.
/// </summary>
internal sealed class GpuResetReader
{
    public static readonly TimeSpan MergeWindow = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan Lookback = TimeSpan.FromDays(7);
    private const int MaxRecent = 10;

    private readonly ILogger? _logger;

    public GpuResetReader(ILogger? logger = null) => _logger = logger;

    /// <summary>Queries both logs over the lookback period. A failure in one log does
    /// not void the other's signal. Only when neither log can be read is the report
    /// Unavailable.</summary>
    public StabilityReport Read()
    {
        // Boot time is estimated as now minus system uptime in milliseconds.
        DateTime boot;
        try { boot = DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64); }
        catch { boot = DateTime.UtcNow; }

        var events = new List<ResetEvent>();
        DateTime since = DateTime.UtcNow - Lookback;
        bool any = false;
        // `|=` rather than `||` makes the Application query run even when the System query
        // succeeds.
        any |= TryQuery("System",
            "*[System[Provider[@Name='Display'] and (EventID=4101) and " +
            "TimeCreated[@SystemTime>='" + Iso(since) + "']]]",
            ev => events.Add(new ResetEvent(
                ToUtc(ev.TimeCreated), ResetKind.DisplayRecovered,
                FirstToken(SafeDescribe(ev)))));
        // This filter accepts Event 1001 from any provider. The description text below picks out
        // the LiveKernelEvent reports.
        any |= TryQuery("Application",
            "*[System[(EventID=1001) and " +
            "TimeCreated[@SystemTime>='" + Iso(since) + "']]]",
            ev =>
            {
                string? d = SafeDescribe(ev);
                if (d is null || !d.Contains("LiveKernelEvent", StringComparison.Ordinal)) return;
                // P1 117 = TDR timeout, 141 = GPU hang
                ResetKind? kind = d.Contains("P1: 117", StringComparison.Ordinal) ? ResetKind.TdrTimeout
                    : d.Contains("P1: 141", StringComparison.Ordinal) ? ResetKind.GpuHang : null;
                // LiveKernelEvent reports with codes other than 117 or 141 are dropped.
                if (kind is not null)
                    events.Add(new ResetEvent(ToUtc(ev.TimeCreated), kind.Value, null));
            });

        // If at least one log was read, the report is Available, even with zero events.
        if (!any) return StabilityReport.Unavailable("event_log_unreadable");
        return Aggregate(events, boot, DateTime.UtcNow);
    }

    // Runs one event-log query. An exception in the per-event callback skips only that
    // event; a failing query marks only this log as unreadable.
    private bool TryQuery(string logName, string xpath, Action<EventRecord> onEach)
    {
        try
        {
            var query = new EventLogQuery(logName, PathType.LogName, xpath);
            using var reader = new EventLogReader(query);
            EventRecord? ev;
            while ((ev = reader.ReadEvent()) is not null)
            {
                // Each record is disposed once it has been handled, including when the callback
                // throws.
                using (ev)
                {
                    try { onEach(ev); }
                    catch (Exception ex) { _logger?.LogDebug(ex, "stability: one {Log} event skipped", logName); }
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "stability: {Log} query failed", logName);
            return false;     // this log is down, queries of other logs are not
        }
    }

    /// <summary>FormatDescription() can throw when the message cannot be rendered; such
    /// an event yields no description instead of failing the query.</summary>
    private static string? SafeDescribe(EventRecord ev)
    {
        try { return ev.FormatDescription(); } catch { return null; }
    }

    /// <summary>Extracts the word following "display driver " in the event text, or null
    /// when the marker is absent.</summary>
    private static string? FirstToken(string? description)
    {
        if (string.IsNullOrWhiteSpace(description)) return null;
        const string marker = "display driver ";
        int i = description.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (i < 0) return null;
        string rest = description[(i + marker.Length)..].TrimStart();
        int end = rest.IndexOf(' ');
        // The text was trimmed, so the next space is never at index 0. Example: "display driver
        // abc stopped" gives "abc", and "display driver abc" gives "abc".
        return end > 0 ? rest[..end] : (rest.Length > 0 ? rest : null);
    }

    private static string Iso(DateTime utc) =>
        utc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    /// <summary>
    /// A record with no TimeCreated is dated to the time of reading.
    /// </summary>
    private static DateTime ToUtc(DateTime? t) => (t ?? DateTime.UtcNow).ToUniversalTime();

    public static StabilityReport Aggregate(
        IReadOnlyList<ResetEvent> events, DateTime bootUtc, DateTime nowUtc)
    {
        if (events.Count == 0)
            return new StabilityReport(true, null, 0, 0, 0, null, Array.Empty<ResetIncident>());

        var sorted = events.OrderBy(e => e.WhenUtc).ToList();
        var incidents = new List<ResetIncident>();

        // Events no more than MergeWindow apart belong to one incident
        DateTime runEnd = sorted[0].WhenUtc;
        int count = 1;
        var worst = sorted[0].Kind;
        string? detail = sorted[0].Detail;

        for (int i = 1; i < sorted.Count; i++)
        {
            var e = sorted[i];
            // Each event is compared with the previous event, not with the incident's first one,
            // so a chain can span more than MergeWindow. Example: events at 0s, 25s and 50s form
            // one incident with a count of 3, dated 50s.
            if (e.WhenUtc - runEnd <= MergeWindow)
            {
                runEnd = e.WhenUtc; count++;
                // The worst kind is the one with the highest ResetKind value.
                if (e.Kind > worst) worst = e.Kind;
                // The incident keeps the first non-null detail in time order.
                detail ??= e.Detail;
            }
            else
            {
                Flush();
                runEnd = e.WhenUtc;
                count = 1; worst = e.Kind; detail = e.Detail;
            }
        }
        Flush();

        DateTime since = nowUtc - TimeSpan.FromDays(1), since7 = nowUtc - TimeSpan.FromDays(7);
        // LastIncidentUtc is the newest incident, because the incidents were built in ascending
        // time order.
        return new StabilityReport(
            Available: true,
            Reason: null,
            IncidentsSinceBoot: incidents.Count(i => i.WhenUtc >= bootUtc),
            Incidents24h: incidents.Count(i => i.WhenUtc >= since),
            Incidents7d: incidents.Count(i => i.WhenUtc >= since7),
            LastIncidentUtc: incidents[^1].WhenUtc,
            Recent: incidents.OrderByDescending(i => i.WhenUtc).Take(MaxRecent).ToArray());

        // Each incident is dated by its last event (runEnd), not its first.
        void Flush() => incidents.Add(new ResetIncident(runEnd, count, worst, detail));
    }
}
