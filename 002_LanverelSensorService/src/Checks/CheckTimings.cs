namespace Lanverel.SensorService.Checks;

/// <summary>Injectable seams — production defaults; tests substitute tiny values.</summary>
internal sealed record CheckTimings
{
    /// <summary>
    /// One shared production instance. Every property is init-only, so it cannot be changed after
    /// construction; tests and callers get variants by copying it with a with-expression.
    /// </summary>
    public static readonly CheckTimings Default = new();

    public TimeSpan GpuStartTimeout { get; init; } = TimeSpan.FromSeconds(30);

    public TimeSpan GpuGrace { get; init; } = TimeSpan.FromSeconds(60);

    public TimeSpan AbandonAfter { get; init; } = TimeSpan.FromSeconds(30);

    public TimeSpan Cooldown { get; init; } = TimeSpan.FromSeconds(30);

    public TimeSpan CancelWait { get; init; } = TimeSpan.FromSeconds(3);

    // The runner's 1 Hz observation cadence.
    public TimeSpan PlanSecond { get; init; } = TimeSpan.FromSeconds(1);

    // CPU-stop: package temperature at/above this for CpuStopSamples consecutive samples ends the run.
    public float CpuStopC { get; init; } = 95f;

    // How many consecutive samples at/above CpuStopC trigger the CPU-stop.
    public int CpuStopSamples { get; init; } = 2;

    // The monotonic clock for the deadline and elapsed math; tests substitute a fake.
    public TimeProvider Clock { get; init; } = TimeProvider.System;
}
