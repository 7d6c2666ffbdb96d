/*
 * Holds one disk's health reading; its first eight values are required, while media errors,
 * attributes and the remaining fields default to null when omitted.
 */
namespace Lanverel.SensorService;

internal sealed record SmartDiskResult(
    string? Model,
    string? BusType,
    bool Available,
    string? FailureReason,
    float? WearPercent,
    ulong? PowerOnHours,
    ulong? ReallocatedSectors,
    bool? SmartHealthOk,
    ulong? MediaErrors = null,
    string? WearUnavailableReason = null,
    SmartAttribute[]? Attributes = null,
    NvmeHealthLog? Nvme = null,
    Said? FailureReasonSay = null,
    Said? WearUnavailableReasonSay = null);
