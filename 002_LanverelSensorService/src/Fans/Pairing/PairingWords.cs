/*
 * Holds a sentence's id, English text and integer values, built from a Said. Equality goes by
 * value and ignores which dictionary instance holds the numbers. Empty values become null, and
 * Equals counts null as zero, so the two compare equal.
 */
using System.Globalization;

namespace Lanverel.SensorService.Fans.Pairing;

/// <summary>
/// One sentence the pairing says of itself, for the service to say it at print: the
/// English wording, its id for the machine's language, and the numbers it carried.
/// </summary>
internal sealed record PairingWords(string Id, string En)
{
    /// <summary>The sentence's numbers, as the catalogue keeps them.</summary>
    public Dictionary<string, int>? Values { get; init; }

    /// <summary>The pairing's own sentence, for the report to print for it.</summary>
    public static PairingWords Of(Said said) => new(said.Id, said.En)
    {
        Values = said.Values is { Count: > 0 } values
            ? values.ToDictionary(kv => kv.Key, kv => Convert.ToInt32(kv.Value, CultureInfo.InvariantCulture), StringComparer.Ordinal)
            : null,
    };

    /// <summary>Equal by wording and numbers, whatever dictionary holds them.</summary>
    public bool Equals(PairingWords? other) =>
        other is not null
        && Id == other.Id
        && En == other.En
        && (Values?.Count ?? 0) == (other.Values?.Count ?? 0)
        && (Values is null || Values.All(kv => other.Values!.TryGetValue(kv.Key, out var value) && value == kv.Value));

    /// <summary>
    /// Hashing only Id and En stays consistent with Equals, since equal records always share both,
    /// and it avoids hashing the dictionary.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, En);
}
