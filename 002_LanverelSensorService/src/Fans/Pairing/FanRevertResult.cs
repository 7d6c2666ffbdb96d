namespace Lanverel.SensorService.Fans.Pairing;

/// <summary>
/// What the revert verb returns for one output.
/// </summary>
internal readonly record struct FanRevertResult(bool Ok, string? Code, string? Message)
{
    /// <summary>The revert succeeded.</summary>
    public static FanRevertResult Done => new(true, null, null);

    /// <summary>Refused, with a code and a message.</summary>
    public static FanRevertResult Refuse(string code, string message) => new(false, code, message);
}
