using System.Diagnostics;
using System.Runtime.InteropServices;
using Lanverel.SensorService.History;
using Lanverel.SensorService.Licensing;
using Lanverel.SensorService.Sampling;

namespace Lanverel.SensorService.Sessions;

// Records sessions: one bounded, uninterrupted stretch of samples, written through the history
// store's session API, with its own row cap and byte cap.
//
// Rides the existing sample beats rather than running its own clock, for two reasons:
//
//  - Timestamps. A session stores QPC ticks plus ONE anchor, and a reading's wall-clock time is
//    anchor + (ticks - anchor) * 1000 / frequency. That only holds if the readings were taken off
//    the same counter.
//  - Cost. There is already a thread waking at the live rate; a recorder with its own essentially
//    duplicates that to produce nothing that was not going to be sampled anyway.
//
// Memory, not disk, during a session: readings accumulate as chunks and flush to the store
// periodically, so a 10-minute session at the 250 ms fast rate does not become 2,400 writes.
internal sealed class SessionRecorder : BackgroundService
{
    /// <summary>
    /// Trigger strings are passed through to the store and the log as they are.
    /// </summary>
    public const string TriggerManual = "manual";
    public const string TriggerPresent = "present";

    // A session row records WHERE each point came from, because slow and fast readings have
    // different intervals and an average must not mix them.
    public const string LaneSlow = "slow";
    public const string LaneFast = "fast";
    public const string LaneFrame = "frame";

    /// <summary>
    /// Retention limits, applied only when a session stops: at most 20 sessions and 2 GiB
    /// (2,147,483,648 bytes).
    /// </summary>
    public const int MaxSessions = 20;
    public const long MaxBytes = 2L * 1024 * 1024 * 1024;
    /// <summary>
    /// A chunk is written as soon as it holds 128 points. At the 250 ms fast rate that is 32 s, so
    /// the 10 s timer usually flushes it first.
    /// </summary>
    private const int ChunkPoints = 128;
    /// <summary>
    /// A 10-minute session at 250 ms produces 2,400 points per metric, written in about 60 timer
    /// flushes per metric and lane.
    /// </summary>
    private static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(10);

    private readonly ILogger<SessionRecorder> _logger;
    private readonly HistoryStore? _store;
    private readonly SensorSampler _sampler;
    /// <summary>
    /// Read again at each Start and on every flush tick, so a licence change takes effect within
    /// one FlushInterval.
    /// </summary>
    private readonly Func<bool> _clutchLicensed;

    private readonly object _lock = new();
    private SessionInfo? _active;

    // Anchor is the latest sample's wall clock when the session starts, and every delta is measured
    // from its QPC — so all the deltas in a session share one time origin.
    //
    // Keyed by METRIC and LANE, not metric alone: a slow point and a fast point of the same metric
    // arrive within the same second and must not be mixed in one chunk.
    private readonly Dictionary<(string Metric, string Lane), Chunk> _chunks = new();

    /// <summary>
    /// This constructor always passes a null store, so Start through it answers
    /// "store_unavailable".
    /// </summary>
    public SessionRecorder(ILogger<SessionRecorder> logger, SensorSampler sampler, LicenseGate gate)
        : this(logger, null, sampler, () => gate.Current.ClutchLicensed)
    {
    }

    // The testable form: licence as a delegate and the store possibly absent, so the lifecycle can
    // be exercised without a licence server or a data directory.
    internal SessionRecorder(ILogger<SessionRecorder> logger, HistoryStore? store,
        SensorSampler sampler, Func<bool> clutchLicensed)
    {
        _logger = logger;
        _store = store;
        _sampler = sampler;
        _clutchLicensed = clutchLicensed;
    }

    public SessionInfo? Active
    {
        get { lock (_lock) { return _active; } }
    }

    public SessionStartOutcome Start(string trigger, string? label)
    {
        // Checked outside the lock, and before the store checks, so an unlicensed client is told
        // about the licence first.
        if (!_clutchLicensed())
        {
            return SessionStartOutcome.Refused("not_clutch", "session recording is an Lanverel Clutch feature");
        }
        if (_store == null)
        {
            return SessionStartOutcome.Refused("store_unavailable", "Clutch's session store is not in this build");
        }
        if (!_store.IsOpen)
        {
            return SessionStartOutcome.Refused("store_unavailable", "the session store is not open");
        }

        lock (_lock)
        {
            if (_active != null)
            {
                return SessionStartOutcome.Refused("already_active",
                    $"session {_active.Id} is being recorded");
            }

            // The clock this session's deltas are measured from. The sampler's latest bundle if there
            // is one; otherwise the machine's own counter, read now.
            var latest = _sampler.Latest?.Sample;
            // Anchor time, ticks and frequency all come from the same sample, or all from now.
            // Mixing the two sources would shift every point in the session.
            var anchorUnixMs = latest?.UnixMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var anchorTicks = latest?.QpcTicks ?? Stopwatch.GetTimestamp();
            var frequency = latest?.QpcFrequencyHz ?? Stopwatch.Frequency;

            // Start time is the wall clock now, which can differ from the anchor taken from an
            // older sample.
            var startedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var id = _store.StartSession(startedMs, anchorUnixMs, anchorTicks, frequency, trigger, label);
            _active = new SessionInfo(id, startedMs, null, anchorUnixMs, anchorTicks, frequency, trigger, label, 0);
            // Drops points left in chunks from a previous session, so they cannot be written under
            // the new id.
            _chunks.Clear();
            _logger.LogInformation("Session {Id} started ({Trigger}{Label})",
                id, trigger, label == null ? "" : $", \"{label}\"");
            return SessionStartOutcome.Started(_active);
        }
    }

    // Ends the active session, if any. Returns what was recorded, for the client's confirmation.
    public SessionInfo? Stop()
    {
        SessionInfo? ended;
        int removed;
        lock (_lock)
        {
            if (_active == null)
            {
                return null;
            }
            // The flush runs under the same lock as Ingest, so no point can arrive between the
            // last flush and the session being closed.
            FlushAllLocked();
            var endedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            _store!.EndSession(_active.Id, endedMs);
            ended = _active with { EndedUnixMs = endedMs };
            _active = null;
        }

        // Retention runs AFTER the session ends, outside the lock.
        removed = _store!.RetainSessions(MaxSessions, MaxBytes);
        _logger.LogInformation("Session {Id} ended after {Seconds:N0} s{Removed}",
            ended.Id, (ended.EndedUnixMs!.Value - ended.StartedUnixMs) / 1000.0,
            removed > 0 ? $"; {removed} older session(s) retired" : "");
        return ended;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Subscribed only while this loop runs. The finally block below unsubscribes before the
        // final Stop, so no point arrives after the last flush.
        _sampler.SampleReady += OnSlowSample;
        _sampler.FastSampleReady += OnFastSample;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(FlushInterval, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    // Task.Delay throws on cancellation, so this is the normal shutdown path.
                    break;
                }

                lock (_lock)
                {
                    if (_active == null)
                    {
                        continue;
                    }
                    if (!_clutchLicensed())
                    {
                        // The licence went away WHILE recording. The buffer is discarded rather than
                        // flushed, and the log line is the record that anything happened at all.
                        _logger.LogInformation("Session {Id} abandoned: Clutch licence gone", _active.Id);
                        // The abandoned session is never given an end time in the store.
                        _chunks.Clear();
                        _active = null;
                        continue;
                    }
                    FlushAllLocked();
                }
            }
        }
        finally
        {
            _sampler.SampleReady -= OnSlowSample;
            _sampler.FastSampleReady -= OnFastSample;
            try
            {
                // Flushes and ends a session still open at shutdown. It returns null if none is
                // open.
                Stop();
            }
            catch (Exception ex)
            {
                // Shutdown: an open session row simply stays without an end time.
                _logger.LogWarning(ex, "session close at shutdown failed");
            }
        }
    }

    private void OnSlowSample(BundleResult bundle)
    {
        // A slow beat with no sample or no readings adds nothing.
        if (bundle.Sample == null || bundle.Readings == null)
        {
            return;
        }
        Ingest(bundle.Sample, bundle.Readings, LaneSlow);
    }

    private void OnFastSample(FastLaneResult fast)
    {
        if (fast.Sample == null)
        {
            return;
        }
        Ingest(fast.Sample, fast.Readings, LaneFast);
    }

    private void Ingest(SampleInfo sample, SensorReadingResult[] readings, string lane)
    {
        lock (_lock)
        {
            var session = _active;
            if (session == null)
            {
                return;
            }

            // Wall time of this sample, off the shared counter, so deltas line up with the anchor.
            var ticks = sample.QpcTicks - session.AnchorQpcTicks;
            // For example, an anchor of 1,000,000 ms with 25,000,000 ticks elapsed at 10,000,000
            // Hz gives 1,002,500 ms.
            var tMs = session.AnchorUnixMs + (long)Math.Round(ticks * 1000.0 / session.QpcFrequencyHz);

            foreach (var reading in readings)
            {
                // Only "ok" readings with a finite float value are kept. NaN, infinities and
                // missing values are skipped.
                if (reading.Status != "ok" || reading.Value is not float v || !float.IsFinite(v))
                {
                    continue;
                }
                AddPointLocked(session.Id, (reading.Id, lane), tMs, v);
            }
        }
    }

    // Pre-stamped points, for the event-driven adapters (input activity). They do not take samples,
    // so they cannot ride a sample beat the way Ingest does.
    public void IngestPoints(string lane, IReadOnlyList<(long Qpc, string Name, float Value)> points)
    {
        lock (_lock)
        {
            var session = _active;
            if (session == null)
            {
                return;
            }
            foreach (var (qpc, name, value) in points)
            {
                if (!float.IsFinite(value))
                {
                    continue;
                }
                // A qpc earlier than the anchor gives a negative offset, so the point is timed
                // before the anchor.
                var ticks = qpc - session.AnchorQpcTicks;
                var tMs = session.AnchorUnixMs + (long)Math.Round(ticks * 1000.0 / session.QpcFrequencyHz);
                AddPointLocked(session.Id, (name, lane), tMs, value);
            }
        }
    }

    private void AddPointLocked(long sessionId, (string Metric, string Lane) key, long tMs, float value)
    {
        if (!_chunks.TryGetValue(key, out var chunk))
        {
            chunk = new Chunk { StartMs = tMs };
            _chunks[key] = chunk;
        }

        // The chunk's start is its first point; deltas are relative to that, not to the session.
        if (chunk.Deltas.Count == 0)
        {
            chunk.StartMs = tMs;
        }
        var delta = tMs - chunk.StartMs;
        // An int delta covers about 24.8 days (2,147,483,647 ms). A sample earlier than the chunk
        // start would also give a negative delta.
        if (delta is < 0 or > int.MaxValue)
        {
            // Out of chunk range (a clock step, or a far-future timestamp): close this chunk and
            // start another rather than corrupting the delta.
            FlushChunkLocked(sessionId, key, chunk);
            // The flush left the chunk empty, so this point becomes its new origin.
            chunk.StartMs = tMs;
            delta = 0;
        }

        chunk.Deltas.Add((int)delta);
        chunk.Values.Add(value);
        if (chunk.Deltas.Count >= ChunkPoints)
        {
            FlushChunkLocked(sessionId, key, chunk);
        }
    }

    private void FlushAllLocked()
    {
        if (_active == null)
        {
            return;
        }
        foreach (var (key, chunk) in _chunks)
        {
            FlushChunkLocked(_active.Id, key, chunk);
        }
    }

    private void FlushChunkLocked(long sessionId, (string Metric, string Lane) key, Chunk chunk)
    {
        if (chunk.Deltas.Count == 0)
        {
            return;
        }
        try
        {
            // The spans are views over the lists' own storage. The lists must not change until the
            // call returns, and they are cleared only afterwards.
            _store!.AppendSessionChunk(sessionId, key.Metric, key.Lane, chunk.StartMs,
                CollectionsMarshal.AsSpan(chunk.Deltas), CollectionsMarshal.AsSpan(chunk.Values));
        }
        catch (Exception ex)
        {
            // A failed chunk loses the newest few points, which is preferable to losing the session.
            _logger.LogWarning(ex, "session chunk write failed ({Metric}/{Lane})", key.Metric, key.Lane);
        }
        // Cleared even after a failed write, so failed points are dropped and never retried.
        chunk.Deltas.Clear();
        chunk.Values.Clear();
        // Marks the chunk as empty. The next point overwrites this value before any delta is
        // taken.
        chunk.StartMs = long.MinValue;
    }

    private sealed class Chunk
    {
        public long StartMs;
        public readonly List<int> Deltas = new(ChunkPoints);
        public readonly List<float> Values = new(ChunkPoints);
    }
}
