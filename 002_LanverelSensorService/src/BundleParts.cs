/*
 * The parts of a BundleResult: the CPU package power, the headline GPU, one row per graphics
 * adapter and one temperature per drive. Nullable numbers mark values no source reported.
 */
namespace Lanverel.SensorService;

internal sealed record CpuPowerResult(float? PackagePowerW);

internal sealed record StorageTempResult(string Name, float TemperatureC);

/// <summary>
/// The headline GPU. Its readers build it with named arguments, so the constructor keeps the
/// camelCase parameter names beside the PascalCase properties.
/// </summary>
internal sealed record GpuResult
{
    public GpuResult(string? name, string status, float? loadPct, float? temperatureC, float? vramUsedMb,
        float? vramTotalMb, float? powerW, float? coreClockMhz, float? memoryClockMhz, float? fanRpm,
        string? failureReason, string? vramTotalReason = null)
    {
        Name = name;
        Status = status;
        LoadPct = loadPct;
        TemperatureC = temperatureC;
        VramUsedMb = vramUsedMb;
        VramTotalMb = vramTotalMb;
        PowerW = powerW;
        CoreClockMhz = coreClockMhz;
        MemoryClockMhz = memoryClockMhz;
        FanRpm = fanRpm;
        FailureReason = failureReason;
        VramTotalReason = vramTotalReason;
    }

    public string? Name { get; init; }
    public string Status { get; init; }
    public float? LoadPct { get; init; }
    public float? TemperatureC { get; init; }
    public float? VramUsedMb { get; init; }
    public float? VramTotalMb { get; init; }
    public float? PowerW { get; init; }
    public float? CoreClockMhz { get; init; }
    public float? MemoryClockMhz { get; init; }
    public float? FanRpm { get; init; }
    public string? FailureReason { get; init; }
    public string? VramTotalReason { get; init; }
}

/// <summary>One graphics adapter as the adapter list and the sensors saw it this pass.</summary>
internal sealed record GpuAdapterResult(
    string Luid,
    string Class,
    string Vendor,
    string? Name,
    uint TierScore,
    bool Present,
    bool InUse,
    string Status,
    float? LoadPct,
    float? TemperatureC,
    float? VramUsedMb,
    float? VramTotalMb,
    float? PowerW,
    float? CoreClockMhz,
    float? MemoryClockMhz,
    float? FanRpm,
    string? FailureReason);
