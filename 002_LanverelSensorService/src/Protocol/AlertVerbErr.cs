/*
 * Immutable record of four strings: type, id, error code and message.
 */
namespace Lanverel.SensorService.Protocol;

internal sealed record AlertVerbErr(string Type, string Id, string Code, string Message);
