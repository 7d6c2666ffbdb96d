/*
 * Describes one installed memory module; every field is nullable, so an unreadable value stays
 * null instead of zero.
 */
namespace Lanverel.SensorService;

internal sealed record MemorySpdModule(
    string? Slot,
    string? ChannelLabel,
    string? PartNumber,
    string? Manufacturer,
    ulong?  CapacityMb,
    uint?   RatedSpeedMhz,
    string? RatedSpeedSource,
    uint?   RunningSpeedMhz,
    string? Generation);
