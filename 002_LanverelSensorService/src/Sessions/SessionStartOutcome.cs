using Lanverel.SensorService.History;

namespace Lanverel.SensorService.Sessions;

// What Start did with the request. A named code rather than an exception, so a locked card and a
// double-start both answer the client with a sentence it can show.
internal sealed record SessionStartOutcome(bool Ok, string? Code, string? Message, SessionInfo? Session)
{
    /// <summary>
    /// A refusal never carries a session, and a start never carries a code or a message.
    /// </summary>
    public static SessionStartOutcome Refused(string code, string message) => new(false, code, message, null);
    public static SessionStartOutcome Started(SessionInfo session) => new(true, null, null, session);
}
