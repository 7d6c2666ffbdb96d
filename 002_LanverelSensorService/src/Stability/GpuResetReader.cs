/*
 * Queries the System log for display-driver recoveries and the Application log for LiveKernelEvent
 * error reports, and turns each record into a ResetEvent. Read takes a log stamp under a lock and
 * reuses the previous raw event list when the stamp matches; otherwise it queries both logs again
 * and caches the result only when both reads succeed. Aggregate collapses records that share a
 * report identifier and re-anchors reports filed far from their dump to the dump time. It then
 * chains events into incidents by MergeWindow and counts them against boot time, one day and seven
 * days. Dump times parsed from file names are converted from local time, with explicit handling of
 * daylight-saving folds and gaps.
 */
using System.Diagnostics.Eventing.Reader;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Stability;

/// <summary>
/// Reads the Windows Event Log for GPU display-driver resets and kernel error reports and sums
/// them into a <see cref="StabilityReport"/> for the agent.
///
/// A report held by several records counts once (see <see cref="OneEventPerReport"/>), and
/// events that follow each other within <see cref="MergeWindow"/> count as one incident.
/// </summary>
internal sealed class GpuResetReader
{
    /// <summary>
    /// Events this close to the previous one belong to the same incident.
    /// </summary>
    public static readonly TimeSpan MergeWindow = TimeSpan.FromSeconds(30);

    /// <summary>The window every incident is expressed in.</summary>
    public static readonly TimeSpan Lookback = TimeSpan.FromDays(7);

    /// <summary>
    /// How far back to read error reports, which is longer than <see cref="Lookback"/>:
    /// a report may be anchored at the time of its dump, which comes before the report is filed.
    /// </summary>
    public static readonly TimeSpan ReportLookback = Lookback + Lookback;

    /// <summary>How far after an incident a report may be filed and still be that incident.</summary>
    public static readonly TimeSpan FilingWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Slack beyond <see cref="FilingWindow"/> for when the report was filed <i>before</i>
    /// the incident is pinned.
    /// </summary>
    private static readonly TimeSpan DumpClockSlack = TimeSpan.FromMinutes(1);

    /// <summary>The queue folder's own name for its report: the crash's type, then the identifier.</summary>
    private static readonly Regex ReportFolderId = new(
        @"\\WER\\Report(?:Queue|Archive)\\[^\\\r\n]*_(?<id>[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Every dump a report names, with the date and time stamp in its file name.
    /// </summary>
    private static readonly Regex DumpFile = new(
        @"(?<name>[^\\/\r\n]+-(?<stamp>\d{8}-\d{4})\.dmp)\b",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Index of the report identifier in an error report's event data.
    /// </summary>
    private const int ReportIdField = 19;

    /// <summary>How many incidents a report lists at most.</summary>
    private const int MaxRecent = 10;

    /// <summary>
    /// Optional; every log call goes through the null-conditional operator, so a reader built
    /// without a logger logs nothing.
    /// </summary>
    private readonly ILogger? _logger;
    /// <summary>
    /// Stamp of the logs when _cached was filled; null means nothing may be served from the cache.
    /// </summary>
    private LogStamp? _stamp;
    /// <summary>
    /// Raw, unmerged events from the last complete read; merging happens on each Read so the
    /// lookback follows the current clock.
    /// </summary>
    private List<ResetEvent>? _cached;
    /// <summary>
    /// Guards _stamp and _cached together, so the stamp check and the cached list always come from
    /// the same read.
    /// </summary>
    private readonly object _cacheLock = new();

    public GpuResetReader(ILogger? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Reads display resets from the "System" log and LiveKernelEvent error reports from the
    /// "Application" log, and sums them. Events are served from the cache while the logs are
    /// unchanged; when neither log can be queried the report is unavailable.
    /// </summary>
    public StabilityReport Read()
    {
        var now = DateTime.UtcNow;
        DateTime bootUtc;
        try
        {
            // Environment.TickCount64 is milliseconds since boot, so subtracting it from now gives
            // the boot instant; e.g. 3,600,000 ms of uptime read at 12:00 gives 11:00.
            bootUtc = now - TimeSpan.FromMilliseconds(Environment.TickCount64);
        }
        catch
        {
            // Falling back to now makes the since-boot count cover only incidents stamped at or
            // after this moment.
            bootUtc = now;
        }

        lock (_cacheLock)
        {
            // Read inside the lock so no other caller can replace the cache between this check and
            // the store below.
            var stamp = ReadStamp();

            // Only a *proof* nothing changed serves the cache.
            if (stamp is { } s && s == _stamp && _cached is not null)
                return Aggregate(StillInWindow(_cached, now), bootUtc, now);

            // Both callbacks append to this list; merging and windowing are left to Aggregate.
            var events = new List<ResetEvent>();
            // Display events are fetched only from within Lookback, since they are never
            // re-anchored.
            var systemRead = TryQuery("System", DisplayResetsXPath(now - Lookback),
                ev =>
                {
                    // A description that cannot be rendered or matched leaves the application
                    // name null; the reset is still counted.
                    var app = FirstToken(SafeDescribe(ev));
                    events.Add(new ResetEvent(ToUtc(ev.TimeCreated), ResetKind.DisplayRecovered, app,
                        null, null, null));
                });
            // Reports are fetched over ReportLookback because one filed in that span can still be
            // re-anchored to a dump inside Lookback.
            var appRead = TryQuery("Application", KernelReportsXPath(now - ReportLookback),
                ev =>
                {
                    // The local zone is passed so dump stamps written in local time can be
                    // converted; ParseErrorReport returns null for reports other than the two
                    // handled codes.
                    var parsed = ParseErrorReport(ToUtc(ev.TimeCreated), SafeDescribe(ev),
                                                DataOf(ev), TimeZoneInfo.Local);
                    if (parsed is { } e) events.Add(e);
                });

            // Only when both queries fail is the report marked unavailable; one readable log still
            // yields counts.
            if (!systemRead && !appRead)
            {
                // Clearing both fields forces a full re-read next time rather than serving events
                // from before the failure.
                _stamp = null;
                _cached = null;
                return StabilityReport.Unavailable("event_log_unreadable");
            }

            // A partial read is not cached.
            var complete = systemRead & appRead;
            // Even after a complete read, a null stamp here means the cached list is never served,
            // because the check above needs a non-null stamp.
            _stamp = complete ? stamp : null;
            _cached = complete ? events : null;
            return Aggregate(events, bootUtc, now);
        }
    }


    /// <summary>
    /// Events naming the same report are one event: at the earliest time, of the worst kind,
    /// with the dump times of the first event that has one. When the report was not filed near
    /// its dump (nor near the dump's later reading), the event is anchored at the dump's time.
    /// Events without a report, and every merged event, are kept only within <see cref="Lookback"/>.
    /// </summary>
    internal static List<ResetEvent> OneEventPerReport(IReadOnlyList<ResetEvent> events, DateTime nowUtc)
    {
        // Events without a report are cut here; report events are cut only after their time is
        // settled below, because re-anchoring can move them out of the window.
        var since = nowUtc - Lookback;
        var kept = new List<ResetEvent>(capacity: events.Count);
        // Identifiers compare case-insensitively, so a GUID or dump name spelled in different case
        // falls into the same group.
        var byReport = new Dictionary<string, List<ResetEvent>>(StringComparer.OrdinalIgnoreCase);

        foreach (var e in events)
        {
            if (e.Report is null)
            {
                if (e.WhenUtc >= since) kept.Add(e);
                continue;
            }
            // Every row of one report is gathered before its time and kind are chosen.
            if (!byReport.TryGetValue(e.Report, out var rows))
            {
                rows = [];
                byReport[e.Report] = rows;
            }
            rows.Add(e);
        }

        foreach (var (report, rows) in byReport)
        {
            // The earliest row supplies the filing time and the detail text.
            var first = rows.MinBy(static e => e.WhenUtc)!;
            // The highest ResetKind value among the rows is kept as the worst.
            var kind = rows.Max(static e => e.Kind);
            // Dump times come from the first row in input order that has any, which need not be
            // the earliest row.
            var anchored = rows.FirstOrDefault(static e => e.DumpUtc is not null);

            var when = first.WhenUtc;
            // Example: dump at 12:00 with a later fold reading of 13:00; a report filed at 13:05
            // fits the later reading and keeps 13:05, while one filed at 12:30 fits neither and is
            // moved to 12:00.
            if (anchored.DumpUtc is { } dump && !FiledAtTheDump(when, dump)
                && !(anchored.DumpUtcLater is { } later && FiledAtTheDump(when, later)))
            {
                when = dump;
            }
            // The window is tested on the settled time, so a report filed inside Lookback but
            // anchored at an older dump is dropped.
            if (when < since) continue;

            kept.Add(new ResetEvent(when, kind, first.Detail, report, anchored.DumpUtc, anchored.DumpUtcLater));
        }
        return kept;
    }

    /// <summary>
    /// <see cref="OneEventPerReport"/> first, then the events in time order are grouped into
    /// incidents and counted since boot, over the last day and over the last seven days.
    /// </summary>
    public static StabilityReport Aggregate(IReadOnlyList<ResetEvent> raw, DateTime bootUtc, DateTime nowUtc)
    {
        // Collapsing by report runs first, so duplicate records of one report cannot inflate the
        // run counts below.
        var events = OneEventPerReport(raw, nowUtc);

        // With nothing left the report is still available, with zero counts and no last reset.
        if (events.Count == 0)
        {
            return new StabilityReport(
                Available: true,
                Reason: null,
                IncidentsSinceBoot: 0, Incidents24h: 0, Incidents7d: 0,
                LastIncidentUtc: null, Recent: []);
        }

        // Runs are formed only over time-ordered events.
        var ordered = events.OrderBy(static f => f.WhenUtc).ToList();

        // Group events that follow each other within MergeWindow into one collapse.
        var incidents = new List<ResetIncident>();
        // runEnd holds the latest event of the current run, and each new event is compared with it
        // rather than with the run's start, so a run can chain on without limit.
        var runEnd = ordered[0].WhenUtc;
        int count = 1;
        var worst = ordered[0].Kind;
        string? detail = ordered[0].Detail;

        for (int i = 1; i < ordered.Count; i++)
        {
            var e = ordered[i];
            // Example: events at 10:00:00, 10:00:20 and 10:00:45 form one incident of three
            // stamped 10:00:45, since each gap is at most 30 s; an event at 10:01:20 starts a new
            // one.
            if (e.WhenUtc - runEnd <= MergeWindow)
            {
                runEnd = e.WhenUtc;      // extend the run to its latest event
                count++;
                if (e.Kind > worst) worst = e.Kind;
                // The first non-null detail in a run is kept; later ones never replace it.
                detail ??= e.Detail;
            }
            else
            {
                // A closed incident is stamped with its last event's time, not its first.
                incidents.Add(new ResetIncident(runEnd, count, worst, detail));
                runEnd = e.WhenUtc;
                count = 1;
                worst = e.Kind;
                detail = e.Detail;
            }
        }
        // The loop closes a run only when a gap appears, so the final run is added here.
        incidents.Add(new ResetIncident(runEnd, count, worst, detail));

        // The windows are cumulative: an incident in the last day is also counted in the seven-day
        // figure, and in the since-boot figure if after boot.
        var since = nowUtc - TimeSpan.FromDays(1);
        var since7 = nowUtc - TimeSpan.FromDays(7);

        // Counts use incident end times, so a run that began before boot but ended after it counts
        // as since boot; incidents were built in time order, so the last one is the latest.
        return new StabilityReport(
            Available: true,
            Reason: null,
            IncidentsSinceBoot: incidents.Count(i => i.WhenUtc >= bootUtc),
            Incidents24h: incidents.Count(i => i.WhenUtc >= since),
            Incidents7d: incidents.Count(i => i.WhenUtc >= since7),
            LastIncidentUtc: incidents[^1].WhenUtc,
            Recent: incidents.OrderByDescending(static i => i.WhenUtc).Take(MaxRecent).ToArray());
    }

    /// <summary>
    /// <c>true</c> when a report filed at <paramref name="filingUtc"/> fits a dump written at
    /// <paramref name="dumpUtc"/>: no more than <see cref="DumpClockSlack"/> before it and no
    /// more than <see cref="FilingWindow"/> after it.
    /// </summary>
    private static bool FiledAtTheDump(DateTime filingUtc, DateTime dumpUtc) =>
        filingUtc >= dumpUtc - DumpClockSlack && filingUtc <= dumpUtc + FilingWindow;

    /// <summary>
    /// A LiveKernelEvent error report as a reset: code 117 is a TDR timeout, code 141 a GPU hang.
    /// <c>null</c> for any other report.
    /// </summary>
    internal static ResetEvent? ParseErrorReport(
        DateTime whenUtc, string? message, IReadOnlyList<string> data, TimeZoneInfo zone)
    {
        // Ordinal, case-sensitive checks: the message must contain LiveKernelEvent and one of the
        // two code strings exactly as written.
        if (message is null || !message.Contains("LiveKernelEvent", StringComparison.Ordinal))
            return null;

        // The 117 check runs first, so a message containing both strings becomes a TdrTimeout.
        var kind = message.Contains("P1: 117", StringComparison.Ordinal) ? ResetKind.TdrTimeout
                 : message.Contains("P1: 141", StringComparison.Ordinal) ? ResetKind.GpuHang
                 : (ResetKind?)null;
        if (kind is null) return null;

        // Dump details are read even when an identifier is found, because OneEventPerReport needs
        // them for re-anchoring.
        var dump = NewestDump(message, zone);
        return new ResetEvent(
            WhenUtc: whenUtc,
            Kind: kind.Value,
            Detail: null,
            Report: ReportIdOf(message, data) ?? dump?.name,
            DumpUtc: dump?.latest,
            DumpUtcLater: dump?.latest2);
    }

    /// <summary>
    /// The identifier that ties a <c>Windows Error Reporting</c> report to its queue folder:
    /// from the event data at <see cref="ReportIdField"/>, else from the folder name the
    /// message carries.
    /// </summary>
    private static string? ReportIdOf(string message, IReadOnlyList<string> data)
    {
        // The field is used only when the data is long enough and holds a non-empty GUID; the "D"
        // format normalises its spelling so duplicate records compare equal.
        if (data.Count > ReportIdField && Guid.TryParse(data[ReportIdField], out var id)
            && id != Guid.Empty)
            return id.ToString("D");

        // Fallback: the GUID ending the queue or archive folder name in the message; a failed
        // match gives null, and the caller then uses the dump file name.
        var match = ReportFolderId.Match(message);
        return match.Success && Guid.TryParse(match.Groups["id"].Value, out id)
            ? id.ToString("D") : null;
    }

    /// <summary>
    /// The newest dump a report names and the time in its name as UTC, or <c>null</c> when
    /// none is named or none could be parsed. Name and time are taken from the same dump.
    /// </summary>
    private static (string name, DateTime latest, DateTime? latest2)? NewestDump(
        string message, TimeZoneInfo zone)
    {
        (string name, DateTime latest, DateTime? latest2)? newest = null;
        // Every dump file name ending in a date-time stamp is considered; the newest by UTC wins.
        foreach (Match m in DumpFile.Matches(message))
        {
            // The stamp must parse exactly as year-month-day, dash, hour-minute; impossible values
            // fail the parse and that file is skipped.
            if (!DateTime.TryParseExact(
                    m.Groups["stamp"].Value, "yyyyMMdd-HHmm",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var stamp))
                continue;
            // Unspecified kind lets TimeZoneInfo treat the stamp as wall-clock time in the given
            // zone.
            var utc = DumpTimeToUtc(DateTime.SpecifyKind(stamp, DateTimeKind.Unspecified), zone);
            if (utc is null) continue;
            var (latest, later) = utc.Value;
            // Only a strictly later time replaces the current pick, so among dumps with equal
            // times the first named is kept.
            if (newest is null || latest > newest.Value.latest)
                newest = (m.Groups["name"].Value, latest, later);
        }
        return newest;
    }

    /// <summary>
    /// A local dump time to UTC. A time in the autumn fold belongs to two instants: the
    /// earliest is returned, with the later one beside it. A time in the spring gap takes the
    /// offset in force just before the gap.
    /// </summary>
    private static (DateTime utc, DateTime? later)? DumpTimeToUtc(DateTime local, TimeZoneInfo zone)
    {
        try
        {
            // Example with offsets +2h and +1h: local 02:30 maps to 00:30 and 01:30 UTC, the
            // larger offset giving the earlier instant.
            if (zone.IsAmbiguousTime(local))
            {
                var offsets = zone.GetAmbiguousTimeOffsets(local);
                var earliest = DateTime.SpecifyKind(local - offsets.Max(), DateTimeKind.Utc);
                var latest = DateTime.SpecifyKind(local - offsets.Min(), DateTimeKind.Utc);
                // The later instant is null when both offsets are equal.
                return (earliest, latest > earliest ? latest : null);
            }
            // For a gap from 02:00 to 03:00, a stamp of 02:30 is walked back a minute at a time to
            // 01:59, and that minute's offset converts the stamp.
            if (zone.IsInvalidTime(local))
            {
                var after = local;
                // The walk stops after a day of minutes; if every minute is still invalid, null is
                // returned.
                for (int i = 0; i < 24 * 60 && zone.IsInvalidTime(after); i++)
                    after = after.AddMinutes(-1);
                return zone.IsInvalidTime(after)
                    ? null
                    : (DateTime.SpecifyKind(local - zone.GetUtcOffset(after), DateTimeKind.Utc), null);
            }
            // An ArgumentException from any of these zone calls is caught below and leaves this
            // dump without a time rather than failing the event.
            return (TimeZoneInfo.ConvertTimeToUtc(local, zone), null);
        }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Display driver recoveries (EventID 4101) since <paramref name="fromUtc"/>.
    /// </summary>
    internal static string DisplayResetsXPath(DateTime fromUtc) =>
        "*[System[Provider[@Name='Display'] and (EventID=4101) " +
        $"and TimeCreated[@SystemTime>='{Iso(fromUtc)}']]]";

    /// <summary>
    /// Error Reporting reports (EventID 1001) of kind LiveKernelEvent since <paramref name="fromUtc"/>.
    /// </summary>
    internal static string KernelReportsXPath(DateTime fromUtc) =>
        "*[System[Provider[@Name='Windows Error Reporting'] and (EventID=1001) " +
        $"and TimeCreated[@SystemTime>='{Iso(fromUtc)}']]] " +
        "and *[EventData[Data='LiveKernelEvent']]";

    /// <summary>
    /// Lookbacks are re-checked against each cached event: display events stay within
    /// <see cref="Lookback"/>, reports within <see cref="ReportLookback"/>.
    /// </summary>
    internal static List<ResetEvent> StillInWindow(
        IEnumerable<ResetEvent> events, DateTime nowUtc)
    {
        // Cached events were read against an older clock, so both cut-offs are recomputed from
        // now.
        var displayFrom = nowUtc - Lookback;
        var reportsFrom = nowUtc - ReportLookback;
        // Report kinds keep the longer window here because OneEventPerReport may still re-anchor
        // them into Lookback.
        return events
            .Where(e => e.WhenUtc >= (e.Kind == ResetKind.DisplayRecovered ? displayFrom : reportsFrom))
            .ToList();
    }

    /// <summary>
    /// Formats with milliseconds and a trailing Z for the XPath SystemTime comparison; the caller
    /// must pass a UTC value, since the kind is not checked.
    /// </summary>
    private static string Iso(DateTime utc) =>
        utc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A record without TimeCreated is stamped with the current time, so it lands inside every
    /// window.
    /// </summary>
    private static DateTime ToUtc(DateTime? t) => (t ?? DateTime.UtcNow).ToUniversalTime();

    /// <summary>
    /// What the two logs look like, for deciding whether cached events still stand:
    /// record count, oldest record number and last write time of each.
    /// </summary>
    internal readonly record struct LogStamp(
        long SystemCount, long SystemOldest, DateTime? SystemWritten,
        long AppCount, long AppOldest, DateTime? AppWritten);

    /// <summary>
    /// The current <see cref="LogStamp"/>, or <c>null</c> when either log cannot be described.
    /// </summary>
    private LogStamp? ReadStamp()
    {
        try
        {
            // Only log metadata is read here, no records.
            var session = EventLogSession.GlobalSession;
            var system = session.GetLogInformation("System", PathType.LogName);
            var app = session.GetLogInformation("Application", PathType.LogName);
            // A log missing its count or oldest number yields no stamp, which always forces a full
            // query.
            if (system.RecordCount is not { } sysCount || system.OldestRecordNumber is not { } sysOldest
                || app.RecordCount is not { } appCount || app.OldestRecordNumber is not { } appOldest)
                return null;
            return new LogStamp(
                sysCount, sysOldest, system.LastWriteTime,
                appCount, appOldest, app.LastWriteTime);
        }
        catch (Exception ex)
        {
            // The failure is only logged at debug level; Read then queries the logs again.
            _logger?.LogDebug(ex, "stability: log information unreadable");
            return null;
        }
    }

    /// <summary>
    /// Malformed entries are skipped rather than failing the whole query. Returns <c>false</c>
    /// when the query itself fails.
    /// </summary>
    private bool TryQuery(string logName, string xpath, Action<EventRecord> onEach)
    {
        try
        {
            // The XPath is evaluated by the event log service, so onEach sees only matching
            // records.
            var query = new EventLogQuery(logName, PathType.LogName, xpath);
            using var reader = new EventLogReader(query);
            for (var ev = reader.ReadEvent(); ev is not null; ev = reader.ReadEvent())
            {
                // Each record is disposed after its callback, even when the callback throws.
                using (ev)
                {
                    // A throwing callback loses only that record; the read continues and still
                    // counts as successful.
                    try { onEach(ev); }
                    catch (Exception ex) { _logger?.LogDebug(ex, "stability: one {Log} event skipped", logName); }
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "stability: {Log} query failed", logName);
            // Any failure opening or iterating the query ends it here; events the callback already
            // appended stay in the caller's list.
            return false;
        }
    }

    /// <summary>
    /// Returns null instead of throwing, so ParseErrorReport simply rejects a record whose message
    /// cannot be rendered.
    /// </summary>
    private static string? SafeDescribe(EventRecord ev)
    {
        try { return ev.FormatDescription(); }
        catch { return null; }
    }

    private static IReadOnlyList<string> DataOf(EventRecord ev)
    {
        // Property values become strings, null where a value is null; any failure yields an empty
        // list, sending ReportIdOf to its message fallback.
        try { return ev.Properties.Select(static p => p.Value?.ToString()).ToArray(); }
        catch { return []; }
    }

    /// <summary>
    /// The first word after "display driver " in an event's description, or <c>null</c>.
    /// </summary>
    private static string? FirstToken(string? description)
    {
        // Example: "The display driver abc stopped responding" gives "abc".
        if (string.IsNullOrWhiteSpace(description)) return null;
        const string marker = "display driver ";
        var idx = description.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return null;
        // The marker is matched case-insensitively, and spaces after it are skipped.
        var rest = description[(idx + marker.Length)..].TrimStart();
        var end = rest.IndexOf(' ');
        // With no following space the whole remainder is the token; an empty remainder gives null.
        return end > 0 ? rest[..end] : (rest.Length > 0 ? rest : null);
    }
}
