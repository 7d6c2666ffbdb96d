using System;
using System.Text.Json;
using Lanverel.SensorService.Checks;

namespace Lanverel.SensorService;

// == Forensics (``sessionForensics``) ============================

internal sealed record ForensicsRuleResult(
    int WindowFrames, double LateFactor, double MinExcessMs,
    long MergeGapMs, long WindowPadMs, long BaselineMs);

internal sealed record SessionForensicsResult(
    long SessionId, int Frames, int LateFrames,
    int Explained, int Unexplained, double DurationS,
    ForensicsRuleResult Rule, EpisodeResult[] Episodes);

internal sealed record SessionForensicsOk(string Type, string Id, SessionForensicsResult Payload)
{
    /// <summary>
    /// The reply type is fixed here, so callers supply only the request id and the payload.
    /// </summary>
    public static SessionForensicsOk For(string id, SessionForensicsResult payload)
        => new("sessionForensics.ok", id, payload);
}

// == Foreground monitoring (``enableForeground`` / ``disableForeground``) ==

/// <summary>Reply for ``enableForeground`` / ``disableForeground`` — carries no payload.</summary>
internal sealed record ForegroundOk(string Type, string Id)
{
    /// <summary>
    /// Enable and disable both get the same reply type, so the client can match a reply to its
    /// request only by Id.
    /// </summary>
    public static ForegroundOk For(string id) => new("foreground.ok", id);
}

// == Checks =========

/// <summary>Check reply carrying a status payload; the reply type is supplied by the caller.</summary>
internal sealed record CheckOk(string Type, string Id, CheckStatusResult Payload)
{
    public static CheckOk For(string type, string id, CheckStatusResult payload)
        => new(type, id, payload);
}

/// <summary>
/// Check error reply with an error code, a message and an optional
/// retry delay in seconds.
/// </summary>
internal sealed record CheckErr(
    string Type, string Id, string Code, string Message,
    long? RetryAfterS = null)
{
    /// <summary>
    /// RetryAfterS stays null unless the caller passes a delay, so an error without one carries no
    /// retry hint.
    /// </summary>
    public static CheckErr For(
        string type, string id, string code, string message, long? retryAfterS = null)
        => new(type, id, code, message, retryAfterS);
}
