namespace Lanverel.SensorService.Capture;

/// <summary>
/// Reads the present stream. Production is the native binding
/// (NativePresentSource); a source that cannot run stays disabled and
/// says why.
/// </summary>
internal interface IPresentSource : IDisposable
{
    /// <summary>Why the source is not producing events, or null when it is live.</summary>
    string? Unavailable { get; }

    /// <summary>Starts the consumer. False keeps every other subsystem running.</summary>
    bool Start();

    /// <summary>
    /// Both shown sources make Stop a no-op when nothing runs, and NativePresentSource.Dispose
    /// calls it, so it may run more than once.
    /// </summary>
    void Stop();

    /// <summary>Appends the present events that were confirmed since the last call.</summary>
    int Drain(List<PresentEvent> into);

    /// <summary>
    /// CPU the capture consumer has spent in this process, or null where the
    /// source cannot measure it.
    /// </summary>
    TimeSpan? ConsumerCpu() => null;
}
