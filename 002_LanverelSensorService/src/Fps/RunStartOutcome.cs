namespace Lanverel.SensorService.Fps;

// What Start did with the request: a named code rather than an exception, so a refusal answers the
// client with a sentence it can show.
internal sealed record RunStartOutcome(bool Ok, string? Code, string? Message, RunInfo? Run)
{
    /// <summary>
    /// A refusal never carries a run, and a start never carries a code or a message.
    /// </summary>
    public static RunStartOutcome Refused(string code, string message) => new(false, code, message, null);
    public static RunStartOutcome Started(RunInfo run) => new(true, null, null, run);
}
