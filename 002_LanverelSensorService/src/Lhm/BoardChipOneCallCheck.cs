/*
 * Immutable record of a one-call check, where Differing may be null.
 */
namespace Lanverel.SensorService.Lhm;

internal sealed record BoardChipOneCallCheck(string First, int Length, string Outcome, int? Differing);
