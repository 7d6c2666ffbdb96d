/*
 * Shapes the ok reply for one session's series of one metric and lane, serialized under keys type,
 * id and payload, with timestamps and values as separate arrays.
 */
using System.Text.Json.Serialization;

namespace Lanverel.SensorService;

internal sealed record SessionSeriesResult(
    long SessionId,
    string Metric,
    string Lane,
    long[] TsMs,
    double[] Values,
    [property: JsonPropertyName("decimated")] bool Decimated);

internal sealed record SessionSeriesOk(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("payload")] SessionSeriesResult Payload)
{
    /// <summary>
    /// Fixes the type tag to "sessionSeries.ok"; the payload's decimated flag goes out as is.
    /// </summary>
    public static SessionSeriesOk For(string id, SessionSeriesResult payload) =>
        new(Type: "sessionSeries.ok", Id: id, Payload: payload);
}
