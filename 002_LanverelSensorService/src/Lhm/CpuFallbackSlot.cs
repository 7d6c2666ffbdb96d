namespace Lanverel.SensorService.Lhm;

/// <summary>
/// The CPU temperature fallback handed into one bundle pass. The provider reads the fallback
/// outside its lock when the previous pass asked for it (Supplied, Result); the pass sets Wanted
/// when it had no chip reading of its own, which decides whether the next pass reads it.
/// </summary>
internal sealed class CpuFallbackSlot
{
    public bool Supplied { get; set; }

    public CpuTemperatureResult? Result { get; set; }

    public bool Wanted { get; set; }
}
