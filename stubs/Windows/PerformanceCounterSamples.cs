// Stand-in for the Windows performance counter data behind System.Diagnostics.PerformanceCounter
// (CounterSample, PerformanceCounterType, InstanceData, InstanceDataCollection,
// InstanceDataCollectionCollection) and the source the counters read from, per call:
// - from /proc where Linux has the figure: "Processor" "% Processor Time" and "Processor
//   Information" "% Processor Time" / "% Processor Utility" (busy share of /proc/stat, instances
//   "_Total" and "0", "1"... or "0,0", "0,1"...), "Processor Information" "Processor Frequency"
//   (MHz, /proc/cpuinfo);
// - else from the machine file's "perfCounters" section, category -> counter -> instance -> value:
//   "perfCounters": { "GPU Engine": { "Utilization Percentage": {
//       "pid_1234_luid_0x00000000_0x0000C2E1_phys_0_eng_0_engtype_3D": 41.5 } },
//     "GPU Adapter Memory": { "Dedicated Usage": { "luid_0x00000000_0x0000C2E1_phys_0": 2147483648 } },
//     "Thermal Zone Information": { "Temperature": { "\\_TZ.CPUZ": 318 } } }
//   A counter named "%..." or "...Percentage" is a time-based percentage: the value is the share
//   of time busy, turned into a growing 100 ns timer so that two samples calculate to it. Any other
//   counter is a plain number read as it stands.
using System.Collections;
using System.Globalization;
using System.Text.Json.Nodes;
using LibreHardwareMonitor.StandIn;

namespace System.Diagnostics;

public enum PerformanceCounterType
{
    NumberOfItems64 = 65792,
    Timer100Ns = 542180608,
}

public readonly struct CounterSample
{
    public CounterSample(long rawValue, long timeStamp100nSec, PerformanceCounterType counterType)
    {
        RawValue = rawValue;
        TimeStamp100nSec = timeStamp100nSec;
        CounterType = counterType;
    }

    public long RawValue { get; }

    public long TimeStamp100nSec { get; }

    public PerformanceCounterType CounterType { get; }

    /// <summary>The counter's value between two samples: a timer's busy share in percent, else the newer raw value.</summary>
    public static float Calculate(CounterSample counterSample, CounterSample nextCounterSample)
    {
        if (nextCounterSample.CounterType != PerformanceCounterType.Timer100Ns) return nextCounterSample.RawValue;
        var elapsed = nextCounterSample.TimeStamp100nSec - counterSample.TimeStamp100nSec;
        return elapsed <= 0 ? 0f : (float)(100.0 * (nextCounterSample.RawValue - counterSample.RawValue) / elapsed);
    }
}

public class InstanceData
{
    public InstanceData(CounterSample sample) => Sample = sample;

    public CounterSample Sample { get; }

    public long RawValue => Sample.RawValue;
}

/// <summary>One counter's samples, keyed by instance name.</summary>
public class InstanceDataCollection : DictionaryBase
{
    internal void Add(string instanceName, InstanceData data) => Dictionary.Add(instanceName, data);
}

/// <summary>A whole category's samples, keyed by counter name; a counter the category lacks reads null.</summary>
public class InstanceDataCollectionCollection : DictionaryBase
{
    public InstanceDataCollection? this[string counterName] =>
        (InstanceDataCollection?)Dictionary[counterName.ToLowerInvariant()];

    internal void Add(string counterName, InstanceDataCollection data) => Dictionary.Add(counterName.ToLowerInvariant(), data);
}

/// <summary>Where the stand-in counters get their samples.</summary>
internal static class CounterSource
{
    private const long HundredNsPerJiffy = 100_000; // USER_HZ 100: one jiffy is 10 ms
    private static readonly string[] ProcCounters = ["% Processor Time", "% Processor Utility", "Processor Frequency"];
    private static readonly object Gate = new();
    private static readonly Dictionary<string, (long Stamp, double Raw)> Timers = new(StringComparer.OrdinalIgnoreCase);

    public static bool CategoryExists(string category) => Counters(category).Count > 0;

    /// <summary>The category's counter names.</summary>
    public static List<string> Counters(string category)
    {
        var names = new List<string>();
        if (category.Equals("Processor", StringComparison.OrdinalIgnoreCase) && File.Exists("/proc/stat"))
            names.Add("% Processor Time");
        if (category.Equals("Processor Information", StringComparison.OrdinalIgnoreCase) && File.Exists("/proc/stat"))
            names.AddRange(ProcCounters);
        if (FileCategory(category) is { } counters)
            names.AddRange(counters.Select(c => c.Key).Where(c => !names.Contains(c, StringComparer.OrdinalIgnoreCase)));
        return names;
    }

    /// <summary>Every instance's sample of one counter, or null where the category has no such counter.</summary>
    public static Dictionary<string, CounterSample>? Samples(string category, string counter)
    {
        var processor = category.Equals("Processor", StringComparison.OrdinalIgnoreCase);
        var information = category.Equals("Processor Information", StringComparison.OrdinalIgnoreCase);
        if ((processor || information) && File.Exists("/proc/stat"))
        {
            if (counter.Equals("% Processor Time", StringComparison.OrdinalIgnoreCase)
                || (information && counter.Equals("% Processor Utility", StringComparison.OrdinalIgnoreCase)))
                return ProcStat(information);
            if (information && counter.Equals("Processor Frequency", StringComparison.OrdinalIgnoreCase))
                return CpuInfoMhz();
        }
        if (FileCategory(category)?[counter] is not JsonObject instances) return null;
        var samples = new Dictionary<string, CounterSample>(StringComparer.OrdinalIgnoreCase);
        var percent = counter.StartsWith('%') || counter.Contains("Percentage", StringComparison.OrdinalIgnoreCase);
        var now = DateTime.UtcNow.Ticks;
        lock (Gate)
        {
            foreach (var (instance, node) in instances)
            {
                var value = node?.GetValue<double>() ?? 0;
                if (!percent)
                {
                    samples[instance] = new CounterSample((long)Math.Round(value), now, PerformanceCounterType.NumberOfItems64);
                    continue;
                }
                // The busy time grows by the stated share of the time since the last sample.
                var key = category + "|" + counter + "|" + instance;
                var raw = Timers.TryGetValue(key, out var last) ? last.Raw + value / 100.0 * (now - last.Stamp) : 0;
                Timers[key] = (now, raw);
                samples[instance] = new CounterSample((long)raw, now, PerformanceCounterType.Timer100Ns);
            }
        }
        return samples;
    }

    private static JsonObject? FileCategory(string category)
    {
        if (StandInMachine.Section("perfCounters") is not JsonObject all) return null;
        foreach (var (name, node) in all)
            if (name.Equals(category, StringComparison.OrdinalIgnoreCase)) return node as JsonObject;
        return null;
    }

    /// <summary>Busy jiffies against all jiffies of each CPU line of /proc/stat, as 100 ns timers.</summary>
    private static Dictionary<string, CounterSample> ProcStat(bool groupCoreNames)
    {
        var samples = new Dictionary<string, CounterSample>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in File.ReadLines("/proc/stat"))
        {
            if (!line.StartsWith("cpu", StringComparison.Ordinal)) continue;
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var ticks = parts.Skip(1).Take(8).Select(p => long.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            var idle = ticks[3] + ticks[4];
            var total = ticks.Sum();
            var cpu = parts[0][3..];
            var name = cpu.Length == 0 ? "_Total" : groupCoreNames ? "0," + cpu : cpu;
            samples[name] = new CounterSample((total - idle) * HundredNsPerJiffy, total * HundredNsPerJiffy,
                PerformanceCounterType.Timer100Ns);
        }
        return samples;
    }

    /// <summary>Each processor's current clock from /proc/cpuinfo, and their mean as "_Total".</summary>
    private static Dictionary<string, CounterSample> CpuInfoMhz()
    {
        var samples = new Dictionary<string, CounterSample>(StringComparer.OrdinalIgnoreCase);
        var now = DateTime.UtcNow.Ticks;
        var processor = -1;
        var all = new List<double>();
        foreach (var line in File.ReadLines("/proc/cpuinfo"))
        {
            var colon = line.IndexOf(':');
            if (colon < 0) continue;
            var key = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            if (key == "processor") processor = int.Parse(value, CultureInfo.InvariantCulture);
            else if (key == "cpu MHz" && processor >= 0
                     && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var mhz))
            {
                all.Add(mhz);
                samples["0," + processor] = new CounterSample((long)Math.Round(mhz), now, PerformanceCounterType.NumberOfItems64);
            }
        }
        if (all.Count > 0)
            samples["_Total"] = new CounterSample((long)Math.Round(all.Average()), now, PerformanceCounterType.NumberOfItems64);
        return samples;
    }
}
