/*
 * Holds optional motherboard details, including memory slot counts; every property is nullable and
 * can be set only at initialization.
 */
namespace Lanverel.SensorService.Lhm;

public sealed class MotherboardInfo
{
    public string? Manufacturer { get; init; }
    public string? Model { get; init; }
    public string? Version { get; init; }
    public string? Chipset { get; init; }
    public int?   MemorySlots { get; init; }
    public int?   MemorySlotsUsed { get; init; }
}
