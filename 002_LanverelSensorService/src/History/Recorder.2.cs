using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Lanverel.SensorService.Game;
using Lanverel.SensorService.Licensing;
using Lanverel.SensorService.Sampling;

namespace Lanverel.SensorService.History;

/// <summary>
/// The always-on half of the history: a hosted task that ticks while the Control licence is
/// valid, samples CPU usage and memory load itself, takes temperature, power, clock and fan
/// readings from the sampler's latest bundle, and appends them to the history store every
/// five seconds. Each bundle is recorded once, keyed by its sequence number.
///
/// Recorded metrics: cpu-usage (CPU counter), memory-load (GlobalMemoryStatusEx),
/// cpu-temperature, cpu-power, cpu-frequency, gpu-usage, gpu-temperature, gpu-core-clock and
/// gpu-fan (latest bundle).
/// </summary>
internal sealed class Recorder : BackgroundService
{
    /// <summary>
    /// The wait starts only after a tick has finished, so ticks are five seconds plus the tick's
    /// own time apart.
    /// </summary>
    private static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan CompactInterval = TimeSpan.FromHours(1);

    /// <summary>
    /// The first wait after Open fails to bring the store up, and the longest a retry ever
    /// waits. The waits double between those two.
    /// </summary>
    internal static readonly TimeSpan FirstOpenRetry = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Starting at thirty seconds and doubling, the waits run 30 s, 60 s, 120 s, 240 s, then stay
    /// at 300 s, because 480 s is cut down to this cap.
    /// </summary>
    internal static readonly TimeSpan MaxOpenRetry = TimeSpan.FromMinutes(5);

    private const string EffectiveCpuClockReadingId = "cpu.0.clock.effective";

    private readonly ILogger<Recorder> _logger;
    private readonly LicenseGate _gate;
    private readonly HistoryStore _store;
    private readonly SensorSampler _sampler;
    private readonly string _dataDir;

    private PerformanceCounter? _cpuCounter;
    /// <summary>
    /// Starts at zero against Environment.TickCount64, so the first recorded tick compacts at once
    /// on a machine that has been up for at least an hour.
    /// </summary>
    private long _lastCompactTicks;

    /// <summary>
    /// Seq of the last bundle already written, so the merge records each bundle once rather
    /// than re-recording a cached value on every tick.
    /// </summary>
    private long _lastRecordedSeq = -1;

    /// <summary>
    /// When the next attempt to bring the store up is allowed, and how long the next wait is.
    /// They start at "try now" and zero.
    /// </summary>
    private DateTime _nextOpenAttemptUtc = DateTime.MinValue;
    private TimeSpan _openRetryDelay = TimeSpan.Zero;

    public Recorder(ILogger<Recorder> logger, LicenseGate gate, HistoryStore store, SensorSampler sampler)
        : this(logger, gate, store, sampler, LicenseGate.MachineDataDir)
    {
    }

    internal Recorder(ILogger<Recorder> logger, LicenseGate gate, HistoryStore store, SensorSampler sampler, string dataDir)
    {
        _logger = logger;
        _gate = gate;
        _store = store;
        _sampler = sampler;
        _dataDir = dataDir;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Subscribing before the current snapshot is read means that a change landing between the
        // two still reaches FollowLicence.
        _gate.Changed += FollowLicence;
        try
        {
            // LicenseGate's constructor validates before any observer is attached, so the
            // recorder's own start reacts to that current snapshot directly.
            FollowLicence(_gate.Current);

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    TickOnce();
                }
                catch (Exception ex)
                {
                    // A failed tick is only logged, and the loop tries again after the usual wait.
                    _logger.LogWarning(ex, "recorder tick failed");
                }
                await Task.Delay(SampleInterval, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Detached on every exit path, including cancellation, so the gate keeps no handler to
            // a stopped recorder.
            _gate.Changed -= FollowLicence;
        }
    }

    /// <summary>
    /// The recorder ticks only while a validated Control licence stands: a valid one opens the
    /// store, a licence that is gone removes the history, and a suspended one closes the store
    /// and keeps the history.
    /// </summary>
    private void FollowLicence(LicenseSnapshot snapshot)
    {
        if (snapshot.ControlLicensed)
        {
            _logger.LogInformation("Control licence validated; recorder starting");
            // A fresh start is worth trying at once, whatever the last failed attempt was waiting out.
            _openRetryDelay = TimeSpan.Zero;
            _nextOpenAttemptUtc = DateTime.MinValue;
            EnsureOpen();
            return;
        }

        // Once the store is closed and the history folder is already gone, there is nothing
        // left to take.
        if (!_store.IsOpen && !System.IO.Directory.Exists(System.IO.Path.Combine(_dataDir, "history")))
            return;

        // Only a licence that is gone deletes the history; every other unlicensed reason just
        // closes the store.
        if (LicenseGate.LicenceGone(snapshot.Reason))
        {
            _logger.LogInformation("Control licence gone ({Reason}); recorder stopping and removing history", snapshot.Reason ?? "-");
            _store.DeleteAllData(_dataDir);
        }
        else
        {
            _logger.LogWarning("Control licence suspended ({Reason}); recorder stopping, history kept", snapshot.Reason ?? "-");
            _store.Close();
        }
    }

    private void EnsureOpen()
    {
        string? failure = null;
        Exception? cause = null;
        try
        {
            _store.Open(_dataDir);
            if (_store.IsOpen)
            {
                _openRetryDelay = TimeSpan.Zero;
                _nextOpenAttemptUtc = DateTime.MinValue;
                // Runs after every successful open, so rows that failed to go on one open are
                // tried again on the next.
                RemoveLegacySessions(_store, _logger);
                return;
            }
            // Open gives up quietly, so its own account of why is the reason to report.
            failure = _store.LastOpenFailure ?? "no_store";
        }
        catch (Exception ex)
        {
            cause = ex;
            failure = _store.LastOpenFailure ?? ex.GetType().Name;
        }

        // Reported at error level on the first failure, and at information level on each retry after it.
        var firstTry = _openRetryDelay == TimeSpan.Zero;
        _openRetryDelay = NextOpenRetry(_openRetryDelay);
        _nextOpenAttemptUtc = DateTime.UtcNow + _openRetryDelay;
        if (firstTry)
            _logger.LogError(cause, "history store did not open ({Reason}); nothing is recorded, the recorder tries again in {Delay} and then less often, and its status says why", failure, _openRetryDelay);
        else
            _logger.LogInformation("history store still does not open ({Reason}); next try in {Delay}", failure, _openRetryDelay);
    }

    /// <summary>
    /// How long to wait before trying the store again after the wait just spent: starts at
    /// <see cref="FirstOpenRetry"/> and doubles up to <see cref="MaxOpenRetry"/>.
    /// </summary>
    internal static TimeSpan NextOpenRetry(TimeSpan current) =>
        current == TimeSpan.Zero
            ? FirstOpenRetry
            : TimeSpan.FromTicks(Math.Min((current * 2).Ticks, MaxOpenRetry.Ticks));

    /// <summary>
    /// Removes session rows left in the history store from before sessions moved to their own
    /// database. A failure here is logged and the recorder carries on; the next open tries again.
    /// </summary>
    internal static int RemoveLegacySessions(HistoryStore store, ILogger logger)
    {
        if (!store.IsOpen)
            return 0;
        try
        {
            var removed = store.DeleteLegacySessions();
            if (removed > 0)
                logger.LogInformation("removed {Count} sessions recorded into Control's history before sessions moved to Lanverel Clutch", removed);
            return removed;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "removing sessions left in Control's history failed; the recorder carries on");
            return 0;
        }
    }

    private void TickOnce()
    {
        // Checked on every tick as well as in the event handler, so a tick that races a licence
        // change records nothing.
        if (!_gate.Current.ControlLicensed)
            return;

        // A tick that finds the store shut may open it, but only once the retry wait has passed.
        if (!_store.IsOpen && DateTime.UtcNow >= _nextOpenAttemptUtc)
            EnsureOpen();
        // While the store is paused, nothing is appended and no compaction runs.
        if (!_store.IsOpen || _store.GetPaused())
            return;

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Nine is the number of metrics that can be recorded.
        var batch = new List<(string MetricId, double Value)>(9);

        var cpuUsage = ReadCpuPercent();
        if (cpuUsage is { } pct)
            batch.Add(("cpu-usage", pct));
        var memoryLoad = ReadMemoryLoadPercent();
        if (memoryLoad is { } mem)
            batch.Add(("memory-load", mem));

        // Each bundle is recorded once, by its sequence number.
        var bundle = _sampler.Latest;
        // A bundle without a sample counts as seq -1, which is also the starting value of
        // _lastRecordedSeq.
        var seq = bundle?.Sample?.Seq ?? -1;
        if (bundle is not null && seq != _lastRecordedSeq)
        {
            // The bundle is marked as recorded before its samples are read: if reading them
            // throws, this tick appends nothing and the bundle is not tried again.
            _lastRecordedSeq = seq;
            foreach (var sample in BundleSamples(bundle))
                batch.Add(sample);
        }

        _store.Append(now, batch);

        var nowTicks = Environment.TickCount64;
        // TickCount64 is milliseconds since boot and ignores wall-clock changes, so compaction
        // runs at most once every 3,600,000 ms of uptime.
        if (nowTicks - _lastCompactTicks >= (long)CompactInterval.TotalMilliseconds)
        {
            _lastCompactTicks = nowTicks;
            _store.Compact(now);
        }
    }

    /// <summary>
    /// The bundle's GPU summary when it carries a load or a temperature; otherwise the adapter
    /// with the highest tier score that carries either.
    /// </summary>
    private static GpuResult? StrongestGpu(BundleResult bundle)
    {
        var summary = bundle.Gpu;
        if (summary is not null && (summary.LoadPct is not null || summary.TemperatureC is not null))
            return summary;

        GpuAdapterResult? best = null;
        foreach (var adapter in bundle.Gpus)
        {
            if (adapter.LoadPct is null && adapter.TemperatureC is null)
                continue;
            // The comparison is strict, so on equal scores the adapter that comes first in the
            // list is kept.
            if (best is null || adapter.TierScore > best.TierScore)
                best = adapter;
        }
        return best is null
            ? null
            : new GpuResult(best.Name, best.Status, best.LoadPct, best.TemperatureC,
                best.VramUsedMb, best.VramTotalMb, best.PowerW, best.CoreClockMhz,
                best.MemoryClockMhz, best.FanRpm, best.FailureReason);
    }

    /// <summary>Reads the bundle's temperatures, power, clocks and fan speed into history points.</summary>
    internal static IEnumerable<(string MetricId, double Value)> BundleSamples(BundleResult bundle)
    {
        // The CPU temperature is recorded only while its status is live.
        if (bundle.Cpu.Status == "live" && bundle.Cpu.ValueCelsius is { } cpuTemp)
            yield return ("cpu-temperature", cpuTemp);
        if (bundle.CpuPower?.PackagePowerW is { } power)
            yield return ("cpu-power", power);
        if (EffectiveCpuClockMhz(bundle) is { } cpuClock)
            yield return ("cpu-frequency", cpuClock);

        var gpu = StrongestGpu(bundle);
        if (gpu?.LoadPct is { } usage)
            yield return ("gpu-usage", usage);
        if (gpu?.TemperatureC is { } gpuTemp)
            yield return ("gpu-temperature", gpuTemp);
        if (gpu?.CoreClockMhz is { } gpuClock)
            yield return ("gpu-core-clock", gpuClock);
        if (gpu?.FanRpm is { } gpuFan)
            yield return ("gpu-fan", gpuFan);
    }

    private static double? EffectiveCpuClockMhz(BundleResult bundle)
    {
        if (bundle.Readings is null)
            return null;

        foreach (var reading in bundle.Readings)
        {
            if (reading.Id != EffectiveCpuClockReadingId)
                continue;

            // Only the first reading with this id counts; if its status is not "ok" or it has no
            // value, there is no clock reading, even when a later reading has one.
            return reading is { Status: "ok", Value: { } value }
                ? value
                : null;
        }

        return null;
    }

    private double? ReadCpuPercent()
    {
        try
        {
            if (_cpuCounter is null)
            {
                _cpuCounter = CreateCpuCounter();
                if (_cpuCounter is null)
                    return null;
                // The first read of a rate counter is always zero, so the first reading waits a tick.
                _cpuCounter.NextValue();
                return null;
            }
            // Values outside 0–100 are pinned to that range.
            return Math.Clamp(_cpuCounter.NextValue(), 0f, 100f);
        }
        catch (Exception)
        {
            // After any failure, the next tick builds a fresh counter, and that counter's first
            // read is skipped again.
            _cpuCounter?.Dispose();
            _cpuCounter = null;
            return null;
        }
    }

    private static PerformanceCounter? CreateCpuCounter()
    {
        // Processor Utility first; classic Processor Time is the fallback where the utility
        // counter is missing.
        try
        {
            return new PerformanceCounter("Processor Information", "% Processor Utility", "_Total", readOnly: true);
        }
        catch (Exception)
        {
            try
            {
                return new PerformanceCounter("Processor", "% Processor Time", "_Total", readOnly: true);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Field order and sizes have to match the native structure: two uints and seven ulongs make 64
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

    private static double? ReadMemoryLoadPercent()
    {
        var status = new MEMORYSTATUSEX
        {
            dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>()
        };
        if (!GlobalMemoryStatusEx(ref status))
            return null;
        // dwMemoryLoad is already a whole percentage from 0 to 100.
        return status.dwMemoryLoad;
    }

    public override void Dispose()
    {
        _cpuCounter?.Dispose();
        base.Dispose();
    }
}
