namespace Lanverel.SensorService.Forensics;

/// <summary>Which side held the frames back: the GPU, the CPU, both, or unknown for want of data.</summary>
internal enum Attribution
{
    Unknown,
    GpuBound,
    CpuBound,
    Mixed,
}
