using System;
using System.Linq;

namespace Lanverel.SensorService.Fans.Control;

/// <summary>
/// What the curve decided for one tick, and why. Everything the caller needs to log,
/// and nothing it could use to act differently.
/// </summary>
/// <param name="DutyPercent">Percent to write.</param>
/// <param name="SpinUpActive">Step 1 windowed kick is in flight.</param>
/// <param name="RampLimited">Step 6 limited the change.</param>
/// <param name="HysteresisHeld">Step 7 held the previous target.</param>
/// <param name="CurveDutyPercent">The curve point before holds and ramps, for logs.</param>
/// <param name="TriggerLatched">A Trigger channel's edge latch. False for other modes.</param>
/// <param name="RaiseActive">A Raise is holding full speed, waiting for RPM to follow (step 3.5).</param>
/// <param name="NotTurning">The Raise window elapsed without the tach reporting a spin (step 3.5). False while RaiseActive.</param>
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

/// <summary>
/// The duty curve evaluation, as a pure step. It reads no clock, no disk and no sensor:
/// the caller passes the instant, and the state object it passes in is the channel's own
/// memory with no I/O behind it. That is what lets a test drive a fan through probe, hold
/// and trap by stepping a fake clock.
/// </summary>
internal static class FanCurve
{
    /// <summary>
    /// Step size of the running stop floor, in percent.
    /// </summary>
    internal const double StopFloorStepPercent = 5;

    /// <summary>How long a Raise holds full speed waiting for the tach to report a spin.</summary>
    internal static readonly TimeSpan RaiseLimit = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Duty per second per degree of error the proportional target moves by. Below the target
    /// the error is counted from the edge of the hysteresis band.
    /// </summary>
    internal const double TargetGainPercentPerSecondPerDegree = 0.5;

    /// <summary>
    /// The longest the proportional target is stepped at once. A tick that came late after a pause
    /// would otherwise reuse the whole gap and jump several percent.
    /// </summary>
    internal const double TargetMaxStepSeconds = 10;

    /// <summary>
    /// The built-in curve, used when a channel has no points of its own.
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
    /// Linear interpolation between curve points, held flat at both ends.
    /// Points are given in any order. Equal temperatures take the higher duty, so a
    /// duplicate point can never silently lower the fan.
    /// </summary>
    public static double Interpolate(FanCurvePoint[] points, double tempC)
    {
        // An empty curve yields 0. Evaluate never passes one, since it substitutes the default
        // points.
        if (points.Length == 0)
        {
            return 0;
        }

        var sorted = points
            .GroupBy(p => p.TempC)
            .Select(g => new FanCurvePoint(g.Key, g.Max(p => p.DutyPercent)))
            .OrderBy(p => p.TempC)
            .ToArray();

        if (tempC <= sorted[0].TempC)
        {
            return sorted[0].DutyPercent;
        }

        if (tempC >= sorted[^1].TempC)
        {
            return sorted[^1].DutyPercent;
        }

        for (var i = 0; i < sorted.Length - 1; i++)
        {
            var low = sorted[i];
            var high = sorted[i + 1];
            if (tempC < low.TempC || tempC > high.TempC)
            {
                continue;
            }

            var span = high.TempC - low.TempC;
            if (span <= 0)
            {
                return Math.Max(low.DutyPercent, high.DutyPercent);
            }

            // Example on the default curve: 60 °C lies two thirds of the way from 50 to 65, so the
            // duty is 35 + 0.667 × 20 ≈ 48.3 %.
            var fraction = (tempC - low.TempC) / span;
            return low.DutyPercent + (fraction * (high.DutyPercent - low.DutyPercent));
        }

        return sorted[^1].DutyPercent;
    }

    /// <summary>
    /// One tick of one channel. Commits its memory writes to
    /// <paramref name="state"/> as it goes.
    /// </summary>
    /// <param name="config">Resolved configuration. Read only.</param>
    /// <param name="state">Per-channel memory. Mutated by the decision.</param>
    /// <param name="tempC">Temperature for the channel, null when there is no reading.</param>
    /// <param name="measuredRpm">Reported speed this tick, null when the backend has none.</param>
    /// <param name="floorPercent">The channel safety floor.</param>
    /// <param name="emergency">Write path latched; send full speed regardless of everything.</param>
    /// <param name="at">The tick instant, from a clock the test controls.</param>
    public static FanCurveDecision Evaluate(
        FanChannelConfig config,
        FanCurveState state,
        double? tempC,
        int? measuredRpm,
        int floorPercent,
        bool emergency,
        DateTime at,
        int? syncTargetPercent = null)
    {
        // The emergency still feeds the smoother, so the filtered reading is current when it ends.
        // Recording 100 makes the next normal tick ramp down from full speed.
        if (emergency)
        {
            if (tempC is { } emergencyTemp)
            {
                state.Smooth(emergencyTemp, at, config.TemperatureSmoothingSeconds);
            }

            state.EndSpinUp();
            state.ClearHold();
            state.Record(100, at);

            // The emergency pre-empts every mode, so the curve duty reported is the full speed
            // that is written.
            return new FanCurveDecision(100, false, false, false, CurveDutyPercent: 100);
        }

        // Temperature-driven modes work from the smoothed reading when smoothing is configured.
        if (FanChannelModes.IsTemperatureDriven(config.Mode) && tempC is { } rawTemp)
        {
            if (config.TemperatureSmoothingSeconds > 0)
            {
                tempC = state.Smooth(rawTemp, at, config.TemperatureSmoothingSeconds);
            }
        }

        // Between TriggerOffC and TriggerOnC the latch keeps its last state. A tick with no
        // reading leaves it unchanged.
        if (config.Mode == FanChannelMode.Trigger && tempC is { } triggerTemp)
        {
            if (triggerTemp >= config.TriggerOnC)
            {
                state.SetTriggered(true);
            }
            else if (triggerTemp <= config.TriggerOffC)
            {
                state.SetTriggered(false);
            }
        }

        floorPercent = Math.Max(floorPercent, state.StopFloorPercent ?? 0);

        var targetDirection = 0;
        var targetDutyPercent = state.TargetDuty ?? state.LastCommandedDuty ?? 0.0;

        // Target is proportional control: each tick steps the duty in proportion to the error,
        // with the elapsed time capped so a late tick does not jump. Above the target the duty
        // rises; inside the hysteresis band below it the duty holds; further below it falls,
        // never under the floor.
        if (config.Mode == FanChannelMode.Target && tempC is { } targetTemp)
        {
            var raw = config.Points.Length > 0 ? config.Points : DefaultPoints();
            // The step starts from this channel's last target, then from the last written duty.
            // Only a first tick falls back to the curve at the current temperature.
            var baseDuty = state.TargetDuty ?? state.LastCommandedDuty ?? Interpolate(raw, targetTemp);
            var error = targetTemp - config.TargetTempC;
            // With no earlier command the elapsed time is zero, so the first tick writes the base
            // duty unchanged.
            var elapsedSeconds = state.LastCommandAt is { } commandAt
                ? Clamp((at - commandAt).TotalSeconds, 0, TargetMaxStepSeconds)
                : 0.0;
            // Example with target 70, hysteresis 3 and 2 s elapsed: 74 °C rises by 0.5 × 4 × 2 = 4
            // %. 68 °C holds. 65 °C falls by 0.5 × (−5 + 3) × 2 = 2 %.
            var change = error switch
            {
                > 0 => TargetGainPercentPerSecondPerDegree * error * elapsedSeconds,
                _ when error < -config.HysteresisC => TargetGainPercentPerSecondPerDegree * (error + config.HysteresisC) * elapsedSeconds,
                _ => 0.0,
            };
            var target = Clamp(baseDuty + change, floorPercent, 100);
            // Rounding to three places keeps floating noise from reporting a direction. A step the
            // clamp absorbs entirely reports zero.
            targetDirection = Math.Sign(Math.Round(target - baseDuty, 3));
            targetDutyPercent = target;
            state.SetTargetDuty(target);
        }
        else if (config.Mode != FanChannelMode.Target)
        {
            // Leaving Target drops its memory, so a later return to Target seeds from the last
            // written duty.
            state.ClearTargetDuty();
        }

        // 3. Raw duty for the mode. curveDuty names it so the decision can report it.
        var curveDuty = config.Mode switch
        {
            FanChannelMode.Manual => config.ManualDutyPercent,
            FanChannelMode.Target => targetDutyPercent,
            FanChannelMode.Trigger => state.Triggered ? config.LoadDutyPercent : config.IdleDutyPercent,
            FanChannelMode.Sync => syncTargetPercent ?? 0,
            _ => Interpolate(config.Points.Length > 0 ? config.Points : DefaultPoints(), tempC ?? 0),
        };

        // The curve branch evaluates a missing reading at 0 °C, which yields the lowest point's
        // duty.
        var duty = curveDuty;

        // A fan that reports speed at its last duty, outside a kick or a Raise, records that
        // duty as one it turns at.
        if (measuredRpm is { } tachRpm && tachRpm > 0 && state.LastCommandedDuty is { } heldDuty)
        {
            // During a kick or a Raise the last written duty was forced, so a spin then says
            // nothing about the mode's own duty.
            if (state.SpinUpStartedAt is null && state.RaiseStartedAt is null)
            {
                state.SeenTurningAt(heldDuty);
            }
        }

        duty = Clamp(duty, floorPercent, 100);
        // The reported curve duty is floored, but it is taken before hysteresis, Raise, kick and
        // ramp.
        var curveDutyPercent = (int)Math.Round(duty);

        // 4. Hysteresis holds the previous target across a dead band.
        var hysteresisHeld = false;
        if (config.Mode == FanChannelMode.Curve && tempC is { } curveTemp)
        {
            // Only falls are held. Example: 55 % was accepted at 65 °C with hysteresis 3. At 63 °C
            // the curve gives about 52 % and 55 % stays. At 62 °C or below the lower duty is
            // accepted.
            if (state.HeldTargetDuty is { } heldTarget &&
                state.LastSettingTempC is { } lastSettingTemp &&
                duty < heldTarget &&
                curveTemp > lastSettingTemp - config.HysteresisC)
            {
                duty = heldTarget;
                hysteresisHeld = true;
            }
            else
            {
                state.AcceptTarget(duty, curveTemp);
            }
        }
        else
        {
            // Other modes and ticks without a reading drop the hold, so a later Curve tick does
            // not compare against a stale reference.
            state.ClearHold();
        }

        // 3.5 A Raise in flight holds full speed until the tach reports a spin or the window
        // elapses. A confirmed spin ends it and lets the stop floor apply again.
        var raiseActive = false;
        var notTurning = false;
        if (state.RaiseStartedAt is { } raiseStartedAt)
        {
            if (measuredRpm is { } raiseRpm && raiseRpm > 0)
            {
                state.RaiseSucceeded();
                // RaiseSucceeded can change the stop floor, so the floor is read again and applied
                // on this tick.
                floorPercent = Math.Max(floorPercent, state.StopFloorPercent ?? 0);
                duty = Clamp(duty, floorPercent, 100);
            }
            else if (at - raiseStartedAt < RaiseLimit)
            {
                raiseActive = true;
                duty = 100;
            }
            else
            {
                // Past RaiseLimit the duty stays at full speed, and the tick reports NotTurning
                // instead of RaiseActive.
                notTurning = true;
                duty = 100;
            }
        }

        // 4.5 Spin-up when the tach reads 0 while a duty above 0 is asked for: kick the fan at
        // the spin-up duty for the configured window.
        var spinUpActive = false;
        var rampLimited = false;

        // Only an explicit tach reading of 0 starts a kick; a null reading never does. Once the
        // kick is exhausted, no new one starts here. A kick never lowers the mode's duty.
        if (!raiseActive && !notTurning && measuredRpm is { } spinUpRpm && spinUpRpm == 0 && duty > 0 && !state.SpinUpExhausted)
        {
            if (state.SpinUpStartedAt is null)
            {
                state.BeginSpinUp(at);
            }

            if ((at - state.SpinUpStartedAt.Value).TotalMilliseconds < config.SpinUpMilliseconds)
            {
                spinUpActive = true;
                duty = Clamp(Math.Max(duty, config.SpinUpDutyPercent), floorPercent, 100);
            }
            else
            {
                // The window has spun the fan and the tach never came: stop kicking and
                // start a Raise instead.
                state.ExhaustSpinUp();
                state.BeginRaise(at, duty);
                raiseActive = true;
                duty = 100;
            }
        }
        else if (measuredRpm is { } steadyRpm && steadyRpm > 0)
        {
            // The tach reports a spin.
            state.FanTurning();
        }

        // 6. Ramp rate limit against the mode's own step, rising and falling.
        if (!spinUpActive && !raiseActive && !notTurning && state.LastCommandedDuty is { } previousDuty &&
            state.LastCommandAt is { } previousAt && config.MaxRampPercentPerSecond > 0)
        {
            // Forced speeds from a kick or a Raise skip the ramp and apply at once. A
            // MaxRampPercentPerSecond of zero disables the ramp in both directions.
            var elapsed = at - previousAt;
            var seconds = elapsed.TotalSeconds;
            if (seconds > 0)
            {
                var change = duty - previousDuty;
                // The down rate applies only when it is set above zero. Example: a move from 40 %
                // to 80 % at 5 %/s over 2 s writes 50 %.
                var maxRampPerSecond = change < 0 && config.MaxRampDownPercentPerSecond > 0
                    ? config.MaxRampDownPercentPerSecond
                    : config.MaxRampPercentPerSecond;
                var allowedChange = maxRampPerSecond * seconds;
                if (Math.Abs(change) > allowedChange)
                {
                    duty = previousDuty + (Math.Sign(change) * allowedChange);
                    rampLimited = true;
                }
            }
        }

        // The ramp starts from the previous duty, which can lie under a floor raised since then.
        // This clamp lifts it.
        var final = (int)Math.Round(Clamp(duty, floorPercent, 100));

        // The next tick's ramp and the Target base both start from this written value.
        state.Record(final, at);

        // Held is reported only when the hold is what kept the written duty above the curve.
        var held = hysteresisHeld && !rampLimited && final > curveDutyPercent;
        var triggerLatched = config.Mode == FanChannelMode.Trigger && state.Triggered;
        return new FanCurveDecision(final, spinUpActive, rampLimited, held, curveDutyPercent, triggerLatched, raiseActive, notTurning, targetDirection);
    }

    private static double Clamp(double value, double min, double max) =>
        value < min ? min : value > max ? max : value;
}
