/*
 * Maps each PairingOutcomeKind to the fixed string token stored in the JSON, and lists every token
 * as an ordinal set.
 */
namespace Lanverel.SensorService.Fans.Pairing;

/// <summary>
/// The machine half's pairing outcomes, as the tokens the JSON carries — the state, never
/// the sentence.
/// </summary>
internal static class PairingOutcomeToken
{
    /// <summary>
    /// These strings are what the JSON carries, so changing one breaks stored reports; All compares
    /// them ordinally, so case matters.
    /// </summary>
    public const string Paired = "paired";
    public const string NoFanAnswered = "no_fan_answered";
    public const string AlreadyNearFull = "already_near_full";
    public const string Unclear = "unclear";
    public const string BoardTookBack = "board_took_back";
    public const string NoFanFound = "no_fan_found";

    /// <summary>
    /// An enum value outside the six named kinds, such as a cast integer, throws instead of
    /// producing a token.
    /// </summary>
    public static string Of(PairingOutcomeKind kind) => kind switch
    {
        PairingOutcomeKind.Paired => Paired,
        PairingOutcomeKind.NoFanAnswered => NoFanAnswered,
        PairingOutcomeKind.AlreadyNearFull => AlreadyNearFull,
        PairingOutcomeKind.Unclear => Unclear,
        PairingOutcomeKind.BoardTookBack => BoardTookBack,
        PairingOutcomeKind.NoFanFound => NoFanFound,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    /// <summary>Every outcome token.</summary>
    public static readonly IReadOnlySet<string> All =
        new HashSet<string>(StringComparer.Ordinal) { Paired, NoFanAnswered, AlreadyNearFull, Unclear, BoardTookBack, NoFanFound };
}
