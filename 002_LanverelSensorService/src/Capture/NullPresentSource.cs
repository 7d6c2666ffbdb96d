namespace Lanverel.SensorService.Capture;

/// <summary>Used when capture is off: the frame and queue lanes stay empty.</summary>
internal sealed class NullPresentSource : IPresentSource
{
    /// <summary>
    /// Never starts, so Unavailable stays capture_off and Drain adds nothing.
    /// </summary>
    public string? Unavailable => "capture_off";
    public bool Start() => false;
    public void Stop() { }
    public int Drain(List<PresentEvent> into) => 0;
    public void Dispose() { }
}
