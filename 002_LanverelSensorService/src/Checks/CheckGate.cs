/*
 * The CPU load gate and the load itself: one CPU load at a time (the machine check or the cpuBoost
 * test), and a load that keeps one busy thread on every logical core until it is disposed.
 */
namespace Lanverel.SensorService.Checks;

/// <summary>
/// One CPU load at a time: the check and the boost test share it, and a second asker is refused,
/// not queued.
/// </summary>
internal sealed class CpuLoadGate
{
    private int _held;

    /// <summary>True when the gate was free and is now held by the caller.</summary>
    public bool TryEnter() => Interlocked.CompareExchange(ref _held, 1, 0) == 0;

    public void Exit() => Interlocked.Exchange(ref _held, 0);
}

/// <summary>A CPU load: started once, stopped by disposing it.</summary>
internal interface ICpuLoad : IDisposable
{
    void Start();
}

/// <summary>One busy thread a logical core, from Start until Dispose.</summary>
internal sealed class AllCoreLoad : ICpuLoad
{
    private readonly List<Thread> _threads = new();
    private volatile bool _stop;

    public void Start()
    {
        for (var i = 0; i < Environment.ProcessorCount; i++)
        {
            var thread = new Thread(Spin) { IsBackground = true, Name = "check-load-" + i, Priority = ThreadPriority.BelowNormal };
            _threads.Add(thread);
            thread.Start();
        }
    }

    private void Spin()
    {
        // Arithmetic the JIT cannot drop, checked against the stop flag between rounds.
        var x = 1.0;
        while (!_stop)
            for (var i = 0; i < 100_000; i++) x = Math.Sqrt(x + i);
        GC.KeepAlive(x);
    }

    public void Dispose()
    {
        _stop = true;
        foreach (var thread in _threads) thread.Join();
        _threads.Clear();
    }
}
