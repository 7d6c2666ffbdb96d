using System.Diagnostics;
using LibreHardwareMonitor.Hardware;

namespace Lanverel.SensorService.Lhm;

/// <summary>
/// Measures how far the CPU clocks up under the check's all-core load (one busy thread per
/// logical processor) for a few seconds, while the CPU's per-core clock sensors are sampled under
/// the provider's computer lock. The peak is the highest core clock seen; the sustained clock and
/// the per-core figures average the second half of the window, after the clocks have settled.
/// </summary>
internal static class CpuBoostReader
{
    /// <summary>The load run while the clocks are sampled: one scalar loop a logical processor.</summary>
    internal const string CpuLoad = "scalar-1";

    internal static readonly TimeSpan LoadFor = TimeSpan.FromSeconds(3);
    internal static readonly TimeSpan SampleEvery = TimeSpan.FromMilliseconds(100);

    public static CpuBoostResult Measure(Computer? computer, object lockObj)
    {
        if (computer is null)
            return new CpuBoostResult(false, "lhm_unavailable", null, null, null, Array.Empty<float>(), 0);

        var samples = new List<float[]>();
        using (var load = new Checks.AllCoreLoad())
        {
            load.Start();
            long until = Stopwatch.GetTimestamp() + (long)(LoadFor.TotalSeconds * Stopwatch.Frequency);
            while (Stopwatch.GetTimestamp() < until)
            {
                Thread.Sleep(SampleEvery);
                lock (lockObj)
                {
                    float[] clocks = ReadCoreClocks(computer);
                    if (clocks.Length > 0) samples.Add(clocks);
                }
            }
        }
        return FromSamples(samples) with { CpuLoad = CpuLoad };
    }

    /// <summary>
    /// The result of one window of samples, each the per-core clocks of one read. No sample means
    /// the CPU has no per-core clock sensor to read.
    /// </summary>
    internal static CpuBoostResult FromSamples(IReadOnlyList<float[]> samples)
    {
        if (samples.Count == 0)
            return new CpuBoostResult(false, "no_clock_sensors", null, null, null, Array.Empty<float>(), 0);

        float peak = samples.Max(s => s.Max());
        // Example: ten samples average samples 5 to 9; one sample averages itself.
        var settled = samples.Skip(samples.Count / 2).ToList();
        int cores = settled.Min(s => s.Length);
        float[] perCore = Enumerable.Range(0, cores)
            .Select(c => settled.Average(s => s[c]))
            .ToArray();
        float sustained = settled.Average(s => s.Average());
        return new CpuBoostResult(true, null, null, peak, sustained, perCore, samples.Count);
    }

    /// <summary>The CPU nodes' per-core clocks, read fresh, in sensor order.</summary>
    private static float[] ReadCoreClocks(Computer computer)
    {
        var clocks = new List<float>();
        foreach (IHardware hw in computer.Hardware.Where(h => h.HardwareType == HardwareType.Cpu))
        {
            hw.Update();
            foreach (ISensor sensor in hw.Sensors)
            {
                // The catalogue's rule names a core's own clock ("Core #3" gives core.3.clock);
                // bus and average clocks are left out.
                if (sensor.SensorType != SensorType.Clock
                    || SensorCatalogue.MapId(HardwareType.Cpu, 0, SensorType.Clock, sensor.Name) is not { } id
                    || !id.Contains(".core.", StringComparison.Ordinal))
                    continue;
                if (sensor.Value is float mhz && float.IsFinite(mhz) && mhz > 0)
                    clocks.Add(mhz);
            }
        }
        return clocks.ToArray();
    }
}
