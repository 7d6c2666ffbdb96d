namespace Lanverel.SensorService.Fans.Pairing;

/// <summary>
/// The previous pairing, retained one generation when a new one is learned, and only when the old one
/// can actually be read — `VERIFY` reads it back through the decryption step, and an undecodable blob
/// is a lost history, not an empty one.
///
/// One generation by design: comparing pairings to each other ("Current schema") is deliberately
/// out of scope. And it is not a fallback and is never used for work.
/// </summary>
internal sealed record FanPairingReplaced
{
    /// <summary>
    /// Only the result is retained. The replaced pairing's machine identity and stop floors are not
    /// carried.
    /// </summary>
    public FanPairingResult? Result { get; init; }
}
