using System.Text.Json.Nodes;

namespace Lanverel.SensorService.Alerts;

/// <summary>
/// Since, Detail, Focused and Unit may be null; a status built from a rule alone carries only
/// its id, phase and since.
/// </summary>
internal sealed record AlertRuleStatus(
    string RuleId,
    string Phase,
    long? Since,
    JsonObject? Detail = null,
    JsonObject? Focused = null,
    string? Unit = null);

/// <summary>
/// A "dropped" event carries neither entry nor focused rule, and its entry id is the log id the
/// rule held, if any.
/// </summary>
internal sealed record AlertEngineEvent(
    string Type,
    string RuleId,
    JsonObject? Entry,
    JsonObject? Focused,
    string Level,
    string? EntryId);

internal sealed partial class AlertEngine
{
    /// <summary>
    /// Presence of every reading, fed once per sweep before the rules: a reading with a value is
    /// present, one without is withheld with its reason, and one seen before that is absent from
    /// this list is missing. A null list, and the first list ever published, mark nothing lost.
    /// </summary>
    private void FeedPresence(AlertInputs inputs, long now)
    {
        if (inputs.Readings is null) return;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in inputs.Readings)
        {
            seen.Add(r.Id);
            TrackPresence(r.Id, r.Label, r.Unit, r.Value, r.Value is not null, r.Value is null ? r.Reason : null, now);
        }
        if (_readingsPublishedBefore)
            foreach (var (id, p) in _presence)
                if (!seen.Contains(id)) TrackPresence(id, p.Label, p.Unit, null, false, null, now);
        _readingsPublishedBefore = true;
    }
}
