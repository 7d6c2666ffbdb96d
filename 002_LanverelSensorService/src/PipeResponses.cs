/*
 * Builds the replies the service writes back to clients: a success and an error record for system
 * specifications, and the same pair for history ranges. Each record's static For factory sets the
 * Type tag, so callers pass only the request id and the payload or error details. The tag tells
 * the client which of the four shapes it received.
 */
namespace Lanverel.SensorService;

using Lanverel.SensorService.Lhm;

// =======================================================================================
//  PipeResponses.cs — the responses the service writes back.
//
//  Every response echoes its request's id.
// =======================================================================================

/// <summary>The service's answer with a whole system specification.</summary>
/// <param name="Id">The request's id.</param>
/// <param name="Payload">The assembled specification — see <see cref="Lhm.SystemInfoResult"/>.</param>
internal sealed record SystemSpecsOk(string Type, string Id, SystemInfoResult Payload)
{
    /// <summary>
    /// The tag "systemSpecs.ok" is fixed inside the factory, so it cannot disagree with the record
    /// type.
    /// </summary>
    public static SystemSpecsOk For(string id, SystemInfoResult payload) =>
        new("systemSpecs.ok", id, payload);
}

/// <summary>
/// The service's answer when a specification cannot be produced — a code plus a message.
/// </summary>
internal sealed record SystemSpecsErr(string Type, string Id, string Code, string Message)
{
    /// <summary>
    /// The code and message pass through unchanged; only the tag "systemSpecs.err" is supplied
    /// here.
    /// </summary>
    public static SystemSpecsErr For(string id, string code, string message) =>
        new("systemSpecs.err", id, code, message);
}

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
