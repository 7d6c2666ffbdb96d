/*
 * Tracks every presenting process by its present stamps and picks at most one active session from
 * them. Observe keeps a one-second sliding window of stamps per process and notes when the process
 * began meeting the frame-rate and flip-mode bar. Tick, called periodically, ends or pauses the
 * active session and otherwise starts one for the eligible process that qualified earliest.
 * ProcessExited ends a session at once. State lives in the per-pid tracks and in the newest stamp
 * seen anywhere, which serves as the clock for staleness.
 */
namespace Lanverel.SensorService.Fps.Capture;

/// <summary>
/// Decides from observed frames which process a capture session is about.
/// Presents from any process are observed, a session does not start until a
/// process has held the threshold continuously with a flip present mode for
/// the start window, and the session starts at the present where that window
/// completes. It ends when the process stops presenting or a different process
/// clears the same threshold.
/// </summary>
internal sealed class PresentingProcessDetector
{
    public const double DefaultMinFps = 20.0;
    public const double DefaultStartAfterSeconds = 3.0;
    public const double DefaultStopAfterSeconds = 5.0;
    public const double DefaultPauseLimitSeconds = 600.0;

    /// <summary>
    /// Windows are converted to QPC ticks once: with a 10 MHz counter, the 3 s start window becomes
    /// 30,000,000 ticks.
    /// </summary>
    private readonly long _qpcHz, _secondTicks, _startTicks, _stopTicks;
    private readonly double _minFps;
    private readonly Func<int, bool> _isEligible;
    private readonly Func<int, bool> _isAlive;
    private readonly long _pauseLimitTicks;
    private readonly Dictionary<int, Track> _tracks = [];
    /// <summary>
    /// Newest present stamp from any process; while presents keep arriving, staleness is judged in
    /// event time rather than wall time.
    /// </summary>
    private long _latestStampAny;
    /// <summary>
    /// QPC time at which the active process was first reported behind the foreground; -1 when it is
    /// not behind.
    /// </summary>
    private long _behindSinceQpc = -1;

    /// <param name="isEligible">
    /// Whether a qualifying process may begin a session, evaluated when it
    /// reaches the start window, against state current then.
    /// </param>
    public PresentingProcessDetector(long qpcFrequencyHz, Func<int, bool> isEligible,
        double minFps = DefaultMinFps, double startAfterSeconds = DefaultStartAfterSeconds,
        double stopAfterSeconds = DefaultStopAfterSeconds, Func<int, bool>? isAlive = null,
        double pauseLimitSeconds = DefaultPauseLimitSeconds)
    {
        if (qpcFrequencyHz <= 0) throw new ArgumentOutOfRangeException(nameof(qpcFrequencyHz));
        _qpcHz = qpcFrequencyHz;
        _secondTicks = qpcFrequencyHz;
        _startTicks = (long)(startAfterSeconds * qpcFrequencyHz);
        _stopTicks = (long)(stopAfterSeconds * qpcFrequencyHz);
        _minFps = minFps;
        _isEligible = isEligible;
        // Without a liveness callback, IsAlive reports false, so no session is ever held paused.
        _isAlive = isAlive ?? (_ => false);
        _pauseLimitTicks = (long)(pauseLimitSeconds * qpcFrequencyHz);
    }

    /// <summary>
    /// The active process has gone quiet or is drawing behind the foreground, and
    /// its session is held open while within the pause limit.
    /// </summary>
    public bool Paused { get; private set; }
    public int? ActivePid { get; private set; }

    /// <summary>Start stamp is the present at which the process completed its start window.</summary>
    public event Action<int, long>? SessionStarted;

    /// <summary>End stamp is the last present before going quiet.</summary>
    public event Action<int, long>? SessionEnded;

    public void Observe(PresentEvent e)
    {
        if (!_tracks.TryGetValue(e.ProcessId, out var track))
        {
            track = new Track();
            _tracks[e.ProcessId] = track;
        }
        // Raised before the ordering check, so even an out-of-order present advances the reference
        // clock.
        if (e.PresentQpc > _latestStampAny) _latestStampAny = e.PresentQpc;
        // Taken from the latest event, even one the next check discards as out of order.
        track.FlipMode = IsFlip(e.Mode);
        // A present older than the track's last one is ignored.
        if (e.PresentQpc < track.LastPresentQpc) return;
        track.LastPresentQpc = e.PresentQpc;
        track.Recent.Enqueue(e.PresentQpc);
        while (track.Recent.Count > 0 && track.Recent.Peek() < e.PresentQpc - _secondTicks) track.Recent.Dequeue();
        // Example: at the default 20 fps, 20 presents within the last second qualify and 19 do
        // not.
        bool qualifying = track.Recent.Count >= _minFps;
        if (qualifying && track.FlipMode)
        {
            if (track.FirstQualifyingQpc < 0) track.FirstQualifyingQpc = e.PresentQpc;
        }
        else
        {
            // Any present that misses the bar restarts the start window from scratch.
            track.FirstQualifyingQpc = -1;
        }
    }

    /// <summary>
    /// <paramref name="activeBehind"/>: the active process lost the foreground but keeps drawing. The
    /// pause timer runs from then rather than from its last present, and a present again inside the
    /// limit resumes at once.
    /// </summary>
    public void Tick(long nowQpc, bool activeBehind = false)
    {
        // Staleness is measured against the newest present observed anywhere;
        // when nothing has arrived within the stop window, the current time
        // stands in.
        long reference = _latestStampAny > 0 && nowQpc - _latestStampAny <= _stopTicks
            ? _latestStampAny : nowQpc;
        // Example of the reference, with a 5 s stop window: a newest present at 100 s and now at
        // 103 s give 100 s; now at 106 s gives now.
        if (ActivePid is { } active)
        {
            bool known = _tracks.TryGetValue(active, out var current);
            // The session ends when its track was removed or its last present is more than the
            // stop window behind the reference.
            bool ended = !known || reference - current!.LastPresentQpc > _stopTicks;
            if (!ended && !activeBehind)
            {
                _behindSinceQpc = -1;
                Paused = false;
                return;
            }
            // The pause timer runs from the last present, or from the foreground loss.
            long since;
            if (ended)
            {
                since = current != null ? current.LastPresentQpc : nowQpc;
            }
            else
            {
                // Only the first behind tick sets the stamp, so repeated behind ticks do not
                // restart the pause timer.
                if (_behindSinceQpc < 0) _behindSinceQpc = nowQpc;
                since = _behindSinceQpc;
            }
            // The session stays paused only while the track exists, the pause limit has not run
            // out, the process is alive and no rival has cleared the start bar; failing any of
            // these ends it.
            if (known && nowQpc - since <= _pauseLimitTicks && IsAlive(active)
                && !AnotherQualifies(active, reference)) { Paused = true; return; }
            long endStamp = current != null ? current.LastPresentQpc : nowQpc;
            _behindSinceQpc = -1;
            ActivePid = null;
            Paused = false;
            // State is cleared before the event, so handlers see no active session; the loop below
            // may then start a new one in the same tick.
            SessionEnded?.Invoke(active, endStamp);
        }
        // Reached only with no active session, which keeps sessions to one at a time; stale tracks
        // are pruned only here.
        int? next = null;
        long earliest = long.MaxValue;
        var ended_tracks = new List<int>();
        foreach (var (pid, track) in _tracks)
        {
            // Stale pids are collected and removed after the loop, because the dictionary cannot
            // change while it is enumerated.
            if (reference - track.LastPresentQpc > _stopTicks) ended_tracks.Add(pid);
            else if (track.FirstQualifyingQpc >= 0
                && track.LastPresentQpc - track.FirstQualifyingQpc >= _startTicks
                && _isEligible(pid) && track.FirstQualifyingQpc < earliest)
            {
                // The earliest qualifying start wins among eligible candidates; a tie keeps the
                // first one enumerated.
                earliest = track.FirstQualifyingQpc;
                next = pid;
            }
        }
        foreach (var pid in ended_tracks) _tracks.Remove(pid);
        if (next is { } p)
        {
            ActivePid = p;
            // The start stamp is the track's latest present, at least one start window after its
            // first qualifying present.
            SessionStarted?.Invoke(p, _tracks[p].LastPresentQpc);
        }
    }

    // A failing liveness lookup counts as not alive.
    private bool IsAlive(int pid)
    {
        try { return _isAlive(pid); } catch { return false; }
    }

    /// <summary>
    /// Applies the same bar as the start loop in Tick, so a paused session ends as soon as a rival
    /// could start.
    /// </summary>
    private bool AnotherQualifies(int active, long reference)
    {
        foreach (var (pid, track) in _tracks)
            if (pid != active && reference - track.LastPresentQpc <= _stopTicks
                && track.FirstQualifyingQpc >= 0
                && track.LastPresentQpc - track.FirstQualifyingQpc >= _startTicks && _isEligible(pid))
                return true;
        return false;
    }

    public void ProcessExited(int pid)
    {
        bool wasActive = ActivePid == pid;
        // An unknown pid ends its session with stamp 0.
        long endStamp = _tracks.TryGetValue(pid, out var t) ? t.LastPresentQpc : 0;
        _tracks.Remove(pid);
        if (wasActive)
        {
            ActivePid = null;
            _behindSinceQpc = -1;
            Paused = false;
            SessionEnded?.Invoke(pid, endStamp);
        }
    }

    /// <summary>
    /// Only these three modes count as flip; any other mode resets qualification in Observe.
    /// </summary>
    public static bool IsFlip(PresentMode mode) => mode is PresentMode.HardwareFlip
        or PresentMode.HardwareCompositedWindowedFlip or PresentMode.HardwareComposed;

    private sealed class Track
    {
        public long LastPresentQpc;
        public bool FlipMode;
        public readonly Queue<long> Recent = new();
        public long FirstQualifyingQpc = -1;
    }
}
