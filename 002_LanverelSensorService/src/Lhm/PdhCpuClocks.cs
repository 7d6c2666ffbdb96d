using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Lhm;

/// <summary>
/// Windows' own per-core effective clock: <c>\Processor Information(G,C)\% Processor Performance</c> × <c>\Processor Frequency</c>.
/// </summary>
internal static class PdhCpuClocks
{
    public const string Source = "pdh";

    private const string Category = "Processor Information";
    private const string PerformanceCounter = "% Processor Performance";
    private const string FrequencyCounter = "Processor Frequency";

    // Counters are added by their English names (PdhAddEnglishCounter), so the paths work whatever the OS
    // language. A failed open marks the counters unavailable for the rest of the session.

    // The read runs on the pool and is abandoned at the deadline so the sample loop cannot stall. The first
    // read is allowed longer, since a cold start can take a while before the counters are ready. After
    // repeated timeouts the reads are given up for the session.
    static readonly TimeSpan ReadDeadline = TimeSpan.FromSeconds(3);
    static readonly TimeSpan ColdStartDeadline = TimeSpan.FromSeconds(20);
    const int MaxTimeoutsBeforeGivingUp = 2;

    static readonly ILogger s_log = ServiceLog.For(typeof(PdhCpuClocks));
    static readonly object StateLock = new();
    static int _consecutiveTimeouts;
    static int _coldStartDone;

    static nint _query;
    static List<Instance>? _instances;
    static bool _primed;
    static bool _unavailable; // PDH missing or the instances are gone – do not retry every second

    public static List<SensorReadingResult> Read()
    {
        // Only a read that finishes in time resets the count, and none is attempted past the
        // limit, so once reached it holds until the process exits.
        if (Volatile.Read(ref _consecutiveTimeouts) >= MaxTimeoutsBeforeGivingUp)
            return [];
        // The exchange hands the cold-start deadline to exactly one call, even when calls overlap.
        var deadline = Interlocked.Exchange(ref _coldStartDone, 1) == 0 ? ColdStartDeadline : ReadDeadline;
        // The abandoned task is not cancelled. It keeps StateLock until it ends, so the next read
        // queues behind it and can time out as well.
        var task = Task.Run(ReadCore);
        if (!task.Wait(deadline))
        {
            var n = Interlocked.Increment(ref _consecutiveTimeouts);
            s_log.Log(n >= MaxTimeoutsBeforeGivingUp ? LogLevel.Warning : LogLevel.Information,
                $"[pdh-clocks] read exceeded {deadline.TotalSeconds:N0}s and was abandoned" +
                (n >= MaxTimeoutsBeforeGivingUp ? "; CPU effective clocks disabled for this session" : string.Empty));
            return [];
        }
        // Any read that finishes in time resets the count, so only back-to-back timeouts disable
        // the feature.
        Volatile.Write(ref _consecutiveTimeouts, 0);
        return task.IsCompletedSuccessfully ? task.Result : [];
    }

    static List<SensorReadingResult> ReadCore()
    {
        var list = new List<SensorReadingResult>();
        lock (StateLock)
        {
            // Never cleared, so a failed open is final for the process.
            if (_unavailable) return list;
            // Open runs only while no instance list exists; a successful open is reused on every
            // later read.
            _instances ??= Open();
            if (_instances is null) { _unavailable = true; return list; }

            var collected = Pdh.PdhCollectQueryData(_query);
            // A failed collect yields no readings this time but is retried on the next call.
            if (collected != 0)
            {
                s_log.LogInformation($"[pdh-clocks] PdhCollectQueryData failed: 0x{collected:X8}");
                return list;
            }
            // The first collect establishes the baseline every counter starts from.
            if (!_primed) { _primed = true; return list; }

            foreach (var inst in _instances)
            {
                float? value = null;
                // Both counters must report valid data; otherwise the reading is still emitted
                // with a null value, so the set of ids stays the same from read to read.
                if (Pdh.TryGetDouble(inst.Perf, out var perf) && Pdh.TryGetDouble(inst.Freq, out var freq))
                {
                    // For example, a frequency of 3000 MHz at 120 % performance gives 3600 MHz.
                    var mhz = freq * (perf / 100.0);
                    // Boost can put % Processor Performance above 100; allow headroom but reject nonsense.
                    if (double.IsFinite(mhz) && perf >= 1 && perf <= 1000 && mhz > 0)
                        value = (float)mhz;
                }
                list.Add(SensorCatalogue.ToReading(inst.Id, "clock", "MHz", value, Source, "/pdh/processor-information", inst.Name));
            }
        }
        return list;
    }

    static List<Instance>? Open()
    {
        try
        {
            // A missing category returns null, which ReadCore turns into a permanent unavailable
            // state.
            if (!PerformanceCounterCategory.Exists(Category)) return null;

            var names = new PerformanceCounterCategory(Category).GetInstanceNames();

            // One entry for the aggregate, plus one for each "group,core" instance. The per-core instances are
            // numbered in group-then-core order, which gives the thread index in the node id
            // <c>cpu.0.thread.{index}.clock.effective</c>.

            var parsed = new List<(int Gid, int Cid, string Name)>();
            var results = new List<(string Name, string Id)>();
            foreach (var name in names)
            {
                // The aggregate instance maps to the package-level id rather than a thread id.
                if (name.Equals("_Total", StringComparison.OrdinalIgnoreCase))
                {
                    results.Add((name, "cpu.0.clock.effective"));
                    continue;
                }
                var comma = name.Split(',');
                // NumberStyles.None rejects signs and whitespace, so only names made of two plain
                // non-negative integers become threads.
                if (comma.Length == 2
                    && int.TryParse(comma[0], NumberStyles.None, CultureInfo.InvariantCulture, out var gid)
                    && int.TryParse(comma[1], NumberStyles.None, CultureInfo.InvariantCulture, out var cid))
                    parsed.Add((gid, cid, name));
            }
            // The sort is numeric, so "0,10" follows "0,2". With "0,0" to "0,3" and "1,0", "1,0"
            // becomes thread 4.
            parsed.Sort(static (a, b) => a.Gid != b.Gid ? a.Gid.CompareTo(b.Gid) : a.Cid.CompareTo(b.Cid));

            var thread = 0;
            // Ascending group, then ascending core.
            foreach (var (_, _, name) in parsed)
            {
                results.Add((name, "cpu.0.thread." + thread.ToString(CultureInfo.InvariantCulture) + ".clock.effective"));
                thread++;
            }
            if (results.Count == 0) return null;

            // A null data source queries live counters rather than a log file.
            var status = Pdh.PdhOpenQueryW(null, IntPtr.Zero, out var query);
            if (status != 0)
            {
                s_log.LogInformation($"[pdh-clocks] PdhOpenQuery failed: 0x{status:X8}");
                return null;
            }

            var instances = new List<Instance>(results.Count);
            foreach (var (name, id) in results)
            {
                var perfPath = $"\\{Category}({name})\\{PerformanceCounter}";
                var freqPath = $"\\{Category}({name})\\{FrequencyCounter}";
                // An instance is kept only when both of its counters were added.
                if (Pdh.PdhAddEnglishCounterW(query, perfPath, IntPtr.Zero, out var perf) == 0
                    && Pdh.PdhAddEnglishCounterW(query, freqPath, IntPtr.Zero, out var freq) == 0)
                    instances.Add(new Instance(name, id, perf, freq));
            }
            // No counter could be added, so the query is closed here rather than kept.
            if (instances.Count == 0) { Pdh.PdhCloseQuery(query); return null; }

            // Prime now so the first reading already has a baseline to rate against.
            Pdh.PdhCollectQueryData(query);
            // The handle is stored only for a query that has instances, and it is always written
            // under StateLock.
            _query = query;
            return instances;
        }
        catch (Exception ex)
        {
            // Any exception counts as a failed open and also disables the feature for the process.
            s_log.LogInformation("[pdh-clocks] open failed: " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    sealed record Instance(string Name, string Id, nint Perf, nint Freq);

    static class Pdh
    {
        const uint PDH_FMT_DOUBLE = 0x00000200;
        /// <summary>
        /// Without this flag PDH clamps values to 100, which would hide boost above the nominal
        /// frequency.
        /// </summary>
        const uint PDH_FMT_NOCAP100 = 0x00008000;
        const uint PDH_CSTATUS_VALID_DATA = 0x0;
        const uint PDH_CSTATUS_NEW_DATA = 0x1;

        [DllImport("pdh.dll", CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint = "PdhOpenQueryW")]
        public static extern uint PdhOpenQueryW(string? szDataSource, nint dwUserData, out nint phQuery);

        [DllImport("pdh.dll", CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint = "PdhAddEnglishCounterW")]
        public static extern uint PdhAddEnglishCounterW(nint hQuery, string szFullCounterPath, nint dwUserData, out nint phCounter);

        [DllImport("pdh.dll", ExactSpelling = true, EntryPoint = "PdhCollectQueryData")]
        public static extern uint PdhCollectQueryData(nint hQuery);

        [DllImport("pdh.dll", ExactSpelling = true, EntryPoint = "PdhGetFormattedCounterValue")]
        static extern uint PdhGetFormattedCounterValue(nint hCounter, uint dwFormat, out uint lpdwType, out PDH_FMT_COUNTERVALUE pValue);

        [DllImport("pdh.dll", ExactSpelling = true, EntryPoint = "PdhCloseQuery")]
        public static extern uint PdhCloseQuery(nint hQuery);

        public static bool TryGetDouble(nint counter, out double value)
        {
            var status = PdhGetFormattedCounterValue(counter, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100,
                out _, out var v);
            // Status 0 (valid) and 1 (new data) are both accepted; anything higher is treated as
            // no value.
            if (status == 0 && v.CStatus <= PDH_CSTATUS_NEW_DATA)
            {
                value = v.doubleValue;
                return true;
            }
            value = 0;
            return false;
        }

        // PDH_FMT_COUNTERVALUE is a union { LONG longValue; LONGLONG largeValue; double doubleValue; ... }.
        // Explicit layout pins doubleValue at 8 regardless of the host arch.
        [StructLayout(LayoutKind.Explicit)]
        struct PDH_FMT_COUNTERVALUE
        {
            /// <summary>
            /// The status occupies the first 4 bytes; the union that follows starts at offset 8.
            /// </summary>
            [FieldOffset(0)] public uint CStatus;
            [FieldOffset(8)] public double doubleValue;
        }
    }
}
