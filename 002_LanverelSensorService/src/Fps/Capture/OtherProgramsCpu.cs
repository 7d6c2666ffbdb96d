/*
 * Works out the share of machine CPU used by everything except the app on screen. Each reading
 * cycle stores a sample of machine busy time, machine total time and the app's own CPU time. It
 * compares the newest sample with the latest earlier one at least MinSpanSeconds older. The app's
 * own CPU is subtracted from the machine's busy time.
 */
namespace Lanverel.SensorService.Fps.Capture;

/// <summary>The share of machine CPU time used by programs other than the app on screen, over a span of at least <see cref="MinSpanSeconds"/>.
/// Switched on per machine by the LANVEREL_OTHER_CPU environment variable.
/// Reported as its own reading next to the fps readings.</summary>
internal sealed class OtherProgramsCpu(ICpuTimes times, long qpcFrequencyHz)
{
    public const string EnvVar = "LANVEREL_OTHER_CPU";
    /// <summary>Minimum span over which the machine's and the process's times are given a share.</summary>
    public const double MinSpanSeconds = 0.9;
    private const string Label = "Other programs' CPU";

    private readonly ICpuTimes _times = times;
    private readonly long _qpcHz = qpcFrequencyHz;
    private int? _pid;
    /// <summary>
    /// Samples for the current pid, oldest first; after a successful reading, index 0 is the
    /// baseline.
    /// </summary>
    private readonly List<Sample> _samples = new(16);

    /// <summary>Whether the value switches the reading on: "on", case-insensitive, surrounding spaces ignored.</summary>
    public static bool EnabledByEnvironment(string? value)
        => string.Equals(value?.Trim(), "on", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the environment variable switches the reading on.</summary>
    public static bool SwitchedOn => EnabledByEnvironment(Environment.GetEnvironmentVariable(EnvVar));

    private readonly record struct Sample(long Qpc, long Busy, long Total, long Process);

    /// <summary>Measure on each FPS reading cycle. `offReason` non-null while the FPS capture is off: the reading then is unavailable with that reason, and with `not_presenting` while no app presents.
    /// A change of pid starts the measurement over.</summary>
    public SensorReadingResult Reading(long nowQpc, int? pid, string? offReason)
    {
        // Without capture or an active presenter, stored samples and the tracked pid are dropped,
        // so the next presenter starts fresh.
        if (offReason is not null || pid is null)
        {
            Reset(null);
            return Unavailable(offReason ?? "not_presenting");
        }
        if (pid != _pid)
            Reset(pid);
        // A failed read returns before a sample is stored, so the next successful read compares
        // against older samples.
        if (!_times.TryMachine(out var busy, out var total))
            return Unavailable("no_reading");
        if (_times.Process(pid.Value, out var reason) is not { } process)
            return Unavailable(reason ?? "no_reading");
        _samples.Add(new Sample(nowQpc, busy, total, process));

        // The newest sample at least MinSpanSeconds behind the new one: over a short span the machine's times are too coarse to give a share.
        var minTicks = (long)(MinSpanSeconds * _qpcHz);
        var baseIndex = -1;
        // Searches back from the sample before the new one. Example at 10,000,000 Hz, where
        // minTicks is 9,000,000: with samples at 0, 0.5 and 1.0 s and a new one at 1.5 s, the 0.5
        // s sample is 1.0 s back and becomes the base.
        for (var i = _samples.Count - 2; i >= 0; i--)
            if (nowQpc - _samples[i].Qpc >= minTicks)
            {
                baseIndex = i;
                break;
            }
        if (baseIndex < 0)
            return Unavailable("window_short");
        if (baseIndex > 0)
            _samples.RemoveRange(0, baseIndex);
        var baseline = _samples[0];

        var machineDelta = total - baseline.Total;
        if (machineDelta <= 0)
            return Unavailable("window_short");
        // Example: machine total grew 800, busy grew 400 and the app's time grew 100, so others
        // used 300 of 800, or 37.5 %.
        var appDelta = busy - baseline.Busy - (process - baseline.Process);
        // Clamped because machine and process times are read separately and can disagree slightly.
        var percent = Math.Clamp(100.0 * appDelta / machineDelta, 0, 100);
        return new SensorReadingResult("present.0.cpu.others", "load", "%", "ok",
            (float)Math.Round(percent, 1), null, "capture", "present/0", Label);
    }

    private void Reset(int? pid)
    {
        // Releases the times source's per-process state when a pid was tracked.
        if (_pid is not null)
            _times.Forget();
        _samples.Clear();
        _pid = pid;
    }

    private static SensorReadingResult Unavailable(string reason)
        => new("present.0.cpu.others", "load", "%", "unavailable",
            null, reason, "capture", "present/0", Label);
}
