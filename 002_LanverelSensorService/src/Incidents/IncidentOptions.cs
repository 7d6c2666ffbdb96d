/*
 * Holds the incident recorder's tunable limits as one immutable record. Callers start from Default
 * and change single values with a with-expression, because every property is init-only.
 */
namespace Lanverel.SensorService.Incidents;

/// <summary>
/// The incident recorder's knobs. Defaults: 30 seconds recorded before the trigger, 60
/// after it, a 360-second preroll ring.
/// </summary>
/// <remarks>
/// Durations are carried as milliseconds.
/// </remarks>
internal sealed record IncidentOptions()
{
    /// <summary>
    /// One shared instance that no caller can change after construction, since all its properties
    /// are init-only.
    /// </summary>
    public static readonly IncidentOptions Default = new();

    public long PreMs { get; init; } = 30_000;
    public long PostMs { get; init; } = 60_000;
    public long RingMs { get; init; } = 360_000;
    public long MaxLengthMs { get; init; } = 600_000;
    public long RefireMs { get; init; } = 600_000;
    public int ThrottleHoldSamples { get; init; } = 3;
    public int ThrottleWindowSamples { get; init; } = 10;

    public long GapMs { get; init; } = 3_000;

    /// <summary>Size budget, in bytes.</summary>
    public long CapBytes { get; init; } = 256L * 1024 * 1024;

    /// <summary>Size budget, in entries.</summary>
    public int CapCount { get; init; } = 1_000;

    public int MovedListed { get; init; } = 5;

    /// <summary>
    /// A fraction rather than a percentage, so the default 0.75 means three quarters.
    /// </summary>
    public double PowerClockDropShare { get; init; } = 0.75;
    public double PowerTempLimitMarginC { get; init; } = 1.0;
}
