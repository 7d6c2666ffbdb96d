/*
 * Reads one pass of hardware telemetry from a LibreHardwareMonitor computer tree and packs it into
 * a BundleResult holding CPU temperature and power, a merged GPU view, per-adapter GPU rows,
 * storage temperatures, canonical sensor readings and fans. Read wraps ReadPass in a debug-only
 * overlap guard. ReadPass updates each hardware node inside a core pin budget: GPU nodes are
 * skipped when held or else taken under the shared GPU lock, and CPU nodes run in a
 * raised-priority scope. It then optionally sleeps to settle, restamps the sample time and reads
 * values. When the tree is absent or the pass throws, GPU data from vendor and perf-counter
 * sources that do not need the tree is still returned. The CPU fallback chain is rate-limited
 * through a static retry deadline, and the catalogue and AMD gap logs each fire once per process
 * through interlocked flags.
 */
using System.Diagnostics;
using Lanverel.SensorService.Fans;
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.Hardware.Cpu;
using LibreHardwareMonitor.Hardware.Motherboard;
using LibreHardwareMonitor.Hardware.Storage;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Lhm;

internal static class SensorBundleReader
{
    /// <summary>
    /// Shared by every static method here, both for the once-per-process catalogue and AMD messages
    /// and for the read failures that MergeGpu and AmdVendorGapReadings swallow.
    /// </summary>
    private static readonly ILogger s_log = ServiceLog.For(typeof(SensorBundleReader));

    /// <summary>
    /// After the fallback chain comes back empty, TryFallbackCpuOnly returns null without probing
    /// for this long. This keeps a machine with no fallback source from hitting all three readers
    /// on every pass.
    /// </summary>
    private static readonly TimeSpan FallbackRetryWindow = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Deadline in Environment.TickCount64 milliseconds before which the fallback chain is skipped.
    /// long.MinValue means the next call probes at once. It is only accessed through Volatile reads
    /// and writes.
    /// </summary>
    private static long _fallbackRetryAfterTicks = long.MinValue;

    /// <summary>
    /// Number of passes currently inside Read. Only EnterPass and ExitPass change it, so it stays
    /// at zero in release builds.
    /// </summary>
    private static int s_passesInFlight;

    /// <summary>
    /// Debug-only guard: two passes must never overlap, because the pass's native GPU
    /// readers are not thread-safe.
    /// </summary>
    [Conditional("DEBUG")]
    private static void EnterPass()
    {
        // Only the increment that takes the count from 0 to 1 may proceed. A second caller undoes
        // its own increment before throwing, so the running pass's ExitPass still brings the count
        // back to zero.
        if (Interlocked.Increment(ref s_passesInFlight) == 1)
        {
            return;
        }
        Interlocked.Decrement(ref s_passesInFlight);
        throw new InvalidOperationException(
            "Two sensor bundle passes ran at once. The pass's native GPU readers are not thread-safe; "
            + "call it under the provider's library lock (LhmSnapshotProvider.ReadBundle).");
    }

    /// <summary>
    /// The Conditional attribute removes every call site outside DEBUG builds, so release builds
    /// carry neither the guard nor its interlocked cost.
    /// </summary>
    [Conditional("DEBUG")]
    private static void ExitPass() => Interlocked.Decrement(ref s_passesInFlight);

    // Catalogue gaps, logged once per process.
    private static int _catalogueGapsLogged;
    // AMD vendor-path attribution, logged once per process.
    private static int _amdVendorGapLogged;

    /// <summary>
    /// Entry point for one sensor pass. <paramref name="gpuLock"/> serializes the GPU node
    /// updates against the GPU-lane thread, which reads the very same driver handles.
    /// </summary>
    public static BundleResult Read(
        Computer? computer, string? lhmFailureReason, int settleMs, out long sampledAtQpc, object? gpuLock = null,
        ReadTimer? timer = null, PassMemory? memory = null, string? gpuHoldReason = null,
        List<AdapterDescriptor>? adapterList = null, CpuFallbackSlot? cpuFallback = null,
        GpuUnlockedReads? gpuReads = null)
    {
        // EnterPass stays outside the try. A rejected overlapping pass has already undone its
        // increment, and it must not decrement a second time in finally.
        EnterPass();
        try
        {
            return ReadPass(computer, lhmFailureReason, settleMs, out sampledAtQpc, gpuLock, timer, memory,
                gpuHoldReason, adapterList, cpuFallback, gpuReads);
        }
        finally
        {
            ExitPass();
        }
    }

    private static BundleResult ReadPass(Computer? computer, string? lhmFailureReason, int settleMs, out long sampledAtQpc, object? gpuLock, ReadTimer? timer, PassMemory? memory,
        string? gpuHoldReason, List<AdapterDescriptor>? adapterList, CpuFallbackSlot? cpuFallback, GpuUnlockedReads? gpuReads)
    {
        // The timestamp is set first so every return path, including the early and exception
        // paths, carries one. The full path overwrites it after the updates and the settle delay.
        sampledAtQpc = Stopwatch.GetTimestamp();
        // Perf-counter and ADL data are read once here when the caller has not read them already.
        // Every return path below reuses them, so GPU data survives an LHM failure.
        gpuReads ??= GpuUnlockedReads.Read(timer);
        GpuPerfCounterResult? perf = gpuReads.Perf;

        if (computer is null)
        {
            // No hardware tree (LHM load failed). Keep the CPU temperature alive through
            // the fallback chain instead of blanking it.
            CpuTemperatureResult? fb = CpuFallback(cpuFallback);
            timer?.Mark("cpu-fallback");
            // GPU is independent of LHM: still report NVAPI/ADL when the CPU path is blank.
            GpuResult gpu = MergeGpu(null, perf, gpuReads.Adl);
            timer?.Mark("gpu-vendor");
            GpuAdapterResult[] adapters = BuildAdapterArray(perf, adapterList, gpuReads.Adl);
            timer?.Mark("adapters");
            // PDH clocks do not need the LHM tree. In this branch they are the only readings
            // emitted.
            SensorReadingResult[] clocks = PdhCpuClocks.Read().ToArray();
            timer?.Mark("readings");
            // When the fallback chain yields nothing, the reason is the LHM reason plus
            // "_no_fallback". For example, a null reason gives "lhm_init_failed_no_fallback".
            return new BundleResult(
                4,
                fb ?? new CpuTemperatureResult(
                    null,
                    null,
                    "lanverel-sensor-service",
                    "none",
                    "unavailable",
                    (lhmFailureReason ?? "lhm_init_failed") + "_no_fallback"),
                null,
                gpu,
                adapters,
                Array.Empty<StorageTempResult>(),
                perf?.PerProcessLoad ?? new Dictionary<uint, float>(),
                null,
                clocks,
                null,
                null
            );
        }

        try
        {
            // BeginPass and EndPass bracket the node updates. EndPass reports the pins, the skips,
            // the wait and driver time, and whether the budget tripped.
            CorePinBudget.BeginPass(CorePinBudget.DefaultBudgetMs);
            // A non-null hold reason means GPU nodes are not updated, their readings and AMD gap
            // rows are left out, and the merged GPU result becomes GpuHeld carrying that reason.
            bool gpuHeld = gpuHoldReason is not null;
            foreach (IHardware hw in computer.Hardware)
            {
                // The hold check runs before the lock check, so a held GPU node is never updated
                // even when a lock was passed.
                if (gpuHeld && IsFastLaneNode(hw.HardwareType))
                {
                    continue;
                }
                if (gpuLock is not null && IsFastLaneNode(hw.HardwareType))
                {
                    lock (gpuLock)
                    {
                        // The lock is held across the whole recursive update, so the GPU node's
                        // sub-hardware is also updated under it. Non-GPU nodes never take the
                        // lock.
                        UpdateTree(hw);
                    }
                }
                else if (hw.HardwareType == HardwareType.Cpu)
                {
                    // The scope from CpuReadPriority.Raise is disposed as soon as this CPU subtree
                    // finishes, including when the update throws.
                    using (CpuReadPriority.Raise())
                    {
                        UpdateTree(hw);
                    }
                }
                else
                {
                    UpdateTree(hw);
                }
                // Held GPU nodes never reach this line, so they get no stage mark.
                timer?.Mark(LhmStage(hw.HardwareType));
            }
            CorePinReport pins = CorePinBudget.EndPass();
            if (memory is not null)
            {
                // Stores the latest pin report even when nothing was pinned, so the caller can
                // read it after the pass.
                memory.LastPins = pins;
            }
            // Timing entries are added only when the budget actually pinned or skipped something.
            // A tripped budget also adds its description as a note.
            if (pins.Pins > 0 || pins.Skipped > 0)
            {
                timer?.Add("lhm-cpu.pin-wait", pins.WaitMs, true);
                timer?.Add("lhm-cpu.driver", pins.DriverMs, true);
                if (pins.Tripped)
                {
                    timer?.Note(pins.Describe());
                }
            }
            if (settleMs > 0)
            {
                // The sleep blocks this thread, so the pass grows by settleMs. Every value below
                // is read after this delay.
                Thread.Sleep(settleMs);
                timer?.Mark("settle");
            }
            // The sample is stamped after the tree update and the settle delay.
            sampledAtQpc = Stopwatch.GetTimestamp();

            CpuTemperatureResult cpu = ReadCpu(computer, cpuFallback);
            CpuPowerResult cpuPower = ReadCpuPower(computer);
            timer?.Mark("cpu");
            // A held GPU yields GpuHeld. Otherwise the LHM primary GPU is merged with perf-counter
            // and vendor data, and the LHM values take precedence.
            GpuResult gpu = gpuHeld ? GpuHeld(gpuHoldReason!) : MergeGpu(ReadGpu(computer), perf, gpuReads.Adl);
            timer?.Mark("gpu-vendor");
            // Adapter rows come from adapter enumeration and vendor samples rather than the LHM
            // tree, so they are still built while GPU nodes are held.
            GpuAdapterResult[] adapters = BuildAdapterArray(perf, adapterList, gpuReads.Adl);
            timer?.Mark("adapters");
            StorageTempResult[] storage = ReadStorage(computer);
            timer?.Mark("storage");
            // gpuHeld keeps GPU nodes out of the mapped readings and also suppresses the AMD gap
            // probe.
            SensorReadingResult[] readings = BuildReadings(computer, gpuHeld);
            if (memory is not null)
            {
                // A tripped pin budget skipped reads: relabel what this sensor last
                // returned rather than showing it as missing.
                if (pins.Tripped)
                {
                    readings = SensorCatalogue.RelabelSkipped(readings, memory.OkLastPass);
                }
                // Remember receives the relabelled array, so what is remembered matches what this
                // pass returns.
                memory.Remember(readings);
            }
            timer?.Mark("readings");
            FanSnapshotResult fans = FanReader.Enumerate(computer);
            timer?.Mark("fans");
            return new BundleResult(
                4,
                cpu,
                cpuPower,
                gpu,
                adapters,
                storage,
                perf?.PerProcessLoad ?? new Dictionary<uint, float>(),
                null,
                readings,
                fans,
                null
            );
        }
        catch (UnauthorizedAccessException)
        {
            // An access failure anywhere in the try yields a requires_elevation CPU result.
            // Anything already read this pass (power, storage, readings, fans) is dropped, while
            // the GPU merge and adapter rows are rebuilt from the pre-read vendor data.
            return new BundleResult(
                4,
                new CpuTemperatureResult(
                    null,
                    null,
                    "lanverel-sensor-service",
                    "none",
                    "requires_elevation",
                    "requires_elevation"),
                null,
                MergeGpu(null, perf, gpuReads.Adl),
                BuildAdapterArray(perf, adapterList, gpuReads.Adl),
                Array.Empty<StorageTempResult>(),
                perf?.PerProcessLoad ?? new Dictionary<uint, float>(),
                null,
                null,
                null,
                null
            );
        }
        catch (Exception ex)
        {
            // Only the exception type name goes into the reason, for example
            // "service_error:InvalidOperationException". The message is not included.
            return new BundleResult(
                4,
                new CpuTemperatureResult(
                    null,
                    null,
                    "lanverel-sensor-service",
                    "none",
                    "unavailable",
                    "service_error:" + ex.GetType().Name),
                null,
                MergeGpu(null, perf, gpuReads.Adl),
                BuildAdapterArray(perf, adapterList, gpuReads.Adl),
                Array.Empty<StorageTempResult>(),
                perf?.PerProcessLoad ?? new Dictionary<uint, float>(),
                null,
                null,
                null,
                null
            );
        }
    }

    /// <summary>
    /// Updates a hardware node and all its sub-hardware, each through the chip
    /// readability gate.
    /// </summary>
    internal static void UpdateTree(IHardware hw)
    {
        try
        {
            // All exceptions from the gate are swallowed, so one unreadable chip leaves its
            // siblings and children to be updated.
            ChipReadability.Update(hw);
        }
        catch
        {
            // A failing node must not stop its sub-hardware from being read.
        }
        // Depth-first, so a parent is always updated before its sub-hardware.
        foreach (IHardware sub in hw.SubHardware)
        {
            UpdateTree(sub);
        }
    }

    /// <summary>
    /// Duration-stage label for an LHM node update, bounded by HardwareType member
    /// count (structured-logging rule 6: no raw metric in a stage/event name). A new
    /// HardwareType surfaces as a distinct "lhm-X" stage — a visible though bounded
    /// stage-name-set growth per the rule.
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
    /// Exactly the three GPU hardware types. The same test chooses which nodes take gpuLock, which
    /// are skipped on hold, which are excluded from full-pass readings and which feed the fast
    /// lane.
    /// </summary>
    internal static bool IsFastLaneNode(HardwareType type) =>
        type is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel;

    /// <summary>
    /// Maps only GPU nodes, keeps only fast-lane ids and appends PDH CPU clocks. It updates nothing
    /// and reads whatever values the nodes hold now. Unlike FullPassReading, it applies no
    /// readability-gate or withholding reason.
    /// </summary>
    internal static SensorReadingResult[] BuildFastLaneReadings(Computer computer)
    {
        List<SensorCatalogue.MappedSensor> mapped = SensorCatalogue.MapTree(computer, null, IsFastLaneNode);
        List<SensorReadingResult> readings = new(64);
        foreach (SensorCatalogue.MappedSensor m in mapped)
        {
            if (SensorCatalogue.IsFastLaneId(m.Id))
            {
                readings.Add(SensorCatalogue.ToReading(m.Id, m.Kind, m.Unit, m.Sensor.Value, m.Source,
                    m.Hardware.Identifier.ToString(), m.Sensor.Name));
            }
        }
        readings.AddRange(PdhCpuClocks.Read());
        return readings.ToArray();
    }

    /// <summary>
    /// Maps the LHM tree to canonical readings and appends the non-LHM sources. Sensors
    /// without a canonical id are not emitted.
    /// </summary>
    private static SensorReadingResult[] BuildReadings(
        Computer computer, bool excludeGpu = false)
    {
        // Receives the sensors MapTree could not give a canonical id. It is used only for the
        // one-time log below.
        List<string> unmapped = new();
        // A null filter lets MapTree take every node. When GPUs are excluded, the static lambda
        // keeps every non-GPU type.
        Func<HardwareType, bool>? include = excludeGpu
            ? static type => !IsFastLaneNode(type)
            : null;
        List<SensorCatalogue.MappedSensor> mapped = SensorCatalogue.MapTree(computer, unmapped, include);
        // The extra 40 is only a capacity hint for the non-LHM readings appended below.
        List<SensorReadingResult> readings = new(mapped.Count + 40);
        foreach (SensorCatalogue.MappedSensor m in mapped)
        {
            readings.Add(FullPassReading(m));
        }

        // Output order is mapped LHM readings, then PDH clocks, CPU limits, storage limits and
        // finally the AMD gap rows.
        readings.AddRange(PdhCpuClocks.Read());
        readings.AddRange(CpuLimitReadings(computer));
        readings.AddRange(StorageLimitReadings(computer));
        if (!excludeGpu)
        {
            // The gap probe takes the mapped list so it can tell which AMD cards already received
            // vendor telemetry.
            readings.AddRange(AmdVendorGapReadings(computer, mapped));
        }

        // Exchange returns the old flag, so only the first pass that finds gaps logs. Gaps that
        // first appear in later passes are not logged, and at most 40 names are joined.
        if (unmapped.Count > 0 && Interlocked.Exchange(ref _catalogueGapsLogged, 1) == 0)
        {
            // Logged once per process so an unmapped LHM sensor is findable in the
            // service log without flooding every pass.
            s_log.LogInformation($"[catalogue] {unmapped.Count} LHM sensor(s) without a canonical id (not emitted): "
                + string.Join("; ", unmapped.Take(40)));
        }

        return readings.ToArray();
    }

    /// <summary>
    /// An AMD card whose own sensor nodes carry none of its telemetry is invisible in the
    /// catalogue — it reads as a gap. Publishes that card's headline ids unavailable,
    /// attributed to its LUID, so the consumer can see that the service looked and why
    /// it found nothing.
    /// </summary>
    private static IEnumerable<SensorReadingResult> AmdVendorGapReadings(
        Computer computer, List<SensorCatalogue.MappedSensor> placed)
    {
        // Counts only GPU-class nodes, starting from -1 so the first one gets 0. For example, the
        // second GPU-class node in the tree is index 1 whatever its vendor.
        int index = -1;
        foreach (IHardware hw in computer.Hardware)
        {
            if (SensorCatalogue.DeviceClassOf(hw.HardwareType) != "gpu")
            {
                continue;
            }
            // The increment comes before the AMD filter so every GPU-class node takes a position,
            // not just the unfed AMD ones.
            index++;
            // A card LHM fed is already covered; the probe names the cause only when none was.
            bool unfedAmd = hw.HardwareType == HardwareType.GpuAmd
                && !placed.Any(m => ReferenceEquals(m.Hardware, hw) &&
                                    SensorCatalogue.IsVendorTelemetryId(m.Id));
            if (!unfedAmd)
            {
                continue;
            }
            AmdVendorPathReport report;
            // This is an iterator, so the probe runs only when AddRange enumerates it. A failed
            // probe is logged on every pass and leaves that card without unavailable rows.
            try { report = AmdVendorPathDiagnostics.ProbeOnce(); }
            catch (Exception ex)
            {
                s_log.LogInformation("[gpu-amd] vendor path check failed: " + ex.GetType().Name + ": " + ex.Message);
                continue;
            }
            // When vendor sensors were expected but none arrived, the reason is "no_reading".
            // Otherwise it is the cause the probe reported.
            string why = report.VendorSensorsExpected ? "no_reading" : report.Reason;
            // One flag covers all cards and passes, so only the first unfed AMD card's details and
            // probe lines reach the log.
            if (Interlocked.Exchange(ref _amdVendorGapLogged, 1) == 0)
            {
                // Once per process, not per pass.
                s_log.LogInformation(
                    $"[gpu-amd] '{hw.Name}' carries none of the card's own telemetry; "
                    + $"publishing its headline ids unavailable ({why}).");
                foreach (string line in report.Lines("[gpu-amd] "))
                {
                    s_log.LogInformation(line);
                }
            }
            // Each unfed card yields its own unavailable rows, attributed to its GPU index and
            // hardware id.
            foreach (SensorReadingResult reading in SensorCatalogue.AmdVendorTelemetryUnavailable(
                index, hw.Identifier.ToString(), why))
            {
                yield return reading;
            }
        }
    }

    /// <summary>
    /// The withholding LHM declared for a catalogued sensor rides through as an explicit
    /// redaction — the same wire shape as the fast lane, never a silent absence.
    /// </summary>
    internal static SensorReadingResult FullPassReading(SensorCatalogue.MappedSensor m)
    {
        string hardwareId = m.Hardware.Identifier.ToString();
        // The readability gate's reason comes first; LHM's own withholding otherwise.
        string? reason = ChipReadability.SensorReason(hardwareId, m.Sensor.SensorType, m.Sensor.Index)
            ?? m.Withheld;
        return reason is null
            ? SensorCatalogue.ToReading(m.Id, m.Kind, m.Unit, m.Sensor.Value, m.Source, hardwareId,
                m.Sensor.Name)
            : SensorCatalogue.WithheldReading(m.Id, m.Kind, m.Unit, m.Source, hardwareId,
                m.Sensor.Name, reason);
    }

    /// <summary>
    /// CPU limit sensors come from read-only processor metadata, not LHM
    /// sensor rows.
    /// </summary>
    private static IEnumerable<SensorReadingResult> CpuLimitReadings(Computer computer)
    {
        // Counts CPU nodes only, incrementing after each node's rows, so the first CPU is 0.
        // CpuThermalTarget.Of runs lazily when the readings are enumerated.
        int index = 0;
        foreach (IHardware hw in computer.Hardware)
        {
            if (hw.HardwareType != HardwareType.Cpu)
            {
                continue;
            }
            string hardwareId = hw.Identifier.ToString();
            foreach (SensorReadingResult reading in SensorCatalogue.CpuLimitReadings(
                index, hardwareId, CpuThermalTarget.Of(hw)))
            {
                yield return reading;
            }
            index++;
        }
    }

    /// <summary>
    /// NVMe warning temperatures come from the drive's descriptors, not LHM sensor
    /// rows.
    /// </summary>
    private static IEnumerable<SensorReadingResult> StorageLimitReadings(Computer computer)
    {
        // Counts storage nodes only, so the first drive is 0. NVMeWarningTemperature.Of runs
        // lazily when the readings are enumerated.
        int index = 0;
        foreach (IHardware hw in computer.Hardware)
        {
            if (hw.HardwareType != HardwareType.Storage)
            {
                continue;
            }
            string hardwareId = hw.Identifier.ToString();
            foreach (SensorReadingResult reading in SensorCatalogue.StorageLimitReadings(
                index, hardwareId, NVMeWarningTemperature.Of(hw)))
            {
                yield return reading;
            }
            index++;
        }
    }

    private static int ChoosePerfTargetIndex(IReadOnlyList<AdapterDescriptor> adapters)
    {
        // The perf counters' load and VRAM go to one adapter: the highest-tier
        // discrete GPU when there is one.
        int discrete = -1;
        // The strict comparison below means the first adapter wins a tier tie.
        int bestTier = int.MinValue;
        for (int i = 0; i < adapters.Count; i++)
        {
            AdapterDescriptor a = adapters[i];
            if (a.Class == "dgpu" && a.TierScore > bestTier)
            {
                bestTier = a.TierScore;
                discrete = i;
            }
        }
        // For example, [igpu, dgpu tier 50, dgpu tier 80] picks index 2, and [microsoft, intel
        // igpu] falls through to index 1.
        if (discrete >= 0)
        {
            return discrete;
        }
        // No discrete on the box: prefer a real (non-Basic Render Driver) GPU.
        for (int i = 0; i < adapters.Count; i++)
        {
            if (adapters[i].Vendor != "microsoft")
            {
                return i;
            }
        }
        // Reached when the list is empty or every adapter is "microsoft". Then no adapter receives
        // perf load or VRAM.
        return -1;
    }

    private static GpuAdapterResult[] BuildAdapterArray(
        GpuPerfCounterResult? perf, List<AdapterDescriptor>? adapterList, IReadOnlyList<AdlAdapterSample> adlSamples)
    {
        // A null list triggers a fresh enumeration on each call.
        List<AdapterDescriptor> adapters = adapterList ?? GpuAdapterEnumerator.Enumerate();
        if (adapters.Count == 0)
        {
            return Array.Empty<GpuAdapterResult>();
        }
        // Pairing is positional: the nth NVIDIA adapter gets the nth NVAPI sample and the nth AMD
        // adapter gets the nth ADL sample. Adapters beyond the available samples get no
        // temperature.
        List<NvapiAdapterSample> nvapi = NvapiReader.ReadPerAdapter();
        int perfTarget = ChoosePerfTargetIndex(adapters);
        int nextNvidia = 0;
        int nextAmd = 0;
        List<GpuAdapterResult> results = new();
        for (int i = 0; i < adapters.Count; i++)
        {
            AdapterDescriptor adapter = adapters[i];
            float? temperature = null;
            if (adapter.Vendor == "nvidia" && nextNvidia < nvapi.Count)
            {
                temperature = nvapi[nextNvidia++].TemperatureC;
            }
            else if (adapter.Vendor == "amd" && nextAmd < adlSamples.Count)
            {
                temperature = adlSamples[nextAmd++].TemperatureC;
            }
            float? load = null;
            float? vramUsed = null;
            // Only the chosen perf target receives load and VRAM used. Every other adapter leaves
            // both null.
            if (i == perfTarget && perf is not null)
            {
                load = perf.LoadPct;
                vramUsed = perf.VramUsedMb;
            }
            // VRAM used does not count as a signal. Being active also requires a present,
            // non-"microsoft" adapter.
            bool hasSignal = load.HasValue || temperature.HasValue;
            bool active = adapter.Present && adapter.Vendor != "microsoft" && hasSignal;
            string status = hasSignal ? "live" : "unavailable";
            // Converts bytes to MiB, for example 8589934592 becomes 8192. Zero or negative becomes
            // null.
            float? vramTotal = adapter.DedicatedVramBytes <= 0
                ? null
                : adapter.DedicatedVramBytes / (1024f * 1024f);
            // TierScore is clamped at 0 before the cast, so a negative score becomes 0 instead of
            // wrapping to a large uint.
            results.Add(new GpuAdapterResult(
                adapter.Luid, adapter.Class, adapter.Vendor, adapter.Name,
                (uint)Math.Max(0, adapter.TierScore), adapter.Present, active, status,
                load, temperature, vramUsed, vramTotal, null, null, null, null,
                hasSignal ? null : "gpu_no_signal"));
        }
        return results.ToArray();
    }

    private static GpuResult MergeGpu(GpuResult? lhm, GpuPerfCounterResult? perf, IReadOnlyList<AdlAdapterSample> adlSamples)
    {
        // Smart perf-data reader: handles adapter enumeration and prefers the dGPU.
        GpuPerfDataSample perfData = default;
        // Every call re-reads d3dkmt and NVAPI, and each failure is logged and swallowed. A failed
        // read leaves perfData at default, so its optional fields stay empty.
        try { perfData = GpuAdapterPerfDataReader.ReadPrimaryPerfData(); }
        catch (Exception ex)
        {
            s_log.LogInformation("[sensor-bundle] d3dkmt perf-data read failed: " + ex.GetType().Name);
        }
        float? temperature = null;
        try { temperature = NvapiReader.ReadHottestTemperatureC(); }
        catch (Exception ex)
        {
            s_log.LogInformation("[sensor-bundle] nvapi-temp read failed: " + ex.GetType().Name);
        }
        float? nvapiFan = null;
        try { nvapiFan = NvapiReader.ReadMaxTachRpm(); }
        catch (Exception ex)
        {
            s_log.LogInformation("[sensor-bundle] nvapi-fan read failed: " + ex.GetType().Name);
        }
        // Temperature precedence is NVAPI hottest, then ADL hottest only when NVAPI had none, then
        // the d3dkmt perf-data temperature.
        if (!temperature.HasValue)
        {
            try { temperature = AdlReader.Hottest(adlSamples); }
            catch (Exception ex)
            {
                s_log.LogInformation("[sensor-bundle] adl-temp read failed: " + ex.GetType().Name);
            }
        }
        temperature ??= perfData.TemperatureC;

        // Without LHM data the name is null, and the status is "live" if any source produced
        // anything, including only a fan speed.
        if (lhm is null)
        {
            bool hasSignal = perf?.LoadPct is not null
                || perf?.VramUsedMb is not null
                || temperature.HasValue
                || perfData.MemoryClockMhz.HasValue
                || perfData.FanRpm.HasValue
                || nvapiFan.HasValue;
            return new GpuResult(
                null,
                hasSignal ? "live" : "unavailable",
                perf?.LoadPct,
                temperature,
                perf?.VramUsedMb,
                null,
                null,
                null,
                perfData.MemoryClockMhz,
                PickFanRpm(perfData.FanRpm, nvapiFan),
                hasSignal ? null : "gpu_no_signal");
        }

        // Each LHM field wins when present, and the other sources fill its gaps. Status and
        // failure come from LHM, and the failure is cleared only when the status is "live".
        return new GpuResult(
            lhm.Name,
            lhm.Status,
            lhm.LoadPct ?? perf?.LoadPct,
            lhm.TemperatureC ?? temperature,
            lhm.VramUsedMb ?? perf?.VramUsedMb,
            lhm.VramTotalMb,
            lhm.PowerW,
            lhm.CoreClockMhz,
            lhm.MemoryClockMhz ?? perfData.MemoryClockMhz,
            PickFanRpm(lhm.FanRpm, perfData.FanRpm, nvapiFan),
            lhm.Status == "live" ? null : lhm.FailureReason ?? "gpu_no_signal");
    }

    /// <summary>
    /// Public path that runs the rate-limited chain directly, without a slot.
    /// </summary>
    public static CpuTemperatureResult? ReadCpuFallback() => TryFallbackCpuOnly();

    private static CpuTemperatureResult? CpuFallback(CpuFallbackSlot? slot)
    {
        // Without a slot the chain runs here, subject to the retry window.
        if (slot is null)
        {
            return TryFallbackCpuOnly();
        }
        // With a slot the pass never runs the chain itself. It only flags the need and uses a
        // result that was already supplied to the slot.
        slot.Wanted = true;
        return slot.Supplied ? slot.Result : null;
    }

    /// <summary>
    /// Runs the fallback chain, but after a miss waits out the retry window before trying again.
    /// </summary>
    private static CpuTemperatureResult? TryFallbackCpuOnly()
    {
        // For example, a miss at now=100000 sets the deadline to 130000, and calls before then
        // return null without probing. A hit resets the deadline so the next call probes at once.
        long now = Environment.TickCount64;
        if (now < Volatile.Read(ref _fallbackRetryAfterTicks))
        {
            return null;
        }
        CpuTemperatureResult? result = RunFallbackChain();
        Volatile.Write(ref _fallbackRetryAfterTicks,
            result is null ? now + (long)FallbackRetryWindow.TotalMilliseconds : long.MinValue);
        return result;
    }

    private static CpuTemperatureResult? RunFallbackChain()
    {
        // Sources are tried in order: Intel Power Gadget at high confidence, then the ACPI
        // thermal-zone perf counter, then WMI, both at low confidence. The first value found wins.
        float? ipg = IntelPowerGadgetReader.ReadPackageTemp();
        if (ipg.HasValue)
        {
            return new CpuTemperatureResult(ipg, "IntelEnergyLib/Temperature", "ipg", "high", "live", null);
        }
        float? thermalZone = ThermalZonePerfReader.ReadPackageTemp();
        if (thermalZone.HasValue)
        {
            return new CpuTemperatureResult(thermalZone, "ACPI Thermal Zone (perf counter)", "perf-thermal-zone", "low", "live", null);
        }
        float? wmi = WmiTemperatureReader.ReadPackageTemp();
        if (wmi.HasValue)
        {
            return new CpuTemperatureResult(wmi, "MSAcpi_ThermalZoneTemperature", "wmi", "low", "live", null);
        }
        return null;
    }

    private static CpuTemperatureResult ReadCpu(Computer computer, CpuFallbackSlot? cpuFallback)
    {
        List<IHardware> cpus = computer.Hardware.Where(hw => hw.HardwareType == HardwareType.Cpu).ToList();
        // Selection goes by name priority only, across all CPU nodes. A stable OrderBy keeps the
        // first sensor among equal priorities, and a higher-priority sensor with no value still
        // wins over a lower one that has a value.
        var best = cpus
            .SelectMany(hw => hw.Sensors)
            .Where(s => s.SensorType == SensorType.Temperature)
            .Select(s => new { Sensor = s, Priority = CpuPriorityOf(s.Name) })
            .Where(c => c.Priority < int.MaxValue)
            .OrderBy(c => c.Priority)
            .FirstOrDefault();
        if (best is not null)
        {
            float? value = best.Sensor.Value;
            // A null, zero, negative or non-finite value falls through to the fallback. For
            // example, a "CPU Package" reading null leads to the fallback, and if that is empty
            // the result is "driver_blocked_or_no_access".
            if (value.HasValue && value.Value > 0f && float.IsFinite(value.Value))
            {
                return new CpuTemperatureResult(value.Value, best.Sensor.Name, "lanverel-sensor-service",
                    best.Priority <= 1 ? "high" : "low", "live", null);
            }
        }
        CpuTemperatureResult? fallback = CpuFallback(cpuFallback);
        if (fallback is not null)
        {
            return fallback;
        }
        // The reason separates a sensor that was found but had no usable value from no ranked
        // sensor at all.
        return new CpuTemperatureResult(null, best?.Sensor.Name, "lanverel-sensor-service", "none", "unavailable",
            best is not null ? "driver_blocked_or_no_access" : "sensor_not_found");
    }

    private static CpuPowerResult ReadCpuPower(Computer computer)
    {
        List<IHardware> cpus = computer.Hardware.Where(hw => hw.HardwareType == HardwareType.Cpu).ToList();
        ISensor? sensor = null;
        foreach (IHardware hw in cpus)
        {
            // Within each CPU node a package-named power sensor is preferred, otherwise any power
            // sensor of that node. The first node with either one ends the search.
            sensor = hw.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Power &&
                (s.Name.Equals("CPU Package", StringComparison.OrdinalIgnoreCase) ||
                 s.Name.Equals("Package", StringComparison.OrdinalIgnoreCase)));
            if (sensor is not null)
            {
                break;
            }
            sensor = hw.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Power);
            if (sensor is not null)
            {
                break;
            }
        }
        float? watts = sensor?.Value;
        // A zero or non-finite value from the chosen sensor yields null. Later CPU nodes are not
        // tried.
        if (watts is float w && float.IsFinite(w) && w > 0f)
        {
            return new CpuPowerResult(w);
        }
        return new CpuPowerResult(null);
    }

    /// <summary>
    /// Lower is better. Names outside these patterns get int.MaxValue and are filtered out. "Core
    /// #3" and "CPU Core #0" both rank 3, below "Core Max" at 2.
    /// </summary>
    private static int CpuPriorityOf(string sensorName)
    {
        if (sensorName.Equals("CPU Package", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }
        if (sensorName.Equals("Core (Tctl/Tdie)", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }
        if (sensorName.Equals("Core Max", StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }
        if (sensorName.StartsWith("CPU Core", StringComparison.OrdinalIgnoreCase) ||
            sensorName.StartsWith("Core #", StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }
        return int.MaxValue;
    }

    /// <summary>
    /// Every value is null, the status is "unavailable" and the hold reason becomes the failure
    /// reason.
    /// </summary>
    private static GpuResult GpuHeld(string reason) =>
        new GpuResult(null, "unavailable", null, null, null, null, null, null, null, null, reason);

    private static GpuResult? ReadGpu(Computer computer)
    {
        List<IHardware> gpus = computer.Hardware.Where(hw =>
            hw.HardwareType == HardwareType.GpuNvidia ||
            hw.HardwareType == HardwareType.GpuAmd ||
            hw.HardwareType == HardwareType.GpuIntel).ToList();
        if (gpus.Count == 0)
        {
            return null;
        }
        // The card with the most memory is taken as the primary GPU.
        IHardware? best = null;
        float bestMemory = -1f;
        foreach (IHardware hw in gpus)
        {
            // A missing total counts as 0. Because FindSensorValue falls back to the first
            // SmallData sensor, a node without "GPU Memory Total" is compared by whatever
            // small-data sensor it lists first.
            float memory = FindSensorValue(hw, SensorType.SmallData, new[] { "GPU Memory Total" }).GetValueOrDefault();
            // The strict comparison keeps the first GPU on ties.
            if (memory > bestMemory)
            {
                bestMemory = memory;
                best = hw;
            }
        }
        best ??= gpus.First();
        // Each field tries the listed names in order, then any sensor of that type. Temperature,
        // total memory and power reject zero.
        return new GpuResult(
            best.Name,
            "live",
            FindSensorValue(best, SensorType.Load, new[] { "GPU Core", "D3D 3D" }),
            FindSensorValue(best, SensorType.Temperature, new[] { "GPU Core", "GPU Package", "GPU Hot Spot" }, true),
            FindSensorValue(best, SensorType.SmallData, new[] { "GPU Memory Used", "D3D Shared Memory Used" }),
            FindSensorValue(best, SensorType.SmallData, new[] { "GPU Memory Total" }, true),
            FindSensorValue(best, SensorType.Power, new[] { "GPU Package", "GPU Core", "GPU Power" }, true),
            FindSensorValue(best, SensorType.Clock, new[] { "GPU Core" }),
            FindSensorValue(best, SensorType.Clock, new[] { "GPU Memory" }),
            FindMaxFanRpm(best),
            null);
    }

    /// <summary>
    /// First acceptable value among the preferred sensor names, else the first sensor of the type.
    /// </summary>
    private static float? FindSensorValue(IHardware hw, SensorType type, IReadOnlyList<string> names, bool rejectZero = false)
    {
        // With rejectZero both zero and negative values are refused. For example, a temperature of
        // 0 moves on to the next name.
        bool Accept(float v) => float.IsFinite(v) && (!rejectZero || v > 0f);

        foreach (string preferredName in names)
        {
            float? value = hw.Sensors.FirstOrDefault(s =>
                s.SensorType == type && s.Name.Equals(preferredName, StringComparison.OrdinalIgnoreCase))?.Value;
            if (value is float v && Accept(v))
            {
                return v;
            }
        }
        // The fallback takes the first sensor of the type whatever its name, so it may measure a
        // different quantity than the names asked for.
        float? any = hw.Sensors.FirstOrDefault(s => s.SensorType == type)?.Value;
        if (any is float a && Accept(a))
        {
            return a;
        }
        return null;
    }

    private static float? FindMaxFanRpm(IHardware hw)
    {
        float? best = null;
        // Scans the node and all its sub-hardware. The result stays null when no fan sensor has a
        // finite value.
        CollectMaxFanRpm(hw, ref best);
        return best;
    }

    private static void CollectMaxFanRpm(IHardware hw, ref float? best)
    {
        foreach (ISensor sensor in hw.Sensors)
        {
            if (sensor.SensorType != SensorType.Fan)
            {
                continue;
            }
            if (sensor.Value is float rpm && float.IsFinite(rpm) && (!best.HasValue || rpm > best.Value))
            {
                best = rpm;
            }
        }
        foreach (IHardware sub in hw.SubHardware)
        {
            CollectMaxFanRpm(sub, ref best);
        }
    }

    private static float? PickFanRpm(params float?[] sources)
    {
        float? best = null;
        foreach (float? source in sources)
        {
            // Returns the largest finite value and ignores nulls. For example, (1200, null, 1500)
            // gives 1500, and all-null gives null.
            if (source is float rpm && float.IsFinite(rpm) && (!best.HasValue || rpm > best.Value))
            {
                best = rpm;
            }
        }
        return best;
    }

    private static StorageTempResult[] ReadStorage(Computer computer)
    {
        List<IHardware> drives = computer.Hardware.Where(hw => hw.HardwareType == HardwareType.Storage).ToList();
        if (drives.Count == 0)
        {
            return Array.Empty<StorageTempResult>();
        }
        List<StorageTempResult> results = new(drives.Count);
        foreach (IHardware drive in drives)
        {
            // Only each drive's first temperature sensor is used. A drive without a positive
            // finite reading is left out, so the array can be shorter than the drive count.
            float? value = drive.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature)?.Value;
            if (value is float temperature && float.IsFinite(temperature) && temperature > 0f)
            {
                results.Add(new StorageTempResult(drive.Name, temperature));
            }
        }
        return results.ToArray();
    }
}
