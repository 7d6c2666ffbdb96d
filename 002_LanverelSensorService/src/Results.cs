/*
 * Defines the reply and request messages the service exchanges with the desktop client for history
 * queries and recorder commands. Each reply is a record holding a Type tag, an Id and a typed
 * Payload. Its static For factory is the only code here that sets the matching tag, so callers
 * pass just the id and the payload. Pause and retention requests are positional records that carry
 * the same Type and Id pair. All members are plain data records with value equality, so they share
 * no state and need no particular call order.
 */
namespace Lanverel.SensorService;

// ---- History / recorder responses and recorder requests. The ok envelopes
// carry a `Payload` property with type "historyFans.ok" / "historyChanges.ok" /
// "recorderStatus.ok".

/// <summary>payload of the historyFans.ok envelope.</summary>
/// <param name="Fans">The fan channel names.</param>
internal sealed record HistoryFansResult(string[] Fans);

/// <summary>Response envelope for the fan-history query.</summary>
internal sealed record HistoryFansOk
{
    /// <summary>
    /// The constructor accepts any Type string and checks nothing, so only building through For
    /// keeps the tag at historyFans.ok; null arguments are stored as given.
    /// </summary>
    public HistoryFansOk(string Type, string Id, HistoryFansResult Payload)
    {
        this.Type = Type;
        this.Id = Id;
        this.Payload = Payload;
    }

    public string Type { get; init; }
    public string Id { get; init; }
    public HistoryFansResult Payload { get; init; }

    /// <summary>Creates a successful fan-history result envelope.</summary>
    public static HistoryFansOk For(string id, HistoryFansResult payload) =>
        new("historyFans.ok", id, payload);
}

/// <summary>Response envelope for the change-journal query; <c>Payload</c> is the journal object directly.</summary>
internal sealed record HistoryChangesOk
{
    public HistoryChangesOk(string Type, string Id, Lanverel.SensorService.History.ChangeJournalData Payload)
    {
        this.Type = Type;
        this.Id = Id;
        this.Payload = Payload;
    }

    public string Type { get; init; }
    public string Id { get; init; }
    /// <summary>
    /// The type is fully qualified because ChangeJournalData lives in the History namespace, which
    /// this file does not import.
    /// </summary>
    public Lanverel.SensorService.History.ChangeJournalData Payload { get; init; }

    /// <summary>Creates a successful change-journal result envelope.</summary>
    public static HistoryChangesOk For(string id, Lanverel.SensorService.History.ChangeJournalData payload) =>
        new("historyChanges.ok", id, payload);
}

/// <summary>payload of recorderStatus.ok.</summary>
internal sealed record RecorderStatusResult(
    bool ControlLicensed, bool InGrace, bool Recording, bool Paused,
    long? RecordedSinceUnix, long SampleCount, long? DbBytes, string Reason,
    string? Keep = null, string? StoreProblem = null);

/// <summary>Response envelope for recorder-status queries.</summary>
internal sealed record RecorderStatusOk
{
    /// <summary>
    /// The payload may leave RecordedSinceUnix, DbBytes, Keep and StoreProblem null, and the
    /// envelope passes those nulls through unchanged.
    /// </summary>
    public RecorderStatusOk(string Type, string Id, RecorderStatusResult Payload)
    {
        this.Type = Type;
        this.Id = Id;
        this.Payload = Payload;
    }

    /// <summary>
    /// The properties are init-only, so a with-expression can copy an envelope made by For and give
    /// the copy a different Type or Id.
    /// </summary>
    public string Type { get; init; }
    public string Id { get; init; }
    public RecorderStatusResult Payload { get; init; }

    /// <summary>Creates a successful recorder-status result envelope.</summary>
    public static RecorderStatusOk For(string id, RecorderStatusResult payload) =>
        new("recorderStatus.ok", id, payload);
}

/// <summary>Request to pause or resume background recording.</summary>
/// <param name="Type">The request type.</param>
/// <param name="Id">Request id.</param>
/// <param name="Paused">Whether recording is paused.</param>
internal sealed record RecorderPauseRequest(string Type, string Id, bool Paused);

/// <summary>Request to set the fan retention preference.</summary>
/// <param name="Type">The request type.</param>
/// <param name="Id">Request id.</param>
/// <param name="Keep">The retention preference.</param>
internal sealed record RecorderKeepRequest(string Type, string Id, string? Keep);
