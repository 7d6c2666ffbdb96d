// Stand-in for System.Diagnostics.Eventing.Reader (reading the Windows Event Log), with only the
// members this repository calls: EventLogQuery, EventLogReader, EventRecord (TimeCreated,
// FormatDescription, Properties, ToXml), EventLogSession.GlobalSession.GetLogInformation and
// EventLogWatcher. The package Microsoft.Extensions.Logging.EventLog brings the framework's types
// along; these shadow them for the service's own code (CS0436 is suppressed).
//
// The records come from the stand-in machine file, read anew on every query:
//   "eventLog": { "records": [
//     { "log": "System", "provider": "Microsoft-Windows-WHEA-Logger", "id": 17, "level": 3,
//       "minutesAgo": 90, "message": "A corrected hardware error has occurred.",
//       "data": { "ErrorSeverity": "2" } } ] }
// A record's time is "time" (ISO 8601, UTC) or "minutesAgo" (counted back from the query's own
// now); "data" is an object of named values or an array of unnamed ones, in order. A query's
// XPath is matched on the parts the service writes: Provider[@Name='..'], EventID=N,
// TimeCreated[@SystemTime>='..'] and EventData[Data='..']; every part found must hold.
// (The "sources" key of the same section belongs to the System.Diagnostics.EventLog stand-in.)
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using LibreHardwareMonitor.StandIn;

namespace System.Diagnostics.Eventing.Reader;

public enum PathType
{
    LogName = 1,
}

public class EventLogQuery
{
    public EventLogQuery(string path, PathType pathType, string query)
    {
        Path = path;
        PathType = pathType;
        Query = query;
    }

    public string Path { get; }
    public PathType PathType { get; }
    public string Query { get; }

    /// <summary>Newest first when true.</summary>
    public bool ReverseDirection { get; set; }

    /// <summary>The machine file's records of this log that the XPath selects, oldest first.</summary>
    internal List<EventRecord> Matching()
    {
        var now = DateTime.UtcNow;
        var records = StandInEventLog.Records(Path, now);
        var provider = Regex.Match(Query, @"Provider\[@Name='(?<v>[^']*)'\]");
        var id = Regex.Match(Query, @"EventID=(?<v>\d+)");
        var since = Regex.Match(Query, @"TimeCreated\[@SystemTime>='(?<v>[^']*)'\]");
        var data = Regex.Match(Query, @"EventData\[Data='(?<v>[^']*)'\]");
        return records.Where(r =>
                (!provider.Success || r.ProviderName == provider.Groups["v"].Value)
                && (!id.Success || r.Id.ToString(CultureInfo.InvariantCulture) == id.Groups["v"].Value)
                && (!since.Success || r.TimeCreated!.Value.ToUniversalTime() >= DateTime.Parse(since.Groups["v"].Value, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal))
                && (!data.Success || r.Properties.Any(p => p.Value?.ToString() == data.Groups["v"].Value)))
            .ToList();
    }
}

public class EventLogReader : IDisposable
{
    private readonly Queue<EventRecord> _pending;

    public EventLogReader(EventLogQuery query)
    {
        if (query.PathType != PathType.LogName || !StandInEventLog.Exists(query.Path))
            throw new EventLogNotFoundException("The specified channel could not be found: " + query.Path);
        var matching = query.Matching();
        if (query.ReverseDirection) matching.Reverse();
        _pending = new Queue<EventRecord>(matching);
    }

    /// <summary>The next record, or null at the end.</summary>
    public EventRecord? ReadEvent() => _pending.TryDequeue(out var record) ? record : null;

    public void Dispose() => _pending.Clear();
}

public class EventLogNotFoundException : Exception
{
    public EventLogNotFoundException(string message) : base(message) { }
}

public class EventProperty
{
    internal EventProperty(object? value) => Value = value;

    public object? Value { get; }
}

public class EventRecord : IDisposable
{
    private readonly string? _message;
    private readonly List<(string? Name, string Value)> _data;

    internal EventRecord(string log, long recordId, string provider, int id, byte level, DateTime timeCreated,
        string? message, List<(string? Name, string Value)> data)
    {
        LogName = log;
        RecordId = recordId;
        ProviderName = provider;
        Id = id;
        Level = level;
        TimeCreated = timeCreated;
        _message = message;
        _data = data;
        Properties = data.Select(d => new EventProperty(d.Value)).ToList();
    }

    public string LogName { get; }
    public long? RecordId { get; }
    public string ProviderName { get; }
    public int Id { get; }
    public byte? Level { get; }

    /// <summary>Local time, as the framework gives it.</summary>
    public DateTime? TimeCreated { get; }

    public IList<EventProperty> Properties { get; }

    /// <summary>The record's message; null when it carries none.</summary>
    public string? FormatDescription() => _message;

    public string ToXml()
    {
        XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";
        var when = TimeCreated!.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
        return new XElement(ns + "Event",
            new XElement(ns + "System",
                new XElement(ns + "Provider", new XAttribute("Name", ProviderName)),
                new XElement(ns + "EventID", Id),
                new XElement(ns + "Level", Level),
                new XElement(ns + "TimeCreated", new XAttribute("SystemTime", when)),
                new XElement(ns + "EventRecordID", RecordId),
                new XElement(ns + "Channel", LogName)),
            new XElement(ns + "EventData",
                _data.Select(d => d.Name is null
                    ? new XElement(ns + "Data", d.Value)
                    : new XElement(ns + "Data", new XAttribute("Name", d.Name), d.Value)))).ToString(SaveOptions.DisableFormatting);
    }

    public void Dispose() { }
}

public class EventLogInformation
{
    internal EventLogInformation(long recordCount, long oldest, DateTime? lastWrite)
    {
        RecordCount = recordCount;
        OldestRecordNumber = oldest;
        LastWriteTime = lastWrite;
    }

    public long? RecordCount { get; }
    public long? OldestRecordNumber { get; }
    public DateTime? LastWriteTime { get; }
}

public class EventLogSession
{
    public static EventLogSession GlobalSession { get; } = new();

    public EventLogInformation GetLogInformation(string logName, PathType pathType)
    {
        if (pathType != PathType.LogName || !StandInEventLog.Exists(logName))
            throw new EventLogNotFoundException("The specified channel could not be found: " + logName);
        var records = StandInEventLog.Records(logName, DateTime.UtcNow);
        var path = StandInMachine.FilePath;
        return new EventLogInformation(records.Count, records.Count == 0 ? 0 : records.Min(r => r.RecordId!.Value),
            File.Exists(path) ? File.GetLastWriteTimeUtc(path) : null);
    }
}

public class EventRecordWrittenEventArgs : EventArgs
{
    internal EventRecordWrittenEventArgs(EventRecord record) => EventRecord = record;

    public EventRecord EventRecord { get; }
}

/// <summary>Tells of records that appear in the machine file after it was enabled, polled every
/// two seconds.</summary>
public class EventLogWatcher : IDisposable
{
    private static readonly TimeSpan Poll = TimeSpan.FromSeconds(2);
    private readonly EventLogQuery _query;
    private readonly HashSet<long> _seen = new();
    private Timer? _timer;

    public EventLogWatcher(EventLogQuery query)
    {
        if (query.PathType != PathType.LogName || !StandInEventLog.Exists(query.Path))
            throw new EventLogNotFoundException("The specified channel could not be found: " + query.Path);
        _query = query;
    }

    public event EventHandler<EventRecordWrittenEventArgs>? EventRecordWritten;

    public bool Enabled
    {
        get => _timer is not null;
        set
        {
            if (value == Enabled) return;
            if (!value)
            {
                _timer!.Dispose();
                _timer = null;
                return;
            }
            lock (_seen)
            {
                _seen.Clear();
                foreach (var r in _query.Matching()) _seen.Add(r.RecordId!.Value);
            }
            _timer = new Timer(_ => Check(), null, Poll, Poll);
        }
    }

    private void Check()
    {
        List<EventRecord> fresh;
        lock (_seen) fresh = _query.Matching().Where(r => _seen.Add(r.RecordId!.Value)).ToList();
        foreach (var r in fresh) EventRecordWritten?.Invoke(this, new EventRecordWrittenEventArgs(r));
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }
}

/// <summary>The machine file's "eventLog" records.</summary>
internal static class StandInEventLog
{
    /// <summary>The logs every Windows machine has.</summary>
    private static readonly string[] Logs = { "System", "Application", "Security", "Setup" };

    internal static bool Exists(string log) =>
        Logs.Contains(log, StringComparer.OrdinalIgnoreCase)
        || All().Any(r => string.Equals(r["log"]?.GetValue<string>(), log, StringComparison.OrdinalIgnoreCase));

    /// <summary>One log's records, oldest first; a record's id is its place in the machine file.</summary>
    internal static List<EventRecord> Records(string log, DateTime nowUtc)
    {
        var list = new List<EventRecord>();
        var all = All();
        for (var i = 0; i < all.Count; i++)
        {
            var r = all[i];
            if (!string.Equals(r["log"]?.GetValue<string>() ?? "System", log, StringComparison.OrdinalIgnoreCase)) continue;
            var when = r["time"] is JsonValue t
                ? DateTime.Parse(t.GetValue<string>(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)
                : nowUtc - TimeSpan.FromMinutes(r["minutesAgo"]?.GetValue<double>() ?? 0);
            var data = r["data"] switch
            {
                JsonObject named => named.Select(p => ((string?)p.Key, p.Value?.ToString() ?? "")).ToList(),
                JsonArray values => values.Select(v => ((string?)null, v?.ToString() ?? "")).ToList(),
                _ => new List<(string?, string)>(),
            };
            list.Add(new EventRecord(log, i + 1, r["provider"]?.GetValue<string>() ?? "", r["id"]?.GetValue<int>() ?? 0,
                r["level"]?.GetValue<byte>() ?? 4, DateTime.SpecifyKind(when, DateTimeKind.Utc).ToLocalTime(),
                r["message"]?.GetValue<string>(), data));
        }
        return list.OrderBy(e => e.TimeCreated).ToList();
    }

    private static List<JsonObject> All() =>
        (StandInMachine.Section("eventLog")?["records"] as JsonArray)?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();
}
