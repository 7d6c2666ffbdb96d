using System.Text.Json.Nodes;

namespace Lanverel.SensorService.Incidents;

/// <summary>
/// One trigger event.
/// </summary>
internal sealed record IncidentTrigger(
    string Kind,
    string Key,
    long AtMs,
    string? Subject = null,
    string? Label = null,
    string? Detail = null,
    long? SinceMs = null,
    string? With = null,
    JsonObject? Rule = null,
    string? Unit = null,
    string? RuleId = null,
    long? ChainedToMs = null)
{
    // Deliberately not init-only, unlike the positional members.
    public int Repeats { get; set; }
}
