using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Stability;

/// <summary>
/// Decides when the hardware-monitor instance must be rebuilt after a GPU driver reset.
/// It holds the latest report from the reset reader. The first check sets a baseline
/// from the most recent incident. Every later advance of LastIncidentUtc past that
/// baseline asks for exactly one rebuild.
/// </summary>
internal sealed class GpuResetGuard
{
    /// <summary>How recent the baseline incident must be at the first check to count
    /// as a reset still in progress.</summary>
    public static readonly TimeSpan RecentResetWindow = TimeSpan.FromMinutes(5);

    /// <summary>Minimum interval between background refreshes.</summary>
    public static readonly TimeSpan RefreshCooldown = TimeSpan.FromSeconds(20);

    public const string HoldReason = "driver_reset";

    private readonly Func<StabilityReport> _read;
    private readonly ILogger? _logger;
    /// <summary>
    /// Only the baseline freshness check uses this clock. The refresh cooldown runs on
    /// Environment.TickCount64, so a fake clock does not move it.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    private readonly object _lock = new();
    private StabilityReport? _latest;
    private long _lastRefreshTicks = long.MinValue;
    private int _refreshInFlight;   // interlocked reentrancy guard
    private bool _baselined;
    private DateTime? _baselineIncidentUtc;

    public GpuResetGuard(
        Func<StabilityReport> read,
        ILogger? logger = null,
        Func<DateTime>? utcNow = null)
    {
        _read = read;
        _logger = logger;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>Synchronous read. A freshly started process can use it to know about
    /// a pending reset before its first measurement frame.</summary>
    public void RefreshNow()
    {
        StabilityReport r;
        // The read runs outside the lock, so a slow event-log query does not block TryTakeRebuild.
        // If it throws, the previous report stays in place.
        try { r = _read(); }
        catch (Exception ex) { _logger?.LogDebug(ex, "gpu-reset-guard: reset read threw"); return; }

        lock (_lock)
        {
            _latest = r;
            _lastRefreshTicks = Environment.TickCount64;
        }
    }

    /// <summary>Background refresh, throttled by RefreshCooldown and single-flight.
    /// It never blocks the caller, and a slow event-log query cannot pile up parallel
    /// readers.</summary>
    public void RefreshInBackgroundIfDue()
    {
        lock (_lock)
        {
            long now = Environment.TickCount64;
            if (now - _lastRefreshTicks < (long)RefreshCooldown.TotalMilliseconds) return;
            if (Interlocked.CompareExchange(ref _refreshInFlight, 1, 0) != 0) return;
            // The cooldown counts from when the refresh is claimed. RefreshNow later overwrites
            // this with the time the read completed.
            _lastRefreshTicks = now;   // claim inside the lock
        }
        _ = Task.Run(() =>
        {
            // The flag is cleared in finally, so a failed read cannot leave refreshes locked out
            // for good.
            try { RefreshNow(); }
            finally { Interlocked.Exchange(ref _refreshInFlight, 0); }
        });
    }

    /// <summary>
    /// The first call with a known incident sets the baseline. It returns true only if
    /// that incident is within RecentResetWindow. Later calls return true once for each
    /// advance of LastIncidentUtc past the baseline. The timestamp of the latest incident
    /// is always passed out.</summary>
    public bool TryTakeRebuild(out string reason, out DateTime? lastIncidentUtc)
    {
        reason = HoldReason;
        lock (_lock)
        {
            DateTime? incident = _latest?.LastIncidentUtc;
            lastIncidentUtc = incident;
            // An unavailable report or one with no incidents never sets the baseline and never
            // asks for a rebuild.
            if (incident is null) return false;

            if (!_baselined)
            {
                // Example: at 12:00, an incident at 11:57 is fresh and one at 11:50 is not. Either
                // way it becomes the baseline.
                bool fresh = incident >= _utcNow() - RecentResetWindow;
                _baselined = true;
                _baselineIncidentUtc = incident;
                return fresh;
            }
            // The comparison is strict, so reading the same incident again asks for nothing.
            // Because an incident's time is its last merged event, a new event in the same cluster
            // also advances it.
            if (incident > (_baselineIncidentUtc ?? DateTime.MinValue))
            {
                _baselineIncidentUtc = incident;
                return true;
            }
            return false;
        }
    }
}
