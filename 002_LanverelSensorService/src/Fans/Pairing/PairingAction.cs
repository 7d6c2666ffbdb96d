namespace Lanverel.SensorService.Fans.Pairing;

/// <summary>
/// The kinds an action can take: raise the output, or hand it back to the board.
/// </summary>
internal enum PairingActionKind { Raise, HandBack }
