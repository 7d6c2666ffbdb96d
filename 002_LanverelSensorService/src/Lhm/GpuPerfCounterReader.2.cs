using System.Collections;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Lhm;

/// <summary>
/// One sample of the Windows GPU perf counters (<c>\GPU Engine(...)\Utilization Percentage</c>,
/// <c>\GPU Adapter Memory(*)\Dedicated Usage</c>).
/// </summary>
public sealed class GpuPerfCounterResult
{
    /// <summary>Summed 3D-engine utilisation % of the primary adapter, capped at 100.</summary>
    public float? LoadPct { get; init; }

    /// <summary>Primary adapter's <c>Dedicated Usage</c> / 1 048 576, in MB.</summary>
    public float? VramUsedMb { get; init; }

    /// <summary>The LUID chosen as the primary, for diagnostics.</summary>
    public string AdapterLuid { get; init; }

    /// <summary>
    /// Per-pid 3D engine load summed across the engines each pid owns.
    /// </summary>
    public Dictionary<uint, float> PerProcessLoad { get; init; }
}

/// <summary>
/// Reads the <c>GPU Engine</c> and <c>GPU Adapter Memory</c> performance counter categories.
/// </summary>
public static class GpuPerfCounterReader
{
    private static readonly ILogger s_log = ServiceLog.For(typeof(GpuPerfCounterReader));

    // Instance:      "pid_<pid>_luid_0x<high>_0x<low>_phys_<n>_eng_<i>_engtype_<type>" —
    // anchored on the luid and engtype segments.
    private static readonly Regex EngineInstanceRegex =
        new("luid_0x[0-9A-Fa-f]+_0x[0-9A-Fa-f]+", RegexOptions.Compiled);
    private static readonly Regex EngTypeRegex =
        new("engtype_(?<type>[A-Za-z0-9]+)", RegexOptions.Compiled);
    private static readonly Regex PidRegex =
        new("pid_(?<pid>\\d+)", RegexOptions.Compiled);

    private const string EngineCategory = "GPU Engine";
    private const string AdapterMemoryCategory = "GPU Adapter Memory";
    private const string EngineCounter = "Utilization Percentage";
    private const string DedicatedMemoryCounter = "Dedicated Usage";
    private const string EngineTypeOfInterest = "3D";

    // The first read of the categories can be slow, so it gets a longer budget;
    // every later read is abandoned after the shorter one.
    private static readonly TimeSpan ReadDeadline = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan ColdStartDeadline = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Starts at 0. Exchanging it to 1 means exactly one call ever gets the cold-start budget, even
    /// when calls race.
    /// </summary>
    private static int _coldStartDone;

    /// <summary>
    /// Abandoned reads with no completed read after them. Once this reaches
    /// <see cref="MaxTimeoutsBeforeGivingUp"/>, every later read is skipped.
    /// Resets on a completed read.
    /// </summary>
    private static int _consecutiveTimeouts;
    /// <summary>
    /// Once the limit is reached, Read returns before the reset further down, so the perf counters
    /// stay off for the rest of the process.
    /// </summary>
    private const int MaxTimeoutsBeforeGivingUp = 2;

    /// <summary>
    /// Guards Engines, both categories and the log flags. ReadCore holds it for the whole read,
    /// including the VRAM read.
    /// </summary>
    private static readonly object StateLock = new();
    private static readonly Dictionary<string, Tracked> Engines = new(StringComparer.OrdinalIgnoreCase);
    private static PerformanceCounterCategory _engineCategory;
    private static PerformanceCounterCategory _memoryCategory;
    private static bool _loggedCategoryMissing;
    /// <summary>
    /// -1 means nothing has been logged yet, which forces the first tracking log.
    /// </summary>
    private static int _lastLoggedCount = -1;

    /// <summary>
    /// One time-boxed read; null on no sample this cycle.
    /// </summary>
    public static GpuPerfCounterResult Read()
    {
        if (Volatile.Read(ref _consecutiveTimeouts) >= MaxTimeoutsBeforeGivingUp)
        {
            return null;
        }

        var deadline = Interlocked.Exchange(ref _coldStartDone, 1) == 0
            ? ColdStartDeadline : ReadDeadline;
        var core = Task.Run(ReadCore);
        // Wait does not cancel the task. An abandoned ReadCore keeps running and keeps holding
        // StateLock until it finishes.
        if (!core.Wait(deadline))
        {
            var consecutive = Interlocked.Increment(ref _consecutiveTimeouts);
            s_log.Log(consecutive >= MaxTimeoutsBeforeGivingUp ? LogLevel.Warning : LogLevel.Information,
                $"[gpu-perf] read exceeded {deadline.TotalSeconds:N0}s and was abandoned"
                + (consecutive >= MaxTimeoutsBeforeGivingUp
                    ? "; GPU perf counters disabled for this session" : string.Empty));
            return null;
        }

        // Any completed read clears the timeout streak, including one that returns null.
        Volatile.Write(ref _consecutiveTimeouts, 0);
        return core.IsCompletedSuccessfully ? core.Result : null;
    }

    /// <summary>
    /// Whole-category read: primary adapter = the LUID with the highest summed
    /// 3D-engine load, load = that sum capped at 100, VRAM = the primary LUID's
    /// "Dedicated Usage". <c>null</c> = no sample this cycle.
    /// </summary>
    private static GpuPerfCounterResult ReadCore()
    {
        try
        {
            lock (StateLock)
            {
                // While the category is absent the field stays null, so it is checked again every
                // cycle but logged only once.
                _engineCategory ??= PerformanceCounterCategory.Exists(EngineCategory)
                    ? new PerformanceCounterCategory(EngineCategory)
                    : null;
                if (_engineCategory == null)
                {
                    if (!_loggedCategoryMissing)
                    {
                        _loggedCategoryMissing = true;
                        s_log.LogInformation("[gpu-perf] 'GPU Engine' category not present");
                    }
                    return null;
                }

                var utilisation = _engineCategory.ReadCategory()[EngineCounter];
                if (utilisation == null)
                {
                    return null;
                }

                // The first read after start only records baselines, so that cycle yields no
                // sample.
                var (load, perPid, ok) = ReadEngines(utilisation);
                if (!ok)
                {
                    return null; // no instance had a previous sample yet
                }
                if (load.Count == 0)
                {
                    s_log.LogInformation("[gpu-perf] no GPU adapters reported");
                    return null;
                }

                // The primary is chosen afresh on each read, so it can switch between adapters
                // from one cycle to the next.
                var primary = load.OrderByDescending(kv => kv.Value).First();
                // Loads from several processes and engines can add up past 100, for example 60 +
                // 55. That sum is capped here, but PerProcessLoad is not capped.
                var loadPct = Math.Min(100f, primary.Value);

                float? vramUsedMb = null;
                // A failed VRAM read still returns the load sample.
                try
                {
                    vramUsedMb = ReadDedicatedVramMb(primary.Key);
                }
                catch (Exception ex)
                {
                    s_log.LogInformation("[gpu-perf] vram read failed: " + ex.GetType().Name + ": " + ex.Message);
                }

                return new GpuPerfCounterResult
                {
                    LoadPct = loadPct,
                    VramUsedMb = vramUsedMb,
                    AdapterLuid = primary.Key,
                    PerProcessLoad = perPid,
                };
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            s_log.LogInformation("[gpu-perf] denied: " + ex.Message);
            return null;
        }
        catch (Exception ex)
        {
            s_log.LogInformation("[gpu-perf] " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Walks the sample list against the retained samples of the previous read,
    /// summing each tracked instance's rate per LUID and per pid, and refreshing
    /// its retained sample. A newly seen 3D instance is only tracked this pass.
    /// <c>ok</c> is false when no instance had a previous sample.
    /// Tracked instances not seen in this pass are dropped.
    /// </summary>
    private static (Dictionary<string, float>, Dictionary<uint, float>, bool) ReadEngines(InstanceDataCollection utilisation)
    {
        var map = new Dictionary<string, float>();
        var perPid = new Dictionary<uint, float>();
        var resolvable = false;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (DictionaryEntry entry in utilisation)
        {
            var instance = (string)entry.Key;
            var instanceData = (InstanceData)entry.Value;

            // A first sighting only stores a baseline. Non-3D or unparsable instances are never
            // stored, so they are parsed again on every pass.
            if (!Engines.TryGetValue(instance, out var previous))
            {
                var parsed = ParseEngineInstance(instance);
                if (parsed != null)
                {
                    Engines[instance] = new Tracked { Luid = parsed.Value.luid, Pid = parsed.Value.pid, Last = instanceData.Sample };
                    seen.Add(instance);
                }
                // else: not a 3D instance, or its luid didn't parse — not tracked
                continue;
            }
            seen.Add(instance);
            // Set even when Rate returns null. ok means an instance had a prior sample, not that
            // it produced a value.
            resolvable = true;
            var prior = previous.Last;
            // The baseline advances before Rate is checked, so a rejected pair (such as a raw
            // count going backwards) still leaves a fresh baseline for the next pass.
            previous.Last = instanceData.Sample;

            var load = Rate(prior, instanceData.Sample);
            if (load == null)
            {
                continue;
            }
            map.TryGetValue(previous.Luid, out var sum);
            map[previous.Luid] = sum + load.Value;
            // A null pid adds to the adapter total only.
            if (previous.Pid is { } pidKey)
            {
                perPid.TryGetValue(pidKey, out var psum);
                perPid[pidKey] = psum + load.Value;
            }
        }

        // seen only ever holds keys that are in Engines, so equal counts mean nothing is stale.
        if (seen.Count != Engines.Count)
        {
            foreach (var stale in Engines.Keys.Where(k => !seen.Contains(k)).ToList())
            {
                Engines.Remove(stale);
            }
        }

        // Logs when the count moves by at least 10% of the last logged value, and by at least 1
        // when that value is under 10. A last value of 40 needs a change of 4; a last value of 5
        // needs a change of 1.
        if (_lastLoggedCount < 0 || Math.Abs(Engines.Count - _lastLoggedCount) * 10 >= Math.Max(10, _lastLoggedCount))
        {
            s_log.LogInformation($"[gpu-perf] tracking {Engines.Count} 3D-engine instance(s)");
            _lastLoggedCount = Engines.Count;
        }

        return (map, perPid, resolvable);
    }

    /// <summary>
    /// <c>CounterSample.Calculate</c> against the previous sample. Returns null when
    /// the timestamp didn't advance, the raw count went backwards, the calculation
    /// threw, or the result is not finite or negative.
    /// </summary>
    internal static float? Rate(CounterSample previous, CounterSample current)
    {
        // A timestamp that is the same or older gives no new interval to measure.
        if (current.TimeStamp100nSec <= previous.TimeStamp100nSec)
        {
            return null;
        }
        if (current.RawValue < previous.RawValue)
        {
            return null;
        }
        float rate;
        try
        {
            rate = CounterSample.Calculate(previous, current);
        }
        catch (Exception)
        {
            return null;
        }
        return float.IsFinite(rate) && rate >= 0f ? rate : null;
    }

    /// <summary>
    /// Parses a "GPU Engine" instance name; null unless its engine type is 3D
    /// and the luid segment is present.
    /// </summary>
    internal static (string luid, uint? pid)? ParseEngineInstance(string instance)
    {
        // The type is checked first so that non-3D instances skip the luid and pid regexes.
        var typeMatch = EngTypeRegex.Match(instance);
        if (!typeMatch.Success)
        {
            return null;
        }
        var type = typeMatch.Groups["type"].Value;
        if (!type.Equals(EngineTypeOfInterest, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var luidMatch = EngineInstanceRegex.Match(instance);
        if (!luidMatch.Success)
        {
            return null;
        }
        // The match includes the "luid_" prefix. This whole string is the adapter key and the text
        // searched for in GPU Adapter Memory instance names.
        var luid = luidMatch.Value;
        uint? pid = null;
        var pidMatch = PidRegex.Match(instance);
        // When the pid segment is missing or outside the uint range, pid stays null.
        if (pidMatch.Success && uint.TryParse(pidMatch.Groups["pid"].Value, out var parsed))
        {
            pid = parsed;
        }
        return (luid, pid);
    }

    /// <summary>
    /// "Dedicated Usage" of the first "GPU Adapter Memory" instance whose name
    /// contains the luid, in MB.
    /// </summary>
    private static float? ReadDedicatedVramMb(string targetLuid)
    {
        // Reached only from ReadCore under StateLock, which serialises this lazy initialisation.
        _memoryCategory ??= PerformanceCounterCategory.Exists(AdapterMemoryCategory)
            ? new PerformanceCounterCategory(AdapterMemoryCategory)
            : null;
        if (_memoryCategory == null)
        {
            return null;
        }

        var dedicated = _memoryCategory.ReadCategory()[DedicatedMemoryCounter];
        if (dedicated == null)
        {
            return null;
        }
        foreach (DictionaryEntry entry in dedicated)
        {
            var instance = (string)entry.Key;
            // Case-insensitive substring match; the first matching instance wins.
            if (instance.Contains(targetLuid, StringComparison.OrdinalIgnoreCase))
            {
                var bytes = ((InstanceData)entry.Value).RawValue;
                // 2_147_483_648 bytes gives 2048 MB. A negative raw value gives null.
                return bytes >= 0 ? bytes / 1_048_576f : null;
            }
        }
        return null;
    }

    /// <summary>A tracked engine instance: its adapter LUID, owning pid and last sample.</summary>
    private sealed class Tracked
    {
        public required string Luid { get; init; }
        public required uint? Pid { get; init; }
        public CounterSample Last { get; set; }
    }
}
