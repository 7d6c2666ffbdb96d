namespace Lanverel.SensorService.Fans.Pairing;

/// <summary>How one output's sweep ended; PairingOutcomeToken gives each its stored token.</summary>
internal enum PairingOutcomeKind
{
    Paired,
    NoFanAnswered,
    AlreadyNearFull,
    Unclear,
    BoardTookBack,
    NoFanFound,
}
