namespace Lanverel.SensorService.Fps.Capture;

/// <summary>
/// A frame's kind, numbered as the native present source reports it and published on the frame
/// lane. A completed frame is an application frame, so the live statistics and the stored frame
/// time lane count the same frames.
/// </summary>
internal enum FrameType
{
    Application = 0,
    Completed = Application,
    Repeated = 1,
    Generated = 2,
    Unspecified = 3,
}
