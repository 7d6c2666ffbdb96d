namespace Lanverel.SensorService.Checks;

// One phase of the machine check run: its kind (idle, cpu, gpu or recovery) and its
// span in plan seconds.
internal sealed record PhasePlan(string Phase, int Seconds);

/// <summary>
/// TS is in plan seconds from the run start. Value is null exactly when Reason is set.
/// </summary>
internal readonly record struct CheckSample(double TS, string Id, float? Value, string? Reason);

// The plan: phases and their plan spans. 3 minutes runs 30 + 60 + 65 + 30,
// 5 minutes runs 30 + 120 + 120 + 30, 15 minutes runs 60 + 360 + 360 + 120.
internal static class CheckPlan
{
    // The fixed checkpoint ladder, in plan seconds.
    public static readonly int[] CheckpointOffsetsS = { 30, 60, 120, 180, 300, 600 };
    public const int CheckpointWindowS = 10;

    public static PhasePlan[]? For(int minutes) => minutes switch
    {
        3 => new[]
        {
            new PhasePlan("idle", 30),
            new PhasePlan("cpu", 60),
            new PhasePlan("gpu", 65),
            new PhasePlan("recovery", 30),
        },
        5 => new[]
        {
            new PhasePlan("idle", 30),
            new PhasePlan("cpu", 120),
            new PhasePlan("gpu", 120),
            new PhasePlan("recovery", 30),
        },
        15 => new[]
        {
            new PhasePlan("idle", 60),
            new PhasePlan("cpu", 360),
            new PhasePlan("gpu", 360),
            new PhasePlan("recovery", 120),
        },
        _ => null,
    };

    // The checkpoints a measured span (plan seconds) covers: the fixed checkpoint ladder
    // up to the measured span plus one second, closed with the rounded span itself when
    // the last checkpoint falls more than a second short of it.
    public static int[] CheckpointsFor(double measuredS)
    {
        // The negated test also turns NaN, zero and negative spans into an empty list.
        if (!(measuredS > 0)) return Array.Empty<int>();
        var reached = new List<int>();
        foreach (var c in CheckpointOffsetsS)
        {
            // One second of slack: 59.4 still reaches the 60 checkpoint.
            if (c > measuredS + 1.0) break;
            reached.Add(c);
        }
        // 65.0 gives 30 and 60, then 60 < 64.0, so 65 closes it. 20.0 reaches nothing and yields
        // just 20.
        if (reached.Count == 0 || reached[^1] < measuredS - 1.0)
            reached.Add((int)Math.Round(measuredS));
        return reached.ToArray();
    }
}
