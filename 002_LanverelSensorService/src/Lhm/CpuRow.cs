/*
 * Defines init-only records for a validation warning and a CPU; unset CPU fields stay null, not
 * zero.
 */
namespace Lanverel.SensorService.Lhm;

public sealed class ValidationWarning
{
    /// <summary>
    /// Code and Message are required, so an initializer that omits either will not compile.
    /// </summary>
    public required string Code { get; init; }
    public required string Message { get; init; }
    public string? Field { get; init; }
}

public sealed class CpuInfo
{
    public string? Model { get; init; }
    public string? Manufacturer { get; init; }
    public string? CodeName { get; init; }
    public int? Cores { get; init; }
    public int? Threads { get; init; }
    public int? DefaultClockMhz { get; init; }
    public string? SocketType { get; init; }
    public int? L2CacheKb { get; init; }
    public int? L3CacheKb { get; init; }
}
