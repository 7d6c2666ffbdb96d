/*
 * Wraps one guard pass's verdicts, a reason or null per instance Id, together with the device list
 * they came from and the status built with them. Callers look a device up by instance Id. When
 * that Id is empty or unknown, they fall back to a vendor-wide answer computed from the same list.
 * HoldsVendor answers whether any card of a vendor was held.
 */
namespace Lanverel.SensorService.Stability;

/// <summary>
/// The per-device decision one guard pass produced, and the only way a caller asks about
/// it: a device's reason, the vendor-wide fallback for a card whose own row could not be
/// matched, and the two predicates the record-without-read branches ask. A plan proposes
/// fields - hold here, read there - it is not an authority on what runs; the backend's
/// application rule is the one that decides.
/// </summary>
internal sealed class GpuSleepPlan
{
    // Keyed by instance Id: the display adapter Id is the driver's registry instance
    // path, unique across vendors, where the device enumerator's two lookups both key
    // by vendor name and would conflate an operator with a subvendor on it.
    private readonly Dictionary<string, string?> _byInstance;
    private readonly IReadOnlyList<DisplayDevicePower> _devices;

    /// <summary>Nothing decided: the pass-through an all-free status carries and every test's default.</summary>
    public static readonly GpuSleepPlan ReadAll = new(
        new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase),
        Array.Empty<DisplayDevicePower>(),
        null!);

    internal GpuSleepPlan(
        Dictionary<string, string?> byInstance,
        IReadOnlyList<DisplayDevicePower> devices,
        GpuSleepStatus status)
    {
        _byInstance = byInstance;
        _devices = devices;
        Status = status;
    }

    public GpuSleepStatus Status { get; }

    /// <summary>
    /// True when at least one device of the pass carries a reason of either kind.
    /// </summary>
    public bool AnyHeld => _byInstance.Values.Any(r => r != null);

    /// <summary>
    /// Whether this pass holds WDDM's reason over a card of the vendor, judged from the
    /// same per-device decisions the fallback reads, so the two can never disagree. The
    /// record-without-read branch of the query asks this: it gathers no samples, so it
    /// cannot ask whether a card was read busy, and on a battery with WDDM's reason over
    /// the discrete card the record on disk is the honest answer.
    /// </summary>
    public bool HoldsVendor(string vendor)
    {
        // One held card of the vendor is enough here, whereas the fallback in ReasonFor needs
        // every card of the vendor held.
        return _devices.Any(d =>
            string.Equals(d.Vendor, vendor, StringComparison.OrdinalIgnoreCase)
            && _byInstance.TryGetValue(d.InstanceId, out string? reason)
            && reason != null);
    }

    /// <summary>
    /// The reason for a device. A device this pass never saw resolves through the
    /// vendor-wide fallback: it is held only when every card of its vendor was held,
    /// WDDM's own reason winning over resting; with no card of the vendor, or any of them
    /// read, it is read. Instance Id is the primary key; absent that, the device's vendor
    /// is the only key this one crossing can offer.
    /// </summary>
    public string? ReasonFor(string? instanceId, string vendor)
    {
        // A null or empty instance Id goes straight to the vendor fallback; a known instance
        // returns its stored reason even when that is null.
        if (!string.IsNullOrEmpty(instanceId) && _byInstance.TryGetValue(instanceId, out string? reason))
        {
            return reason;
        }

        List<DisplayDevicePower> ofVendor = _devices
            .Where(d => string.Equals(d.Vendor, vendor, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (ofVendor.Count == 0)
        {
            return null;
        }

        string? held = null;
        foreach (DisplayDevicePower d in ofVendor)
        {
            // Any card of the vendor that was read, or that is missing from the map, makes the
            // whole vendor read.
            if (!_byInstance.TryGetValue(d.InstanceId, out string? r) || r == null)
            {
                return null;
            }

            // The first held reason is kept unless a later card is asleep: resting then asleep
            // gives asleep, and asleep then resting stays asleep.
            if (held == null || r == GpuSleepGuard.AsleepReason)
            {
                held = r;
            }
        }

        return held;
    }
}
