/*
 * One sentence the service says of itself: its id in the client's catalogue, the English wording,
 * and the values the catalogue fills in. With returns a copy carrying one more value, so a nested
 * sentence is held as a value of the outer one.
 */
namespace Lanverel.SensorService;

internal sealed record Said(string Id, string En)
{
    /// <summary>The sentence's values by name; null until the first With.</summary>
    public IReadOnlyDictionary<string, object>? Values { get; init; }

    /// <summary>A copy of this sentence with the named value added (or replaced).</summary>
    public Said With(string name, object value)
    {
        var values = Values is null
            ? new Dictionary<string, object>(StringComparer.Ordinal)
            : new Dictionary<string, object>(Values, StringComparer.Ordinal);
        values[name] = value;
        return this with { Values = values };
    }
}
