/*
 * Keeps a process-wide, thread-safe map from a tach's key, its hardware identifier and index, to
 * the reading id it was published under. Note fills it and Of reads it. Entries persist until
 * Clear, so a tach that stops being placed keeps its last id.
 */
using System.Collections.Concurrent;
using LibreHardwareMonitor.Hardware;

namespace Lanverel.SensorService.Fans;

/// <summary>Names each LHM fan tach the way control names its reading, so pairing and control agree on one identity.</summary>
internal static class FanReadingIds
{
    private static readonly ConcurrentDictionary<string, string> s_byTach = new(StringComparer.Ordinal);

    /// <summary>The composite key one reading is filed under.</summary>
    internal static string Key(string hardwareIdentifier, int index) => $"{hardwareIdentifier}/{index}";

    /// <summary>Records the reading id of every fan tach placed; the latest placement of a tach wins.</summary>
    internal static void Note(IEnumerable<(string HardwareIdentifier, SensorType Type, int Index, string Id)> placed)
    {
        foreach (var p in placed)
        {
            // Control and other sensor types are skipped, so only tachs get an id.
            if (p.Type != SensorType.Fan) continue;
            // Overwrites any earlier id for the same key.
            s_byTach[Key(p.HardwareIdentifier, p.Index)] = p.Id;
        }
    }

    /// <summary>The reading id a chip's own tach is published under, or null when none has been recorded.</summary>
    internal static string? Of(string? tachId) => tachId != null && s_byTach.TryGetValue(tachId, out var id) ? id : null;

    /// <summary>Forgets every recorded tach reading id.</summary>
    internal static void Clear() => s_byTach.Clear();
}
