namespace Lanverel.SensorService.Stability;

/// <summary>
/// What the reset guard decides for one sensor pass: reopen the GPU after a driver change (and
/// whether it was closed before, or the wait timed out), rebuild it after a reset, the latest
/// incident's time, the reason the GPU is held this pass (null when read), and whether the vendor
/// libraries are left alone.
/// </summary>
internal readonly record struct GpuPassPlan(
    bool Reopen,
    bool ReopenWasClosed,
    bool ReopenTimedOut,
    bool Rebuild,
    DateTime? LastIncidentUtc,
    string? HoldReason,
    bool VendorQuiet);
