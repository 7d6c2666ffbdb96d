/*
 * Holds one output's pairing result as an immutable record. PairingMarks copies it with
 * with-expressions, replacing the class and timing fields and keeping the rest. In the shown code
 * DeviceClass holds "fan" or "pump", and the empty Outcome default is not one of the tokens.
 */
namespace Lanverel.SensorService.Fans.Pairing;

/// <summary>
/// What one fan's try ended with, before anything knows the web's colour or its wording:
/// the <see cref="Outcome"/> is the state, the <see cref="Detail"/> what a person who
/// can't see it reads.
/// </summary>
internal sealed record FanPairingOutput
{
    /// <summary>
    /// OutputId is the key PairingMarks matches outcomes, marks and answers on, compared ordinally.
    /// </summary>
    public string OutputId { get; init; } = "";

    /// <summary>One of <see cref="PairingOutcomeToken"/>.</summary>
    public string Outcome { get; init; } = "";

    /// <summary>
    /// A paired outcome that shares its TachId with a carried pump is turned Unclear; a null tach
    /// never matches a pump.
    /// </summary>
    public string? TachId { get; init; }

    /// <summary>
    /// BaselineRpm and RaisedRpm feed PumpSignature.Looks when kept fan answers are restored.
    /// </summary>
    public int? BaselineRpm { get; init; }

    public int? RaisedRpm { get; init; }

    /// <summary>What a person reads, in English, as said — never rebuilt from the token.</summary>
    public string Detail { get; init; } = "";

    /// <summary>The sentence behind <see cref="Detail"/>, with its id and numbers.</summary>
    public PairingWords? DetailSay { get; init; }

    /// <summary>What this output drives — a fan or a pump. Null when it isn't classified.</summary>
    public string? DeviceClass { get; init; }

    /// <summary>Where <see cref="DeviceClass"/> came from.</summary>
    public string? DeviceClassFrom { get; init; }

    /// <summary>When the machine first said so — null on one not seen yet.</summary>
    public DateTime? KeptFromUtc { get; init; }

    /// <summary>The word for the kept classification, when it still needs one said.</summary>
    public string? KeptBecause { get; init; }

    /// <summary>What a person reads with <see cref="KeptBecause"/>.</summary>
    public string? KeptDetail { get; init; }

    /// <summary>
    /// When the classification under a paired output was made — a fan being fixed taken at
    /// its answer, so the answer is part of what the pairing was. Null while the
    /// classification is the machine's own answer.
    /// </summary>
    public DateTime? AnswerKeptFromUtc { get; init; }
}
