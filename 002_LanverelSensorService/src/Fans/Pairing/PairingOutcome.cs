using Lanverel.SensorService.Fans.Domain.Pairing;

namespace Lanverel.SensorService.Fans.Pairing;

/// <summary>
/// One output's result once pairing has measured it.
/// </summary>
/// <param name="TachId">The tach that answered, when one did.</param>
/// <param name="BaselineRpm">The level the tach was read at before the change.</param>
/// <param name="RaisedRpm">The level the tach reached after the change.</param>
internal sealed record PairingOutcome(
    string OutputId,
    PairingOutcomeKind Kind,
    string? TachId,
    int? BaselineRpm,
    int? RaisedRpm,
    string Detail);
