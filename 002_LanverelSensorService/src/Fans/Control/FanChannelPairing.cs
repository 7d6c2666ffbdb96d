namespace Lanverel.SensorService.Fans.Control;

using Lanverel.SensorService.Fans.Pairing;

/// <summary>
/// A measured channel↔device answer: which header an attached device is plugged into.
/// </summary>
internal sealed record FanChannelPairing(
    string Outcome,
    string TachId,
    int? BaselineRpm,
    int? RaisedRpm,
    string Detail,
    string DeviceClassFrom,
    string PumpHint,
    DateTime? KeptFromUtc = null,
    string? KeptBecause = null,
    DateTime? AnswerKeptFromUtc = null,
    PairingWords? DetailSay = null);
