/*
 * Immutable per-slot voltage record, where Value, Candidate and Doubled may be null.
 */
namespace Lanverel.SensorService.Lhm;

internal sealed record BoardChipVoltage(
    int Slot,
    string Register,
    string Raw,
    string Withheld,
    float? Value,
    float? Candidate,
    float? Doubled);
