/*
 * Record pairing type and id with a JsonObject payload; equality compares the payload by
 * reference.
 */
using System.Text.Json.Nodes;

namespace Lanverel.SensorService.Protocol;

internal sealed record AlertVerbOk(string Type, string Id, JsonObject Payload);
