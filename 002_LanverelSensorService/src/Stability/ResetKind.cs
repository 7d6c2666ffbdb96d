namespace Lanverel.SensorService.Stability;

/// <summary>What a GPU reset was, in rising order of how bad it is: a burst keeps its highest.</summary>
internal enum ResetKind
{
    DisplayRecovered,
    TdrTimeout,
    GpuHang,
}
