/*
 * Carries the outcome of a take-back request as a small immutable value. Ok alone marks success.
 * Refusals carry a code and a message, plus an optional Said for the fans sheet to state in its
 * own words. The static members are the ways one is built.
 */
namespace Lanverel.SensorService.Fans.Control;

/// <summary>Only Ok=true leaves fans.take_back unwrapped — every refused Generic gets the wrapper, with Code
/// doubling as GenericSource. Message is the fans-page-to-8d-spine enum map.</summary>
internal readonly record struct FanTakeBackResult(
    bool Ok, string? Code, string? Message, Said? MessageSay = null)
{
    /// <summary>
    /// A single shared success value: Ok is true and Code, Message and MessageSay are all null.
    /// Because it is a readonly struct, each read hands out a copy, so no caller can alter the
    /// shared value.
    /// </summary>
    public static FanTakeBackResult Done { get; } = new(true, null, null);

    /// <summary>A refusal whose message rides raw to the Generic dialog (today's behaviour, unchanged).</summary>
    public static FanTakeBackResult Refuse(string code, string message) =>
        new(false, code, message);

    /// <summary>A refusal the FANS SHEET can state in its own voice: the dialog takes the
    /// Said, the wire keeps Message. The three refusal codes Mise phrases arrive through this.</summary>
    public static FanTakeBackResult Refuse(string code, string message, Said say) =>
        new(false, code, message, say);
}
