/*
 * ChangeIdentity holds the identity of one platform change as a comparable row. SameAs compares
 * fields by content, because the record's built-in equality compares the Fields dictionary by
 * reference. FieldsJson serializes the fields with keys sorted ordinally, so equal fields give
 * identical text, and ParseFields reads that text back. FieldsOf builds the field set, ChangeKind
 * lists the kind strings.
 */
using System.Text.Json;

namespace Lanverel.SensorService.History;

/// <summary>
/// A platform change's identity, the value-comparable row the change history
/// is built on: which kind of change, whose it is, and the field values a
/// milestone is told by. Same kind + subject with equal fields is one
/// milestone.
/// </summary>
internal sealed record ChangeIdentity(string Kind, string Subject, IReadOnlyDictionary<string, string> Fields)
{
    /// <summary>
    /// Kind, subject and every field the same (ordinal), whatever dictionary
    /// instance holds the fields.
    /// </summary>
    public bool SameAs(ChangeIdentity other) =>
        Kind == other.Kind && Subject == other.Subject &&
        Fields.Count == other.Fields.Count &&
        Fields.All(f => other.Fields.TryGetValue(f.Key, out var v) && string.Equals(v, f.Value, StringComparison.Ordinal));

    /// <summary>The sorted fields as the ledger column's JSON, stable byte for byte.</summary>
    public string FieldsJson() => JsonSerializer.Serialize(new SortedDictionary<string, string>(Fields.ToDictionary(f => f.Key, f => f.Value), StringComparer.Ordinal));

    /// <summary>Fields read back off the ledger column's JSON.</summary>
    public static IReadOnlyDictionary<string, string> ParseFields(string json) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();

    /// <summary>
    /// The non-blank fields out of nullable read results, in a stable ordinal
    /// dictionary — a read that did not answer contributes nothing, so a field
    /// the producer could not read never counts as one the platform lacks.
    /// </summary>
    public static IReadOnlyDictionary<string, string> FieldsOf(params (string Key, string? Value)[] values)
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in values)
        {
            // Values are trimmed, and null or blank values are dropped, so "  x " and "x" count as
            // the same field value.
            var trimmed = value?.Trim();
            if (!string.IsNullOrEmpty(trimmed))
            {
                // If a key is repeated, its last non-blank value wins.
                dict[key] = trimmed;
            }
        }
        return dict;
    }
}

/// <summary>Kind strings of the change history.</summary>
internal static class ChangeKind
{
    public const string GpuDriver = "gpuDriver";
    public const string Windows = "windows";
    public const string Bios = "bios";

    /// <summary>
    /// All three kinds, in declaration order.
    /// </summary>
    public static readonly string[] All = [GpuDriver, Windows, Bios];
}
