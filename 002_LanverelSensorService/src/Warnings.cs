/*
 * Gates that let a repeated problem log loudly once and quietly afterwards: FirstWarning for a
 * single kind, FirstWarningByKey per string key.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService;

// gives Warning for the first occurrence of its kind and Debug for every later one. Thread-safe.
internal sealed class FirstWarning
{
    /// <summary>
    /// Starts at 0; Interlocked.Exchange sets 1 and returns the old value, so exactly one caller
    /// ever sees 0.
    /// </summary>
    private int _seen;

    public LogLevel Next() =>
        Interlocked.Exchange(ref _seen, 1) == 0 ? LogLevel.Warning : LogLevel.Debug;
}

// gives Warning for the first occurrence of each distinct key and Debug for every later one
// under the same key. Thread-safe.
internal sealed class FirstWarningByKey
{
    /// <summary>
    /// Only the keys matter; TryAdd succeeds once per key, and ordinal comparison treats keys
    /// differing only in case as distinct.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _seen = new(StringComparer.Ordinal);

    public LogLevel Next(string key) =>
        _seen.TryAdd(key, 0) ? LogLevel.Warning : LogLevel.Debug;
}
