namespace Lanverel.SensorService.Checks;

/// <summary>The CheckStatusResult IPC reply.</summary>
internal sealed record CheckStatusResult(
    string State,
    long? RunId,
    int? Minutes,
    PhasePlan[] Plan,
    string? Phase,
    double? PhaseElapsedS,
    bool AwaitingGpu,
    string? EndReason,
    CheckResult? Result)
{
    /// <summary>The answer with nothing run yet: only the state, an empty plan.</summary>
    public CheckStatusResult(string state)
        : this(state, null, null, [], null, null, false, null, null)
    {
    }

    // CheckManager.State as its "idle" / "running" / "cooldown" / "done" string.
    public string State { get; init; } = State;

    // The run's identifier; null while idle.
    public long? RunId { get; init; } = RunId;

    // The Minutes the current run was submitted with; null while idle.
    public int? Minutes { get; init; } = Minutes;

    // The phase plan; empty when idle.
    public PhasePlan[] Plan { get; init; } = Plan;

    // The current phase while running; null otherwise.
    public string? Phase { get; init; } = Phase;

    // Seconds into the current phase; null when idle.
    public double? PhaseElapsedS { get; init; } = PhaseElapsedS;

    // True while the run waits for the GPU side to report back.
    public bool AwaitingGpu { get; init; } = AwaitingGpu;

    // The CheckManager.EndReason string; null while idle.
    public string? EndReason { get; init; } = EndReason;

    // The last completed run's outcome; null before any run.
    public CheckResult? Result { get; init; } = Result;

    // This run's CPU-stop unwatched marker (none when false).
    public bool CpuStopUnwatched { get; init; }
}
