namespace Lanverel.SensorService.Fans.Pairing;

/// <summary>
/// What the mark verb returns for one output.
/// </summary>
internal readonly record struct FanMarkResult(bool Ok, string? Code, string? Message)
{
    /// <summary>The mark succeeded.</summary>
    public static FanMarkResult Done => new(true, null, null);

    /// <summary>Refused, with a code and a message.</summary>
    public static FanMarkResult Refuse(string code, string message) => new(false, code, message);
}
