/*
 * Typed message envelopes for snapshot, SMART and CPU boost exchanges, each pairing a Type
 * discriminator string with the request Id. The For factories set Type to a fixed value, so
 * callers supply only the Id and either a payload or an error code and message.
 */
namespace Lanverel.SensorService;

/// <summary>Error response envelope for a snapshot request.</summary>
internal sealed record SnapshotErr(
    string Type,
    string Id,
    string Code,
    string Message)
{
    /// <summary>
    /// The caller's id is echoed back so the error can be matched to its request.
    /// </summary>
    public static SnapshotErr For(string id, string code, string message)
        => new("snapshot.err", id, code, message);
}

/// <summary>Request envelope for SMART data.</summary>
internal sealed record SmartRequest(string Type, string Id);

/// <summary>
/// Payload holds SmartDiskResult entries, possibly none.
/// </summary>
internal sealed record SmartOk(
    string Type,
    string Id,
    SmartDiskResult[] Payload)
{
    public static SmartOk For(string id, SmartDiskResult[] payload)
        => new("smart.ok", id, payload);
}

internal sealed record SmartErr(
    string Type,
    string Id,
    string Code,
    string Message)
{
    public static SmartErr For(string id, string code, string message)
        => new("smart.err", id, code, message);
}

// ─── CPU boost ─────────────────────────────────────────────────────────────────

internal sealed record CpuBoostRequest(string Type, string Id);

internal sealed record CpuBoostOk(
    string Type,
    string Id,
    CpuBoostResult Payload)
{
    /// <summary>
    /// Type is always "cpuBoost.ok", distinguishing it from the "cpuBoost.err" envelope below.
    /// </summary>
    public static CpuBoostOk For(string id, CpuBoostResult payload)
        => new("cpuBoost.ok", id, payload);
}

internal sealed record CpuBoostErr(
    string Type,
    string Id,
    string Code,
    string Message)
{
    public static CpuBoostErr For(string id, string code, string message)
        => new("cpuBoost.err", id, code, message);
}

// ─── Memory SPD ────────────────────────────────────────────────────────────────

internal sealed record MemorySpdRequest(string Type, string Id);
