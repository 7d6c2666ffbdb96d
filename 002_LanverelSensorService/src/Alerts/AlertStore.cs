/*
 * Keeps the alert rules and the alert log. The rules live in alert-rules.json, a JSON array read
 * through AlertRule.MigrateList, and are the user's: saved whenever they are put, whatever the
 * licence. The log (entries and state) lives in alert-log.json as {entries, state}; it is loaded
 * at construction and written only while the store is persisting, which follows the Control
 * licence. Writes go to a .tmp file that is then moved over the real name. Flush writes only when
 * something changed since the last write.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lanverel.SensorService.Alerts;

internal sealed class AlertStore : IAlertLog
{
    public const string DirectoryName = "Alerts";
    public const string RulesFileName = "alert-rules.json";
    public const string LogFileName = "alert-log.json";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly ILogger? _logger;
    private readonly string? _directory;
    private readonly object _lock = new();
    private readonly List<JsonObject> _entries = new();
    private List<AlertRule>? _rules;
    private bool _dirty;

    public AlertStore(ILogger<AlertStore> logger) : this(logger, DefaultDirectoryPath)
    {
    }

    /// <summary>A null directory keeps everything in memory.</summary>
    internal AlertStore(ILogger? logger, string? directory)
    {
        _logger = logger;
        _directory = directory;
        Load();
    }

    public static string DefaultDirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanverel", DirectoryName);

    public AlertLogState State { get; private set; } = new();

    /// <summary>Whether the log is written to disk: while Control is licensed.</summary>
    public bool Persisting { get; private set; }

    /// <summary>The last write's failure, or null after a write that landed.</summary>
    public string? Problem { get; private set; }

    /// <summary>The saved rules, or null when none were ever saved (the defaults apply).</summary>
    public List<AlertRule>? Rules
    {
        get { lock (_lock) return _rules?.ToList(); }
    }

    /// <summary>A copy of the log, oldest first: each entry is free to be attached elsewhere.</summary>
    public IReadOnlyList<JsonObject> Entries
    {
        get { lock (_lock) return _entries.Select(e => (JsonObject)e.DeepClone()).ToList(); }
    }

    public void SaveRules(IReadOnlyList<AlertRule> rules)
    {
        lock (_lock)
        {
            _rules = rules.ToList();
            Write(RulesFileName, AlertRule.ToJson(_rules));
        }
    }

    /// <summary>
    /// Persisting follows Control. A snapshot without Control whose licence is not gone (a check
    /// still under way) leaves it as it was; the rules are never touched by a licence change.
    /// </summary>
    public void FollowLicence(bool control, bool licenceGone)
    {
        lock (_lock)
        {
            if (!control && !licenceGone) return;
            Persisting = control;
        }
        if (control) Flush();
    }

    /// <summary>An entry carries string id and ruleId and a numeric firedAt.</summary>
    public static bool IsEntry(JsonObject entry) =>
        entry["id"] is JsonValue id && id.TryGetValue<string>(out _)
        && entry["ruleId"] is JsonValue rule && rule.TryGetValue<string>(out _)
        && entry["firedAt"] is JsonValue fired && fired.GetValueKind() == JsonValueKind.Number;

    public void SaveState()
    {
        lock (_lock) _dirty = true;
    }

    public void Append(JsonObject entry)
    {
        lock (_lock)
        {
            _entries.Add(entry);
            _dirty = true;
        }
    }

    public void Update(string id, Action<JsonObject> edit, bool closing)
    {
        lock (_lock)
        {
            if (IndexOf(id) is not { } i) return;
            edit(_entries[i]);
            _dirty = true;
        }
        // A cleared alert is written at once rather than at the next beat.
        if (closing) Flush();
    }

    /// <summary>Replaces the entry with the same id, or appends it.</summary>
    public void Upsert(JsonObject entry)
    {
        lock (_lock)
        {
            var id = entry["id"]!.GetValue<string>();
            if (IndexOf(id) is { } i) _entries[i] = entry;
            else _entries.Add(entry);
            _dirty = true;
        }
        Flush();
    }

    public void ClearLog()
    {
        lock (_lock)
        {
            _entries.Clear();
            _dirty = true;
        }
        Flush();
    }

    /// <summary>Adds the entries whose ids are new and adopts the state when one is given;
    /// returns how many entries were added.</summary>
    public int Import(List<JsonObject> entries, AlertLogState? state)
    {
        var added = 0;
        lock (_lock)
        {
            foreach (var entry in entries)
            {
                if (!IsEntry(entry) || IndexOf(entry["id"]!.GetValue<string>()) is not null) continue;
                _entries.Add(entry);
                added++;
            }
            if (state is not null) State = state;
            _dirty = true;
        }
        Flush();
        return added;
    }

    /// <summary>Writes the log and its state when they changed since the last write and the
    /// store is persisting.</summary>
    public void Flush()
    {
        lock (_lock)
        {
            if (!_dirty || !Persisting) return;
            var doc = new JsonObject
            {
                ["entries"] = new JsonArray(_entries.Select(e => (JsonNode?)e.DeepClone()).ToArray()),
                ["state"] = JsonSerializer.SerializeToNode(State, JsonOptions),
            };
            if (Write(LogFileName, doc)) _dirty = false;
        }
    }

    private int? IndexOf(string id)
    {
        var i = _entries.FindIndex(e => e["id"] is JsonValue v && v.TryGetValue<string>(out var s) && s == id);
        return i < 0 ? null : i;
    }

    private bool Write(string fileName, JsonNode content)
    {
        if (_directory is null) return true;
        var path = Path.Combine(_directory, fileName);
        try
        {
            Directory.CreateDirectory(_directory);
            var temp = path + ".tmp";
            File.WriteAllText(temp, content.ToJsonString());
            File.Move(temp, path, overwrite: true);
            Problem = null;
            return true;
        }
        catch (Exception ex)
        {
            Problem = ex.GetType().Name + ": " + ex.Message;
            _logger?.LogWarning($"[alerts] {path} was not saved: {Problem}");
            return false;
        }
    }

    private void Load()
    {
        if (_directory is null) return;
        var rulesPath = Path.Combine(_directory, RulesFileName);
        try
        {
            if (File.Exists(rulesPath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(rulesPath));
                _rules = AlertRule.MigrateList(doc.RootElement);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning($"[alerts] {rulesPath} could not be read ({ex.GetType().Name}); the default alert rules apply");
        }

        var logPath = Path.Combine(_directory, LogFileName);
        try
        {
            if (File.Exists(logPath) && JsonNode.Parse(File.ReadAllText(logPath)) is JsonObject log)
            {
                if (log["entries"] is JsonArray entries)
                    foreach (var e in entries.OfType<JsonObject>().ToList())
                    {
                        entries.Remove(e);
                        if (IsEntry(e)) _entries.Add(e);
                    }
                if (log["state"] is JsonObject state)
                    State = state.Deserialize<AlertLogState>(JsonOptions) ?? new AlertLogState();
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning($"[alerts] {logPath} could not be read ({ex.GetType().Name}); the alert log starts again");
        }
    }
}
