namespace Lanverel.SensorService.History;

/// <summary>
/// A recorded change as reported to the server. Timestamps are Unix seconds
/// in UTC. <c>From</c> is null when the identity was not there before, and
/// <c>To</c> is null when it is not there any more.
/// </summary>
internal sealed record ChangeRow(
    long Id,
    string Kind,
    string Subject,
    IReadOnlyDictionary<string, string>? From,
    IReadOnlyDictionary<string, string>? To,
    long? AfterUnix,
    long SeenUnix,
    string How);
