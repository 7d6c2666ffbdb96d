namespace Lanverel.SensorService.Fps.Capture;

/// <summary>CPU time readings for <see cref="OtherProgramsCpu"/>: the machine's busy and total time, and one process's time.</summary>
internal interface ICpuTimes
{
    /// <summary>The machine's busy and total CPU time so far; false when they cannot be read.</summary>
    bool TryMachine(out long busy, out long total);

    /// <summary>The process's CPU time so far, or null with the reason it cannot be read.</summary>
    long? Process(int pid, out string? reason);

    /// <summary>Lets go of whatever is held for the last process.</summary>
    void Forget();
}
