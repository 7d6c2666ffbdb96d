/*
 * Builds the replies the service writes back to clients: a success and an error record for history
 * ranges (the system-specification pair is in Lanverel.SensorService.cs). Each record's static For factory sets the
 * Type tag, so callers pass only the request id and the payload or error details. The tag tells
 * the client which of the two shapes it received.
 */
namespace Lanverel.SensorService;

using Lanverel.SensorService.Lhm;

// =======================================================================================
//  PipeResponses.cs — the responses the service writes back.
//
//  Every response echoes its request's id.
// =======================================================================================

/// <summary>The payload of a history range answer: the stored readings of one metric.</summary>
/// <param name="Metric">Which metric of the sensor these readings belong to.</param>
internal sealed record HistoryRangeResult(
    string Metric,
    long[] Ts,
    double[] Values,
    long? RecordedSinceUnix,
    bool Decimated,
    long?[][]? Asleep = null,
    History.ReadingGap[]? Unavailable = null,
    long[][]? Gaps = null);

/// <summary>The service's answer to a history range request.</summary>
internal sealed record HistoryRangeOk(string Type, string Id, HistoryRangeResult Payload)
{
    /// <summary>
    /// Wraps an assembled HistoryRangeResult under the tag "historyRange.ok".
    /// </summary>
    public static HistoryRangeOk For(string id, HistoryRangeResult payload) =>
        new("historyRange.ok", id, payload);
}

/// <summary>The service's answer when it could not answer — a code plus a message.</summary>
internal sealed record HistoryRangeErr(string Type, string Id, string Code, string Message)
{
    /// <summary>
    /// Both history replies carry the same id, so a client can match either outcome to its request.
    /// </summary>
    public static HistoryRangeErr For(string id, string code, string message) =>
        new("historyRange.err", id, code, message);
}
