/*
 * Samples the Windows GPU Engine counter tree once per call, turns each engine instance's
 * utilisation into a rate against the sample kept from the previous call, and folds the rates into
 * per-adapter, per-process and busiest-engine figures. It then adds dedicated VRAM for the busiest
 * adapter. Read runs ReadCore on a pool thread under a deadline and a two-strike breaker. ReadCore
 * holds StateLock while it uses the cached categories and the Engines table. The first pass only
 * primes samples and returns null, so rates appear from the second call on.
 */
using System.Collections;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Lanverel.SensorService.Lhm;

/// <summary>
/// Reads GPU load and dedicated VRAM from the Windows <c>GPU Engine</c> and
/// <c>GPU Adapter Memory</c> performance counters.
/// <para>
/// One <c>GPU Engine</c> read gives three results:
/// <list type="bullet">
/// <item><description>the <b>3D</b> engine total per adapter, which is the reported load;</description></item>
/// <item><description>the 3D engine total per process;</description></item>
/// <item><description>the busiest single engine of each process, of any engine type.</description></item>
/// </list>
/// </para>
/// </summary>
public static partial class GpuPerfCounterReader
{
    private static readonly ILogger s_log = ServiceLog.For(typeof(GpuPerfCounterReader));

    // dxgkrnl-exposed counter categories.
    private const string EngineCategory = "GPU Engine";
    private const string AdapterMemoryCategory = "GPU Adapter Memory";

    /// <summary>
    /// The utilisation counter, already on the 0 to 100 scale used for load sensors.
    /// </summary>
    private const string EngineCounter = "Utilization Percentage";

    /// <summary>
    /// Committed dedicated VRAM for an adapter, in bytes.
    /// </summary>
    private const string DedicatedMemoryCounter = "Dedicated Usage";

    /// <summary>
    /// The engine type <see cref="ParseEngineInstance"/> accepts.
    /// </summary>
    private const string EngineTypeOfInterest = "3D";

    /// <summary>
    /// After this many consecutive timed-out reads, perf-counter GPU reads are switched
    /// off for the rest of the service session.
    /// </summary>
    private const int MaxTimeoutsBeforeGivingUp = 2;
    /// <summary>
    /// Timed-out reads in a row. Any read that finishes in time sets it back to zero, so only
    /// consecutive timeouts trip the breaker.
    /// </summary>
    private static int _consecutiveTimeouts;
    /// <summary>
    /// Stays 0 until the first Read swaps it to 1, so exactly one call gets ColdStartDeadline.
    /// </summary>
    private static int _coldStartDone;

    /// <summary>
    /// What one steady-state cycle is willing to wait for a read.
    /// </summary>
    private static readonly TimeSpan ReadDeadline = TimeSpan.FromSeconds(3);

    /// <summary>
    /// The very first read opens the counter instances, which can take longer than
    /// the steady-state budget, so it gets its own deadline.
    /// </summary>
    private static readonly TimeSpan ColdStartDeadline = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Serialises reads so that the tracked samples are updated by one read at a time.
    /// </summary>
    private static readonly object StateLock = new();

    /// <summary>
    /// The category instances, created once and reused.
    /// </summary>
    private static PerformanceCounterCategory? _engineCategory;
    private static PerformanceCounterCategory? _memoryCategory;
    /// <summary>
    /// Guarded by StateLock, so the missing-category message is logged at most once per session.
    /// </summary>
    private static bool _loggedCategoryMissing;

    /// <summary>
    /// What one read of the counter tree settled into aggregates. Kept as its own shape because
    /// <see cref="Aggregate"/> over it is a pure function with no GPU present.
    /// </summary>
    internal sealed record EngineAggregates(
        Dictionary<string, float> ByLuid,
        Dictionary<uint,  float>  ByPid,
        Dictionary<uint,  ProcessGpuReading> Busiest)
    {
        /// <summary>
        /// The busiest single engine instance <b>on each adapter</b>.
        /// </summary>
        public Dictionary<string, float> BusiestByLuid { get; init;
            } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Identity of one engine instance: its adapter, owning process, engine type and
    /// whether it is a 3D engine.
    /// </summary>
    internal readonly record struct EngineIdentity(string Luid, uint? Pid, string Engine, bool Is3D);

    /// <summary>
    /// An engine instance seen before, with its last raw sample.
    /// </summary>
    private sealed class Tracked
    {
        /// <summary>
        /// Parsed once, on first sight of the instance name, and never re-parsed.
        /// </summary>
        public required EngineIdentity Identity { get; init; }
        /// <summary>
        /// Overwritten on every pass, so it always holds the sample the next rate is taken against.
        /// </summary>
        public CounterSample Last { get; set; }
    }

    /// <summary>
    /// Engine instances seen so far, by instance name. A rate takes two samples of the
    /// same instance, so the last one is kept across reads; instances that disappear are
    /// dropped on the next read.
    /// </summary>
    private static readonly Dictionary<string, Tracked> Engines = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The whole luid_0x…_0x… token is the adapter key in every aggregate, and it is also the
    /// substring looked up in memory-counter instance names.
    /// </summary>
    private static readonly Regex EngineInstanceRegex = new(
        @"luid_0x[0-9A-Fa-f]+_0x[0-9A-Fa-f]+",
        RegexOptions.Compiled);

    /// <summary>
    /// The capture stops at the first character that is not a letter or digit, so engtype_Compute_1
    /// yields Compute and engtype_3D yields 3D.
    /// </summary>
    private static readonly Regex EngTypeRegex = new(
        @"engtype_(?<type>[A-Za-z0-9]+)",
        RegexOptions.Compiled);

    /// <summary>
    /// The whole engine type, including a suffix such as <c>_1</c> in <c>Compute_1</c>.
    /// </summary>
    private static readonly Regex FullEngTypeRegex = new(
        @"engtype_(?<type>.+)$",
        RegexOptions.Compiled);

    /// <summary>
    /// No pid token, or digits too large for uint, leaves the process id null rather than failing
    /// the parse.
    /// </summary>
    private static readonly Regex PidRegex = new(
        @"pid_(?<pid>\d+)",
        RegexOptions.Compiled);

    /// <summary>
    /// -1 means nothing has been logged yet, which forces the first log line.
    /// </summary>
    private static int _lastLoggedCount = -1;

    /// <summary>
    /// Reads the GPU load, per-process readings and dedicated VRAM of the busiest adapter.
    /// </summary>
    /// <returns>
    /// <c>null</c> when none could be read: the category is absent, the call is
    /// denied, a read timed out, or no adapter is reported.
    /// </returns>
    public static GpuPerfCounterResult? Read()
    {
        // Circuit breaker: once a read has wedged twice this session, no further reads are made.
        if (Volatile.Read(ref _consecutiveTimeouts) >= MaxTimeoutsBeforeGivingUp) { return null; }

        // Exchange returns the previous value, so only the call that finds 0 gets the cold-start
        // budget, even if two calls race.
        var deadline = Interlocked.Exchange(ref _coldStartDone, 1) == 0
            ? ColdStartDeadline : ReadDeadline;

        // Run on the pool so that Wait can stop waiting. If the wait gives up, the task keeps
        // running and keeps StateLock until the OS call returns.
        var task = Task.Run(ReadCore);
        if (!task.Wait(deadline))
        {
            // The call itself is still wedged inside the OS - nothing can be cancelled,
            // so the only honest option is not to wait for it.
            var streak = Interlocked.Increment(ref _consecutiveTimeouts);
            // Only the strike that trips the breaker is logged as a warning; the earlier one is
            // informational.
            s_log.Log(streak >= MaxTimeoutsBeforeGivingUp ? LogLevel.Warning : LogLevel.Information,
                "[gpu-perf] read exceeded {Deadline}s and was abandoned{Disabled}",
                deadline.TotalSeconds.ToString("N0"),
                streak >= MaxTimeoutsBeforeGivingUp ? "; GPU perf counters disabled for this session" : string.Empty);
            return null;
        }

        // A read that finished in time, even by faulting, shows the OS call is not wedged, so the
        // streak restarts.
        Volatile.Write(ref _consecutiveTimeouts, 0);

        // A faulted read is treated as no answer.
        return task.IsCompletedSuccessfully ? task.Result : null;
    }

    private static GpuPerfCounterResult? ReadCore()
    {
        try
        {
            // A task abandoned by an earlier timeout may still hold this lock. The next call then
            // waits behind it, and that wait counts against the new deadline.
            lock (StateLock)
            {
                // No category, no GPU counters. Reported once.
                if (_engineCategory is null)
                {
                    // Existence is checked on every call until the category is found. After that
                    // the cached instance is reused and the check is skipped.
                    if (!PerformanceCounterCategory.Exists(EngineCategory))
                    {
                        if (!_loggedCategoryMissing)
                        {
                            _loggedCategoryMissing = true;
                            s_log.LogInformation("[gpu-perf] '{Type}' category not present", EngineCategory);
                        }
                        return null;
                    }

                    _engineCategory = new PerformanceCounterCategory(EngineCategory);
                }

                // ReadCategory takes one snapshot of every counter for every instance, so all
                // engines in a pass share one sampling moment.
                var perEngine = _engineCategory.ReadCategory();
                var engines   = perEngine["Utilization Percentage"];

                if (engines is null) { return null; }

                // ReadEngines also updates the shared Engines table, so this must run under
                // StateLock.
                var (byEngine, anyEngines) = ReadEngines(engines);
                var byLuid = byEngine.ByLuid;
                var byPid  = byEngine.ByPid;

                // False when every instance in this pass was new, as on the very first pass. There
                // is no earlier sample to rate against, so no reading is given.
                if (!anyEngines) { return null; }

                // byLuid sums 3D rates only. It is empty when tracked instances exist but none is
                // a 3D engine with a valid rate.
                if (byLuid.Count == 0)
                {
                    s_log.LogInformation("[gpu-perf] no GPU adapters reported");
                    return null;
                }

                // OrderByDescending is stable, so on a tie the adapter enumerated first wins.
                var busiest = byLuid.OrderByDescending(kv => kv.Value).First();

                // VRAM is best-effort. An adapter that tracks no dedicated memory, and a
                // single bad counter sample, must not cost the caller its load reading.
                float? vramMb = null;
                // The VRAM figure comes from the adapter picked for load, so both values describe
                // the same card.
                try { vramMb = ReadDedicatedVramMb(busiest.Key); }
                catch (Exception ex)
                {
                    s_log.LogInformation("[gpu-perf] vram read failed: {Type}: {Message}",
                        ex.GetType().Name, ex.Message);
                }

                // The dictionaries handed out are the ones Aggregate built for this pass. The next
                // pass builds new ones and does not touch these.
                return new GpuPerfCounterResult
                {
                    // Clamped to the range a percentage sensor accepts.
                    LoadPct     = Math.Min(100f, busiest.Value),
                    VramUsedMb  = vramMb,
                    AdapterLuid = busiest.Key,
                    PerProcessLoad = byPid,
                    PerProcessBusiest = byEngine.Busiest,
                    BusyByLuid = byEngine.BusiestByLuid,
                };
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            // Rare on a service running as SYSTEM, but it would otherwise look like a
            // GPU with no load at all.
            s_log.LogInformation("[gpu-perf] denied: {Message}", ex.Message);
            return null;
        }
        catch (Exception ex)
        {
            s_log.LogInformation("[gpu-perf] {Type}: {Message}", ex.GetType().Name, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Turns one pass of engine-instance samples into rates against the previous pass
    /// and aggregates them. The flag is true when at least one instance was already tracked.
    /// </summary>
    private static (EngineAggregates Aggregates, bool AnyTracked) ReadEngines(InstanceDataCollection utilisation)
    {
        // Only instances tracked before this pass contribute a rate, and one rate is added per
        // valid sample pair.
        var rates = new List<(EngineIdentity Id, float Pct)>();
        var anyTracked = false;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (DictionaryEntry entry in utilisation)
        {
            var instance = (string)entry.Key;
            var data = (InstanceData)entry.Value!;

            // Names are compared ignoring case, matching the comparer of Engines and seen.
            if (!Engines.TryGetValue(instance, out var tracked))
            {
                // First sight of an instance only primes its sample.
                if (ParseAnyEngineInstance(instance) is { } identity)
                {
                    // A name that yields no identity is neither tracked nor marked seen, so it is
                    // skipped again on every pass.
                    Engines[instance] = new Tracked { Identity = identity, Last = data.Sample };
                    seen.Add(instance);
                }
                continue;
            }

            seen.Add(instance);
            anyTracked = true;
            // The previous sample is taken before it is overwritten. The swap happens even when
            // the rate is rejected, so one bad pair does not poison the next pass.
            var previous = tracked.Last;
            tracked.Last = data.Sample;
            if (Rate(previous, data.Sample) is { } pct)
            {
                rates.Add((tracked.Identity, pct));
            }
        }

        // seen only holds keys that are in Engines, so equal counts mean no tracked instance
        // vanished and the sweep can be skipped.
        if (seen.Count != Engines.Count)
        {
            // The keys are copied with ToList first, because removing from a dictionary while
            // enumerating its keys would throw.
            foreach (var gone in Engines.Keys.Where(k => !seen.Contains(k)).ToList())
            {
                Engines.Remove(gone);
            }
        }

        // Logged on the first read and whenever the instance count moves by a tenth or more.
        if (_lastLoggedCount < 0
            || Math.Abs(Engines.Count - _lastLoggedCount) * 10 >= Math.Max(10, _lastLoggedCount))
        {
            // Example: with 40 last logged, a count of 44 logs (4 × 10 ≥ 40) and 43 does not. At
            // 10 instances or fewer, any change of one logs.
            var threeD = Engines.Values.Count(t => t.Identity.Is3D);
            s_log.LogInformation("[gpu-perf] tracking {Count} engine instance(s), {ThreeD} 3D",
                Engines.Count, threeD);
            _lastLoggedCount = Engines.Count;
        }

        // Aggregate gets only the rates, so it stays free of counter state.
        return (Aggregate(rates), anyTracked);
    }

    /// <summary>
    /// Folds one pass of engine-instance rates into per-adapter load and per-process
    /// GPU. Pure — no perf counters — so the accounting is testable without a host that
    /// exposes them.
    /// </summary>
    /// <remarks>
    /// Adapter and process load are the <b>sum</b> of 3D engines. The per-process busiest
    /// reading and the per-adapter busiest reading take the single busiest engine of any type.
    /// </remarks>
    internal static EngineAggregates Aggregate(IEnumerable<(EngineIdentity Id, float Pct)> rates)
    {
        // Each dictionary is new per call. A key appears only if at least one rate touched it.
        var byLuid          = new Dictionary<string, float>();
        var byPid           = new Dictionary<uint, float>();
        var busiest         = new Dictionary<uint, ProcessGpuReading>();
        var busiestByLuid   = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        foreach (var (id, pct) in rates)
        {
            // The adapter peak counts every engine type. A busy copy or video engine can raise it
            // while the 3D sum stays low.
            if (!busiestByLuid.TryGetValue(id.Luid, out var adapterPeak) || pct > adapterPeak)
            {
                busiestByLuid[id.Luid] = pct;
            }
            if (id.Is3D)
            {
                byLuid.TryGetValue(id.Luid, out var current);
                // A missing key reads as 0 from TryGetValue, so the first rate simply seeds the
                // sum. Sums are not capped and can pass 100.
                byLuid[id.Luid] = current + pct;

                // Rates with no process id still count toward the adapter total but never toward a
                // process.
                if (id.Pid is { } pid)
                {
                    byPid.TryGetValue(pid, out var currentPid);
                    byPid[pid] = currentPid + pct;
                }
            }

            // Attribution is independent of the 3D total: any engine type counts here.
            if (id.Pid is { } busyPid
                && (!busiest.TryGetValue(busyPid, out var currentBusiest) || pct > currentBusiest.Pct))
            {
                // Example: a process with 3D engines at 30 and 25 and a Compute engine at 60 gets
                // 55 in byPid, the same 55 added to its adapter, and a busiest reading of (60,
                // Compute…). A later equal rate does not replace it, because the test is strictly
                // greater.
                busiest[busyPid] = new ProcessGpuReading(pct, id.Engine);
            }
        }

        return new EngineAggregates(byLuid, byPid, busiest) { BusiestByLuid = busiestByLuid };
    }

    /// <summary>
    /// The utilisation between two samples, or <c>null</c> when the clock did not advance,
    /// the raw count went backwards, or the result is not a finite, non-negative number.
    /// </summary>
    internal static float? Rate(CounterSample previous, CounterSample current)
    {
        // Equal or older timestamps mean there is no interval to divide by.
        if (current.TimeStamp100nSec <= previous.TimeStamp100nSec) { return null; }
        // A raw count that falls means the counter restarted under the same instance name, so the
        // difference would be meaningless.
        if (current.RawValue < previous.RawValue) { return null; }

        float percent;
        // Calculate applies the counter type carried in the samples. Any exception it throws drops
        // this pair only.
        try { percent = CounterSample.Calculate(previous, current); }
        catch (Exception) { return null; }

        // NaN, infinities and negatives are dropped rather than clamped.
        return float.IsFinite(percent) && percent >= 0 ? percent : null;
    }

    /// <summary>
    /// Parses a <c>3D</c> engine instance name into its adapter LUID and process id.
    /// Any other engine type, or a malformed name, parses as <c>null</c>.
    /// </summary>
    internal static (string Guid, uint? Pid)? ParseEngineInstance(string instance)
    {
        // The engine type must be exactly 3D, ignoring case. Because of the capture rule, a type
        // such as 3D_1 still reads as 3D.
        var match = EngTypeRegex.Match(instance);
        if (!match.Success) { return null; }
        if (!match.Groups["type"].Value.Equals(EngineTypeOfInterest,
                StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The returned adapter key is the full matched token, for example luid_0x0_0x1A2B, not
        // just its hex parts.
        var guidMatch = EngineInstanceRegex.Match(instance);
        if (!guidMatch.Success) { return null; }

        uint? pid = null;
        var pidMatch = PidRegex.Match(instance);
        if (pidMatch.Success && uint.TryParse(pidMatch.Groups["pid"].Value, out var parsed))
        {
            pid = parsed;
        }

        return (guidMatch.Value, pid);
    }

    /// <summary>
    /// Parses an engine instance name of any engine type into its adapter LUID, process id,
    /// engine class and whether it is a 3D engine. A name without an engine type or a LUID
    /// parses as <c>null</c>.
    /// </summary>
    internal static EngineIdentity? ParseAnyEngineInstance(string instance)
    {
        var fullType = FullEngTypeRegex.Match(instance);
        var guidMatch = EngineInstanceRegex.Match(instance);
        if (!fullType.Success || !guidMatch.Success) { return null; }

        uint? pid = null;
        var pidMatch = PidRegex.Match(instance);
        if (pidMatch.Success && uint.TryParse(pidMatch.Groups["pid"].Value, out var parsed))
        {
            pid = parsed;
        }

        return new EngineIdentity(guidMatch.Value, pid,
            GpuEngineClass.Classify(fullType.Groups["type"].Value),
            ParseEngineInstance(instance) is not null);
    }

    /// <summary>
    /// Dedicated VRAM in use on the adapter with the given LUID, in MB, or <c>null</c>
    /// when the category, the counter or the adapter is absent, or the value is negative.
    /// </summary>
    private static float? ReadDedicatedVramMb(string targetLuid)
    {
        // As with the engine category, the cached category instance is created only once it
        // exists; until then, every call checks again.
        if (_memoryCategory is null)
        {
            if (!PerformanceCounterCategory.Exists(AdapterMemoryCategory)) { return null; }
            _memoryCategory = new PerformanceCounterCategory(AdapterMemoryCategory);
        }

        var values = _memoryCategory.ReadCategory()[DedicatedMemoryCounter];
        if (values is null) { return null; }

        foreach (DictionaryEntry entry in values)
        {
            var instance = (string)entry.Key;
            // The first instance whose name contains the LUID token wins; any later matches are
            // not read.
            if (!instance.Contains(targetLuid, StringComparison.OrdinalIgnoreCase)) { continue; }
            var raw = ((InstanceData)entry.Value!).RawValue;
            // Bytes to mebibytes: a raw 2147483648 gives 2048.
            return raw < 0 ? null : raw / 1_048_576f;
        }

        return null;
    }
}
