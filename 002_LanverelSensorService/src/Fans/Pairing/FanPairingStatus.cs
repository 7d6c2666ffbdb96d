/*
 * Immutable record of a pairing run's progress, current output and per-output outcomes; a
 * with-expression can derive each new state.
 */
namespace Lanverel.SensorService.Fans.Pairing;

internal sealed record FanPairingStatus
{
    /// <summary>
    /// Shared default with State "idle" and no outcomes.
    /// </summary>
    public static readonly FanPairingStatus Idle = new();

    public string State { get; init; } = "idle";
    public string? OutputId { get; init; }
    public int OutputIndex { get; init; }
    public int OutputCount { get; init; }
    public string? Refused { get; init; }
    public string? AbortReason { get; init; }
    public DateTime? StartedUtc { get; init; }
    public DateTime? EndedUtc { get; init; }
    public FanPairingOutput[] Outcomes { get; init; } = [];
}
