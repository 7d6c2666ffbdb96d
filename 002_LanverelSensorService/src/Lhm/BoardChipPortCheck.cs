/*
 * Immutable record giving one port's role, closed flag and value-if-open string.
 */
namespace Lanverel.SensorService.Lhm;

internal sealed record BoardChipPortCheck(string Port, string Role, bool Closed, string ValueIfOpen);
