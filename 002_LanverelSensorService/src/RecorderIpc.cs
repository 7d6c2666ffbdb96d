namespace Lanverel.SensorService;

// Wire messages for the recorder session pause/resume/keep API on the existing pipe.

/// <summary>Pause or resume recording for one profile or app.</summary>
internal sealed record RecorderPauseRequest(string Type, string Id, bool Paused);

/// <summary>Keep or discard the current session for one profile or app.</summary>
internal sealed record RecorderKeepRequest(string Type, string Id, string Keep);

/// <summary>
/// Unlike the licence and fan-control replies, the Type string here comes from the caller rather
/// than being fixed.
/// </summary>
internal sealed record RecorderAckOk(string Type, string Id)
{
    public static RecorderAckOk For(string type, string id) => new RecorderAckOk(type, id);
}

/// <summary>
/// Type, Id, Code and Message are all stored as passed, with no check or default applied.
/// </summary>
internal sealed record RecorderErr(string Type, string Id, string Code, string Message)
{
    public static RecorderErr For(string type, string id, string code, string message) =>
        new RecorderErr(type, id, code, message);
}

/// <summary>Licence verdict line (Type <c>licenceVerdict.ok</c>).</summary>
internal sealed record LicenceVerdictOk(string Type, string Id, string Outcome)
{
    /// <summary>
    /// Type is fixed to licenceVerdict.ok, so callers supply only Id and Outcome.
    /// </summary>
    public static LicenceVerdictOk For(string id, string outcome) =>
        new LicenceVerdictOk("licenceVerdict.ok", id, outcome);
}
