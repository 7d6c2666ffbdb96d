using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Sampling;

/// <summary>
/// The one place the hardware is read on a schedule. The slow lane reads a full bundle every
/// <see cref="CurrentInterval"/>, appends the contributors' readings, stamps the sample and
/// publishes it as <see cref="Latest"/>; the fast lane reads the provider's fast lane every
/// <see cref="FastInterval"/> while a client is present and publishes it as
/// <see cref="LatestFast"/>. Consumers read the latest values or subscribe to the events; none of
/// them reads the hardware itself.
/// </summary>
internal sealed class SensorSampler : BackgroundService
{
    /// <summary>The slow interval while a client is present and watching the readings move.</summary>
    internal static readonly TimeSpan PresentInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// The slow interval with nobody watching: 1 Hz, the pace alerts and incidents are written
    /// for, and well under the 5 s after which the fan engine treats a sample as stale.
    /// </summary>
    internal static readonly TimeSpan IdleInterval = TimeSpan.FromSeconds(1);

    public static TimeSpan DefaultFastInterval { get; } = TimeSpan.FromMilliseconds(250);

    private readonly ISnapshotProvider _provider;
    private readonly ClientPresence _presence;
    private readonly ILogger<SensorSampler> _log;
    private readonly object _contributorsLock = new();
    private IReadingContributor[] _contributors = [];

    private BundleResult? _latest;
    private FastLaneResult? _latestFast;
    private long _seq;
    private long _fastSeq;
    private int _overruns;
    private int _fastOverruns;

    public SensorSampler(ISnapshotProvider provider, ClientPresence presence, ILogger<SensorSampler> log)
    {
        _provider = provider;
        _presence = presence;
        _log = log;
    }

    /// <summary>The newest full sample; null until the first pass has finished.</summary>
    public BundleResult? Latest => Volatile.Read(ref _latest);

    /// <summary>The newest fast-lane sample; null until one has been read.</summary>
    public FastLaneResult? LatestFast => Volatile.Read(ref _latestFast);

    public event Action<BundleResult>? SampleReady;

    public event Action<FastLaneResult>? FastSampleReady;

    public TimeSpan CurrentInterval => _presence.IsPresent ? PresentInterval : IdleInterval;

    public TimeSpan FastInterval => DefaultFastInterval;

    public void RegisterContributor(IReadingContributor contributor)
    {
        lock (_contributorsLock)
            _contributors = [.. _contributors, contributor];
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
        Task.WhenAll(
            Task.Factory.StartNew(() => SlowLoop(stoppingToken), stoppingToken,
                TaskCreationOptions.LongRunning, TaskScheduler.Default),
            Task.Factory.StartNew(() => FastLoop(stoppingToken), stoppingToken,
                TaskCreationOptions.LongRunning, TaskScheduler.Default));

    private void SlowLoop(CancellationToken ct)
    {
        WaitHandle[] wake = [ct.WaitHandle, _presence.Arrived];
        while (!ct.IsCancellationRequested)
        {
            TimeSpan interval = CurrentInterval;
            long started = Stopwatch.GetTimestamp();
            SamplePass(interval);
            TimeSpan left = interval - Stopwatch.GetElapsedTime(started);
            // A client's arrival cuts the wait short, so its first request sees a fresh sample.
            if (left > TimeSpan.Zero) WaitHandle.WaitAny(wake, left);
        }
    }

    private void FastLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TimeSpan interval = FastInterval;
            long started = Stopwatch.GetTimestamp();
            if (_presence.IsPresent) FastPass(interval);
            TimeSpan left = interval - Stopwatch.GetElapsedTime(started);
            if (left > TimeSpan.Zero) ct.WaitHandle.WaitOne(left);
        }
    }

    /// <summary>
    /// One slow pass. A read that throws is logged and publishes nothing, so <see cref="Latest"/>
    /// keeps the previous sample and the sequence does not move.
    /// </summary>
    internal void SamplePass(TimeSpan interval)
    {
        long started = Stopwatch.GetTimestamp();
        BundleResult bundle;
        long qpc;
        try
        {
            bundle = _provider.ReadBundle(out qpc);
        }
        catch (Exception ex)
        {
            _log.LogWarning("[sampler] sensor pass failed: " + ex.GetType().Name + ": " + ex.Message);
            return;
        }

        var readings = new List<SensorReadingResult>(bundle.Readings ?? []);
        IReadingContributor[] contributors;
        lock (_contributorsLock) contributors = _contributors;
        foreach (IReadingContributor contributor in contributors)
        {
            try
            {
                readings.AddRange(contributor.Contribute(qpc));
            }
            catch (Exception ex)
            {
                _log.LogWarning($"[sampler] {contributor.GetType().Name} failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        SampleInfo sample = Stamp(_seq++, qpc, started, interval, ref _overruns);
        bundle = bundle with { Sample = sample, Readings = readings.ToArray() };
        Volatile.Write(ref _latest, bundle);
        Raise(SampleReady, bundle);
    }

    /// <summary>
    /// One fast pass. Null from the provider (no full pass yet, or no fast lane) publishes
    /// nothing.
    /// </summary>
    internal void FastPass(TimeSpan interval)
    {
        long started = Stopwatch.GetTimestamp();
        FastLaneResult? fast;
        long qpc;
        try
        {
            fast = _provider.ReadFastLane(out qpc);
        }
        catch (Exception ex)
        {
            _log.LogWarning("[sampler] fast pass failed: " + ex.GetType().Name + ": " + ex.Message);
            return;
        }
        if (fast is null) return;

        fast = fast with { Sample = Stamp(_fastSeq++, qpc, started, interval, ref _fastOverruns) };
        Volatile.Write(ref _latestFast, fast);
        Raise(FastSampleReady, fast);
    }

    /// <summary>
    /// The sample's stamp. The wall clock is taken back to the moment of <paramref name="qpc"/>,
    /// so UnixMs and QpcTicks name the same instant; a pass longer than its interval counts as an
    /// overrun.
    /// </summary>
    private static SampleInfo Stamp(long seq, long qpc, long started, TimeSpan interval, ref int overruns)
    {
        long now = Stopwatch.GetTimestamp();
        TimeSpan duration = Stopwatch.GetElapsedTime(started, now);
        if (duration > interval) overruns++;
        long unixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            - (now - qpc) * 1000 / Stopwatch.Frequency;
        return new SampleInfo(seq, unixMs, qpc, Stopwatch.Frequency, (int)duration.TotalMilliseconds,
            (int)interval.TotalMilliseconds, overruns);
    }

    /// <summary>Each handler runs on its own, so one that throws does not keep the sample from the rest.</summary>
    private void Raise<T>(Action<T>? handlers, T value)
    {
        if (handlers is null) return;
        foreach (Action<T> handler in handlers.GetInvocationList().Cast<Action<T>>())
        {
            try
            {
                handler(value);
            }
            catch (Exception ex)
            {
                _log.LogWarning($"[sampler] a sample handler failed: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }
}
