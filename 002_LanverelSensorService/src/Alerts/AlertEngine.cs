using System.Text.Json.Nodes;

namespace Lanverel.SensorService.Alerts;

/// <summary>
/// Since and Focused may be null. Every field of AlertEngineEvent is required.
/// </summary>
internal sealed record AlertRuleStatus(
    string RuleId,
    string Phase,
    long? Since,
    JsonObject Detail,
    JsonObject? Focused,
    string Unit);

internal sealed record AlertEngineEvent(
    string Type,
    string RuleId,
    JsonObject Entry,
    JsonObject Focused,
    string Level,
    string EntryId);
