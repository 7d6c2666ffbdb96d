/*
 * Shapes the ok reply to a session listing: an envelope serialized under keys type, id and
 * payload, carrying sessions and a nullable activeId.
 */
using System.Text.Json.Serialization;

namespace Lanverel.SensorService;

internal sealed record SessionListResult(
    SessionInfoResult[] Sessions,
    [property: JsonPropertyName("activeId")] long? ActiveId);

internal sealed record SessionListOk(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("payload")] SessionListResult Payload)
{
    /// <summary>
    /// Fixes the type tag to "sessionList.ok", so callers pass only the id and payload.
    /// </summary>
    public static SessionListOk For(string id, SessionListResult payload) =>
        new(Type: "sessionList.ok", Id: id, Payload: payload);
}
