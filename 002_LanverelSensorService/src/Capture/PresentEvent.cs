namespace Lanverel.SensorService.Capture;

/// <summary>
/// One confirmed present, decoded from the native frame record.
/// </summary>
internal sealed record PresentEvent(
    int ProcessId,
    long PresentQpc,     // QueryPerformanceCounter tick, the shared clock
    long DisplayQpc,     // completion tick, 0 while unknown
    double GpuBusyMs,    // GPU busy time, 0 = no data
    PresentMode Mode,
    FrameType Type,
    bool Dropped);

/// <summary>How a present reached the screen.</summary>
internal enum PresentMode { Unknown, HardwareLegacyFlip, HardwareIndependentFlip, ComposedFlip, ComposedCopyCpuGpu, ComposedCopyGpuGdi, ComposedComposition }

/// <summary>Frame type codes as published on the frame lane; App is 0.</summary>
internal enum FrameType { App, Repeated, HardwareLost, Unspecified }
