namespace Lanverel.SensorService.Capture;

/// <summary>
/// The presenting-process state machine that decides what capture attaches to. One
/// process at a time may be active; a new session must hold the minimum frame rate in
/// flip mode for the start window (<see cref="PresentingProcessDetector.DefaultStartAfterSeconds"/>
/// seconds by default).
/// </summary>
internal sealed class PresentingProcessDetector
{
    public const double DefaultMinFps = 20;
    public const double DefaultStartAfterSeconds = 3;
    public const double DefaultStopAfterSeconds = 5;

    private readonly long _qpcHz;
    private readonly long _secondTicks;
    private readonly long _startTicks;
    private readonly long _stopTicks;
    private readonly double _minFps;
    private readonly Func<int, bool> _isEligible;

    /// <summary>Newest stamp seen across all processes—ends a session only against ongoing traffic.</summary>
    private long _latestStampAny;

    private sealed class Track
    {
        public long LastPresentQpc;
        public bool FlipMode;
        public readonly Queue<long> Recent = new();

        /// <summary>Start of the current qualifying run—-1 while not qualifying.</summary>
        public long FirstQualifyingQpc = -1;
    }

    private readonly Dictionary<int, Track> _tracks = new();

    /// <param name="qpcFrequencyHz">The clock the event stamps use.</param>
    /// <param name="isEligible">Whether a process may become the active session.</param>
    public PresentingProcessDetector(
        long qpcFrequencyHz,
        Func<int, bool> isEligible,
        double minFps = DefaultMinFps,
        double startAfterSeconds = DefaultStartAfterSeconds,
        double stopAfterSeconds = DefaultStopAfterSeconds)
    {
        if (qpcFrequencyHz <= 0) throw new ArgumentOutOfRangeException(nameof(qpcFrequencyHz));
        _qpcHz = qpcFrequencyHz;
        _secondTicks = qpcFrequencyHz;
        // Seconds convert to ticks by multiplying by the clock rate. For example, 3 s at
        // 10,000,000 Hz gives 30,000,000 ticks. The fraction is truncated.
        _startTicks = (long)(startAfterSeconds * qpcFrequencyHz);
        _stopTicks = (long)(stopAfterSeconds * qpcFrequencyHz);
        _minFps = minFps;
        _isEligible = isEligible;
    }

    public int? ActivePid { get; private set; }

    /// <summary>A session began; arguments are the pid and the stamp it counts from.</summary>
    public event Action<int, long>? SessionStarted;

    /// <summary>The active session is over; arguments are the pid and the stamp it ended at.</summary>
    public event Action<int, long>? SessionEnded;

    public void Observe(PresentEvent e)
    {
        if (!_tracks.TryGetValue(e.ProcessId, out var t))
        {
            t = new Track();
            _tracks[e.ProcessId] = t;
        }

        // This maximum is taken before the out-of-order check, so a late stamp can still raise the
        // global clock.
        if (e.PresentQpc > _latestStampAny) _latestStampAny = e.PresentQpc;
        t.FlipMode = IsFlip(e.Mode);
        if (e.PresentQpc < t.LastPresentQpc) return; // out-of-order delivery
        t.LastPresentQpc = e.PresentQpc;

        t.Recent.Enqueue(e.PresentQpc);
        // Only the last second of stamps is kept, so the count equals the current frame rate.
        while (t.Recent.Count > 0 && t.Recent.Peek() < e.PresentQpc - _secondTicks)
            t.Recent.Dequeue();

        // At the default of 20, the present needs 20 stamps within one second to qualify.
        var qualifying = t.Recent.Count >= _minFps;
        // A run keeps its first stamp until a non-qualifying or non-flip present resets it to -1.
        if (qualifying && t.FlipMode) { if (t.FirstQualifyingQpc < 0) t.FirstQualifyingQpc = e.PresentQpc; }
        else t.FirstQualifyingQpc = -1;
    }

    /// <summary>
    /// Evaluate stop/start against the current clock reading.
    /// </summary>
    public void Tick(long nowQpc)
    {
        // While the newest stamp from any process is within the stop window, tracks are
        // judged against that stamp; once all traffic has been quiet for longer than the
        // window, the live clock is used so the session still ends.
        var clock = _latestStampAny > 0 && nowQpc - _latestStampAny <= _stopTicks
            ? _latestStampAny
            : nowQpc;

        if (ActivePid is { } active)
        {
            // A missing track, or no present within the stop window, ends the session.
            if (!_tracks.TryGetValue(active, out var track) || clock - track.LastPresentQpc > _stopTicks)
            {
                var endedAt = track?.LastPresentQpc ?? nowQpc;
                ActivePid = null;
                SessionEnded?.Invoke(active, endedAt);
            }
            else
            {
                // While a session holds, no new start is chosen and stale tracks are not pruned.
                return;
            }
        }

        int? winner = null;
        var winnerStart = long.MaxValue;
        // Stale pids are removed after the loop, because the dictionary cannot change while it is
        // being enumerated.
        var stale = new List<int>();
        foreach (var (pid, t) in _tracks)
        {
            if (clock - t.LastPresentQpc > _stopTicks)
            {
                stale.Add(pid);
                continue;
            }
            if (t.FirstQualifyingQpc < 0) continue;
            // The run must span the start window, measured on stamps rather than the live clock.
            if (t.LastPresentQpc - t.FirstQualifyingQpc < _startTicks) continue;
            if (!_isEligible(pid)) continue;
            // The earliest run start wins. On a tie, the first one enumerated stays.
            if (t.FirstQualifyingQpc < winnerStart) { winnerStart = t.FirstQualifyingQpc; winner = pid; }
        }
        // The winner was not stale, so the lookup below still finds its track.
        foreach (var pid in stale) _tracks.Remove(pid);
        if (winner is { } w)
        {
            ActivePid = w;
            SessionStarted?.Invoke(w, _tracks[w].LastPresentQpc);
        }
    }

    public void ProcessExited(int pid)
    {
        var wasActive = ActivePid == pid;
        // An unknown pid reports 0 as its end stamp.
        var endedAt = _tracks.TryGetValue(pid, out var t) ? t.LastPresentQpc : 0;
        _tracks.Remove(pid);
        if (wasActive)
        {
            ActivePid = null;
            SessionEnded?.Invoke(pid, endedAt);
        }
    }

    public static bool IsFlip(PresentMode mode) =>
        mode is PresentMode.HardwareLegacyFlip or PresentMode.HardwareIndependentFlip
            or PresentMode.ComposedFlip;
}
