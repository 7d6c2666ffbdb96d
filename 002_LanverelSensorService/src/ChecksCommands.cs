/*
 * Defines the reply and failure records for check commands. Unlike the fan replies, both For
 * factories take the type string from the caller, so one record shape serves every check command.
 */
using System.Text.Json.Serialization;
using Lanverel.SensorService.Checks;
namespace Lanverel.SensorService;

/// <summary>service -> tray — a check command's reply, carrying the check statuses under the reply type
/// the caller names.</summary>
internal sealed record CheckOk(string Type, string Id, CheckStatusResult Payload)
{
    public static CheckOk For(string type, string id, CheckStatusResult payload) =>
        new(type, id, payload);
}

/// <summary>service -> tray — a check command's failure: a code, a message and an optional
/// retry-after in seconds.</summary>
internal sealed record CheckErr(string Type, string Id, string Code, string Message, long? RetryAfterS = null)
{
    /// <summary>
    /// RetryAfterS stays null unless the caller passes a number of seconds.
    /// </summary>
    public static CheckErr For(string type, string id, string code, string message, long? retryAfterS = null) =>
        new(type, id, code, message, retryAfterS);
}
