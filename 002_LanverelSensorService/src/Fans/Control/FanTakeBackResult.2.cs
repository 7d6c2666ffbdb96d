namespace Lanverel.SensorService.Fans.Control;

/// <summary>
/// Whether Take back finished a real restore; when refused, a code and message say why.
/// </summary>
internal readonly record struct FanTakeBackResult(bool Ok, string? Code, string? Message)
{
    /// <summary>
    /// default(FanTakeBackResult) also has Ok false, but with no code or message, unlike Refuse.
    /// </summary>
    public static FanTakeBackResult Done => new(true, null, null);

    public static FanTakeBackResult Refuse(string code, string message) => new(false, code, message);
}
