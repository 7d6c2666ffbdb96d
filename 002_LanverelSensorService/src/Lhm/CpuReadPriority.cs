namespace Lanverel.SensorService.Lhm;

/// <summary>
/// Raises the calling thread's priority for the CPU node's update, so the native per-core reads
/// are not preempted half way; disposing puts the priority back.
/// </summary>
internal static class CpuReadPriority
{
    public static IDisposable Raise() => new Raised(Thread.CurrentThread);

    private sealed class Raised : IDisposable
    {
        private readonly Thread _thread;
        private readonly ThreadPriority _before;
        private readonly bool _changed;

        public Raised(Thread thread)
        {
            _thread = thread;
            _before = thread.Priority;
            try
            {
                thread.Priority = ThreadPriority.Highest;
                _changed = true;
            }
            catch (ThreadStateException)
            {
                // The thread is ending; the read runs at the priority it has.
            }
        }

        public void Dispose()
        {
            if (_changed) _thread.Priority = _before;
        }
    }
}
