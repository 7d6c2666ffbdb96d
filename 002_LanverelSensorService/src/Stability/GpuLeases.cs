/*
 * Keeps named holds with deadlines on a millisecond clock, plus a list of standing providers, all
 * under one lock. Take, Holds and AnyActive purge expired holds before answering, so a deadline
 * takes effect when it is next read rather than through a timer. AnyActive is true while any
 * unexpired hold remains. Otherwise it asks each standing provider in turn, calling them outside
 * the lock.
 */
namespace Lanverel.SensorService.Stability;

/// <summary>
/// Named holds taken by callers while a driver change is in flight. Every hold carries a
/// deadline, renewed only by the holder taking it again, so a caller that announces a change
/// and dies stops counting once its deadline has passed. There is no grace period after a
/// release.
/// </summary>
internal sealed class GpuLeases
{
    /// <summary>How long a hold lasts unless its holder takes it again.</summary>
    public static readonly TimeSpan Ttl = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The most holders the table keeps at once, and the longest name a holder may have.
    /// </summary>
    public const int MaxHolders = 32;
    public const int MaxHolderLength = 64;

    private readonly Func<long> _clockMs;
    private readonly object _lock = new();
    private readonly Dictionary<string, long> _expiry = new(StringComparer.Ordinal);
    /// <summary>
    /// Providers are only ever added, never removed.
    /// </summary>
    private readonly List<Func<bool>> _standing = [];

    /// <param name="clockMs">Milliseconds on a clock that never goes backwards.</param>
    public GpuLeases(Func<long>? clockMs = null) => _clockMs = clockMs ?? (() => Environment.TickCount64);

    /// <summary>One clean line: no controls, and no holder longer than the limit.</summary>
    public static bool IsValidHolder(string? holder) =>
        !string.IsNullOrEmpty(holder) && holder.Length <= MaxHolderLength && holder.All(c => !char.IsControl(c));

    /// <summary>
    /// Takes the hold, extends it if this holder is already announced, and refuses when a new
    /// name would push the table past its size.
    /// </summary>
    public bool Take(string holder)
    {
        lock (_lock)
        {
            var now = _clockMs();
            Purge(now);
            // A known holder can always renew, even at the limit. A new name is refused only when
            // 32 holds are still live after the purge.
            if (!_expiry.ContainsKey(holder) && _expiry.Count >= MaxHolders) return false;
            // Taken at now=1000, the hold expires at 16000. Holds at 15999 is true; at 16000 the
            // purge drops it.
            _expiry[holder] = now + (long)Ttl.TotalMilliseconds;
            return true;
        }
    }

    /// <summary>
    /// Its own holds and nothing else: removing one that is not there is a no-op and never an
    /// error.
    /// </summary>
    public void Release(string holder)
    {
        lock (_lock) _expiry.Remove(holder);
    }

    public bool Holds(string holder)
    {
        lock (_lock)
        {
            Purge(_clockMs());
            return _expiry.ContainsKey(holder);
        }
    }

    /// <summary>
    /// Something outside the hold table that is itself the evidence of a change in flight,
    /// wired from whoever owns the call that produces it.
    /// </summary>
    public void AddStanding(Func<bool> active)
    {
        lock (_lock) _standing.Add(active);
    }

    /// <summary>
    /// A lease past its deadline stops counting the moment it is read. A provider that throws
    /// counts as not active.
    /// </summary>
    public bool AnyActive
    {
        get
        {
            Func<bool>[] standing;
            lock (_lock)
            {
                Purge(_clockMs());
                if (_expiry.Count > 0) return true;
                // Copied so providers run outside the lock and can call back into this class
                // without blocking on it.
                standing = [.. _standing];
            }
            foreach (var provider in standing)
            {
                try { if (provider()) return true; }
                catch { /* not active */ }
            }
            return false;
        }
    }

    // ========================================================================= INTERNALS

    /// <summary>Drops every hold whose deadline is at or before <paramref name="now"/>.</summary>
    private void Purge(long now)
    {
        // No list is allocated when nothing has expired.
        List<string>? dead = null;
        foreach (var (holder, expiry) in _expiry)
        {
            if (expiry <= now) (dead ??= []).Add(holder);
        }
        if (dead is null) return;
        foreach (var holder in dead) _expiry.Remove(holder);
    }
}
