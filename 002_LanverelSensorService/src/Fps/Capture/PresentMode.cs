namespace Lanverel.SensorService.Fps.Capture;

/// <summary>
/// How a present reached the screen, numbered as the native present source reports it (codes above
/// 4 arrive as 4). The three flip modes are the ones a game session qualifies on; the value is
/// published as <c>present.0.mode</c>.
/// </summary>
internal enum PresentMode
{
    Unknown = 0,
    HardwareFlip = 1,
    HardwareCompositedWindowedFlip = 2,
    HardwareComposed = 3,
    ComposedCopy = 4,
}
