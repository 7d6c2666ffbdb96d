/*
 * Raises one incident on the sample where the GPU's failure reason changes to the watched value,
 * and none while it stays there. The state must leave and come back for another incident. The two
 * sealed subclasses fix the reason, kind and key.
 */
namespace Lanverel.SensorService.Incidents;

/// <summary>
/// One incident when the GPU's failure reason enters the watched state: the onset
/// is the verdict — never after-the-fact counting. The last non-blank GPU name
/// labels the trigger. <see cref="GpuDriverChangeWatch"/> owns `driver_changing`;
/// <see cref="GpuResetWatch"/> owns `driver_reset`.
/// </summary>
internal class GpuHoldWatch
{
    private readonly string _reason;
    private readonly string _kind;
    private readonly string _key;
    private bool _held;
    private string? _lastName;

    protected GpuHoldWatch(string reason, string kind, string key)
    {
        _reason = reason;
        _kind = kind;
        _key = key;
    }

    public IncidentTrigger? Observe(BundleResult bundle, long atMs)
    {
        // A bundle without GPU data counts as not held, which also re-arms the onset.
        var held = bundle.Gpu?.FailureReason == _reason;
        var onset = held && !_held;
        _held = held;
        if (!string.IsNullOrWhiteSpace(bundle.Gpu?.Name))
        {
            // Updated before the trigger is built, so a name in the onset bundle labels its own
            // incident.
            _lastName = bundle.Gpu.Name;
        }
        return onset ? new IncidentTrigger(_kind, _key, atMs, null, _lastName) : null;
    }
}

internal sealed class GpuResetWatch() : GpuHoldWatch("driver_reset", kind: "gpuReset", key: "gpu-reset");

internal sealed class GpuDriverChangeWatch() : GpuHoldWatch("driver_changing", kind: "gpuDriverChange", key: "gpu-driver-change");
