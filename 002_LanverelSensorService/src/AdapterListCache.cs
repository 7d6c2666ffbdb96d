namespace Lanverel.SensorService;

/// <summary>
/// Keeps the last display adapter list so the WMI query runs at most once a cache lifetime. The
/// first call, and any call while no list is held, enumerates on the caller's thread; a list past
/// its lifetime is handed back as it is while a refresh runs outside the caller. An empty or
/// throwing enumeration counts as a failure, which is retried once the retry delay has passed. A
/// refresh that has not finished within the sync refresh interval counts as lost, so the next
/// stale call may start another.
/// </summary>
internal sealed class AdapterListCache
{
    private readonly Func<List<AdapterDescriptor>> _enumerate;
    private readonly Func<long> _now;
    private readonly long _lifetimeMs;
    private readonly long _retryMs;
    private readonly Func<Action, Task> _runOutside;
    private readonly long _syncRefreshMs;
    private readonly object _gate = new();

    private List<AdapterDescriptor>? _list;
    private long _listStamp;
    private long? _failedAt;
    private long _refreshStartedAt;
    private bool _refreshing;

    public AdapterListCache(
        Func<List<AdapterDescriptor>> enumerate,
        Func<long> nowMilliseconds,
        long cacheLifetimeMilliseconds,
        long retryAfterFailureMilliseconds,
        Func<Action, Task> runOutside,
        long syncRefreshIntervalMilliseconds)
    {
        _enumerate = enumerate;
        _now = nowMilliseconds;
        _lifetimeMs = cacheLifetimeMilliseconds;
        _retryMs = retryAfterFailureMilliseconds;
        _runOutside = runOutside;
        _syncRefreshMs = syncRefreshIntervalMilliseconds;
    }

    /// <summary>A copy of the held list, enumerating or refreshing as described above.</summary>
    public List<AdapterDescriptor> Get()
    {
        var now = _now();
        lock (_gate)
        {
            if (_list is not null)
            {
                if (now - _listStamp >= _lifetimeMs && CanStart(now))
                {
                    _refreshing = true;
                    _refreshStartedAt = now;
                    _ = _runOutside(Refresh);
                }
                return new List<AdapterDescriptor>(_list);
            }
            if (now - _failedAt < _retryMs) return [];
        }
        Refresh();
        lock (_gate) return _list is null ? [] : new List<AdapterDescriptor>(_list);
    }

    private bool CanStart(long now) =>
        (!_refreshing || now - _refreshStartedAt >= _syncRefreshMs) && !(now - _failedAt < _retryMs);

    private void Refresh()
    {
        List<AdapterDescriptor>? fresh = null;
        try { fresh = _enumerate(); }
        catch (Exception) { fresh = null; }
        var now = _now();
        lock (_gate)
        {
            _refreshing = false;
            if (fresh is { Count: > 0 })
            {
                _list = fresh;
                _listStamp = now;
            }
            else
            {
                _failedAt = now;
            }
        }
    }
}
