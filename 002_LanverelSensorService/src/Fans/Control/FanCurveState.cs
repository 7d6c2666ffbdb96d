namespace Lanverel.SensorService.Fans.Control;

/// <summary>
/// What a channel's curve decided on its own passes, so the next pass is judged
/// against what was written rather than what the channel reports.
/// </summary>
internal sealed class FanCurveState
{
    /// <summary>
    /// What the curve last wrote, and when.
    /// </summary>
    public double? LastCommandedDuty { get; private set; }
    public DateTime? LastCommandAt { get; private set; }

    /// <summary>
    /// The duty a rising gradient has set and is climbing towards.
    /// </summary>
    public double? HeldTargetDuty { get; private set; }

    /// <summary>
    /// The temperature the held target was set for.
    /// </summary>
    public double? LastSettingTempC { get; private set; }

    /// <summary>
    /// When the window in which a start waits for spin-up began. Held in memory only.
    /// </summary>
    public DateTime? SpinUpStartedAt { get; private set; }

    /// <summary>
    /// The spin-up window ran out without the fan turning. Cleared when the fan is seen
    /// turning again, so a fan that stops later gets a fresh window.
    /// </summary>
    public bool SpinUpExhausted { get; private set; }

    /// <summary>Fresh on the first tick rather than inheriting a zero.</summary>
    public double? SmoothedTempC { get; private set; }
    public DateTime? SmoothedAt { get; private set; }

    /// <summary>
    /// When the current upward ramp began, and the duty the fan stalled at. Null at rest.
    /// </summary>
    public DateTime? RaiseStartedAt { get; private set; }
    public double? StallDuty { get; private set; }

    /// <summary>
    /// The lowest duty at which this fan has been seen turning. Null until it has been.
    /// </summary>
    public double? LowestTurningDuty { get; private set; }

    /// <summary>
    /// The duty below which the fan is not taken, learnt from raises that succeeded.
    /// </summary>
    public int? StopFloorPercent { get; private set; }

    public void BeginRaise(DateTime at, double stallDuty)
    {
        RaiseStartedAt = at;
        StallDuty = stallDuty;
        // A fan being raised is by construction not being waited on to start.
        SpinUpStartedAt = null;
    }

    public void RaiseSucceeded()
    {
        // One step above the duty it stalled at, never below the lowest duty it has been
        // seen turning at, and capped at 100.
        StopFloorPercent = (int)Math.Ceiling(Math.Min(100, Math.Max(LowestTurningDuty ?? 0, (StallDuty ?? 0) + 5)));
        RaiseStartedAt = null;
        StallDuty = null;
        // Turning means not waiting: cleared here so a fan that stops later is given a
        // fresh window instead of going straight from ramping to stalled.
        FanTurning();
    }

    /// <summary>
    /// Seeds the stop floor from one learnt earlier. Only ever upwards: this never
    /// lowers the floor.
    /// </summary>
    public void SeedStopFloor(int floorPercent)
    {
        // With a floor of 40, a seed of 150 is clamped to 100 and gives 100, while a seed of 30
        // leaves 40.
        StopFloorPercent = Math.Max(StopFloorPercent ?? 0, Math.Clamp(floorPercent, 0, 100));
    }

    /// <summary>
    /// Forgets the learnt stop floor and the lowest turning duty, for a channel whose
    /// calibration now says where it stops.
    /// </summary>
    public void ClearStopFloor()
    {
        StopFloorPercent = null;
        LowestTurningDuty = null;
    }

    /// <summary>Keeps the lowest duty at which the fan has been seen turning.</summary>
    public void SeenTurningAt(double duty)
    {
        // The first sighting takes the duty as it is.
        LowestTurningDuty = Math.Min(LowestTurningDuty ?? duty, duty);
    }

    /// <summary>Whether the channel is inside its trigger band.</summary>
    public bool Triggered { get; private set; }
    public void SetTriggered(bool triggered) => Triggered = triggered;

    /// <summary>The duty being ramped up to, or null when there is nothing to ramp against.</summary>
    public double? TargetDuty { get; private set; }
    public void SetTargetDuty(double duty) => TargetDuty = duty;
    public void ClearTargetDuty() => TargetDuty = null;

    public void Record(double duty, DateTime at)
    {
        LastCommandedDuty = duty;
        LastCommandAt = at;
    }

    /// <summary>
    /// Holds a target together with the temperature it was set for.
    /// </summary>
    public void AcceptTarget(double targetDuty, double tempC)
    {
        HeldTargetDuty = targetDuty;
        LastSettingTempC = tempC;
    }

    public void ClearHold()
    {
        HeldTargetDuty = null;
        LastSettingTempC = null;
    }

    /// <summary>
    /// Moves the reading forward rather than taking it raw, so one noisy read is not
    /// the whole of what a fan is commanded on. The first reading passes straight through.
    /// </summary>
    public double Smooth(double reading, DateTime at, double timeConstantSeconds)
    {
        // A non-positive time constant makes every reading pass through raw. Previous 50 and
        // reading 60, with elapsed equal to the time constant, give a weight of 1 − e⁻¹ ≈ 0.632
        // and a result of about 56.3.
        if (SmoothedTempC is { } previous && SmoothedAt is { } before && timeConstantSeconds > 0)
        {
            // A clock that goes backwards gives a weight of 0: the value is held, but the stamp
            // still moves to the later time.
            var elapsed = Math.Max(0, (at - before).TotalSeconds);
            var weight = 1 - Math.Exp(-elapsed / timeConstantSeconds);
            SmoothedTempC = previous + weight * (reading - previous);
        }
        else
        {
            SmoothedTempC = reading;
        }
        SmoothedAt = at;
        return SmoothedTempC.Value;
    }

    public void BeginSpinUp(DateTime at) => SpinUpStartedAt = at;
    public void EndSpinUp() => SpinUpStartedAt = null;
    /// <summary>
    /// Stays exhausted through later spin-up windows until FanTurning or Reset clears it.
    /// </summary>
    public void ExhaustSpinUp()
    {
        SpinUpStartedAt = null;
        SpinUpExhausted = true;
    }

    public void FanTurning()
    {
        SpinUpStartedAt = null;
        SpinUpExhausted = false;
    }

    /// <summary>
    /// The learnt StopFloorPercent and LowestTurningDuty are kept across a reset.
    /// </summary>
    public void Reset()
    {
        LastCommandedDuty = null;
        LastCommandAt = null;
        HeldTargetDuty = null;
        LastSettingTempC = null;
        SpinUpStartedAt = null;
        SpinUpExhausted = false;
        RaiseStartedAt = null;
        StallDuty = null;
        SmoothedTempC = null;
        SmoothedAt = null;
        Triggered = false;
        TargetDuty = null;
    }
}
