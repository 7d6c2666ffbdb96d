/*
 * Takes one snapshot of CPU, GPU, adapter, storage, fan and catalogued sensor readings from an
 * open LHM Computer and packs it into a BundleResult. Read guards a pass with a debug-only
 * in-flight counter and hands off to ReadPass. ReadPass updates the tree once: native CPU reads
 * are budgeted, GPU nodes run under the optional library lock, and held or sleeping GPU nodes are
 * left alone. It may sleep so values settle, then reads CPU, GPU, adapters, storage, readings and
 * fans in that order. The headline GPU merges LHM values with native NVAPI, ADL and D3DKMT reads
 * and the shared perf counters, while the CPU temperature falls back to a probe chain throttled by
 * a static retry deadline. With no Computer, or when a step throws, a reduced bundle is built from
 * the sources that need no tree.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Lanverel.SensorService.Fans;
using Lanverel.SensorService.Incidents;
using Lanverel.SensorService.Stability;
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.Hardware.Cpu;
using LibreHardwareMonitor.Hardware.Gpu;
using LibreHardwareMonitor.Hardware.Storage;

namespace Lanverel.SensorService.Lhm;

/// <summary>
/// One full snapshot from an open LHM <see cref="Computer"/> — what the hosted provider
/// and the legacy one-shot path hand back to their callers.
/// <para>
/// CPU: the highest-priority chip temperature (<c>CPU Package</c> first); then the native
/// fallback chain ending in <see cref="WmiTemperatureReader"/>.
/// <br/>
/// GPU: prefers the GPU node with the most dedicated video memory (a discrete vendor on a
/// tie), reporting its load / temperature / memory / power / clocks / fan.
/// <br/>
/// Storage: every <c>Storage</c>-node
/// <see cref="HardwareType.Storage"/> sensor that reports a real temperature.
/// </para>
/// </summary>
internal static class SensorBundleReader
{
    private static readonly ILogger s_log = ServiceLog.For(typeof(SensorBundleReader));

    /// <summary>
    /// Matched case-insensitively by TdieOverTctl and CpuPriorityOf; both rank 1, and Tdie wins a
    /// tie only against a Tctl that is already held.
    /// </summary>
    private const string TdieName = "Core (Tdie)";
    private const string TctlName = "Core (Tctl)";

    /// <summary>The VRAM-total reason of a GPU that only shares system memory.</summary>
    internal const string SharedMemoryOnlyReason = "shared_memory_only";

    /// <summary>
    /// The one LHM reading pass that is allowed to be running at any moment. The GPU readers
    /// underneath this (the adapter perf counters, the native enumerator) hold per-pass
    /// buffers and are not thread-safe. Both pass entry points take the provider's library
    /// lock before calling in here; this counter asserts — in the debug build — that none
    /// ever did not.
    /// </summary>
    private static int s_passesInFlight;

    /// <summary>
    /// Conditional("DEBUG") removes every call to this method outside debug builds, so the counter
    /// is kept only there and release passes pay nothing. A second concurrent entry sees a count of
    /// 2. It undoes its own increment, so the first pass's exit still returns the counter to 0, and
    /// then throws.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    private static void EnterPass()
    {
        if (Interlocked.Increment(ref s_passesInFlight) != 1)
        {
            Interlocked.Decrement(ref s_passesInFlight);
            throw new InvalidOperationException(
                "Two sensor bundle passes ran at once. The pass's native GPU readers are not "
                + "thread-safe; call it under the provider's library lock (LhmSnapshotProvider.ReadBundle).");
        }
    }

    /// <summary>
    /// Runs in Read's finally, so a pass that throws or returns early still releases its slot; it
    /// is compiled out together with EnterPass.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    private static void ExitPass() => Interlocked.Decrement(ref s_passesInFlight);

    /// <summary>
    /// <para>
    /// Reads one full bundle. Does not dispose <paramref name="computer"/>: the hosted provider
    /// keeps one <see cref="Computer"/> open across reads — the native CPU driver settles once
    /// at open, not per read.
    /// </para>
    /// <para>
    /// The updates walk is budgeted as a whole: each native CPU read either gets the
    /// <see cref="CorePinBudget.DefaultBudgetMs"/>-millisecond allowance, or is skipped on
    /// its last good value.
    /// </para>
    /// <para>
    /// <paramref name="memory"/> is the bound instance's reading memory. On a budget trip it
    /// re-labels what the pass skipped, and it remembers what every pass served.
    /// </para>
    /// </summary>
    public static BundleResult Read(
        Computer? computer,
        string? lhmFailureReason,
        int settleMs,
        out long sampledAtQpc,
        object? gpuLock = null,
        ReadTimer? timer = null,
        PassMemory? memory = null,
        string? gpuHoldReason = null,
        List<AdapterDescriptor>? adapterList = null,
        CpuFallbackSlot? cpuFallback = null,
        GpuUnlockedReads? gpuReads = null,
        bool gpuVendorQuiet = false,
        GpuSleepPlan? sleepPlan = null)
    {
        // EnterPass sits before the try. A rejected entry has already undone its own increment, so
        // it must not also run ExitPass, which would drive the counter below zero.
        EnterPass();
        try
        {
            // The sleep plan is dropped whenever a hold reason is present. ReadPass therefore sees
            // either a hold, which skips every GPU node, or a sleep plan, which skips only the
            // named nodes, never both.
            return ReadPass(
                computer,
                lhmFailureReason,
                settleMs,
                out sampledAtQpc,
                gpuLock,
                timer,
                memory,
                gpuHoldReason,
                adapterList,
                cpuFallback,
                gpuReads,
                gpuVendorQuiet,
                // The hold subsumes the sleep skip on the paths that hold: the plan names
                // nodes of the LHM tree, and this pass enumerated its own.
                gpuHoldReason is null ? sleepPlan : null);
        }
        finally
        {
            ExitPass();
        }
    }

    /// <summary>The pass body; every <c>return</c> exits through the finally above.</summary>
    private static BundleResult ReadPass(
        Computer? computer,
        string? lhmFailureReason,
        int settleMs,
        out long sampledAtQpc,
        object? gpuLock,
        ReadTimer? timer,
        PassMemory? memory,
        string? gpuHoldReason,
        List<AdapterDescriptor>? adapterList,
        CpuFallbackSlot? cpuFallback,
        GpuUnlockedReads? gpuReads,
        bool gpuVendorQuiet,
        GpuSleepPlan? sleepPlan)
    {
        // A first timestamp so the out parameter is set on every path, including the null-computer
        // and exception returns; the main path overwrites it after the settle sleep.
        sampledAtQpc = Stopwatch.GetTimestamp();

        // NVAPI counts as quiet when the caller says the vendor is quiet or the plan holds
        // "nvidia"; D3DKMT counts as quiet when the plan holds any node at all. Example: a plan
        // holding only an AMD card gives Nvapi false, D3dkmt true.
        var gate = new VendorQuiet(
            gpuVendorQuiet || (sleepPlan?.HoldsVendor("nvidia") ?? false),
            sleepPlan?.AnyHeld ?? false);
        // When the caller supplied no unlocked GPU reads they are taken here. Their perf counters
        // and ADL samples feed every return path below, the error paths included.
        gpuReads ??= GpuUnlockedReads.Read(timer, true);
        var sharedPerf = gpuReads.Perf;
        // Without an LHM Computer the bundle is built from sources that need no tree: the CPU
        // fallback, native GPU reads plus the shared counters for the headline, the enumerated
        // adapters, and the PDH CPU clocks. Storage is empty, and CPU power and fans are absent.
        if (computer is null)
        {
            // Through the slot when one is given, otherwise the throttled fallback chain runs
            // inline.
            var cpuOnly = CpuFallback(cpuFallback);
            timer?.Mark("cpu-fallback");
            var gpuNull = MergeGpu(null, sharedPerf, gpuReads.Adl, gate);
            timer?.Mark("gpu-vendor");
            var adaptersNull = BuildAdapterArray(sharedPerf, adapterList, gpuReads.Adl, gpuVendorQuiet, sleepPlan);
            timer?.Mark("adapters");
            var readingsNull = PdhCpuClocks.Read().ToArray();
            timer?.Mark("readings");
            // When the fallback yields nothing, the CPU row is unavailable with a reason built
            // from the LHM failure. Example: a null lhmFailureReason gives
            // "lhm_init_failed_no_fallback".
            return new BundleResult(
                SchemaVersion: 4,
                Cpu: cpuOnly ?? new CpuTemperatureResult(
                    null,
                    null,
                    "lanverel-sensor-service",
                    "none",
                    "unavailable",
                    (lhmFailureReason ?? "lhm_init_failed") + "_no_fallback"),
                CpuPower: null,
                Gpu: gpuNull,
                Gpus: adaptersNull,
                Storage: Array.Empty<StorageTempResult>(),
                ProcessGpu: sharedPerf?.PerProcessLoad ?? new Dictionary<uint, float>(),
                Sample: null,
                Readings: readingsNull,
                Fans: null,
                FastLane: null,
                ProcessGpuBusiest: sharedPerf?.PerProcessBusiest ?? new Dictionary<uint, ProcessGpuReading>(),
                GpuSleep: null,
                ThrottleHeld: null);
        }

        try
        {
            // The budget opens before the tree walk and closes right after it, so every native CPU
            // read during UpdateNodes draws on one shared allowance. A read that cannot fit is
            // skipped and keeps its last good value.
            CorePinBudget.BeginPass(CorePinBudget.DefaultBudgetMs);
            // On a held pass the update itself is skipped on the GPU nodes — taking a
            // sample IS a physical read.
            var holdGpu = gpuHoldReason is not null;
            // Sleeping nodes are worked out only when nothing is held, because a hold already
            // skips every GPU node. NoneSleeping is a shared empty map, so later lookups need no
            // null checks.
            var sleeping = holdGpu ? NoneSleeping : SleepingNodes(computer.Hardware, sleepPlan);
            UpdateNodes(computer.Hardware, holdGpu, sleeping, gpuLock, timer);
            // EndPass reports how many reads were pinned or skipped, their wait and driver times,
            // and whether the budget tripped.
            var pins = CorePinBudget.EndPass();
            // Handed out BEFORE the settle sleep below: a pass that ran out its budget
            // mid-walk has to say so.
            if (memory is not null)
                memory.LastPins = pins;
            // Timing rows and the trip note are added only when the budget was used; a pass with
            // no native CPU reads leaves the timer untouched.
            if (pins.Pins > 0 || pins.Skipped > 0)
            {
                timer?.Add("lhm-cpu.pin-wait", pins.WaitMs, true);
                timer?.Add("lhm-cpu.driver", pins.DriverMs, true);
                if (pins.Tripped)
                    timer?.Note(pins.Describe());
            }
            // The sleep comes after all updates and before any value is read, so every read below
            // sees the settled values. A settleMs of zero or less skips it.
            if (settleMs > 0)
            {
                Thread.Sleep(settleMs);
                timer?.Mark("settle");
            }

            // Re-stamped after the settle so the timestamp matches when the values below are read,
            // not when the pass began.
            sampledAtQpc = Stopwatch.GetTimestamp();
            var cpu = ReadCpu(computer, cpuFallback);
            var cpuPower = ReadCpuPower(computer);
            timer?.Mark("cpu");
            // A held GPU is written as an explicit unavailable with the hold's reason:
            // "the tile is collapsed" must stay distinguishable from "the element is absent".
            GpuResult? gpu;
            GpuAdapterResult[] adapters;
            StorageTempResult[] storage;
            SensorReadingResult[]? readings;
            FanSnapshotResult? fans;
            // Under a hold no GPU node was updated, so the headline becomes an explicit
            // unavailable carrying the hold reason and no name.
            if (holdGpu)
            {
                gpu = GpuHeld(gpuHoldReason, null);
            }
            else
            {
                // A sleeping node that would have headlined reports the sleep's reason under
                // its own name instead of a miss.
                if (sleeping.Count > 0
                    && SelectHeadline(computer.Hardware, sleeping.ContainsKey) is { } sleptHeadline
                    && sleeping.TryGetValue(sleptHeadline, out var sleepReason))
                {
                    // SelectHeadline ran over every node, with a sleeping node that lacks a memory
                    // total counted as the largest. When that winner is asleep, the headline is
                    // unavailable under the node's own name with the plan's reason, rather than a
                    // smaller awake card taking its place.
                    gpu = GpuHeld(sleepReason, sleptHeadline.Name);
                }
                else
                {
                    // Only awake GPU nodes take part in the live headline read.
                    var gpuNodes = computer.Hardware
                        .Where(hw => !sleeping.ContainsKey(hw) && IsFastLaneNode(hw.HardwareType))
                        .ToList();
                    // ReadGpu runs under the library lock when one is given and reports whether
                    // the chosen node has a WDDM readability reason. On such a miss, a machine
                    // with two or more enumerated adapters drops load and used memory from the
                    // shared counters, so they cannot fill the headline; with one adapter they
                    // stay.
                    var (gpusResult, wddmMissed) = ReadGpuCopy(gpuNodes, gpuLock);
                    // After a WDDM miss on a multi-adapter machine the shared counters'
                    // load and memory cannot be attributed to the headline, so they are dropped.
                    var headlinePerf = wddmMissed
                        ? PerfFillAfterWddmMiss(sharedPerf, adapterList ?? GpuAdapterEnumerator.Enumerate())
                        : sharedPerf;
                    // FillFor limits native fills to the headline's own vendor: NVAPI for
                    // GpuNvidia, ADL for GpuAmd, and D3DKMT on a single-GPU machine or for a
                    // discrete headline.
                    gpu = MergeGpu(gpusResult, headlinePerf, gpuReads.Adl, gate, FillFor(gpuNodes, SelectHeadline(gpuNodes)));
                }
            }

            timer?.Mark("gpu-vendor");
            // Adapter rows come from the enumerator, not the LHM tree, so they are built the same
            // way whether or not GPU nodes are held; sleep and vendor quiet still apply per
            // adapter.
            adapters = BuildAdapterArray(sharedPerf, adapterList, gpuReads.Adl, gpuVendorQuiet, sleepPlan);
            timer?.Mark("adapters");
            storage = ReadStorage(computer);
            timer?.Mark("storage");
            // Under a hold the GPU types are excluded from the catalogue copy entirely. Sleeping
            // nodes are still catalogued, but their rows come back withheld with the plan's
            // reason.
            readings = BuildReadings(computer, excludeGpu: holdGpu, sleeping, gpuLock);
            // When the CPU budget tripped, readings whose values were skipped are relabelled
            // against what the previous pass served successfully.
            if (memory is not null)
            {
                // A timed-out pass's skipped readings are labelled before they are sent and
                // remembered.
                if (pins.Tripped)
                    readings = SensorCatalogue.RelabelSkipped(readings, memory.OkLastPass);
                // A held pass gets its GPU rows from memory with the hold reason applied, while an
                // unheld pass records its GPU rows for later. The final Remember runs after the
                // relabel and hold steps, so memory holds exactly what this pass returns.
                if (holdGpu)
                    readings = memory.WithGpuHeld(readings, gpuHoldReason!);
                else
                    memory.RememberGpu(readings);
                // Every pass keeps what was served, so a node's next miss can re-serve it.
                memory.Remember(readings);
            }

            timer?.Mark("readings");
            // Fan enumeration reads sensors of the tree, so it takes the same library lock as the
            // other GPU-touching copies.
            fans = CopyUnderGpuLock(gpuLock, () => FanReader.Enumerate(computer));
            timer?.Mark("fans");

            var bundle = new BundleResult(
                SchemaVersion: 4,
                Cpu: cpu,
                CpuPower: cpuPower,
                Gpu: gpu,
                Gpus: adapters,
                Storage: storage,
                ProcessGpu: sharedPerf?.PerProcessLoad ?? new Dictionary<uint, float>(),
                Sample: null,
                Readings: readings,
                Fans: fans,
                FastLane: null,
                ProcessGpuBusiest: sharedPerf?.PerProcessBusiest ?? new Dictionary<uint, ProcessGpuReading>(),
                GpuSleep: null,
                ThrottleHeld: null);
            return bundle;
        }
        catch (UnauthorizedAccessException)
        {
            // Access denied anywhere in the tree pass yields a CPU row marked requires_elevation,
            // and storage, readings and fans are dropped. The GPU headline and adapters are still
            // rebuilt from the native sources and shared counters, as on the null-computer path.
            return new BundleResult(
                SchemaVersion: 4,
                Cpu: new CpuTemperatureResult(null, null, "lanverel-sensor-service", "none", "requires_elevation", "requires_elevation"),
                CpuPower: null,
                Gpu: MergeGpu(null, sharedPerf, gpuReads.Adl, gate),
                Gpus: BuildAdapterArray(sharedPerf, adapterList, gpuReads.Adl, gpuVendorQuiet, sleepPlan),
                Storage: Array.Empty<StorageTempResult>(),
                ProcessGpu: sharedPerf?.PerProcessLoad ?? new Dictionary<uint, float>(),
                Sample: null,
                Readings: null,
                Fans: null,
                FastLane: null,
                ProcessGpuBusiest: sharedPerf?.PerProcessBusiest ?? new Dictionary<uint, ProcessGpuReading>(),
                GpuSleep: null,
                ThrottleHeld: null);
        }
        catch (Exception ex)
        {
            // Any other failure puts its exception type in the CPU reason, for example
            // "service_error:IOException", and otherwise returns the same reduced bundle as the
            // access-denied case.
            return new BundleResult(
                SchemaVersion: 4,
                Cpu: new CpuTemperatureResult(null, null, "lanverel-sensor-service", "none", "unavailable", $"service_error:{ex.GetType().Name}"),
                CpuPower: null,
                Gpu: MergeGpu(null, sharedPerf, gpuReads.Adl, gate),
                Gpus: BuildAdapterArray(sharedPerf, adapterList, gpuReads.Adl, gpuVendorQuiet, sleepPlan),
                Storage: Array.Empty<StorageTempResult>(),
                ProcessGpu: sharedPerf?.PerProcessLoad ?? new Dictionary<uint, float>(),
                Sample: null,
                Readings: null,
                Fans: null,
                FastLane: null,
                ProcessGpuBusiest: sharedPerf?.PerProcessBusiest ?? new Dictionary<uint, ProcessGpuReading>(),
                GpuSleep: null,
                ThrottleHeld: null);
        }
    }

    /// <summary>
    /// The catalogued sensors in walk order; a sensor on a sleeping node comes back
    /// already withheld with the sleep's reason.
    /// </summary>
    internal static List<SensorReadingResult> PlacedReadings(
        IReadOnlyCollection<SensorCatalogue.MappedSensor> placed,
        IReadOnlyDictionary<IHardware, string> sleeping) =>
        placed
            .Select(m =>
            {
                // SleepingReason walks up the parent chain, so a sensor on a sub-hardware node of
                // a sleeping card is withheld too.
                var reason = SleepingReason(sleeping, m.Hardware);
                return reason is not null
                    ? SensorCatalogue.WithheldReading(
                        m.Id, m.Kind, m.Unit, m.Source,
                        m.Hardware.Identifier.ToString()!, m.Label, reason)
                    : FullPassReading(m);
            })
            .ToList();

    /// <summary>
    /// The fast-lane nodes the sleep plan asks this pass to leave alone, with the plan's
    /// reason for each.
    /// </summary>
    internal static IReadOnlyDictionary<IHardware, string> SleepingNodes(
        IEnumerable<IHardware> hardware,
        GpuSleepPlan? plan)
    {
        // Without a plan, or with one that holds nothing, the shared empty map is returned and no
        // node is inspected.
        if (plan is not { AnyHeld: true })
            return NoneSleeping;
        var sleeping = new Dictionary<IHardware, string>();
        foreach (var hw in hardware)
        {
            // Only GpuNvidia, GpuAmd and GpuIntel nodes can enter the map; CPU, board and storage
            // nodes are passed over.
            if (!IsFastLaneNode(hw.HardwareType))
                continue;
            var reason = SleepReason(plan, hw);
            if (reason is not null) sleeping[hw] = reason;
        }

        return sleeping;
    }

    /// <summary>
    /// Exposed through a read-only interface and used as the "nothing sleeping" value, so callers
    /// can use ContainsKey and Count without null checks.
    /// </summary>
    private static readonly IReadOnlyDictionary<IHardware, string> NoneSleeping =
        new Dictionary<IHardware, string>();

    /// <summary>
    /// The pass's one walk over the tree for values: the CPU node under the service's CPU
    /// read priority, the GPU nodes under the library lock when one is given.
    /// </summary>
    internal static void UpdateNodes(
        IEnumerable<IHardware> hardware,
        bool holdGpu,
        IReadOnlyDictionary<IHardware, string> sleeping,
        object? gpuLock,
        ReadTimer? timer)
    {
        // Nodes are visited in the library's top-level order, and each updated node gets one
        // timing mark after its subtree update; skipped nodes add no mark.
        foreach (var hw in hardware)
        {
            if (holdGpu && IsFastLaneNode(hw.HardwareType))
                continue;
            if (sleeping.ContainsKey(hw))
                continue;
            // The GPU branch is tested first, so a GPU node is updated under the lock without the
            // raised CPU priority. Without a lock, GPU nodes fall through to the plain update.
            if (gpuLock is not null && IsFastLaneNode(hw.HardwareType))
            {
                lock (gpuLock)
                    UpdateTree(hw);
            }
            else if (hw.HardwareType == HardwareType.Cpu)
            {
                // CPU priority is raised only across the CPU node's own update.
                using var priority = CpuReadPriority.Raise();
                // The priority object is disposed when this block ends, so the timer mark and the
                // following nodes run at normal priority.
                UpdateTree(hw);
            }
            else
            {
                UpdateTree(hw);
            }

            timer?.Mark(LhmStage(hw.HardwareType));
        }
    }

    /// <summary>
    /// LHM's `Hardware.Update()` does not recurse, so a node with children would leave them
    /// unread across passes. Update the whole subtree.
    /// </summary>
    internal static void UpdateTree(IHardware hw)
    {
        // Any exception from ChipReadability.Update is swallowed, so sibling nodes and the rest of
        // the pass still run.
        try { ChipReadability.Update(hw); }
        catch
        {
            // A failed update must never fail the pass; the next pass retries.
        }
        // Children are recursed even when the parent's update failed, so one faulting chip does
        // not leave its sub-hardware stale.
        foreach (var sub in hw.SubHardware)
            UpdateTree(sub);
    }

    /// <summary>
    /// The timing row a node's update lands in: the multi-node vendor kinds keep one
    /// row apiece, and any other kind lands in a row named after its type.
    /// </summary>
    internal static string LhmStage(HardwareType type) => type switch
    {
        HardwareType.Cpu => "lhm-cpu",
        HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => "lhm-gpu",
        HardwareType.Motherboard => "lhm-board",
        HardwareType.Storage => "lhm-storage",
        _ => "lhm-" + type.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// The three GPU types; the hold, sleep, lock, headline and fast-lane paths all use this one
    /// test.
    /// </summary>
    internal static bool IsFastLaneNode(HardwareType type) => type is
        HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel;

    /// <summary>
    /// The fast-lane readings: only the GPU nodes, mapped by the shared
    /// <see cref="SensorCatalogue"/>, plus the PDH-sourced CPU clocks. A node in
    /// <paramref name="sleeping"/> is skipped wholesale, and a node's proven-slow calls are
    /// left out of the fast lane.
    /// </summary>
    internal static SensorReadingResult[] BuildFastLaneReadings(
        Computer computer,
        IReadOnlyDictionary<IHardware, string>? sleeping = null)
    {
        // The catalogue maps only GPU nodes here, and a null list is passed, so no gaps are
        // collected.
        var placed = SensorCatalogue.MapTree(
            computer,
            null,
            IsFastLaneNode);
        var readings = new List<SensorReadingResult>(64);
        // Per-call cache, so each node's slow calls are computed, and possibly logged, once per
        // fast-lane build rather than once per sensor.
        var slowedByNode = new Dictionary<IHardware, FastLaneCall>();
        foreach (var m in placed)
        {
            // Sleeping nodes and their sub-hardware, and ids the catalogue does not mark as
            // fast-lane, are dropped before any slow-call lookup.
            if (SleepingReason(sleeping, m.Hardware) is not null || !SensorCatalogue.IsFastLaneId(m.Id))
                continue;
            if (!slowedByNode.TryGetValue(m.Hardware, out var slowed))
            {
                slowed = SlowedFastCalls(m.Hardware);
                slowedByNode[m.Hardware] = slowed;
            }
            if (IsSlowedFastId(m.Id, slowed))
                continue;
            // Fast-lane rows carry the raw sensor value without the chip and WDDM readability
            // checks that FullPassReading applies.
            readings.Add(SensorCatalogue.ToReading(
                m.Id, m.Kind, m.Unit, m.Sensor.Value, m.Source, m.Hardware.Identifier.ToString()!, m.Label));
        }

        // PDH-sourced, so they do not wake a slept card.
        readings.AddRange(PdhCpuClocks.Read());
        return readings.ToArray();
    }

    /// <summary>
    /// The node's proven-slow calls. A newly proven one is logged once per process.
    /// </summary>
    private static FastLaneCall SlowedFastCalls(IHardware hw)
    {
        // Flags combine by OR, so a node slow on both clocks and load yields Clocks | Load and
        // IsSlowedFastId filters both families.
        FastLaneCall slowed = 0;
        foreach (var (call, ms) in GpuFastLane.SlowedCalls(hw))
        {
            slowed |= call;
            var firstTime = false;
            // The set is static and shared across calls, so the add is locked. HashSet.Add returns
            // false for a key already present, which suppresses repeat logs. The key pairs the
            // node identifier with the call, so each node logs each call once.
            lock (s_slowedLogged)
                firstTime = s_slowedLogged.Add($"{hw.Identifier}|{call}");
            if (firstTime)
                s_log.LogInformation(
                    $"[gpu-fast] '{hw.Name}': {call} costs {ms:N1} ms a call " +
                    "(median of 20, budget 2 ms); " +
                    "read once a second on this card from now on.");
        }

        return slowed;
    }

    /// <summary>
    /// Grows by one entry per node-and-call pair first proven slow and is never cleared.
    /// </summary>
    private static readonly HashSet<string> s_slowedLogged = new();

    internal static bool IsSlowedFastId(string id, FastLaneCall slowed)
    {
        // Zero means no slow calls, so every id passes. Otherwise each flag matches its own id
        // substring, and power matches only the ".power.package" suffix. Example: with Load set,
        // an id containing ".load." is left out while a clock id stays.
        if (slowed == 0) return false;
        if (slowed.HasFlag(FastLaneCall.Clocks) && id.Contains(".clock.", StringComparison.Ordinal)) return true;
        if (slowed.HasFlag(FastLaneCall.Load) && id.Contains(".load.", StringComparison.Ordinal)) return true;
        if (slowed.HasFlag(FastLaneCall.Power) && id.EndsWith(".power.package", StringComparison.Ordinal)) return true;
        if (slowed.HasFlag(FastLaneCall.Throttle) && id.Contains(".throttle.", StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// The one row a placed catalogue sensor becomes on a pass that walked the hardware:
    /// the chip's readability reason first, then WDDM's per-signal reason, then placement's
    /// own withheld reason, then the value itself.
    /// </summary>
    internal static SensorReadingResult FullPassReading(SensorCatalogue.MappedSensor m)
    {
        var deviceId = m.Hardware.Identifier.ToString()!;
        // The first non-null reason wins: a chip readability reason masks a WDDM reason, which
        // masks placement's own. A value is emitted only when all three are null.
        var reason = ChipReadability.SensorReason(deviceId, m.Sensor.SensorType, m.Sensor.Index)
            ?? WddmReadability.SensorReason(deviceId, m.Id) ?? m.Withheld;
        if (reason is not null)
            return SensorCatalogue.WithheldReading(m.Id, m.Kind, m.Unit, m.Source, deviceId, m.Label, reason);
        // A CPU VID sensor that the catalogue reads as SVI3 goes through its own builder; every
        // other sensor becomes a plain value row.
        return SensorCatalogue.CpuVidReadAsSvi3(m.Hardware, m.Sensor.Name)
            ? SensorCatalogue.AmdSvi3VidReading(m.Id, m.Kind, m.Unit, m.Sensor.Value, m.Source, deviceId, m.Label)
            : SensorCatalogue.ToReading(m.Id, m.Kind, m.Unit, m.Sensor.Value, m.Source, deviceId, m.Label);
    }

    /// <summary>
    /// The vendor-gap block: an AMD node whose catalogued vendor telemetry is absent from the
    /// tree publishes its headline ids as unavailable, with the vendor path diagnosis as the
    /// reason.
    /// </summary>
    private static IEnumerable<SensorReadingResult> AmdVendorGapReadings(Computer computer, List<SensorCatalogue.MappedSensor> placed)
    {
        // The index counts every node of the "gpu" device class, AMD or not, so the emitted ids
        // use the node's position among all GPU-class nodes. Example: a GpuIntel node followed by
        // a GpuAmd node gives the AMD node index 1.
        var index = -1;
        foreach (var hw in computer.Hardware)
        {
            if (SensorCatalogue.DeviceClassOf(hw.HardwareType) != "gpu")
                continue;
            index++;
            if (hw.HardwareType != HardwareType.GpuAmd)
                continue;
            // A node that placed any vendor telemetry id gets no gap rows.
            if (placed.Any(m => ReferenceEquals(m.Hardware, hw) && SensorCatalogue.IsVendorTelemetryId(m.Id)))
                continue;

            // Once per process: the gap is structural, the report needs one copy of it.
            AmdVendorPathReport report;
            try
            {
                // A failed probe skips this node for this pass without throwing, so the remaining
                // readings still go out.
                report = AmdVendorPathDiagnostics.ProbeOnce();
            }
            catch (Exception ex)
            {
                s_log.LogInformation($"[gpu-amd] vendor path check failed: {ex.GetType().Name}: {ex.Message}");
                continue;
            }
            // When the probe expected vendor sensors and none were placed, the reason is
            // "no_reading"; otherwise it is the probe's own reason.
            var diagnosis = report.VendorSensorsExpected ? "no_reading" : report.Reason;
            // Interlocked.Exchange returns the previous value, so only the caller that flips the
            // flag from 0 to 1 logs. The gap rows themselves are still yielded on every pass.
            if (Interlocked.Exchange(ref _amdVendorGapLogged, 1) == 0)
            {
                s_log.LogInformation(
                    $"[gpu-amd] '{hw.Name}' carries none of the card's own telemetry; publishing its headline ids unavailable ({diagnosis}).");
                foreach (var line in report.Lines("[gpu-amd] "))
                    s_log.LogInformation(line);
            }

            foreach (var reading in SensorCatalogue.AmdVendorTelemetryUnavailable(index, hw.Identifier.ToString()!, diagnosis))
                yield return reading;
        }
    }

    /// <summary>
    /// 0 until the first gap log, then 1 for the rest of the process.
    /// </summary>
    private static int _amdVendorGapLogged;

    // One warning per process for sensors without a canonical id.
    private static int _catalogueGapsLogged;

    /// <summary>
    /// Each CPU node gets limit readings built from its thermal target, numbered 0, 1, … among CPU
    /// nodes only; the index advances after the node's rows are yielded.
    /// </summary>
    private static IEnumerable<SensorReadingResult> CpuLimitReadings(Computer computer)
    {
        var index = 0;
        foreach (var hw in computer.Hardware)
        {
            if (hw.HardwareType != HardwareType.Cpu)
                continue;
            foreach (var reading in SensorCatalogue.CpuLimitReadings(
                         index,
                         hw.Identifier.ToString()!,
                         CpuThermalTarget.Of(hw)))
                yield return reading;

            index++;
        }
    }

    /// <summary>
    /// Numbered the same way among storage nodes, each with its NVMe warning temperature; other
    /// nodes neither emit rows nor advance the index.
    /// </summary>
    private static IEnumerable<SensorReadingResult> StorageLimitReadings(Computer computer)
    {
        var index = 0;
        foreach (var hw in computer.Hardware)
        {
            if (hw.HardwareType != HardwareType.Storage)
                continue;
            foreach (var reading in SensorCatalogue.StorageLimitReadings(
                         index,
                         hw.Identifier.ToString()!,
                         NVMeWarningTemperature.Of(hw)))
                yield return reading;

            index++;
        }
    }

    /// <summary>
    /// Runs <paramref name="copy"/> under the provider's library lock when one is given;
    /// the one-shot pipe path passes no lock.
    /// </summary>
    internal static T CopyUnderGpuLock<T>(object? gpuLock, Func<T> copy)
    {
        // Without a lock the copy runs directly. With one, the lock is held for the whole copy, so
        // no locked GPU update can interleave with it.
        if (gpuLock is null)
            return copy();
        lock (gpuLock)
            return copy();
    }

    /// <summary>
    /// <see cref="ReadGpu"/> under the same library-lock rule <see cref="CopyTreeReadings"/>
    /// applies.
    /// </summary>
    internal static (GpuResult? Result, bool WddmMissed) ReadGpuCopy(IEnumerable<IHardware> hardware, object? gpuLock)
        => CopyUnderGpuLock(gpuLock, () => (ReadGpu(hardware, out var wddmMissed), wddmMissed));

    /// <summary>One tree copy, serialized under the library lock when one is given.</summary>
    internal static (List<SensorCatalogue.MappedSensor> Placed, List<SensorReadingResult> Gaps) CopyTreeReadings(
        IEnumerable<IHardware> roots,
        List<string>? gaps,
        Func<HardwareType, bool>? include,
        IReadOnlyDictionary<IHardware, string> sleeping,
        object? gpuLock) =>
        CopyUnderGpuLock(gpuLock, () =>
        {
            // Mapping and value reading share one lock hold, so the values read belong to the tree
            // that was just mapped.
            var placed = SensorCatalogue.MapTree(roots, gaps, include);
            return (placed, PlacedReadings(placed, sleeping));
        });

    /// <summary>
    /// The readings array: catalogued sensors with ids/units from LHM's own type model
    /// (`SensorCatalogue`), with the gaps collected and logged once — plus the PDH-sourced
    /// CPU clocks and the CPU/storage limit readings.
    /// </summary>
    private static SensorReadingResult[] BuildReadings(
        Computer computer,
        bool excludeGpu = false,
        IReadOnlyDictionary<IHardware, string>? sleeping = null,
        object? gpuLock = null)
    {
        // MapTree fills this list with sensors that have no canonical id; they are logged below.
        var gaps = new List<string>();
        // Under a hold the include filter drops the GPU types; otherwise a null filter includes
        // every node.
        var (placed, readings) = CopyTreeReadings(
            computer.Hardware,
            gaps,
            excludeGpu ? (HardwareType t) => !IsFastLaneNode(t) : null,
            sleeping ?? NoneSleeping,
            gpuLock);
        // The fan partition input: the catalogued sensors with their keys.
        FanReadingIds.Note(placed.Select(m =>
            (m.Hardware.Identifier.ToString()!, m.Sensor.SensorType, m.Sensor.Index, m.Id)));
        // Appended rows follow the catalogued ones in a fixed order: PDH clocks, CPU limits,
        // storage limits, then any AMD gap rows.
        readings.AddRange(PdhCpuClocks.Read());
        readings.AddRange(CpuLimitReadings(computer));
        readings.AddRange(StorageLimitReadings(computer));

        // The vendor-gap block runs only when no AMD node sleeps this pass.
        if (!excludeGpu && (sleeping is null
            || !sleeping.Keys.Any(hw => hw.HardwareType == HardwareType.GpuAmd)))
        {
            // Skipped under a hold, and any sleeping GpuAmd node suppresses the block for every
            // AMD node this pass, not just for itself.
            foreach (var reading in AmdVendorGapReadings(computer, placed))
                readings.Add(reading);
        }

        // Fires once per process and lists at most the first 40 gaps; later passes with gaps stay
        // silent.
        if (gaps.Count > 0 && Interlocked.Exchange(ref _catalogueGapsLogged, 1) == 0)
            s_log.LogInformation(
                $"[catalogue] {gaps.Count} LHM sensor(s) without a canonical id (not emitted): " +
                string.Join("; ", gaps.Take(40)));

        return readings.ToArray();
    }

    /// <summary>
    /// The adapter the shared perf counters are attributed to: the discrete adapter with the
    /// highest tier score (the first on a tie); else the first adapter that is not Microsoft's
    /// basic display; else none.
    /// </summary>
    private static int ChoosePerfTargetIndex(IReadOnlyList<AdapterDescriptor> adapters)
    {
        // Strict greater-than keeps the first discrete adapter on a tie. Example: integrated at
        // 10, discrete at 50, discrete at 50 picks index 1. A result of -1 means no adapter takes
        // the shared counters.
        var best = -1;
        var bestScore = int.MinValue;
        for (var i = 0; i < adapters.Count; i++)
        {
            var a = adapters[i];
            if (a.Class == "dgpu" && a.TierScore > bestScore)
            {
                bestScore = a.TierScore;
                best = i;
            }
        }

        if (best >= 0)
            return best;

        for (var i = 0; i < adapters.Count; i++)
        {
            if (adapters[i].Vendor != "microsoft")
                return i;
        }

        return -1;
    }

    /// <summary>
    /// One row per enumerated adapter: a sleeping adapter gets the plan's reason, every other
    /// one its vendor temperature and — on the perf target only — the shared counters.
    /// </summary>
    internal static GpuAdapterResult[] BuildAdapterArray(
        GpuPerfCounterResult? perf,
        List<AdapterDescriptor>? adapterList,
        IReadOnlyList<AdlAdapterSample> adlSamples,
        bool vendorQuiet = false,
        GpuSleepPlan? sleepPlan = null)
    {
        // An empty list, whether supplied or enumerated, returns before any NVAPI call.
        var adapters = adapterList ?? GpuAdapterEnumerator.Enumerate();
        if (adapters.Count == 0)
            return Array.Empty<GpuAdapterResult>();

        // No NVAPI call while the vendor is quiet or the plan holds it.
        var skipNvapi = vendorQuiet || (sleepPlan?.HoldsVendor("nvidia") ?? false);
        // Skipping gives an empty sample list, so no "nvidia" adapter gets a preferred temperature
        // this pass.
        var nvapi = skipNvapi
            ? new List<NvapiAdapterSample>()
            : NvapiReader.ReadPerAdapter();
        var headlineIndex = ChoosePerfTargetIndex(adapters);
        // The n-th "nvidia" adapter takes the n-th NVAPI sample, and the n-th "amd" adapter the
        // n-th ADL sample; adapters past the end of a list get no temperature. Sleeping adapters
        // leave the loop before either cursor moves.
        var nvapiCursor = 0;
        var adlCursor = 0;
        var result = new List<GpuAdapterResult>();
        for (var i = 0; i < adapters.Count; i++)
        {
            var a = adapters[i];
            var reason = sleepPlan?.ReasonFor(a.PnpId, a.Vendor);
            if (reason is not null)
            {
                result.Add(SleepingAdapter(a, reason, null));
                continue;
            }

            float? preferredTemp = a.Vendor == "nvidia" && nvapiCursor < nvapi.Count
                ? nvapi[nvapiCursor++].TemperatureC
                : a.Vendor == "amd" && adlCursor < adlSamples.Count
                    ? adlSamples[adlCursor++].TemperatureC
                    : null;

            // The shared perf counters speak for the ONE adapter they are attributed to.
            float? gpuLoad = null;
            float? vramUsed = null;
            // Example: with a headline index of 1, only adapter 1 shows load and used memory, and
            // the others show null even when the counters are live.
            if (i == headlineIndex && perf is not null)
            {
                gpuLoad = perf.LoadPct;
                vramUsed = perf.VramUsedMb;
            }

            // An adapter is live with either a load or a temperature. Being in use also requires
            // it to be present and not the "microsoft" adapter.
            var anySignal = gpuLoad is not null || preferredTemp is not null;
            const string noSignalReason = "gpu_no_signal";
            var inUse = a.Present && a.Vendor != "microsoft" && anySignal;
            var status = anySignal ? "live" : "unavailable";
            // TierScore is clamped at zero before the uint cast, so a negative score does not
            // wrap. Memory example: 8589934592 bytes / 1048576 gives 8192 MB. The reason is null
            // when live, "driver_changing" under vendor quiet, and "gpu_no_signal" otherwise.
            result.Add(new GpuAdapterResult(
                a.Luid,
                a.Class,
                a.Vendor,
                a.Name,
                (uint)Math.Max(0, a.TierScore),
                a.Present,
                inUse,
                status,
                gpuLoad,
                preferredTemp,
                vramUsed,
                // Publish only a real dedicated value the driver reports.
                a.DedicatedVramBytes > 0 ? a.DedicatedVramBytes / (1024f * 1024f) : null,
                null,
                null,
                null,
                null,
                anySignal ? null : (vendorQuiet ? "driver_changing" : noSignalReason)));
        }

        return result.ToArray();
    }

    /// <summary>
    /// One sleeping adapter's row: unavailable with the plan's reason, keeping only what
    /// <paramref name="perf"/> carries and the driver-reported dedicated memory.
    /// </summary>
    internal static GpuAdapterResult SleepingAdapter(AdapterDescriptor a, string reason, GpuPerfCounterResult? perf) =>
        new GpuAdapterResult(
            a.Luid,
            a.Class,
            a.Vendor,
            a.Name,
            (uint)Math.Max(0, a.TierScore),
            a.Present,
            a.Present && a.Vendor != "microsoft",
            "unavailable",
            perf?.LoadPct,
            null,
            perf?.VramUsedMb,
            a.DedicatedVramBytes > 0 ? a.DedicatedVramBytes / (1024f * 1024f) : null,
            null,
            null,
            null,
            null,
            reason);

    /// <summary>The plan's reason the node's device id resolves to, if one names it.</summary>
    internal static string? SleepReason(GpuSleepPlan plan, IHardware hw) =>
        plan.ReasonFor(DeviceIdOf(hw), VendorOf(hw.HardwareType));

    /// <summary>
    /// Maps the GPU types to the same vendor strings the adapter descriptors carry; every other
    /// type becomes "unknown".
    /// </summary>
    internal static string VendorOf(HardwareType type) => type switch
    {
        HardwareType.GpuNvidia => "nvidia",
        HardwareType.GpuAmd => "amd",
        HardwareType.GpuIntel => "intel",
        _ => "unknown",
    };

    /// <summary>
    /// The GPU node's device id — `null` when the node names none or reading it fails.
    /// </summary>
    internal static string? DeviceIdOf(IHardware hw)
    {
        // The cast gives null for a node that is not GenericGpu, and an exception while reading
        // DeviceId is also reported as null.
        try
        {
            return (hw as GenericGpu)?.DeviceId;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A sensor on sub-hardware resolves to a sleeping ancestor's reason. The walk stops at the
    /// first node found in the map, or after the root, whose Parent is null.
    /// </summary>
    internal static string? SleepingReason(IReadOnlyDictionary<IHardware, string>? sleeping, IHardware hw)
    {
        if (sleeping is null || sleeping.Count == 0)
            return null;

        // The node itself or any ancestor up to the root.
        for (var node = hw; node is not null; node = node.Parent)
            if (sleeping.TryGetValue(node, out var reason))
                return reason;

        return null;
    }

    /// <summary>
    /// After a WDDM miss the shared counters' load and memory stay only on a single-adapter
    /// machine, where they cannot belong to another adapter.
    /// </summary>
    internal static GpuPerfCounterResult? PerfFillAfterWddmMiss(
        GpuPerfCounterResult? perf,
        IReadOnlyCollection<AdapterDescriptor> adapters) =>
        perf is null || adapters.Count == 1
            ? perf
            : new GpuPerfCounterResult
            {
                LoadPct = null,
                VramUsedMb = null,
                AdapterLuid = perf.AdapterLuid,
                PerProcessLoad = perf.PerProcessLoad,
                PerProcessBusiest = perf.PerProcessBusiest,
            };

    /// <summary>
    /// Headline GPU values come from LHM first; native D3DKMT / NVAPI / ADL values and the
    /// shared perf counters fill what LHM left empty, and serve alone when there is no LHM
    /// result at all.
    /// </summary>
    private static GpuResult? MergeGpu(
        GpuResult? lhm,
        GpuPerfCounterResult? perf,
        IReadOnlyList<AdlAdapterSample> adlSamples,
        VendorQuiet quiet = default,
        HeadlineFill? fill = null)
    {
        // With no LHM result every native source may fill; with one, the caller's fill narrows
        // them, and a missing fill means all.
        var which = lhm is null ? HeadlineFill.All : fill ?? HeadlineFill.All;

        // default leaves every field null, so a skipped or failed D3DKMT read contributes nothing
        // below.
        GpuPerfDataSample perfData = default;
        try
        {
            if (!quiet.D3dkmt && which.D3dkmt)
                perfData = GpuAdapterPerfDataReader.ReadPrimaryPerfData();
        }
        catch (Exception ex)
        {
            // A faulting read must never fail the headline or any other fill below.
            s_log.LogInformation($"[sensor-bundle] d3dkmt perf-data read failed: {ex.GetType().Name}");
        }

        float? nvapiTemp = null;
        try
        {
            // Each NVAPI read has its own try, so a faulting temperature read does not cost the
            // fan read.
            if (!quiet.Nvapi && which.Nvapi)
                nvapiTemp = NvapiReader.ReadHottestTemperatureC();
        }
        catch (Exception ex)
        {
            s_log.LogInformation($"[sensor-bundle] nvapi-temp read failed: {ex.GetType().Name}");
        }

        float? nvapiFan = null;
        try
        {
            if (!quiet.Nvapi && which.Nvapi)
                nvapiFan = NvapiReader.ReadMaxTachRpm();
        }
        catch (Exception ex)
        {
            s_log.LogInformation($"[sensor-bundle] nvapi-fan read failed: {ex.GetType().Name}");
        }

        // AMD ADL comes after NVAPI in the chain and before D3DKMT.
        if (nvapiTemp is null && which.Adl)
        {
            try
            {
                // ADL is asked only when NVAPI gave no temperature and the fill allows ADL. Its
                // result lands in the same variable, so later code sees one vendor temperature.
                nvapiTemp = AdlReader.Hottest(adlSamples);
            }
            catch (Exception ex)
            {
                s_log.LogInformation($"[sensor-bundle] adl-temp read failed: {ex.GetType().Name}");
            }
        }

        // The vendor temperature outranks the D3DKMT one. Example: NVAPI 65 with D3DKMT 60 gives
        // 65; NVAPI null gives 60.
        var d3dkmtTemp = nvapiTemp ?? perfData.TemperatureC;

        if (lhm is null)
        {
            // Live when any native source or shared counter answered.
            var perfLive = perf?.LoadPct is not null
                           || perf?.VramUsedMb is not null
                           || d3dkmtTemp is not null
                           || perfData.MemoryClockMhz is not null
                           || perfData.FanRpm is not null
                           || nvapiFan is not null;
            var failure = perfLive ? null : "gpu_no_signal";
            // Without LHM, name, total memory, power and core clock stay null, since nothing but
            // LHM supplies them.
            return new GpuResult(
                name: null,
                status: perfLive ? "live" : "unavailable",
                loadPct: perf?.LoadPct,
                temperatureC: d3dkmtTemp,
                vramUsedMb: perf?.VramUsedMb,
                vramTotalMb: null,
                powerW: null,
                coreClockMhz: null,
                memoryClockMhz: perfData.MemoryClockMhz,
                fanRpm: PickFanRpm(perfData.FanRpm, nvapiFan),
                failureReason: failure,
                vramTotalReason: null);
        }

        var name = lhm.Name;
        var status = lhm.Status;
        // Each LHM value wins, and a native or shared value fills only a null; total memory, power
        // and core clock have no fallback.
        var loadPct = lhm.LoadPct ?? perf?.LoadPct;
        var temperatureC = lhm.TemperatureC ?? d3dkmtTemp;
        var vramUsedMb = lhm.VramUsedMb ?? perf?.VramUsedMb;
        var vramTotalMb = lhm.VramTotalMb;
        var powerW = lhm.PowerW;
        var coreClockMhz = lhm.CoreClockMhz;
        var memoryClockMhz = lhm.MemoryClockMhz ?? perfData.MemoryClockMhz;
        // The fan is the largest finite value across LHM, D3DKMT and NVAPI, not the first
        // non-null. Example: 1200, null, 1500 gives 1500.
        var fanRpm = PickFanRpm(lhm.FanRpm, perfData.FanRpm, nvapiFan);

        // A non-live LHM result keeps its status even when fills supplied values, and it reports
        // its own reason or gpu_no_signal.
        var failureReason = lhm.Status == "live"
            ? null
            : (lhm.FailureReason ?? "gpu_no_signal");

        return new GpuResult(
            name,
            status,
            loadPct,
            temperatureC,
            vramUsedMb,
            vramTotalMb,
            powerW,
            coreClockMhz,
            memoryClockMhz,
            fanRpm,
            failureReason,
            lhm.VramTotalReason);
    }

    /// <summary>
    /// The single-source CPU-temperature answer for out-of-band probes (CLI).
    /// </summary>
    public static CpuTemperatureResult? ReadCpuFallback() => TryFallbackCpuOnly();

    /// <summary>
    /// <see cref="TryFallbackCpuOnly"/> behind the hosted bundle's slot: the pass only marks
    /// the fallback as wanted and serves what the slot was supplied with.
    /// </summary>
    private static CpuTemperatureResult? CpuFallback(CpuFallbackSlot? slot)
    {
        // Without a slot the chain runs inline, subject to the retry window.
        if (slot is null)
            return TryFallbackCpuOnly();

        // With a slot the pass never probes. It flags that a fallback is wanted and returns a
        // result only once one has been supplied to the slot, otherwise null.
        slot.Wanted = true;
        return slot.Supplied ? slot.Result : null;
    }

    /// <summary>
    /// How long a no-CPU-reading chain verdict is reused before the probes are tried
    /// again.
    /// </summary>
    private static readonly TimeSpan FallbackRetryWindow = TimeSpan.FromSeconds(30);

    /// <summary>Tick-count deadline for the retry window; the sentinel means "no deadline".</summary>
    private static long _fallbackRetryAfterTicks = long.MinValue;

    /// <summary>
    /// Throttles the probe chain: after a miss, calls within 30 s get null without probing.
    /// Example: a miss at tick 100000 sets the deadline to 130000, so a call at 120000 returns null
    /// and one at 130000 probes again. A hit resets the deadline to long.MinValue, which every tick
    /// count passes.
    /// </summary>
    private static CpuTemperatureResult? TryFallbackCpuOnly()
    {
        var now = Environment.TickCount64;
        // Volatile read and write keep the deadline visible across the threads that call in here.
        if (now < Volatile.Read(ref _fallbackRetryAfterTicks))
            return null;

        var result = RunFallbackChain();
        Volatile.Write(ref _fallbackRetryAfterTicks, result is null
            ? now + (long)FallbackRetryWindow.TotalMilliseconds
            : long.MinValue);
        return result;
    }

    /// <summary>
    /// Standalone native CPU telemetry when there is no LHM package row. Tries Intel
    /// EnergyLib physical sensor first, then ACPI Thermal Zone perf counter and finally WMI.
    /// </summary>
    private static CpuTemperatureResult? RunFallbackChain()
    {
        // Sources are tried in order and the first non-null temperature wins; the
        // IntelPowerGadgetReader result is labelled "high", the other two "low".
        var t = IntelPowerGadgetReader.ReadPackageTemp();
        if (t is not null)
        {
            return new CpuTemperatureResult(
                t, "IntelEnergyLib/Temperature", "ipg", "high", "live", null);
        }

        t = ThermalZonePerfReader.ReadPackageTemp();
        if (t is not null)
        {
            return new CpuTemperatureResult(
                t, "ACPI Thermal Zone (perf counter)", "perf-thermal-zone", "low", "live", null);
        }

        t = WmiTemperatureReader.ReadPackageTemp();
        if (t is not null)
        {
            return new CpuTemperatureResult(
                t, "MSAcpi_ThermalZoneTemperature", "wmi", "low", "live", null);
        }

        return null;
    }

    /// <summary>
    /// Reads CPU temperature from the best chip-reported sensor first, then falls back to
    /// the standalone native CPU helper when LHM cannot serve a physical reading.
    /// </summary>
    private static CpuTemperatureResult ReadCpu(Computer computer, CpuFallbackSlot? cpuFallback)
    {
        // Only the CPU nodes' own sensors are considered, not their sub-hardware.
        var cpus = computer.Hardware
            .Where(hw => hw.HardwareType == HardwareType.Cpu)
            .ToList();
        var temperatures = cpus
            .SelectMany(hw => hw.Sensors)
            .Where(s => s.SensorType == SensorType.Temperature)
            .Select(s => (s.Name, s.Value))
            .ToList();

        // BestCpuSensor ranks the names, and ChipReading then rejects a null, non-finite or
        // non-positive value, so a ranked sensor reading 0 falls through to the fallback.
        var best = BestCpuSensor(temperatures);
        if (best is { } chosen
            && ChipReading(chosen.Name, chosen.Value) is { } chipReading)
        {
            return chipReading;
        }

        var fallback = CpuFallback(cpuFallback);
        if (fallback is not null)
            return fallback;

        // The unavailable row keeps the chosen sensor's name when there was one.
        // "driver_blocked_or_no_access" means a ranked sensor exists without a usable value;
        // "sensor_not_found" means no ranked sensor exists.
        return new CpuTemperatureResult(
            null,
            best?.Name,
            "lanverel-sensor-service",
            "none",
            "unavailable",
            best is not null
                ? "driver_blocked_or_no_access"
                : "sensor_not_found");
    }

    /// <summary>
    /// One CPU package power reading: LHM's <c>CPU Package</c> (or <c>Package</c>) watt
    /// sensor, else the CPU node's first power sensor; only a finite positive value counts.
    /// </summary>
    private static CpuPowerResult? ReadCpuPower(Computer computer)
    {
        var cpus = computer.Hardware
            .Where(hw => hw.HardwareType == HardwareType.Cpu)
            .ToList();
        ISensor? best = null;
        // The first CPU node with any power sensor decides: its package-named sensor if present,
        // else its first power sensor; later CPU nodes are not consulted.
        foreach (var cpu in cpus)
        {
            best = cpu.Sensors.FirstOrDefault(s =>
                s.SensorType == SensorType.Power
                && (s.Name.Equals("CPU Package", StringComparison.OrdinalIgnoreCase)
                    || s.Name.Equals("Package", StringComparison.OrdinalIgnoreCase)));
            if (best is not null)
                break;

            best = cpu.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Power);
            if (best is not null)
                break;
        }

        // A missing, non-finite or non-positive value gives a result with null watts rather than a
        // null result.
        if (best?.Value is { } w && float.IsFinite(w) && w > 0f)
        {
            return new CpuPowerResult(w);
        }

        return new CpuPowerResult((float?)null);
    }

    /// <summary>
    /// The sensor with the lowest <see cref="CpuPriorityOf"/> rank, the first on a tie —
    /// except that <c>Core (Tdie)</c> replaces an already held <c>Core (Tctl)</c>. Sensors
    /// without a rank are never chosen.
    /// </summary>
    internal static (string Name, float? Value)? BestCpuSensor(IEnumerable<(string Name, float? Value)> temperatures)
    {
        (string Name, float? Value)? best = null;
        // bestRank starts at int.MaxValue, so an unranked sensor can only tie and is skipped.
        // Example: Core #1 (3), Core (Tctl) (1), Core (Tdie) (1), in that order, ends on Core
        // (Tdie); the order Tdie, Tctl also ends on Tdie.
        var bestRank = int.MaxValue;
        foreach (var candidate in temperatures)
        {
            var rank = CpuPriorityOf(candidate.Name);
            if (rank > bestRank)
                continue;
            if (rank == bestRank && !TdieOverTctl(candidate.Name, best?.Name))
                continue;
            best = candidate;
            bestRank = rank;
        }

        return best;
    }

    private static bool TdieOverTctl(string candidate, string? held) =>
        held is not null
        && candidate.Equals(TdieName, StringComparison.OrdinalIgnoreCase)
        && held.Equals(TctlName, StringComparison.OrdinalIgnoreCase);

    // Lower rank = more specific / preferred. If a machine only reports CPU Core
    // readings we accept that.
    internal static int CpuPriorityOf(string sensorName)
    {
        // Checked first: a name such as "Core #1 Distance to TjMax" would otherwise match the
        // "Core #" prefix and rank 3.
        if (sensorName.Contains("Distance to TjMax", StringComparison.OrdinalIgnoreCase))
            return int.MaxValue;
        if (sensorName.Equals("CPU Package", StringComparison.OrdinalIgnoreCase))
            return 0;
        if (sensorName.Equals("Core (Tctl/Tdie)", StringComparison.OrdinalIgnoreCase))
            return 1;
        if (sensorName.Equals(TdieName, StringComparison.OrdinalIgnoreCase))
            return 1;
        if (sensorName.Equals(TctlName, StringComparison.OrdinalIgnoreCase))
            return 1;
        if (sensorName.Equals("Core Max", StringComparison.OrdinalIgnoreCase))
            return 2;
        if (sensorName.StartsWith("CPU Core", StringComparison.OrdinalIgnoreCase))
            return 3;
        if (sensorName.StartsWith("Core #", StringComparison.OrdinalIgnoreCase))
            return 3;

        return int.MaxValue;
    }

    /// <summary>
    /// One LHM chip-sourced CPU reading for a chosen sensor — <c>null</c> when the value is
    /// absent, non-finite or not positive, so the caller falls through to its fallback chain.
    /// </summary>
    internal static CpuTemperatureResult? ChipReading(string? sensorName, float? value)
    {
        // Zero and negative values are rejected, as well as NaN and infinity.
        if (value is null || !float.IsFinite(value.Value) || value.Value <= 0)
            return null;
        return new CpuTemperatureResult(
            value.Value, sensorName, "lanverel-sensor-service", "high", "live", null);
    }

    /// <summary>
    /// Which native sources the headline merge may fill from this pass: NVAPI for an NVIDIA
    /// headline, ADL for an AMD one, D3DKMT on a one-GPU machine or a discrete headline.
    /// </summary>
    internal static HeadlineFill FillFor(IReadOnlyCollection<IHardware> gpus, IHardware? headline)
    {
        // With no headline nothing can be attributed, so every source may fill.
        if (headline is null)
            return HeadlineFill.All;
        var type = headline.HardwareType;
        // Example: a GpuIntel headline on a two-GPU machine gives (false, false, false), so
        // MergeGpu fills nothing natively; the same node alone allows D3DKMT only.
        return new HeadlineFill(
            type == HardwareType.GpuNvidia,
            type == HardwareType.GpuAmd,
            gpus.Count == 1 || IsDiscreteVendor(type));
    }

    /// <summary>
    /// The headline GPU node: the most dedicated video memory wins, a discrete vendor on a
    /// tie. A <paramref name="held"/> node without a readable memory total counts as the
    /// largest.
    /// </summary>
    internal static IHardware? SelectHeadline(IEnumerable<IHardware> hardware, Func<IHardware, bool>? held = null)
    {
        IHardware? best = null;
        var bestMb = -1f;
        var bestDiscrete = false;
        foreach (var hw in hardware)
        {
            if (!IsFastLaneNode(hw.HardwareType))
                continue;
            // Example: a GpuIntel node with no total (0) and a GpuNvidia node at 8192 MB picks the
            // latter. Two nodes with no total tie at 0, and a discrete one replaces a non-discrete
            // one. A held node without a total becomes float.MaxValue and outranks any real total.
            var mb = DedicatedVideoMemoryMb(hw) ?? (held is not null && held(hw) ? float.MaxValue : 0f);
            var discrete = IsDiscreteVendor(hw.HardwareType);
            if (mb > bestMb || (mb == bestMb && discrete && !bestDiscrete))
            {
                bestMb = mb;
                bestDiscrete = discrete;
                best = hw;
            }
        }

        return best;
    }

    internal static float? DedicatedVideoMemoryMb(IHardware hw)
    {
        // Names are tried in list order; a name whose sensor is missing, non-finite or not
        // positive moves on to the next.
        foreach (var name in DedicatedVideoMemoryNames)
        {
            var sensor = hw.Sensors.FirstOrDefault(s =>
                s.SensorType == SensorType.SmallData && s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (sensor?.Value is { } mb && float.IsFinite(mb) && mb > 0f)
                return mb;
        }

        return null;
    }

    /// <summary>An Intel GPU node without any dedicated-memory total sensor.</summary>
    internal static bool SharesSystemMemoryOnly(IHardware hw) =>
        hw.HardwareType == HardwareType.GpuIntel
        && !hw.Sensors.Any(s =>
            s.SensorType == SensorType.SmallData
            && DedicatedVideoMemoryNames.Any(n => s.Name.Equals(n, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// GpuIntel is not discrete here, both for the headline tie-break and for the D3DKMT fill.
    /// </summary>
    private static bool IsDiscreteVendor(HardwareType type) => type is
        HardwareType.GpuNvidia or HardwareType.GpuAmd;

    private static GpuResult GpuHeld(string reason, string? name = null) =>
        new GpuResult(
            name: name,
            status: "unavailable",
            loadPct: null,
            temperatureC: null,
            vramUsedMb: null,
            vramTotalMb: null,
            powerW: null,
            coreClockMhz: null,
            memoryClockMhz: null,
            fanRpm: null,
            failureReason: reason,
            vramTotalReason: null);

    /// <summary>
    /// The vendor reads the pass must leave alone: NVAPI when the vendor is quiet or held,
    /// D3DKMT when the sleep plan holds any node.
    /// </summary>
    internal readonly record struct VendorQuiet(bool Nvapi, bool D3dkmt);

    /// <summary>
    /// Which native sources <see cref="MergeGpu"/> may fill the headline from.
    /// </summary>
    internal readonly record struct HeadlineFill(bool Nvapi, bool Adl, bool D3dkmt)
    {
        public static HeadlineFill All => new(true, true, true);
    }

    internal static GpuResult? ReadGpu(IEnumerable<IHardware> hardware, out bool wddmMissed)
    {
        wddmMissed = false;
        // Only GPU-type nodes among those passed count; with none, the result is null and no WDDM
        // miss is reported.
        var gpus = hardware
            .Where(hw => IsFastLaneNode(hw.HardwareType))
            .ToList();
        if (gpus.Count == 0)
            return null;

        // Headline role: the node with the most dedicated VRAM, a discrete vendor on a tie.
        var target = SelectHeadline(gpus) ?? gpus.First();
        // A WDDM readability reason on the target marks a miss. The node's WDDM-sourced sensors
        // then answer null for load and used memory, while power and clocks are read without the
        // skip.
        wddmMissed = WddmReadability.Reason(target.Identifier.ToString()!) is not null;
        // After a WDDM miss the node's WDDM-sourced sensors answer nothing.
        Func<ISensor, bool>? skipWddm = wddmMissed ? WddmReadability.IsWddmSensor : null;

        // The result is "live" even when every field is null, leaving MergeGpu to fill the gaps.
        // Total memory accepts no unnamed sensor, and total memory and power reject zero.
        return new GpuResult(
            name: target.Name,
            status: "live",
            // Intel reports its 3-D pipe load as `D3D 3D`.
            loadPct: FindSensorValue(target, SensorType.Load, ["GPU Core", "D3D 3D"], false, skipWddm, true),
            temperatureC: HeadlineGpuTemperature(target),
            vramUsedMb: FindSensorValue(target, SensorType.SmallData, ["GPU Memory Used", "D3D Shared Memory Used"], false, skipWddm, true),
            vramTotalMb: FindSensorValue(target, SensorType.SmallData, DedicatedVideoMemoryNames, true, skipWddm, false),
            powerW: FindSensorValue(target, SensorType.Power, ["GPU Package", "GPU Core", "GPU Power"], true, null, true),
            coreClockMhz: FindSensorValue(target, SensorType.Clock, ["GPU Core"], false, null, true),
            memoryClockMhz: FindSensorValue(target, SensorType.Clock, ["GPU Memory"], false, null, true),
            fanRpm: FindMaxFanRpm(target),
            failureReason: null,
            vramTotalReason: SharesSystemMemoryOnly(target) ? SharedMemoryOnlyReason : null);
    }

    /// <summary>
    /// Shared by headline selection, the total memory read and the shared-memory test, so a name
    /// added here changes all three.
    /// </summary>
    private static readonly string[] DedicatedVideoMemoryNames = ["GPU Memory Total", "D3D Dedicated Memory Total"];

    /// <summary>
    /// The names the core temperature is served under, in preference order.
    /// </summary>
    private static readonly string[] GpuCoreTemperatureNames = ["GPU Core", "GPU Package"];

    /// <summary>
    /// The node's core temperature by name when it carries one; otherwise its hot spot, or
    /// failing that its first temperature sensor. Zero is never a reading.
    /// </summary>
    internal static float? HeadlineGpuTemperature(IHardware gpu)
    {
        // A node carrying either named core sensor is read by those names only, so if they read 0
        // the result is null rather than a hot spot.
        var vendor = gpu.Sensors.Any(s =>
            s.SensorType == SensorType.Temperature
            && GpuCoreTemperatureNames.Any(n => s.Name.Equals(n, StringComparison.OrdinalIgnoreCase)));
        if (!vendor)
            return FindSensorValue(gpu, SensorType.Temperature, ["GPU Hot Spot"], rejectZero: true, anyName: true);
        return FindSensorValue(gpu, SensorType.Temperature, GpuCoreTemperatureNames,
            rejectZero: true, anyName: false);
    }

    /// <summary>
    /// The first preferred name (in order) whose sensor of <paramref name="type"/> has an
    /// acceptable value; with <paramref name="anyName"/>, else the node's first sensor of that
    /// type. A sensor <paramref name="skip"/> matches answers <c>null</c>.
    /// </summary>
    private static float? FindSensorValue(
        IHardware hw,
        SensorType type,
        IReadOnlyList<string> names,
        bool rejectZero = false,
        Func<ISensor, bool>? skip = null,
        bool anyName = true)
    {
        // Accept rejects non-finite values, and zero or below only when rejectZero is set.
        bool Accept(float v) => float.IsFinite(v) && (!rejectZero || v > 0f);
        // A sensor matched by skip returns null instead of letting the search go on, so a
        // WDDM-sourced match ends the search.
        float? Take(ISensor sensor, float v) => skip?.Invoke(sensor) == true ? null : v;

        foreach (var preferredName in names)
        {
            var sensor = hw.Sensors.FirstOrDefault(s =>
                s.SensorType == type && s.Name.Equals(preferredName, StringComparison.OrdinalIgnoreCase));
            if (sensor?.Value is { } value && Accept(value))
                return Take(sensor, value);
        }

        if (!anyName)
            return null;

        // The name-free fallback is the node's first sensor of the type in library order, whatever
        // its name.
        var any = hw.Sensors.FirstOrDefault(s => s.SensorType == type);
        if (any?.Value is { } anyValue && Accept(anyValue))
            return Take(any, anyValue);

        return null;
    }

    /// <summary>
    /// The highest fan RPM across the node and its sub-hardware. Zeros are real (a stopped
    /// tach reads 0); only non-finite values are skipped.
    /// </summary>
    private static float? FindMaxFanRpm(IHardware hw)
    {
        float? best = null;
        CollectMaxFanRpm(hw, ref best);
        return best;
    }

    private static void CollectMaxFanRpm(IHardware hw, ref float? best)
    {
        // Zero counts as a reading, so a stopped fan yields 0 rather than null.
        foreach (var s in hw.Sensors)
        {
            if (s.SensorType != SensorType.Fan)
                continue;
            if (s.Value is not { } v || !float.IsFinite(v))
                continue;
            if (best is null || v > best)
                best = v;
        }

        foreach (var sub in hw.SubHardware)
            CollectMaxFanRpm(sub, ref best);
    }

    /// <summary>
    /// The largest finite source; all null or non-finite gives null.
    /// </summary>
    private static float? PickFanRpm(params float?[] sources)
    {
        float? best = null;
        foreach (var s in sources)
        {
            if (s is not { } v || !float.IsFinite(v))
                continue;
            if (best is null || v > best)
                best = v;
        }

        return best;
    }

    private static StorageTempResult[] ReadStorage(Computer computer)
    {
        // Each storage node contributes its first temperature sensor only.
        var storages = computer.Hardware
            .Where(hw => hw.HardwareType == HardwareType.Storage)
            .ToList();
        if (storages.Count == 0)
            return Array.Empty<StorageTempResult>();

        var result = new List<StorageTempResult>(storages.Count);
        foreach (var storage in storages)
        {
            var tempSensor = storage.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature);
            // A drive whose first temperature is missing, non-finite or at or below zero is left
            // out rather than reported unavailable, so the array can be shorter than the drive
            // count.
            if (tempSensor?.Value is not { } v || !float.IsFinite(v) || v <= 0)
                continue;
            result.Add(new StorageTempResult(storage.Name, v));
        }

        return result.ToArray();
    }
}
