/*
 * Holds one memory scan's outcome: availability or failure reason, totals for slots, channels and
 * speeds, and per-module records.
 */
namespace Lanverel.SensorService;

internal sealed record MemorySpdResult(
    bool    Available,
    string? FailureReason,
    int     PopulatedSlots,
    int     PopulatedChannels,
    uint?   RunningSpeedMhz,
    uint?   RatedSpeedMhz,
    string? RatedSpeedSource,
    string? Generation,
    MemorySpdModule[] Modules);
