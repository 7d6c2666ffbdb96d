/*
 * Tells a sleep from the gap between two ticks. Two clocks are read together: one that counts
 * through a sleep and one that stops while the machine sleeps, both in milliseconds. When the
 * first moves further than the second between two ticks, the machine slept in between.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Lanverel.SensorService.Diagnostics;

internal sealed class ResumeDetector
{
    /// <summary>The clocks must part by at least this much for a gap to count as a sleep.</summary>
    internal const long SleepGapMs = 5000;

    private long? _lastTickMs;
    private long? _lastQpcMs;

    /// <summary>
    /// The sleep seen by the last Observe, as its start and end on the first clock; null when the
    /// last tick saw none.
    /// </summary>
    public (long, long)? SleepThisTick { get; private set; }

    /// <summary>
    /// TickMs counts through a sleep; QpcTicks, in milliseconds, stops while the machine sleeps.
    /// </summary>
    public static (long TickMs, long QpcTicks) ReadSystemClocks()
    {
        var qpcMs = Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
        if (OperatingSystem.IsWindows()) return (Environment.TickCount64, qpcMs);
        // CLOCK_BOOTTIME counts through a suspend; the stopwatch's monotonic clock does not.
        return clock_gettime(7, out var ts) == 0
            ? (ts.Seconds * 1000 + ts.Nanoseconds / 1_000_000, qpcMs)
            : (Environment.TickCount64, qpcMs);
    }

    /// <summary>True when the machine slept between the last tick and this one.</summary>
    public bool Observe(long tickMs, long qpcMs)
    {
        SleepThisTick = null;
        var slept = false;
        if (_lastTickMs is { } lastTick && _lastQpcMs is { } lastQpc)
        {
            var gap = (tickMs - lastTick) - (qpcMs - lastQpc);
            if (gap >= SleepGapMs)
            {
                slept = true;
                // The sleep ends at this tick and began as long before as the clocks parted.
                SleepThisTick = (tickMs - gap, tickMs);
            }
        }
        _lastTickMs = tickMs;
        _lastQpcMs = qpcMs;
        return slept;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TimeSpec
    {
        public long Seconds;
        public long Nanoseconds;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int clock_gettime(int clockId, out TimeSpec ts);
}

/// <summary>
/// A monotonic clock as DateTime, so the runs' windows are measured in an interval clock that a
/// wall-clock change does not stretch.
/// </summary>
internal static class IntervalClock
{
    public static DateTime At(long ms) => DateTime.MinValue.AddMilliseconds(Math.Max(0, ms));
}

/// <summary>
/// Gathers the sleeps the machine announced or the tick clocks showed, so a run that ended for a
/// reason a sleep can cause is named as the sleep.
/// </summary>
internal sealed class SleepAttribution
{
    /// <summary>How close to a run a sleep may end and still be taken to have caused its end.</summary>
    internal const long SlackMs = 10_000;

    private readonly object _lock = new();
    private readonly List<(long Start, long End)> _sleeps = new();
    private long? _suspendedAt;

    /// <summary>The time-based reasons a sleep causes: a window that stopped polling, readings gone quiet.</summary>
    public static bool SleepCanCause(string reason) =>
        reason is "window_gone" or "temperatures_quiet";

    public void NoteSuspend(long nowMs)
    {
        lock (_lock)
        {
            _suspendedAt = nowMs;
            // A suspend not yet resumed counts as a sleep up to now.
            _sleeps.Add((nowMs, long.MaxValue));
            Trim();
        }
    }

    public void NoteResume(long nowMs)
    {
        lock (_lock)
        {
            var start = _suspendedAt ?? nowMs;
            _sleeps.RemoveAll(s => s.End == long.MaxValue);
            _sleeps.Add((start, nowMs));
            _suspendedAt = null;
            Trim();
        }
    }

    public void NoteSleep(long startMs, long endMs)
    {
        lock (_lock)
        {
            _sleeps.Add((startMs, endMs));
            Trim();
        }
    }

    /// <summary>
    /// True when the reason is one a sleep can cause and a sleep overlapped the run, from its
    /// start to a little after it ended.
    /// </summary>
    public bool EndedBySleep(string reason, long startMs, long endMs)
    {
        if (!SleepCanCause(reason)) return false;
        lock (_lock)
            return _sleeps.Any(s => s.Start <= endMs + SlackMs && s.End >= startMs);
    }

    private void Trim()
    {
        // Only the latest few sleeps matter to a run that is still remembered.
        if (_sleeps.Count > 16) _sleeps.RemoveRange(0, _sleeps.Count - 16);
    }
}
