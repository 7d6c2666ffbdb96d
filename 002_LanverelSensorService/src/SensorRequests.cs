/*
 * Defines reply records for two request kinds: a session forensics summary that nests its rule
 * parameters and episode list, and a foreground acknowledgement with no payload. Each reply pairs
 * a fixed type tag with the caller's request id.
 */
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
    /// Fixes Type to "sessionForensics.ok", so callers supply only the request id and payload.
    /// </summary>
    public static SessionForensicsOk For(string id, SessionForensicsResult payload)
        => new("sessionForensics.ok", id, payload);
}

// == Foreground monitoring (``enableForeground`` / ``disableForeground``) ==

/// <summary>Reply for ``enableForeground`` / ``disableForeground`` — carries no payload.</summary>
internal sealed record ForegroundOk(string Type, string Id)
{
    /// <summary>
    /// Enable and disable both get the same "foreground.ok" tag, so the reply does not say which
    /// one was applied.
    /// </summary>
    public static ForegroundOk For(string id) => new("foreground.ok", id);
}

// == Checks: CheckOk / CheckErr are in ChecksCommands.cs ==
