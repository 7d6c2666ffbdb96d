/*
 * Decides how long the named-pipe accept loop waits after each failure and whether that failure
 * should be logged. Failed doubles the wait from one second up to a one-minute cap and keeps, per
 * cause, a count and the time it was last reported, so a repeating failure is logged once and then
 * only in hourly summaries. Accepted ends the run, returning how many failures it held and how
 * long it lasted, and clears all per-cause state. The static helpers turn an exception into a
 * cause key and a readable sentence, and list other running service processes for the
 * access-denied message.
 */
using System.Diagnostics;

namespace Lanverel.SensorService;

/// <summary>The result of recording one accept failure: the delay about to be served and whether it is worth reporting.</summary>
internal readonly record struct AcceptFailure(
    TimeSpan Delay,
    AcceptFailureReport Report,
    string Cause,
    long CauseCount,
    long FailuresInRun);

/// <summary>
/// Tracks a run of consecutive failures accepting the named pipe.
/// </summary>
/// <remarks>
/// A hijacked pipe name makes every accept fail immediately and deterministically. Left unguarded
/// that spins a core and writes one error per iteration, so the wait doubles on every
/// failure (capped at a minute), a successful accept clears the run, and a failure is reported on
/// the run's first occurrence, on the hourly summary, and when a new cause appears. Not thread-safe — the accept loop is its only caller.
/// </remarks>
internal sealed class PipeAcceptBackoff
{
    internal static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(1);
    internal static readonly TimeSpan MaxDelay = TimeSpan.FromMinutes(1);
    internal static readonly TimeSpan SummaryEvery = TimeSpan.FromHours(1);

    private readonly TimeProvider _clock;
    /// <summary>
    /// Keyed by cause string; LastSummaryAt holds the timestamp of the last First or Summary report
    /// for that cause. Entries are dropped only by Accepted.
    /// </summary>
    private readonly Dictionary<string, (long Count, long LastSummaryAt)> _causes = new();
    private long _failuresInRun;
    /// <summary>
    /// Meaningful only while _failuresInRun is above zero; Accepted checks this before using it.
    /// </summary>
    private long _runStarted;
    private TimeSpan _delay = TimeSpan.Zero;

    /// <summary>
    /// A supplied TimeProvider supplies every timestamp and elapsed time; null falls back to the
    /// system clock.
    /// </summary>
    public PipeAcceptBackoff(TimeProvider? clock = null) => _clock = clock ?? TimeProvider.System;

    /// <summary>The wait the loop should have served before its next accept; <see cref="TimeSpan.Zero"/> when not backing off.</summary>
    public TimeSpan CurrentDelay => _delay;

    /// <summary>Consecutive failures since the last successful accept.</summary>
    public long FailuresInRun => _failuresInRun;

    /// <summary>
    /// Records a failure and returns the delay to serve.
    /// </summary>
    /// <remarks>
    /// The report is per cause: the first occurrence, the hourly summary, or when this cause has
    /// not been seen since the last run. A failure that repeats under one cause stays quiet rather
    /// than risk a log entry per blocked accept.
    /// </remarks>
    public AcceptFailure Failed(string cause)
    {
        var now = _clock.GetTimestamp();
        // The run start is taken only on the run's first failure, so Accepted measures from that
        // failure to the successful accept.
        if (_failuresInRun == 0)
            _runStarted = now;
        _failuresInRun++;
        // Successive failures give 1, 2, 4, 8, 16 and 32 seconds, then 64 is capped to 60 and
        // every later failure waits 60. Because of the cap, doubling the ticks cannot overflow.
        _delay = _delay == TimeSpan.Zero
            ? FirstDelay
            : TimeSpan.FromTicks(Math.Min(_delay.Ticks * 2, MaxDelay.Ticks));

        AcceptFailureReport report;
        long count;
        if (_causes.TryGetValue(cause, out var seen))
        {
            count = seen.Count + 1;
            // For example, a cause first reported at 10:00 stays Quiet on every retry until a
            // failure at or after 11:00, which reports Summary and restarts the hour from then.
            var summaryDue = _clock.GetElapsedTime(seen.LastSummaryAt, now) >= SummaryEvery;
            report = summaryDue ? AcceptFailureReport.Summary : AcceptFailureReport.Quiet;
            // Only a summary resets the throttle; a failure already under a cause stays quiet
            // until reported again, rather than logging once per retry.
            _causes[cause] = (count, summaryDue ? now : seen.LastSummaryAt);
        }
        else
        {
            // A cause not seen in this run, including one seen before the last successful accept,
            // reports First.
            count = 1;
            report = AcceptFailureReport.First;
            _causes[cause] = (count, now);
        }

        return new AcceptFailure(_delay, report, cause, count, _failuresInRun);
    }

    /// <summary>Clears the run after a successful accept.</summary>
    public (long FailuresInRun, TimeSpan Elapsed) Accepted()
    {
        var failuresInRun = _failuresInRun;
        // With no failures there is no run, so zero is returned instead of reading a stale
        // _runStarted.
        var elapsed = failuresInRun == 0 ? TimeSpan.Zero : _clock.GetElapsedTime(_runStarted);
        _failuresInRun = 0;
        _delay = TimeSpan.Zero;
        // Clearing the causes makes every cause in the next run report First again.
        _causes.Clear();
        return (failuresInRun, elapsed);
    }

    /// <summary>
    /// Turns a pipe accept or connect failure into the distinct cause a <see cref="PipeAcceptBackoff"/>
    /// run is tracked under, and a sentence that says what the failure means rather than printing a
    /// type name.
    /// </summary>
    /// <remarks>
    /// Access denied names another process holding the pipe; an <c>IOException</c> carries the Win32
    /// reason. A failure other than either falls back to the exception type and message, so the cause
    /// stays distinct and the new-cause re-report still fires.
    /// </remarks>
    internal static (string Cause, string Diagnostic) Describe(Exception ex, string pipeName) =>
        ex switch
        {
            UnauthorizedAccessException =>
                ("access-denied",
                    $"the pipe \\\\.\\pipe\\{pipeName} could not be opened: access denied; another process may hold the name"),
            IOException io =>
                ($"io-{io.HResult:X8}",
                    $"the pipe \\\\.\\pipe\\{pipeName} could not be opened or did not connect: {io.Message}"),
            _ => (ex.GetType().FullName ?? ex.GetType().Name,
                $"the pipe accept loop failed: {ex.GetType().Name}: {ex.Message}"),
        };

    /// <summary>
    /// The other Lanverel.SensorService processes currently running, as a clause for the access-denied
    /// diagnostic — the holder the pipe name was hijacked by.
    /// </summary>
    internal static string OtherHolders()
    {
        try
        {
            var self = Environment.ProcessId;
            var others = new List<int>();
            // Matches processes by name, so this service's own process is returned too.
            foreach (var candidate in Process.GetProcessesByName("Lanverel.SensorService"))
            {
                // Each Process object is disposed whether or not it is kept; only its Id survives.
                using (candidate)
                {
                    // The current process is left out by comparing process ids.
                    if (candidate.Id != self)
                        others.Add(candidate.Id);
                }
            }

            return others.Count == 0
                ? "no other Lanverel.SensorService process is running"
                : "another Lanverel.SensorService process is running (pid " + string.Join(", ", others) + ")";
        }
        catch (Exception ex)
        {
            // Any failure while listing processes becomes a clause naming only the exception type,
            // so building the diagnostic never throws.
            return $"the running processes could not be listed ({ex.GetType().Name})";
        }
    }
}
