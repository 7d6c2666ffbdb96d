namespace Lanverel.SensorService.History;

/// <summary>
/// What the history says about an identity kind's reads, so that kind can be
/// reported even when it has not changed in the window.
/// </summary>
internal sealed record IdentityReadState(string Kind, long? GoodUnix, long CheckedUnix, string? Unread);
