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

    /// <summary>The longest a driver change holds the GPU before it is reopened with what is present.</summary>
    public static readonly TimeSpan MaxDriverChangeHold = TimeSpan.FromMinutes(5);

    /// <summary>How long after the last driver-change or adapter event the driver counts as settled.</summary>
    public static readonly TimeSpan DriverSettle = TimeSpan.FromSeconds(10);

    /// <summary>How long after a rebuild or reopen the vendor libraries are left alone.</summary>
    public static readonly TimeSpan VendorQuietAfter = TimeSpan.FromSeconds(10);

    public const string DriverChangingReason = "driver_changing";

    /// <summary>Monotonic milliseconds for the driver-change hold and the vendor quiet time.</summary>
    private readonly Func<long> _clockMs;
    private readonly GpuResetSeen? _seen;
    /// <summary>The reset moment already counted by an earlier run, from the GpuResetSeen record.</summary>
    private readonly DateTime? _takenUpTo;
    private bool _changing;
    private string? _changeAdapter;
    private long _changeStartedMs;
    private long _lastChangeEventMs;
    private bool _adapterEventSinceChange;
    private bool _gpuClosed;
    private long? _reopenedMs;
    private string? _lastSignature;

    public GpuResetGuard(
        Func<StabilityReport> read,
        ILogger? logger = null,
        Func<DateTime>? utcNow = null,
        Func<long>? clockMs = null,
        GpuResetSeen? seen = null)
    {
        _read = read;
        _logger = logger;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _clockMs = clockMs ?? (() => Environment.TickCount64);
        _seen = seen;
        _takenUpTo = seen?.Load();
    }

    /// <summary>True from the start of a display-driver change until the GPU is reopened.</summary>
    public bool DriverChanging
    {
        get { lock (_lock) return _changing; }
    }

    /// <summary>True while a driver change is under way and the GPU has not been closed for it.</summary>
    public bool NeedsGpuClose
    {
        get { lock (_lock) return _changing && !_gpuClosed; }
    }

    /// <summary>The fast lane reads the GPU only while no driver change holds it.</summary>
    public bool FastLaneMayReadGpu
    {
        get { lock (_lock) return !_changing; }
    }

    /// <summary>
    /// A display driver is about to change. True only for the call that starts the pause; a
    /// later call during the same change only restarts the settle time.
    /// </summary>
    public bool BeginDriverChange(string? adapter)
    {
        lock (_lock)
        {
            _lastChangeEventMs = _clockMs();
            if (_changing) return false;
            _changing = true;
            _changeAdapter = adapter;
            _changeStartedMs = _lastChangeEventMs;
            _adapterEventSinceChange = false;
            _gpuClosed = false;
            return true;
        }
    }

    /// <summary>The GPU was closed before the driver stopped.</summary>
    public void MarkGpuClosed()
    {
        lock (_lock) _gpuClosed = true;
    }

    /// <summary>An adapter arrived or a removal was called off: during a change, the driver is
    /// coming back.</summary>
    public void NoteAdapterEvent()
    {
        lock (_lock)
        {
            if (!_changing) return;
            _adapterEventSinceChange = true;
            _lastChangeEventMs = _clockMs();
        }
    }

    /// <summary>
    /// The installed drivers' signature, polled. True when it differs from the last known one; an
    /// unreadable (null) signature and the first one read change nothing.
    /// </summary>
    public bool NoteDriverSignature(string? signature)
    {
        if (signature is null) return false;
        lock (_lock)
        {
            var changed = _lastSignature is not null && _lastSignature != signature;
            _lastSignature = signature;
            return changed;
        }
    }

    /// <summary>
    /// The pass's GPU plan. During a driver change the GPU is held until the driver has settled
    /// and its adapter is present again (or an adapter arrived), or until MaxDriverChangeHold;
    /// then it is reopened, and resets the change caused are taken up without a rebuild.
    /// Otherwise a new reset asks for a rebuild, and that pass holds the GPU under the reset
    /// reason. Vendor libraries stay quiet for VendorQuietAfter after a rebuild or reopen.
    /// </summary>
    public GpuPassPlan PlanPass(Func<string, bool> isPresent)
    {
        bool changing;
        string? adapter;
        lock (_lock)
        {
            changing = _changing;
            adapter = _changeAdapter;
        }
        // Asked outside the lock: the adapter list is a Configuration Manager call.
        var present = changing && adapter is not null && isPresent(adapter);
        long now = _clockMs();
        if (changing)
        {
            bool closed, timedOut;
            lock (_lock)
            {
                timedOut = now - _changeStartedMs >= (long)MaxDriverChangeHold.TotalMilliseconds;
                var settled = now - _lastChangeEventMs >= (long)DriverSettle.TotalMilliseconds;
                var back = settled && (adapter is null || present || _adapterEventSinceChange);
                if (!back && !timedOut)
                    return new GpuPassPlan(false, false, false, false, _latest?.LastIncidentUtc, DriverChangingReason, true);
                closed = _gpuClosed;
                _changing = false;
                _changeAdapter = null;
                _gpuClosed = false;
                _reopenedMs = now;
            }
            // A reset the change itself caused is explained by it: taken up, no rebuild.
            TryTakeRebuild(out _, out var last);
            return new GpuPassPlan(true, closed, timedOut, false, last, null, true);
        }

        var rebuild = TryTakeRebuild(out var reason, out var lastIncident);
        bool quiet;
        lock (_lock)
        {
            if (rebuild) _reopenedMs = now;
            quiet = _reopenedMs is { } at && now - at < (long)VendorQuietAfter.TotalMilliseconds;
        }
        return new GpuPassPlan(false, false, false, rebuild, lastIncident, rebuild ? reason : null, quiet);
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
            if (_lastRefreshTicks != long.MinValue && now - _lastRefreshTicks < (long)RefreshCooldown.TotalMilliseconds) return;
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
                // way it becomes the baseline. One an earlier run already counted is not fresh.
                bool fresh = incident >= _utcNow() - RecentResetWindow && !(incident <= _takenUpTo);
                _baselined = true;
                _baselineIncidentUtc = incident;
                _seen?.Save(incident.Value);
                return fresh;
            }
            // The comparison is strict, so reading the same incident again asks for nothing.
            // Because an incident's time is its last merged event, a new event in the same cluster
            // also advances it.
            if (incident > (_baselineIncidentUtc ?? DateTime.MinValue))
            {
                _baselineIncidentUtc = incident;
                _seen?.Save(incident.Value);
                return true;
            }
            return false;
        }
    }
}
