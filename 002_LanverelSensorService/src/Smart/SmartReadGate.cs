namespace Lanverel.SensorService.Smart;

/// <summary>
/// One SMART read at a time across the pipe and the alerts: a second asker is refused, not
/// queued, because a wedged drive holds its read for the full timeout.
/// </summary>
internal sealed class SmartReadGate
{
    private int _held;

    /// <summary>True when the gate was free and is now held by the caller.</summary>
    public bool TryEnter() => Interlocked.CompareExchange(ref _held, 1, 0) == 0;

    public void Exit() => Interlocked.Exchange(ref _held, 0);
}
