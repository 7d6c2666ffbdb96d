namespace Lanverel.SensorService.Stability;

/// <summary>
/// The graphics-card sleep state: whether the service's own WDDM power-state reads are
/// applying to this machine's discrete card at all, and what the pass about to run will
/// hold. Applies says a battery is present and has been observed in WDDM's D3 state once -
/// the state that reports as D3Cold honestly, its latency a wake and not a power figure;
/// the reason the withholding never changes what the mode is reported as.
/// </summary>
internal sealed record GpuSleepStatus(
    bool Applies,
    bool OnBattery,
    string Mode,
    bool Leased,
    string[] Asleep,
    bool Announced);
