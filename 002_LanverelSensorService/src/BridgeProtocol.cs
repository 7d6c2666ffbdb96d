/*
 * Defines immutable message records exchanged with the recorder: reply records built through
 * static For factories, and request records carrying an id plus optional integer fields that are
 * null when absent. The licence-verdict, fan-control and board-chip factories fix the wire type
 * string themselves, while the acknowledgement and error factories take it from the caller. Every
 * reply carries the id of the request it answers.
 */
using System.Text.Json;
using Lanverel.SensorService.Fans.Control;
using Lanverel.SensorService.Lhm;

namespace Lanverel.SensorService;

/// <summary>
/// Node -> recorder success envelope: <c>{ "type", "id" }</c>. The id echoes the
/// request it acknowledges.
/// </summary>
internal sealed record RecorderAckOk(string Type, string Id)
{
    /// <summary>
    /// The caller supplies the type string, so this one record can acknowledge any request kind;
    /// For only forwards both values to the constructor.
    /// </summary>
    public static RecorderAckOk For(string type, string id) =>
        new(type, id);
}

/// <summary>
/// Node -> recorder rejection carrying the request id, an error code and a message.
/// </summary>
internal sealed record RecorderErr(string Type, string Id, string Code, string Message)
{
    /// <summary>
    /// Code and Message are stored exactly as passed, with no check for null or empty text.
    /// </summary>
    public static RecorderErr For(string type, string id, string code, string message) =>
        new(type, id, code, message);
}

/// <summary>
/// Node -> recorder licence verdict: <c>{ "type":"licenceVerdict.ok", "id",
/// "outcome" }</c>.
/// </summary>
internal sealed record LicenceVerdictOk(string Type, string Id, string Outcome)
{
    /// <summary>
    /// The type is always "licenceVerdict.ok", and the outcome string is passed through unchanged.
    /// </summary>
    public static LicenceVerdictOk For(string id, string outcome) =>
        new("licenceVerdict.ok", id, outcome);
}

/// <summary>
/// Node -> web fan-control status request: <c>{ "type", "id" }</c>.
/// </summary>
internal sealed record FanControlStatusRequest(string Type, string Id);

/// <summary>
/// Node -> web fan-control status success: <c>{ "type":"fanControlStatus.ok",
/// "id", "payload": { ... } }</c>.
/// </summary>
internal sealed record FanControlStatusOk(
    string Type,       // wire type discriminator
    string Id,
    FanControlStatus Payload)
{
    /// <summary>
    /// The type is always "fanControlStatus.ok", and the status object becomes the nested payload
    /// as given.
    /// </summary>
    public static FanControlStatusOk For(string id, FanControlStatus payload) =>
        new("fanControlStatus.ok", id, payload);
}

/// <summary>
/// Node -> recorder board-chip diagnostics request: <c>{ "type", "id", "snapshot",
/// "chunk" }</c>.
/// </summary>
internal sealed record BoardChipDiagnosticsRequest(
    string Type,
    string Id,
    string Snapshot,
    int? Chunk); // null when absent

/// <summary>
/// Node -> recorder success: <c>{ "type":"boardChipDiagnostics.ok",
/// "id", "payload": &lt;BoardChipChunk&gt; }</c>.
/// </summary>
internal sealed record BoardChipDiagnosticsOk(
    string Type,       // wire type discriminator
    string Id,
    BoardChipChunk Payload)
{
    /// <summary>
    /// The type is always "boardChipDiagnostics.ok", and each reply carries exactly one
    /// BoardChipChunk as its payload.
    /// </summary>
    public static BoardChipDiagnosticsOk For(string id, BoardChipChunk payload) =>
        new("boardChipDiagnostics.ok", id, payload);
}

/// <summary>
/// Node -> recorder board-chip recording request: <c>{ "type", "id", "action",
/// "minutes" }</c>.
/// </summary>
internal sealed record BoardChipRecordingRequest(
    string Type,
    string Id,
    string Action,
    int? Minutes);    // optional, null when absent
