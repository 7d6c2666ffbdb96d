/*
 * The pipe replies the dispatcher writes that had no record of their own: the handshake's three
 * messages, the snapshot and power-request replies, the fan-control and board-chip replies, and how
 * loudly an accept failure is reported. Each For factory fixes or forwards the wire type.
 */
using Lanverel.SensorService.Lhm;

namespace Lanverel.SensorService;

/// <summary>The server's opening message: a challenge id, the nonce to sign, and why the key is kept in memory (null when stored).</summary>
internal sealed record HandshakeChallenge(string Type, string Id, string Nonce, string? KeptBecause)
{
    public static HandshakeChallenge New(string id, byte[] nonce, string? keptBecause) =>
        new("handshake.challenge", id, Convert.ToBase64String(nonce), keptBecause);
}

/// <summary>The signature verified; requests may follow.</summary>
internal sealed record HandshakeOk(string Type, string Id)
{
    public static HandshakeOk For(string id) => new("handshake.ok", id);
}

/// <summary>The handshake was refused (or the server is busy); the connection closes after it.</summary>
internal sealed record HandshakeErr(string Type, string Id, string Code, string Message)
{
    public static HandshakeErr For(string id, string code, string message) =>
        new("handshake.err", id, code, message);
}

/// <summary>The live readings bundle.</summary>
internal sealed record SnapshotOk(string Type, string Id, BundleResult Payload)
{
    public static SnapshotOk For(string id, BundleResult payload) => new("snapshot.ok", id, payload);
}

/// <summary>What keeps the machine awake.</summary>
internal sealed record PowerRequestsOk(string Type, string Id, PowerRequestsResult Payload)
{
    public static PowerRequestsOk For(string id, PowerRequestsResult payload) => new("powerRequests.ok", id, payload);
}

internal sealed record PowerRequestsErr(string Type, string Id, string Code, string Message)
{
    public static PowerRequestsErr For(string id, string code, string message) =>
        new("powerRequests.err", id, code, message);
}

/// <summary>A fan-control verb's refusal; the caller names the err type.</summary>
internal sealed record FanControlErr(string Type, string Id, string Code, string Message)
{
    public static FanControlErr For(string type, string id, string code, string message) =>
        new(type, id, code, message);
}

/// <summary>A fan-control change was taken; the caller names the ok type.</summary>
internal sealed record FanControlAckOk(string Type, string Id)
{
    public static FanControlAckOk For(string type, string id) => new(type, id);
}

/// <summary>A board-chip verb's refusal; the caller names the err type.</summary>
internal sealed record BoardChipErr(string Type, string Id, string Code, string Message)
{
    public static BoardChipErr For(string type, string id, string code, string message) =>
        new(type, id, code, message);
}

/// <summary>The board-chip recording's state after the asked action.</summary>
internal sealed record BoardChipRecordingOk(string Type, string Id, BoardChipRecordingStatus Payload)
{
    public static BoardChipRecordingOk For(string id, BoardChipRecordingStatus payload) =>
        new("boardChipRecording.ok", id, payload);
}

/// <summary>How an accept failure is logged: not at all, in full (a run's first or a new cause), or as the periodic summary.</summary>
internal enum AcceptFailureReport
{
    Quiet,
    First,
    Summary,
}
