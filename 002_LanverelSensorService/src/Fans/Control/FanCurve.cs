/*
 * Computes one fan channel's duty for each control tick from its mode, a possibly smoothed
 * temperature and the measured RPM, and keeps per-channel history in the FanCurveState it is
 * given. Evaluate first settles the mode's raw duty: manual, curve interpolation, integrating
 * target, hysteretic trigger or a sync value. It then applies, in order, the floor, the curve
 * hold, raise and spin-up recovery, and ramp limits, and records the commanded value back into the
 * state. Each step reads what earlier calls recorded, so the same state object must be passed on
 * every tick for a channel.
 */
using System;
using System.Linq;

namespace Lanverel.SensorService.Fans.Control;

/// <summary>
/// What the curve decided for one tick, and why. Everything the caller needs to log,
/// and nothing it could use to act differently.
/// </summary>
/// <param name="DutyPercent">Percent to write.</param>
/// <param name="SpinUpActive">The windowed spin-up kick is in flight.</param>
/// <param name="RampLimited">The ramp limit cut the change.</param>
/// <param name="HysteresisHeld">Hysteresis held the previous target.</param>
/// <param name="CurveDutyPercent">The curve point before holds and ramps, for logs.</param>
/// <param name="TriggerLatched">A Trigger channel's edge latch. False for other modes.</param>
/// <param name="RaiseActive">A Raise is holding full speed, waiting for RPM to follow.</param>
/// <param name="NotTurning">The Raise window elapsed without the tach reporting a spin. False while RaiseActive.</param>
/// <param name="TargetDirection">Sign of the tick's change to a Target channel's duty: one when it rose, minus one when it fell, zero when held.</param>
internal readonly record struct FanCurveDecision(
    int DutyPercent,
    bool SpinUpActive,
    bool RampLimited,
    bool HysteresisHeld,
    int CurveDutyPercent,
    bool TriggerLatched = false,
    bool RaiseActive = false,
    bool NotTurning = false,
    int TargetDirection = 0);

internal static class FanCurve
{
    internal const double StopFloorStepPercent = 5.0;
    /// <summary>
    /// Window after a raise begins during which a still-stalled fan is flagged as a ramp failure;
    /// after it the same condition is flagged as a setting failure.
    /// </summary>
    internal static readonly TimeSpan RaiseLimit = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Integral gain for target mode: each degree of error moves duty 0.5 percent per elapsed
    /// second, so 4 °C over target for 2 s adds 4 percent.
    /// </summary>
    internal const double TargetGainPercentPerSecondPerDegree = 0.5;
    /// <summary>
    /// Caps the seconds integrated in one tick, so a long gap between commands cannot cause one
    /// large jump; at 4 °C over target the most added in one tick is 0.5 × 4 × 10 = 20 percent.
    /// </summary>
    internal const double TargetMaxStepSeconds = 10.0;

    /// <summary>
    /// Fallback curve used when a channel has no points, as temperature in °C paired with duty
    /// percent.
    /// </summary>
    public static FanCurvePoint[] DefaultPoints() =>
    [
        new(30, 25),
        new(50, 35),
        new(65, 55),
        new(75, 75),
        new(85, 100),
    ];

    /// <summary>
    /// Linear interpolation with flat ends. With the default points at 58 °C, the bracket is 50→35
    /// and 65→55, the proportion is 8/15, and the result is 35 + 0.533 × 20 ≈ 45.7 percent.
    /// </summary>
    public static double Interpolate(FanCurvePoint[] points, double tempC)
    {
        // An empty curve yields 0 duty, which Evaluate's floor clamp then lifts.
        if (points.Length == 0)
        {
            return 0;
        }

        // Points that share a temperature collapse to their highest duty, so the sorted array has
        // strictly increasing temperatures.
        var ordered = points
            .GroupBy(p => p.TempC)
            .Select(g => new FanCurvePoint(g.Key, g.Max(p => p.DutyPercent)))
            .OrderBy(p => p.TempC)
            .ToArray();

        if (tempC <= ordered[0].TempC)
        {
            return ordered[0].DutyPercent;
        }

        if (tempC >= ordered[^1].TempC)
        {
            return ordered[^1].DutyPercent;
        }

        for (var index = 0; index < ordered.Length - 1; index++)
        {
            var lower = ordered[index];
            var upper = ordered[index + 1];
            // Neighbouring brackets share endpoints; a temperature exactly on an inner point gives
            // that point's duty from either side.
            if (tempC < lower.TempC || tempC > upper.TempC)
            {
                continue;
            }

            var span = upper.TempC - lower.TempC;
            if (span <= 0)
            {
                return Math.Max(lower.DutyPercent, upper.DutyPercent);
            }

            var proportion = (tempC - lower.TempC) / span;
            return lower.DutyPercent + (proportion * (upper.DutyPercent - lower.DutyPercent));
        }

        return ordered[^1].DutyPercent;
    }

    /// <summary>
    /// floorPercent is the caller's lower bound, which the state's stop floor can raise further.
    /// The returned decision carries the duty to command plus flags for spin-up, ramp limiting,
    /// applied hold, trigger state, raise failures and the sign of target mode's change.
    /// </summary>
    public static FanCurveDecision Evaluate(FanChannelConfig config, FanCurveState state, double? tempC, int? measuredRpm, int floorPercent, bool emergency, DateTime at, int? syncTargetPercent = null)
    {
        // Emergency overrides every mode: it keeps the smoothed temperature current, cancels
        // spin-up and the curve hold, and returns 100 percent before any ramp limit.
        if (emergency)
        {
            if (tempC is { } emergencyTemp)
            {
                state.Smooth(emergencyTemp, at, config.TemperatureSmoothingSeconds);
            }
            state.EndSpinUp();
            state.ClearHold();
            state.Record(100, at);
            return new FanCurveDecision(100, false, false, false, 100, false, false, false, 0);
        }

        // Smoothing applies only to temperature-driven modes with a positive smoothing time; every
        // later step sees the smoothed value.
        if (FanChannelModes.IsTemperatureDriven(config.Mode) && tempC is { } rawChannelTemp
            && config.TemperatureSmoothingSeconds > 0)
        {
            tempC = state.Smooth(rawChannelTemp, at, config.TemperatureSmoothingSeconds);
        }

        // Trigger has a deadband: between TriggerOffC and TriggerOnC the previous triggered state
        // is kept, so with 70 on and 60 off a reading of 65 changes nothing.
        if (config.Mode == FanChannelMode.Trigger && tempC is { } channelTemp)
        {
            if (channelTemp >= config.TriggerOnC)
            {
                state.SetTriggered(true);
            }
            else if (channelTemp <= config.TriggerOffC)
            {
                state.SetTriggered(false);
            }
        }

        floorPercent = Math.Max(floorPercent, state.StopFloorPercent ?? 0);

        var targetChange = 0;
        var targetDuty = 0.0;
        if (config.Mode == FanChannelMode.Target && tempC is { } targetTemp)
        {
            var points = config.Points.Length > 0 ? config.Points : DefaultPoints();
            // Integration starts from target mode's own previous duty, else the last commanded
            // duty, else the curve's value at this temperature.
            var duty = state.TargetDuty ?? state.LastCommandedDuty ?? Interpolate(points, targetTemp);
            var error = targetTemp - config.TargetTempC;
            // Integrates only over the time since the last command, capped at TargetMaxStepSeconds;
            // without a previous command there is nothing to integrate.
            var elapsed = state.LastCommandAt is { } lastCommand
                ? Clamp((at - lastCommand).TotalSeconds, 0, TargetMaxStepSeconds)
                : 0;
            // Above target, duty rises in proportion to the error; below it, nothing happens until
            // the error passes the hysteresis, and then only the excess pulls duty down. Example:
            // target 60, hysteresis 3, reading 55 and 10 s elapsed give an error of -5, an excess
            // of -2 and a change of -10 percent.
            var integration = error > 0
                ? TargetGainPercentPerSecondPerDegree * error * elapsed
                : error < -config.HysteresisC
                    ? TargetGainPercentPerSecondPerDegree * (error + config.HysteresisC) * elapsed
                    : 0.0;
            targetDuty = Clamp(duty + integration, floorPercent, 100);
            // Rounding to three decimals before taking the sign stops float residue from reporting
            // a change when the clamp held the duty in place.
            targetChange = Math.Sign(Math.Round(targetDuty - duty, 3));
            state.SetTargetDuty(targetDuty);
        }
        else if (config.Mode != FanChannelMode.Target)
        {
            // Leaving target mode drops the integrated duty, so re-entering target mode starts
            // from the last commanded duty.
            state.ClearTargetDuty();
        }

        // Target mode without a temperature gives 0, Sync without a value gives 0, and a curve
        // without a temperature is read at 0 °C, which is its first point's duty.
        var duties = config.Mode switch
        {
            FanChannelMode.Manual => (double)config.ManualDutyPercent,
            FanChannelMode.Target => targetDuty,
            FanChannelMode.Trigger => state.Triggered ? config.LoadDutyPercent : config.IdleDutyPercent,
            FanChannelMode.Sync => syncTargetPercent ?? 0,
            _ => Interpolate(config.Points.Length > 0 ? config.Points : DefaultPoints(), tempC ?? 0),
        };

        // A fan measuring RPM outside a spin-up or raise records the duty it is turning at.
        if (measuredRpm is > 0 && state.LastCommandedDuty is { } turnedDuty
            && state.SpinUpStartedAt is null && state.RaiseStartedAt is null)
        {
            state.SeenTurningAt(turnedDuty);
        }

        // target is the mode's floor-clamped duty before hold, recovery and ramping; it is
        // returned so callers can compare it with the commanded value.
        duties = Clamp(duties, floorPercent, 100);
        var target = (int)Math.Round(duties);
        var holdLimited = false;

        // The curve rule: a duty already delivered is held until the temperature falls a hysteresis
        // below the temperature at which that duty was accepted.
        if (config.Mode == FanChannelMode.Curve && tempC is { } curveTemp)
        {
            // Example: a duty of 55 accepted at 65 °C with 3 °C hysteresis stays at 55 while the
            // temperature is above 62 °C, even if the curve asks for less.
            if (state.HeldTargetDuty is { } heldTarget && state.LastSettingTempC is { } heldSettingTemp
                && duties < heldTarget && curveTemp > heldSettingTemp - config.HysteresisC)
            {
                duties = heldTarget;
                holdLimited = true;
            }
            else
            {
                // Any rise, or a fall past the hysteresis, becomes the new held duty and setting
                // temperature.
                state.AcceptTarget(duties, curveTemp);
            }
        }
        else
        {
            // Other modes, and a curve without a temperature, carry no hold.
            state.ClearHold();
        }

        var rampFail = false;
        var settingFail = false;
        // A raise in progress decides the duty. Once the fan shows RPM, the raise ends and the
        // floor is recomputed from the state's stop floor. While the fan stays stalled, full duty
        // is commanded.
        if (state.RaiseStartedAt is { } raiseStarted)
        {
            if (measuredRpm is > 0)
            {
                state.RaiseSucceeded();
                floorPercent = Math.Max(floorPercent, state.StopFloorPercent ?? 0);
                duties = Clamp(duties, floorPercent, 100);
            }
            else if (at - raiseStarted < RaiseLimit)
            {
                rampFail = true;
                duties = 100;
            }
            else
            {
                settingFail = true;
                duties = 100;
            }
        }

        var spinUp = false;
        var rampLimited = false;
        // Spin-up needs exactly zero RPM, so a null reading does not count; it also needs a
        // nonzero duty and a spin-up not already exhausted.
        if (!rampFail && !settingFail && measuredRpm == 0 && duties > 0 && !state.SpinUpExhausted)
        {
            if (state.SpinUpStartedAt is null)
            {
                state.BeginSpinUp(at);
            }
            var episode = state.SpinUpStartedAt!.Value;
            // Inside the spin-up window the duty is at least SpinUpDutyPercent. When the window
            // passes with the fan still stopped, spin-up is spent and a raise begins at full duty,
            // and the branch above judges that raise on later ticks.
            if ((at - episode).TotalMilliseconds < config.SpinUpMilliseconds)
            {
                spinUp = true;
                duties = Clamp(Math.Max(duties, config.SpinUpDutyPercent), floorPercent, 100);
            }
            else
            {
                state.ExhaustSpinUp();
                state.BeginRaise(at, duties);
                rampFail = true;
                duties = 100;
            }
        }
        else if (measuredRpm is > 0)
        {
            state.FanTurning();
        }

        // Ramp limiting is skipped on the spin-up and failure paths so a stalled fan gets its
        // boost at once; it needs a previous command and a positive rate.
        if (!spinUp && !rampFail && !settingFail
            && state.LastCommandedDuty is { } lastDuty && state.LastCommandAt is { } lastCommandAt
            && config.MaxRampPercentPerSecond > 0)
        {
            var seconds = (at - lastCommandAt).TotalSeconds;
            if (seconds > 0)
            {
                var delta = duties - lastDuty;
                // A fall uses the separate down rate when one is set, else the shared rate.
                // Example: last 40, wanted 80, 2 s since the last command at 5 percent per second
                // allows 10, so the result is 50.
                var rate = delta < 0 && config.MaxRampDownPercentPerSecond > 0
                    ? config.MaxRampDownPercentPerSecond
                    : config.MaxRampPercentPerSecond;
                var allowed = rate * seconds;
                if (Math.Abs(delta) > allowed)
                {
                    duties = lastDuty + (Math.Sign(delta) * allowed);
                    rampLimited = true;
                }
            }
        }

        var value = (int)Math.Round(Clamp(duties, floorPercent, 100));
        state.Record(value, at);
        // The hold counts as applied only when it alone lifted the result above the mode's target;
        // if the ramp shaped the value, the flag stays false.
        var holdApplied = holdLimited && !rampLimited && value > target;

        return new FanCurveDecision(value, spinUp, rampLimited, holdApplied, target, config.Mode == FanChannelMode.Trigger && state.Triggered, rampFail, settingFail, targetChange);
    }

    /// <summary>
    /// Unlike Math.Clamp, this does not throw when min exceeds max.
    /// </summary>
    private static double Clamp(double value, double min, double max)
    {
        if (value < min)
        {
            return min;
        }

        return value > max ? max : value;
    }
}
