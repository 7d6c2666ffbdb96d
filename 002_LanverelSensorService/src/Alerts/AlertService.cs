using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Lanverel.SensorService.Fans.Control;
using Lanverel.SensorService.Licensing;
using Lanverel.SensorService.Sampling;
using Lanverel.SensorService.Smart;

namespace Lanverel.SensorService.Alerts;

/// <summary>
/// Runs the alert rules over the seam the sampler already fills, and keeps the last
/// <see cref="EventsKept"/> of what it decided. Reading rides the seam; input is the one extra
/// thing, and its cost is bounded and says what it is.
/// </summary>
internal sealed class AlertService : BackgroundService
{
    public const int EventsKept = 200;
    public const int EventsPerAnswer = 40;

    private readonly ILogger<AlertService> _logger;
    private readonly SensorSampler _sampler;
    private readonly LicenseGate _gate;
    private readonly FanControlEngine? _fanControl;
    private readonly ISnapshotProvider _provider;
    private readonly AlertStore _store;
    private readonly AlertEngine _engine;
    private readonly WheaReader _whea;

    private readonly object _lock = new();
    private readonly LinkedList<JsonObject> _events = new();
    private long _seq;
    private List<AlertRuleStatus> _statuses = new();

    private long _lastSampleSeq = -1;
    private long _lastFlush;
    private const long FanSnapshotEveryMs = 5_000;     // a fan snapshot polls WMI
    private const long FanStatusEveryMs = 10_000;      // control, waiting, and WMI owing nothing
    private const long SmartEveryMs = 600_000;         // same cadence the SMART tile polls on
    private const long WheaEveryMs = 300_000;
    private const long FlushEveryMs = 30_000;          // a clean stop costs nothing; a crash loses
                                                       // at most this much of state, never a rule
    // Fans, and what could have silenced one. None until asked: not knowing says so.
    private AlertFanInput _fans = AlertFanInput.None;
    private AlertFanChannel[] _channels = [];
    /// <summary>
    /// Half of long.MinValue, so the first "now - askedAt" cannot overflow and is far above any
    /// interval. The first wanted tick asks at once.
    /// </summary>
    private long _fansAskedAt = long.MinValue / 2;
    private long _channelsAskedAt = long.MinValue / 2;

    // SMART, and whether it could be asked for at all. A drive nobody can ask says no answer
    // was had: that and "all healthy" are not one fact.
    private AlertSmartInput _smart = AlertSmartInput.None;
    private long _smartAskedAt = long.MinValue / 2;
    private readonly SmartReadGate _smartGate;

    // WHEA, carried across ticks so a new error is a new entry, not the whole log every time.
    private AlertWheaInput _wheaInput = AlertWheaInput.None;
    private long _wheaAskedAt = long.MinValue / 2;
    private int _wheaInFlight; // the log can answer slowly; they stack up without this

    #region Source the seam lacks

    // Memory, root-disk and CPU utilization are not in any contract the sampler fills. The
    // disk and memory are asked from the OS directly. CPU utilization is the one thing here
    // that needs two reads, and says so: before the second read there is no number, and the
    // rule waits on that.
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
        public ulong ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX status);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);

    // The previous read of the cumulative cpu times. The kernel figure includes idle:
    // busy = (kernel - idle + user) / (kernel + user).
    private (ulong idle, ulong kernel, ulong user)? _cpuTimes;

    /// <summary>Busy fraction between two cumulative reads; null when nothing was counted between them.</summary>
    internal static double? CpuLoadPercent((ulong idle, ulong kernel, ulong user) was, (ulong idle, ulong kernel, ulong user) now)
    {
        // A counter that reads lower than before counts as zero. Idle is capped at the total
        // below. Example: was (100, 300, 100), now (160, 400, 150) gives idle 60 and total 150, so
        // busy is 90 / 150 = 60%.
        var dIdle = now.idle >= was.idle ? now.idle - was.idle : 0;
        var dTotal = (now.kernel >= was.kernel ? now.kernel - was.kernel : 0) + (now.user >= was.user ? now.user - was.user : 0);
        return dTotal == 0 ? null : Math.Clamp((dTotal - Math.Min(dIdle, dTotal)) * 100.0 / dTotal, 0, 100);
    }

    private static double? ReadMemoryLoadPercent()
    {
        // dwLength must hold the struct size before the call.
        var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        return GlobalMemoryStatusEx(ref status) ? MemoryLoadPercent(status.ullTotalPhys, status.ullAvailPhys) : null;
    }

    /// <summary>Occupied fraction of physical memory; null when the total is not known.</summary>
    internal static double? MemoryLoadPercent(ulong total, ulong available)
    {
        if (total == 0) return null;
        // Available is capped at total, so the unsigned subtraction cannot wrap. Example: total
        // 16000, available 4000 gives 75%.
        var used = total - Math.Min(available, total);
        return used * 100.0 / total;
    }

    private static double? ReadSystemDrivePercent()
    {
        try
        {
            var root = Path.GetPathRoot(Environment.SystemDirectory);
            if (string.IsNullOrEmpty(root)) return null;
            var drive = new DriveInfo(root);
            // A drive that is not ready, or reports no size, gives no figure.
            return !drive.IsReady || drive.TotalSize <= 0 ? null : (drive.TotalSize - drive.TotalFreeSpace) * 100.0 / drive.TotalSize;
        }
        catch (Exception) { return null; } // the disk read raced its unplugging: that reading owes nothing
    }
    #endregion

    public AlertService(
        ILogger<AlertService> logger,
        SensorSampler sampler,
        LicenseGate gate,
        FanControlEngine? fanControl,
        ISnapshotProvider provider,
        AlertStore store,
        SmartReadGate smartGate)
    {
        _logger = logger;
        _sampler = sampler;
        _gate = gate;
        _fanControl = fanControl;
        _provider = provider;
        _store = store;
        _smartGate = smartGate;
        _engine = new AlertEngine(store, null);
        _whea = new WheaReader(logger);
    }

    /// <summary>
    /// A rule fired: its id, its label, when, the rule as it fired and the unit of its value.
    /// Raised on the alert thread after the event is in the feed.
    /// </summary>
    public event Action<string, string, long, JsonObject, string>? RuleFired;

    public AlertStore Store => _store;
    public bool ControlLicensed => _gate.Current.ControlLicensed;

    /// <summary>
    /// With no stored rules, each call gives a fresh copy of the defaults.
    /// </summary>
    public List<AlertRule> Rules => _store.Rules ?? AlertRule.Defaults.ToList();

    /// <summary>Stored as given. The rules in force next tick re-fire from here; the live
    /// state is dropped, so a rule is never muted by one that used to carry its name.</summary>
    public List<AlertRule> PutRules(IReadOnlyList<AlertRule> rules)
    {
        _store.SaveRules(rules);
        lock (_lock)
        {
            // Recomputed under the lock so a concurrent EventsSince never sees a half-swapped
            // list.
            _statuses = _engine.Statuses(Rules); // what is armed answers at once, not a second later
        }
        return Rules;
    }

    /// <summary>Events after <paramref name="since"/>, the statuses, whether more is waiting,
    /// and whether the cut fell inside what was fired: eviction happens after commit, so a poller
    /// away a while cannot be told it missed nothing.</summary>
    public (long newSince, List<JsonObject> events, List<AlertRuleStatus> statuses, bool more, bool lost) EventsSince(long since)
    {
        lock (_lock)
        {
            // Page runs under the lock because Push mutates the list.
            var (newSince, events, lost, more) = Page(_events, _seq, since, EventsPerAnswer);
            // A copy, so the caller never holds the live status list.
            return (newSince, events, _statuses.ToList(), more, lost);
        }
    }

    /// <summary>
    /// One answer's worth, oldest first, and the second reading only the caller uses for the
    /// header. <c>notSince</c> is judged from the cached deque's floor; with nothing cached,
    /// nothing is called lost.
    /// </summary>
    internal static (long newSince, List<JsonObject> events, bool notSince, bool more) Page(
        IEnumerable<JsonObject> events, long head, long since, int max)
    {
        var result = new List<JsonObject>();
        // Any negative since means "start from now". It returns head with no events and no loss.
        if (since < 0) return (head, result, false, false); // snapshot request: nothing to page
        var snapshot = events.ToList();
        var floor = snapshot.Count > 0 ? (long?)snapshot[0]["seq"]!.GetValue<long>() : null;
        // Before the first event that was ever written the absent range is genuinely empty:
        // that is not a loss. since == floor-1 is the caller already holding the oldest.
        var notSince = floor is { } f && since < f - 1;
        foreach (var e in snapshot)
        {
            if (e["seq"]!.GetValue<long>() <= since) continue;
            // A full page hands back the last seq it carried, so the next call resumes right after
            // it. Otherwise the caller jumps to head.
            if (result.Count == max) return (result[^1]["seq"]!.GetValue<long>(), result, notSince, true);
            // Cloned so the caller owns nodes that are free of the stored feed and of the lock.
            result.Add((JsonObject)e.DeepClone());
        }
        return (head, result, notSince, false);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // After a downgrade the rules stayed where the licence had put them — disabled, out of
        // reach of a client that can at least read. They are theirs to set, not the licence's.
        _gate.Changed += FollowLicence;
        try
        {
            // Subscribed before this first call, so a change in between is still followed.
            FollowLicence(_gate.Current);
            while (!stoppingToken.IsCancellationRequested)
            {
                // A failed tick is logged, and the loop tries again a second later.
                try { TickOnce(); }
                catch (Exception ex) { _logger.LogWarning(ex, "alerts tick failed"); }
                // On stop this throws OperationCanceledException, which ends the loop below.
                await Task.Delay(Tick, stoppingToken);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Unhooked before the flush, so no licence change writes into a store being flushed.
            _gate.Changed -= FollowLicence;
            _store.Flush(); // a clean stop loses no state; a crash loses at most FlushEveryMs of it
        }
    }

    private void FollowLicence(LicenseSnapshot snapshot)
        => _store.FollowLicence(snapshot.ControlLicensed, LicenseGate.LicenceGone(snapshot.Reason));

    // 1 Hz, matching the sampler: readings move on the seq, input is asked at its own pace.
    public static readonly TimeSpan Tick = TimeSpan.FromSeconds(1);

    private void TickOnce()
    {
        var latest = _sampler.Latest;
        if (latest is null) return;
        var seq = latest.Sample?.Seq ?? -1;
        // When the sample has no seq (-1), every tick evaluates. When it has one, a seq already
        // seen is skipped.
        if (seq == _lastSampleSeq && seq != -1) return;
        _lastSampleSeq = seq;

        // Time follows the sample when there is one, so intervals are measured on sample time.
        var now = latest.Sample?.UnixMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var licensed = _gate.Current.ControlLicensed;
        var rules = Rules;
        var inForce = AlertRule.ForTier(rules, licensed).Where(r => r.Enabled).ToList();

        var readings = latest.Readings?.Select(ToReading).ToArray();
        var inputs = new AlertInputs(
            Readings: readings,
            Metrics: Metrics(latest, readings),
            Fans: FansIfWanted(inForce, latest, now),
            Smart: SmartIfWanted(inForce, now),
            Whea: WheaIfWanted(inForce, now));

        var fired = _engine.Evaluate(rules, licensed, inputs, now);

        lock (_lock)
        {
            foreach (var fe in fired) Push(fe, now);
            _statuses = _engine.Statuses(rules);
        }
        foreach (var fe in fired)
            if (fe.Type == "fired" && fe.Focused is { } rule)
                RuleFired?.Invoke(fe.RuleId, rule["label"]?.GetValue<string>() ?? "", now, (JsonObject)rule.DeepClone(),
                    fe.Entry?["unit"]?.GetValue<string>() ?? "");
        // _lastFlush starts at 0, so the first evaluated tick flushes.
        if (now - _lastFlush >= FlushEveryMs)
        {
            _lastFlush = now;
            _store.Flush(); // held states AND the feed: counts and resolutions, and since
                            // the DB, everything that happened since the last beat
        }
    }

    /// <summary>
    /// One engine event into the guest's feed, in the commit, not in anyone's iteration.
    /// </summary>
    private void Push(AlertEngineEvent e, long now)
    {
        // Only called under _lock. Seq starts at 1 and only rises, so since = 0 pages everything
        // still kept.
        _seq++;
        var el = new JsonObject
        {
            ["seq"] = _seq, ["at"] = now, ["type"] = e.Type, ["ruleId"] = e.RuleId,
            ["entryId"] = e.EntryId, ["level"] = e.Level,
            ["entry"] = e.Entry?.DeepClone(), // the fired entry, detached: one object per event
            ["focused"] = e.Focused?.DeepClone(),
        };
        _events.AddLast(el);
        while (_events.Count > EventsKept) _events.RemoveFirst();
    }

    /// <summary>
    /// A FiniteFloat is a double that has survived both JSON directions (sensor.schema). If
    /// the sampler ever stops enforcing that, a NaN here would make <c>AlertNumberJson</c>
    /// inside the value test snap to its fallback forever — the same reading, every tick — and
    /// an Infinity would price infinite risk. Silence says the same thing and fires nothing.
    /// </summary>
    internal static AlertReading ToReading(SensorReadingResult r) => new(
        Id: r.Id, Label: r.Label, Unit: r.Unit,
        Value: r.Status == "ok" && r.Value is { } f && float.IsFinite(f) ? f : null,
        Reason: r.Status == "ok" && r.Value is { } g && float.IsFinite(g) ? null : r.Reason,
        Device: r.Device);

    /// <summary>The thresholds whose metric the source does not report are read by name here,
    /// because a rule against an absent metric waits and says so — and "waiting" for a metric
    /// the sampler can never fill is a rule nobody can read. Memory, root-disk and CPU
    /// utilization are asked directly. Everything else is folded down from the reading
    /// already taken.</summary>
    private AlertMetric[] Metrics(BundleResult bundle, AlertReading[]? readings)
    {
        var limit = AlertMetrics.CpuLimitC(readings);
        var list = new List<AlertMetric>(6);
        void Add(string id, double? v, bool approximate = false, string? reason = null)
        {
            var band = v is { } val ? AlertMetrics.Band(id, val, limit) : null;
            // A missing value with no stated reason reads "no_reading". The band is only computed
            // for a value.
            list.Add(new AlertMetric(id, v, AlertMetrics.UnitOf(id), band, approximate, v is { } ? null : reason ?? "no_reading"));
        }

        Add("cpu-usage", ReadCpuPercent());
        Add("memory-load", ReadMemoryLoadPercent());

        var cpu = bundle.Cpu;
        Add("cpu-temperature",
            cpu.Status == "live" && cpu.ValueCelsius is { } c && float.IsFinite(c) ? c : null,
            approximate: string.Equals(cpu.Confidence, "low", StringComparison.OrdinalIgnoreCase),
            reason: cpu.FailureReason);

        var gpu = StrongestGpu(bundle);
        Add("gpu-usage", gpu?.LoadPct, reason: gpu?.FailureReason);
        Add("gpu-temperature", gpu?.TemperatureC, reason: gpu?.FailureReason);

        Add("disk-system-load", ReadSystemDrivePercent());

        return list.ToArray();
    }

    /// <summary>
    /// The GPU figure a global threshold is read against. The bundle carries the primary
    /// adapter AND the adapter list, so the same card usually arrives twice; the first by
    /// adapter id wins, and this re-elects the card with the highest tier score so the reading
    /// is not thrown away on a walk the primary happened to lose.
    /// </summary>
    private static GpuResult? StrongestGpu(BundleResult bundle)
    {
        // Only a card that measured something stands in: a narrower card that reads nothing
        // must not shadow one that does just because it sorts ahead.
        if (bundle.Gpu is { } measured && (measured.LoadPct is not null || measured.TemperatureC is not null))
            return measured;
        GpuAdapterResult? best = null;
        foreach (var a in bundle.Gpus)
        {
            if (a.LoadPct is null && a.TemperatureC is null) continue;
            // Strict greater-than: on equal scores the first adapter listed stays.
            if (best is null || a.TierScore > best.TierScore) best = a;
        }
        return best is null
            ? null
            : new GpuResult(best.Name, best.Status, best.LoadPct, best.TemperatureC,
                best.VramUsedMb, best.VramTotalMb, best.PowerW, best.CoreClockMhz,
                best.MemoryClockMhz, best.FanRpm, best.FailureReason);
    }

    // CPU utilization is the busy fraction of cpu time since the last read, as a
    // percentage. The first read has no previous interval: no figure, and the rule waits.
    private double? ReadCpuPercent()
    {
        if (!GetSystemTimes(out var idle, out var kernel, out var user)) return null;
        var now = (idle, kernel, user);
        var was = _cpuTimes;
        // Stored even on the first read, which has nothing to compare against and returns null.
        _cpuTimes = now;
        return was is { } w ? CpuLoadPercent(w, now) : null;
    }

    /// <summary>What could have silenced a fan, each asked at its own pace.</summary>
    private AlertFanInput FansIfWanted(List<AlertRule> inForce, BundleResult bundle, long now)
    {
        // With no fan rule nothing is asked, and the timers keep their old values.
        if (!inForce.Any(r => r.Kind == "fan-stopped")) return AlertFanInput.None;

        if (now - _channelsAskedAt >= FanStatusEveryMs)
        {
            _channelsAskedAt = now;
            try
            {
                var status = _fanControl?.Status;
                if (status is not null)
                    _channels = status.Channels.Select(c =>
                        new AlertFanChannel(c.ChannelId, c.Controllable, c.ActiveMode == FanChannelMode.Auto,
                            c.BlockReason, c.Unreadable, c.TachShownOn)).ToArray();
            }
            catch (Exception ex) { _logger.LogDebug(ex, "alerts: fan-control status unread"); }
        }

        // The timer moves only when the bundle has fans. Without them the next tick asks again.
        if (now - _fansAskedAt >= FanSnapshotEveryMs && bundle.Fans is { } probed)
        {
            _fansAskedAt = now;
            try
            {
                var snapshot = _provider.ComposeFanSnapshot(probed);
                var fans = snapshot.Groups.SelectMany(g => g.Fans)
                    .Select(f => new AlertFan(f.Id, f.Label, f.Rpm)).ToArray();
                _fans = new AlertFanInput(fans, now, _channels, false);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "alerts: fan snapshot unread");
                // The previous fans stay and are marked as a problem.
                _fans = _fans with { Problem = true }; // asked and came back empty: the MISSING
                                                       // trigger, never a claim of running
            }
        }

        // The channels can be newer than the fan snapshot. The latest ones are always attached.
        return _fans with { Channels = _channels };
    }

    /// <summary>
    /// What SMART has to say, read off the tick at its own pace: the same ten minutes the
    /// UI polls it on, and single-flight across panel and tray, because STORAGE_QUERY_PROPERTY
    /// is synchronous and a wedged device blocks that read for the full timeout.
    /// </summary>
    private AlertSmartInput SmartIfWanted(List<AlertRule> inForce, long now)
    {
        if (!inForce.Any(r => r.Kind == "smart-change")) return AlertSmartInput.None;

        // The time check runs first, so the gate is only taken when a read is due. If the gate is
        // busy, the time is not moved and the next tick tries again.
        if (now - _smartAskedAt >= SmartEveryMs && _smartGate.TryEnter())
        {
            _smartAskedAt = now;
            _ = Task.Run(() =>
            {
                try
                {
                    var drives = _provider.QuerySmart().Select(d =>
                        new AlertDrive(d.Model, d.WearPercent is { } w ? (double?)w : null,
                            d.ReallocatedSectors, d.MediaErrors, d.SmartHealthOk, !d.Available)).ToArray();
                    // Stamped at completion on the wall clock, not with the sample time.
                    _smart = new AlertSmartInput(drives, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), false);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "alerts: SMART unread");
                    _smart = _smart with { Problem = true }; // asked and failed: the MISSING trigger,
                                                             // never "healthy" (SMART could not be
                                                             // ASKED is its own reading)
                }
                finally { _smartGate.Exit(); }
            });
        }

        // The read runs in the background. This returns whatever the last finished read left,
        // which is None on the first due tick.
        return _smart;
    }

    /// <summary>
    /// The Windows Hardware Error Architecture log, off the tick: reading it is slow, and it
    /// runs apart the same way SMART does. Single-flight, so a read the log answers slowly does
    /// not stack a second one on the first.
    /// </summary>
    private AlertWheaInput WheaIfWanted(List<AlertRule> inForce, long now)
    {
        if (!inForce.Any(r => r.Kind == "hardware-error")) return AlertWheaInput.None;

        // Same ordering as SMART. While a read is in flight the time stays put and the next tick
        // retries.
        if (now - _wheaAskedAt >= WheaEveryMs && Interlocked.CompareExchange(ref _wheaInFlight, 1, 0) == 0)
        {
            _wheaAskedAt = now;
            _ = Task.Run(() =>
            {
                // A null result keeps the last input, marked as a problem. The flag is cleared in
                // finally however Read ends.
                try { _wheaInput = _whea.Read(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) ?? _wheaInput with { Problem = true }; }
                finally { Interlocked.Exchange(ref _wheaInFlight, 0); }
            });
        }

        return _wheaInput;
    }
}
