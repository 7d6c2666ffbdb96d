// Stand-in for the upstream LibreHardwareMonitor library's CPU node (GenericCpu, CpuId, Vendor),
// written from this repository's callers only. The machine file entry's "cpuid" gives vendor,
// family, model, cores and threads per core; "msr" holds the model-specific registers the chip
// answers (address -> 64-bit value, e.g. "0x1A2"). A pass reads each core's own register pinned
// to that core, as the per-core reads of a real CPU are, within the fork's core-pin budget.
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;

namespace LibreHardwareMonitor.Hardware.Cpu;

public enum Vendor
{
    Unknown,
    Intel,
    AMD
}

public class CpuId
{
    internal CpuId(Vendor vendor, uint family, uint model)
    {
        Vendor = vendor;
        Family = family;
        Model = model;
    }

    public Vendor Vendor { get; }

    public uint Family { get; }

    public uint Model { get; }
}

public class GenericCpu : Hardware
{
    internal GenericCpu(string name, Identifier identifier, ISettings settings) : base(name, identifier, settings)
    {
    }

    public override HardwareType HardwareType => HardwareType.Cpu;

    /// <summary>IA32_THERM_STATUS, the per-core register a pass reads on each core.</summary>
    private const uint Ia32ThermStatus = 0x19C;

    /// <summary>
    /// One pass: each core's own register is read pinned to that core, within the pass's pin
    /// budget (a pin the budget refuses skips that core), then the sensors advance.
    /// </summary>
    public override void Update()
    {
        int processors = Math.Min(Environment.ProcessorCount, 64);
        int cores = CpuId.Length;
        for (int core = 0; core < cores; core++)
        {
            if (!CorePinBudget.TryBeginPin())
                continue;
            long started = Stopwatch.GetTimestamp();
            GroupAffinity target = new(0, 1UL << (core % processors));
            GroupAffinity previous = CorePinBudget.Pin(target);
            double waitMs = 0;
            try
            {
                // The read is only good on the core it was pinned to.
                while (previous != GroupAffinity.Undefined && CorePinBudget.CurrentProcessorIndex() != CorePinBudget.ProcessorIndexOf(target)
                       && CorePinBudget.ElapsedMs(started) < 5)
                    Thread.Yield();
                waitMs = CorePinBudget.ElapsedMs(started);
                if (!CorePinBudget.RefuseRead())
                {
                    long read = Stopwatch.GetTimestamp();
                    ReadMsr(Ia32ThermStatus, out _);
                    CorePinBudget.RecordDriverCall(CorePinBudget.ElapsedMs(read));
                }
            }
            finally
            {
                CorePinBudget.Unpin(previous);
                CorePinBudget.EndPin(waitMs);
                CorePinBudget.LeavePin();
            }
        }

        base.Update();
    }

    /// <summary>One group per core, one entry per hardware thread.</summary>
    public CpuId[][] CpuId
    {
        get
        {
            JsonObject cpuid = Spec["cpuid"] as JsonObject ?? new JsonObject();
            Enum.TryParse(cpuid["vendor"]?.GetValue<string>(), true, out Vendor vendor);
            uint family = (uint)(cpuid["family"]?.GetValue<int>() ?? 0);
            uint model = (uint)(cpuid["model"]?.GetValue<int>() ?? 0);
            int cores = Math.Max(1, cpuid["cores"]?.GetValue<int>() ?? 1);
            int threads = Math.Max(1, cpuid["threadsPerCore"]?.GetValue<int>() ?? 1);
            return Enumerable.Range(0, cores)
                .Select(_ => Enumerable.Range(0, threads).Select(_ => new CpuId(vendor, family, model)).ToArray())
                .ToArray();
        }
    }

    /// <summary>A model-specific register of the first core, or false where the chip answers none.</summary>
    internal bool ReadMsr(uint index, out ulong value)
    {
        value = 0;
        if (Spec["msr"] is not JsonObject registers)
            return false;
        foreach ((string key, JsonNode? node) in registers)
        {
            string hex = key.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? key[2..] : key;
            if (uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint address) && address == index
                && node is JsonValue v && v.TryGetValue(out long raw))
            {
                value = (ulong)raw;
                return true;
            }
        }
        return false;
    }
}
