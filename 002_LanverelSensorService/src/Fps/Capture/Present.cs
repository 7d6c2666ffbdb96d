/*
 * Declares the decoded present record that capture sources produce and the source contract:
 * callers Start a source, repeatedly Drain events into a list, then Stop and Dispose it, with
 * NullPresentSource filling the role when capture is off.
 */
namespace Lanverel.SensorService.Fps.Capture;

/// <summary>One Present the source decoded. Times are QPC.</summary>
internal sealed record PresentEvent(
    int ProcessId,
    long PresentQpc,
    long DisplayQpc,
    double GpuBusyMs,
    PresentMode Mode,
    FrameType Type,
    bool Dropped,
    long CpuStartQpc = 0,
    long PcStartQpc = 0);

/// <summary>
/// Present frames as the capture layer observes them. Drain moves the events
/// decoded so far into the given list.
/// </summary>
internal interface IPresentSource : IDisposable
{
    /// <summary>Why capture is unavailable, when it is; otherwise null.</summary>
    string? Unavailable { get; }

    bool Start();
    void Stop();
    int Drain(List<PresentEvent> into);

    /// <summary>
    /// CPU time the consuming thread has taken, for sources that run a loop on
    /// one; null where the source has no such loop to measure.
    /// </summary>
    TimeSpan? ConsumerCpu() => null;
}

/// <summary>
/// Reports itself unavailable, refuses to start and never yields events, so consumers run unchanged
/// with capture off.
/// </summary>
internal sealed class NullPresentSource : IPresentSource
{
    public string? Unavailable => "capture_off";
    /// <summary>
    /// False tells the caller that capture did not begin.
    /// </summary>
    public bool Start() => false;
    public void Stop()
    {
    }

    public int Drain(List<PresentEvent> into) => 0;
    public void Dispose()
    {
    }
}
