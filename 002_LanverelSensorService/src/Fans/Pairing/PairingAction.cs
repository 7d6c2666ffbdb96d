namespace Lanverel.SensorService.Fans.Pairing;

/// <summary>
/// The kinds an action can take.
/// </summary>
internal enum PairingActionKind { Raise, RaiseNear, Lower, Fall, Recover, HandBack }
