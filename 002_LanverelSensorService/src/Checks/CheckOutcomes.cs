namespace Lanverel.SensorService.Checks;

/// <summary>checkStart's answer: started, or refused with a code, a message and, for the
/// cooldown, the seconds to wait.</summary>
internal sealed record CheckStartOutcome(bool Ok, string? Code, string? Message, long? RetryAfterS)
{
    public static readonly CheckStartOutcome Started = new(true, null, null, null);

    public static CheckStartOutcome Refused(string code, string message, long? retryAfterS = null) =>
        new(false, code, message, retryAfterS);
}

/// <summary>checkGpu's answer: accepted, or refused with a code and a message.</summary>
internal sealed record CheckMarkOutcome(bool Ok, string? Code, string? Message)
{
    public static readonly CheckMarkOutcome Accepted = new(true, null, null);

    public static CheckMarkOutcome Refused(string code, string message) => new(false, code, message);
}
