using System.Text.Json.Nodes;

namespace Lanverel.SensorService;

/// <summary>Verb-response envelope (success path).</summary>
internal sealed record AlertVerbOk(string Type, string? Id, JsonObject? Payload);
