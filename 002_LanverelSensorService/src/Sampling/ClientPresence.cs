namespace Lanverel.SensorService.Sampling;

/// <summary>
/// How many clients are being served now: one for each pipe connection and one for a running
/// machine check. While any is present the sampler runs at its faster rate and the fast lane
/// runs; an arrival wakes the sampler so the first request finds a fresh sample.
/// </summary>
internal sealed class ClientPresence
{
    private int _count;
    private readonly AutoResetEvent _arrived = new(false);

    public bool IsPresent => Volatile.Read(ref _count) > 0;

    /// <summary>Signalled on each arrival; the sampler waits on it between passes.</summary>
    internal WaitHandle Arrived => _arrived;

    public void Enter()
    {
        Interlocked.Increment(ref _count);
        _arrived.Set();
    }

    public void Leave() => Interlocked.Decrement(ref _count);
}
