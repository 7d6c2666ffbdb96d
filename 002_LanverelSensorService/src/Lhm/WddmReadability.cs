/*
 * Decides whether a GPU adapter's WDDM-derived sensors can be trusted for the current pass. Update
 * reads the per-thread miss tally, WddmReadingMisses.OnThisThread, before and after the node's own
 * Update. The difference goes to Observe, which records the pass in a process-wide, per-identifier
 * GpuNode. Reason and SensorReason answer from the last recorded pass, so they reflect the current
 * pass only after its Update has run.
 */
using System.Collections.Concurrent;
using LibreHardwareMonitor.Hardware;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Lhm;

/// <summary>
/// Tells a GPU pass apart from a reading that was never taken.
///
/// The per-thread WDDM miss tally is taken around a hardware node's own <c>Update</c>. A pass
/// that missed marks its adapter, and the adapter's WDDM-derived sensors are then reported
/// with the reason <c>chip_read_failed</c> instead of the previous pass's held values.
/// </summary>
internal static class WddmReadability
{
    private static readonly ILogger s_log = ServiceLog.For(typeof(WddmReadability));

    /// <summary>One per hardware node that has been updated through here.</summary>
    private static readonly ConcurrentDictionary<string, GpuNode> s_nodes = new(StringComparer.Ordinal);

    /// <summary>
    /// Whether a hardware node is one of the three GPU adapter kinds.
    /// </summary>
    internal static bool IsGpuNode(HardwareType type) =>
        type is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel;

    /// <summary>
    /// Runs a node's own pass and records whether Windows withheld any of its WDDM counters
    /// during it.
    /// </summary>
    public static void Update(IHardware hw)
    {
        // The tally is per thread, so reading it before and after on the same thread isolates this
        // call's misses. For example, 7 before and 9 after gives 2.
        var before = WddmReadingMisses.OnThisThread;
        try
        {
            hw.Update();
        }
        finally
        {
            // This runs in finally, so a pass whose Update throws is still recorded, with whatever
            // misses it counted before the throw.
            Observe(hw.Identifier.ToString(), hw.Name, WddmReadingMisses.OnThisThread - before);
        }
    }

    /// <summary>
    /// Records the outcome of one pass for a node and logs the first miss.
    /// </summary>
    internal static void Observe(string identifier, string name, int missedDuringUpdate)
    {
        // GetOrAdd keeps the first entry, so the name seen on first sight stays even if a later
        // call passes another. A null name falls back to the identifier.
        var node = s_nodes.GetOrAdd(identifier, id => new GpuNode(name ?? id));
        var missed = missedDuringUpdate > 0;
        // Record returns true only on the node's first missed pass in the process.
        if (node.Record(missed))
        {
            // Once per adapter per process.
            s_log.LogWarning(
                $"[gpu] '{node.Name}' ({identifier}): Windows did not give the adapter's WDDM statistics this pass, " +
                "so its D3D engine loads and memory figures still held the previous pass's values; they are withheld as chip_read_failed for the pass and the next pass reads again. Logged once.");
        }
    }

    /// <summary>
    /// <c>chip_read_failed</c> when the node's last pass missed its WDDM counters, otherwise null.
    /// </summary>
    internal static string? Reason(string identifier) =>
        s_nodes.TryGetValue(identifier, out var node) && node.Missed ? "chip_read_failed" : null;

    /// <summary>The reason for a published sensor id, when it is one derived from the WDDM counters.</summary>
    internal static string? SensorReason(string identifier, string id) =>
        SensorCatalogue.IsWddmId(id) ? Reason(identifier) : null;

    /// <summary>LHM names the WDDM counter sensors with a "D3D " prefix, so the prefix is the membership test.</summary>
    internal static bool IsWddmSensor(ISensor sensor) => sensor.Name.StartsWith("D3D ", StringComparison.Ordinal);

    /// <summary>
    /// A node's reporting state: whether its last pass missed, and how many passes have.
    /// </summary>
    private sealed class GpuNode(string name)
    {
        private int _missed;
        private long _misses;

        public string Name { get; } = name;

        /// <summary>
        /// Read with Volatile, so a thread answering Reason sees the flag as last written by the
        /// updating thread.
        /// </summary>
        public bool Missed => Volatile.Read(ref _missed) != 0;

        public bool Record(bool missed)
        {
            // Overwritten on every pass, so a clean pass clears an earlier miss and the next read
            // is trusted again.
            Volatile.Write(ref _missed, missed ? 1 : 0);
            // The && short-circuits, so _misses counts missed passes only, and it reaches exactly
            // 1 on the first of them.
            return missed && Interlocked.Increment(ref _misses) == 1;
        }
    }
}
