namespace Lanverel.SensorService.Fans.Control;

/// <summary>
/// <para>
/// Notices that the control loop has stopped moving itself, and nothing else.
/// </para>
/// <para>
/// It changes nothing it observes: it only reports how long the loop has gone without
/// completing a tick while a command was being held.
/// </para>
/// </summary>
internal sealed class FanControlWatchdog
{
    private readonly object _lock = new();

    /// <summary>
    /// How long the loop may go without completing a tick before it counts as stalled.
    /// </summary>
    internal const long StallLimitMs = 20_000;

    private long? _lastProgressMs;
    private bool _armed;

    /// <summary>
    /// Once per tick, observing only: the stamp is set when there is no stamp yet, and
    /// left alone once one exists.
    /// </summary>
    public void TickStarting(long nowMs)
    {
        lock (_lock)
        {
            // The first stamp comes from a tick starting, so a loop that never completes a tick
            // still ages from its first start.
            if (!_lastProgressMs.HasValue) _lastProgressMs = nowMs;
        }
    }

    /// <summary>
    /// A held command is on the fan; this arms measurement.
    /// </summary>
    public void Arm()
    {
        lock (_lock) _armed = true;
    }

    /// <summary>
    /// A tick returned. The stamp advances, and measurement stays armed only while
    /// something is being held.
    /// </summary>
    public void TickCompleted(long nowMs, bool holding)
    {
        lock (_lock)
        {
            _lastProgressMs = nowMs;
            // A tick that finishes without holding disarms measurement until Arm is called or a
            // later tick holds.
            _armed = holding;
        }
    }

    /// <summary>
    /// Milliseconds since the loop last completed a tick, or null while not armed, while
    /// there is no stamp, or while the age is under <see cref="StallLimitMs"/>.
    /// </summary>
    public long? Stalled(long nowMs)
    {
        lock (_lock)
        {
            if (!_armed) return null;
            if (_lastProgressMs is not { } last) return null;
            var age = nowMs - last;
            // The limit is inclusive: last 1000 and now 21000 give age 20000, which is reported. A
            // negative age gives null.
            return age < StallLimitMs ? null : age;
        }
    }
}
