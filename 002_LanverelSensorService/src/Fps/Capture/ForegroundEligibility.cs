namespace Lanverel.SensorService.Fps.Capture;

/// <summary>
/// The foreground window as the signed-in user's app reports it (the <c>foreground</c> verb): the
/// service runs in no desktop and cannot see it itself. A report holds for <see cref="FreshFor"/>.
/// While a fresh report names a process, only that process may start a capture session and every
/// other process is in the background; with no fresh report any presenting process may start one
/// and none counts as behind.
/// </summary>
internal sealed class ForegroundEligibility
{
    /// <summary>How long one report describes the foreground.</summary>
    public static readonly TimeSpan FreshFor = TimeSpan.FromSeconds(30);

    /// <summary>The one instance the verbs feed and capture reads.</summary>
    public static ForegroundEligibility Shared { get; } = new();

    private readonly object _lock = new();
    private int _pid;
    private string? _title;
    private DateTime _reportedUtc = DateTime.MinValue;

    /// <summary>Notes the process and the title of the window in front at <paramref name="utcNow"/>.</summary>
    public void Report(int pid, string? title, DateTime utcNow)
    {
        lock (_lock)
        {
            _pid = pid;
            _title = title;
            _reportedUtc = utcNow;
        }
    }

    /// <summary>The title last reported for <paramref name="pid"/>'s window while the report is fresh, else null.</summary>
    public string? ReportedTitle(int pid, DateTime utcNow)
    {
        lock (_lock) return Fresh(utcNow) && _pid == pid ? _title : null;
    }

    /// <summary>Whether <paramref name="pid"/> may start a capture session now.</summary>
    public bool IsEligible(int pid) => IsEligible(pid, DateTime.UtcNow);

    internal bool IsEligible(int pid, DateTime utcNow)
    {
        lock (_lock) return !Fresh(utcNow) || _pid == pid;
    }

    /// <summary>Whether another process's window is in front of <paramref name="pid"/>'s now.</summary>
    public bool InBackground(int pid) => InBackground(pid, DateTime.UtcNow);

    internal bool InBackground(int pid, DateTime utcNow)
    {
        lock (_lock) return Fresh(utcNow) && _pid != pid;
    }

    private bool Fresh(DateTime utcNow) => utcNow - _reportedUtc <= FreshFor;
}
