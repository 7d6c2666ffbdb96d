using Lanverel.SensorService.Security;

namespace Lanverel.SensorService.Fps;

/// <summary>Who a run belongs to: the Windows session it was started in and the user's SID.</summary>
internal sealed record RunOwner(uint Session, string Sid)
{
    /// <summary>The same session and the same SID, the SID compared ignoring case (as the store's owner filter compares it).</summary>
    public bool Is(RunOwner? other)
        => other is not null && other.Session == Session && string.Equals(other.Sid, Sid, StringComparison.OrdinalIgnoreCase);

    /// <summary>The caller as a run owner, or null unless both its session and its SID are known.</summary>
    public static RunOwner? Of(ClientAuthorization client)
        => client.SessionId is { } session && client.SidOrNull is { } sid ? new RunOwner(session, sid) : null;
}
