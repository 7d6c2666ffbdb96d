/*
 * Journals identity changes by comparing each class's current read with the store. It also follows
 * the GPU's driver-finish state from recording ticks. Observe runs once per tick and marks the
 * journal held while the GPU reports DriverChanging. When that state lifts, it runs a drivers-only
 * Check and passes the last not-held tick, which lets the store back-date the change. That bound
 * is passed only when observation was continuous: a gap over MaxObserveGapS clears _watched, and
 * only Check sets it again.
 */
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.History;

/// <summary>Watches asset identities and journals the changes, and attributes a GPU outage to a driver install.</summary>
internal sealed class ChangeJournal
{
    /// <summary>The longest the observer may be silent and still watch continuously: the failover detects the collector's
    /// silence within five seconds, so a longer observation gap is a boundary the record marks rather than crosses.</summary>
    internal const long MaxObserveGapS = 30;

    readonly HistoryStore _store;
    readonly IChangeIdentitySource _source;
    readonly ILogger _logger;
    /// <summary>
    /// True while the last observed bundle reported DriverChanging for the GPU.
    /// </summary>
    bool _held;

    // The instant the journal last held continuously, or unknown when that is not proven: a change found at the moment
    // a hold lifts is back-dated to then only when the journal held without interruption up to that moment. Watching
    // starting at the first check proves nothing about before it, so it starts unproven.
    long? _lastObservedUnix;
    /// <summary>
    /// Time of the most recent tick that was not in a driver-finish hold.
    /// </summary>
    long? _lastNotHeldUnix;
    /// <summary>
    /// Set once on entering a hold and passed as lastSeenOld when the hold lifts, or null if
    /// watching was not continuous then.
    /// </summary>
    long? _holdLastSeenOld;
    bool _watched;

    public ChangeJournal(HistoryStore store, IChangeIdentitySource source, ILogger logger)
    {
        _store = store;
        _source = source;
        _logger = logger;
    }

    /// <summary>Compares every class's identities with the stored values once.</summary>
    public void Check(long nowUnix, string how, bool driversOnly = false, long? lastSeenOld = null)
    {
        // A driver finish journals only the driver class, so a change to the Windows build or the BIOS during a hold is
        // not silently baselined against the longer-running check and then attributed to the driver install.
        foreach (var kind in driversOnly ? new[] { ChangeKind.GpuDriver } : ChangeKind.All)
        {
            // Each class has its own try, so one class that throws is logged and skipped while the
            // others are still checked.
            try
            {
                var read = _source.Read(kind);
                if (read.Identities is null)
                {
                    // A failed read is noted with its reason, and the stored identities are left
                    // untouched.
                    _store.NoteIdentityUnread(kind, nowUnix, read.Unread ?? HistoryReasons.RegistryUnreadable);
                    continue;
                }
                var recorded = _store.ApplyIdentityRead(kind, nowUnix, how, read.Identities, lastSeenOld);
                if (recorded > 0)
                    _logger.LogInformation("[changes] {Count} {Kind} change(s) recorded ({How})", recorded, kind, how);
            }
            catch (Exception e)
            {
                _logger.LogInformation("[changes] the {Kind} check failed: {Error}", kind, e.GetType().Name);
            }
        }
        // Set even when every read failed or threw, so a Check restores continuity after an
        // observation gap.
        _watched = true;
        _lastObservedUnix = nowUnix;
    }

    /// <summary>One recording-time observation, after the failover pass: entering a driver-finish failure takes a fresh
    /// registry read, and lifting that failure is one more comparison of the class the changes belong to.</summary>
    public void Observe(BundleResult bundle, long nowUnix)
    {
        // A span longer than the collector's five-second silence detection was time the observer did not watch, so the
        // continuity it backs the change bound with is withdrawn across it.
        if (_lastObservedUnix is { } previous && nowUnix - previous > MaxObserveGapS)
            _watched = false;
        _lastObservedUnix = nowUnix;
        var inFinish = bundle.Gpu?.FailureReason == HistoryReasons.DriverChanging;
        // Taken only on the transition into a hold. For example: not held at 100, held at 105 and
        // 110, lifted at 115 gives lastSeenOld 100. Ticks at 100 and then 140 (a 40 s gap) give
        // null instead.
        if (inFinish && !_held)
            _holdLastSeenOld = _watched ? _lastNotHeldUnix : null;
        // Computed before _held is overwritten, so it is true only on the first tick after a hold.
        var liftedNow = !inFinish && _held;
        _held = inFinish;
        if (!inFinish)
            _lastNotHeldUnix = nowUnix;
        if (liftedNow)
            Check(nowUnix, HistoryReasons.Live, driversOnly: true, lastSeenOld: _holdLastSeenOld);
    }
}
