using System.Collections.Generic;
using Lanverel.SensorService.Fans.Control;

namespace Lanverel.SensorService.Fans.Calibration;

/// <summary>
/// One calibration sweep of one fan, written as a tick-at-a-time state
/// machine so that the shape of it can be tested without a board, a fan or a
/// clock.
///
/// <para>The sweep starts at 100 percent and steps down until the fan stops or
/// the floor is reached. From a stop it climbs back up until the fan starts,
/// then refines downwards one percent at a time. Each step is held until the
/// readings have settled or the step's cap has passed.</para>
///
/// <para>It records the rpm against the duty written.</para>
///
/// <para>It is never resumed.</para>
/// </summary>
internal sealed class CalibrationRun
{
    /// <summary>
    /// The rpm below which the sweep calls the fan stopped.
    /// </summary>
    internal const int StoppedBelowRpm = 200;

    private readonly string _channelId;
    private readonly string _tachId;
    private readonly int _floor;
    private readonly FanCalibrationMachine _machine;

    /// <summary>What the tachometer said against each step it was confirmed at.</summary>
    private readonly SortedDictionary<int, int> _table = new(Comparer<int>.Create(static (a, b) => b.CompareTo(a)));

    private Phase _phase = Phase.HandOver;
    private DateTime? _phaseSince;
    private DateTime? _stepSince;
    private int? _duty;
    private int? _lastTurning;
    private int? _stall;
    private int? _start;
    private int _stepsDone;
    private int? _latestRpm;

    /// <summary>The tachometer readings across the current step.</summary>
    private readonly List<(DateTime At, double Rpm)> _samples = new();

    /// <summary>
    /// <paramref name="driverFloorPercent"/> is the lowest duty the driver will
    /// accept, clamped to 1..100; the sweep does not step below it.
    /// </summary>
    public CalibrationRun(string channelId, string tachId, int driverFloorPercent, Pairing.FanPairingMachine machine)
    {
        _channelId = channelId;
        _tachId = tachId;
        _floor = Math.Clamp(driverFloorPercent, 1, 100);
        _machine = FanCalibrationMachine.Of(machine);
    }

    public string ChannelId => _channelId;

    public bool Finished => _phase == Phase.Finished;

    public bool Aborted => _phase == Phase.Aborted;

    public string? AbortReason { get; private set; }

    public FanCalibration? Result { get; private set; }

    /// <summary>True while the run is writing duties to the channel.</summary>
    public bool Holding => _phase is Phase.Sweep or Phase.Start or Phase.Refine;

    /// <summary>The duty that has been written to the channel, while it is held.</summary>
    public int? StepDutyPercent => Holding ? _duty : null;

    /// <summary>What the tachometer said on the last tick.</summary>
    public int? LatestRpm => _latestRpm;

    /// <summary>
    /// The part of the run the front end names.
    /// </summary>
    public string? PhaseToken => _phase switch
    {
        Phase.HandOver => "settling",
        Phase.Sweep => "sweeping",
        Phase.Start => "starting",
        Phase.Refine => "refining",
        _ => null
    };

    /// <summary>One of <see cref="StepCount"/> — what the progress bar needs and no more.</summary>
    public int StepIndex => Math.Min(_stepsDone, StepCount - 1);

    /// <summary>
    /// Known before the sweep begins.
    /// </summary>
    public int StepCount => SweepSteps + 5;

    /// <summary>Not a constant — it depends on where the floor is.</summary>
    private int SweepSteps => (100 - _floor) / 5 + 2;

    /// <summary>
    /// Ordered from the highest duty down, and each call builds a new array.
    /// </summary>
    public FanCalibrationPoint[] Table => _table
        .Select(kv => new FanCalibrationPoint(kv.Key, kv.Value))
        .ToArray();

    /// <summary>
    /// One tick. Returns what to do about it, never does it.
    /// <para>
    /// A tachometer that is not answering aborts the run.
    /// </para>
    /// </summary>
    public IReadOnlyList<CalibrationAction> Step(DateTime now, FanControlChannel? channel)
    {
        if (_phase is Phase.Finished or Phase.Aborted)
            return Array.Empty<CalibrationAction>();

        _phaseSince ??= now;

        var rpm = channel?.Rpm;
        // A missing channel or reading aborts. A reading of zero does not abort; it counts as
        // stopped.
        if (rpm is not { } turning)
            return Abort("tach_lost");

        _latestRpm = turning;
        _samples.Add((now, turning));

        return _phase is Phase.HandOver
            ? StepHandOver(now)
            : StepHeld(now, channel!);
    }

    /// <summary>
    /// Hand the channel back if it is being held, and stop.
    /// </summary>
    public IReadOnlyList<CalibrationAction> Abort(string reason)
    {
        // A repeated abort, or an abort after finishing, returns nothing and keeps the first
        // reason.
        if (_phase is Phase.Finished or Phase.Aborted)
            return Array.Empty<CalibrationAction>();

        // Nothing is written during the hand-over, so there is only something to hand back while a
        // duty is held.
        var action = Holding
            ? new[] { new CalibrationAction(CalibrationActionKind.HandBack, 0) }
            : Array.Empty<CalibrationAction>();

        _phase = Phase.Aborted;
        AbortReason = reason;

        return action;
    }

    private IReadOnlyList<CalibrationAction> StepHandOver(DateTime now)
    {
        var elapsed = now - _phaseSince!.Value;
        if (!Settled(now) && elapsed < CalibrationRules.HandOverCap)
            return Array.Empty<CalibrationAction>();

        return Hold(Phase.Sweep, 100, now);
    }

    private IReadOnlyList<CalibrationAction> StepHeld(DateTime now, FanControlChannel channel)
    {
        var duty = _duty!.Value;
        var elapsed = now - _stepSince!.Value;

        // Once past the read-back grace, a channel the board has taken out of
        // manual control, or one that reads back a duty more than three points
        // away from the one written, is no longer measuring this step.
        if (elapsed >= CalibrationRules.ReadBackGrace
            && (channel.ManualOnChip == false
                || channel.MeasuredDutyPercent is { } measured && Math.Abs(measured - duty) > 3))
            return Abort("board_took_back");

        var settled = Settled(now);
        var capped = elapsed >= CalibrationRules.StepCap;
        if (!settled && !capped)
            return Array.Empty<CalibrationAction>();

        // The window always holds this tick's own reading, so the average has a value even when
        // the step ended by its cap.
        var turning = (int)Math.Round(Window(now).Average());
        var isTurning = turning >= StoppedBelowRpm;
        // Counts every completed step, refine steps included, for the progress index.
        _stepsDone++;

        switch (_phase)
        {
            case Phase.Sweep:
                if (!isTurning)
                {
                    if (duty >= 100)
                        return Abort("fan_not_turning");

                    _stall = duty;
                    // Climb from the stall in five-point steps, capped at 100. A stall at 30 tries
                    // 35 next.
                    return Hold(Phase.Start, Math.Min(100, duty + 5), now);
                }

                _table[duty] = turning;
                _lastTurning = duty;

                // Reaching the floor while still turning means the fan never stopped, so there is
                // no stop or start duty. The next sweep step never goes below the floor: from 25
                // with floor 22 it is 22.
                return duty <= _floor
                    ? Finish(hold: duty, heldAtFloor: true)
                    : Hold(Phase.Sweep, Math.Max(_floor, duty - 5), now);

            case Phase.Start:
                if (!isTurning)
                {
                    if (duty >= 100)
                        return Abort("fan_not_turning");

                    return Hold(Phase.Start, Math.Min(100, duty + 5), now);
                }

                _start = duty;
                // Never null here. The sweep's first step is 100 and a stop there aborts, so a
                // turning step always came before the stall.
                var found = _lastTurning!.Value;
                // Refining starts one point below the last duty the sweep saw turning, so it walks
                // down from a running fan. With last turning 35 and stall 30 it tries 34, 33, 32,
                // 31. If that offset is already at or below the stall, as with last turning 25 and
                // stall 24, there is nothing between them to test.
                var offset = found - 1;

                return offset <= _stall!.Value
                    ? Finish(hold: found, heldAtFloor: false, stop: _stall, start: _start)
                    : Hold(Phase.Refine, offset, now);

            case Phase.Refine:
                if (!isTurning)
                    return Finish(hold: _lastTurning!.Value, heldAtFloor: false, stop: duty, start: _start);

                _table[duty] = turning;
                _lastTurning = duty;

                var next = duty - 1;
                // The stall duty is already known to stop the fan, so it is not tried again, and
                // the current duty becomes the hold.
                return next <= _stall!.Value
                    ? Finish(hold: duty, heldAtFloor: false, stop: _stall, start: _start)
                    : Hold(Phase.Refine, next, now);

            default:
                return Array.Empty<CalibrationAction>();
        }
    }

    private IReadOnlyList<CalibrationAction> Hold(Phase phase, int duty, DateTime now)
    {
        _phase = phase;
        _phaseSince ??= now;
        _duty = duty;
        _stepSince = now;
        // Readings taken at the previous duty are dropped so that settling judges only this step.
        _samples.Clear();
        return new[] { new CalibrationAction(CalibrationActionKind.Write, duty) };
    }

    /// <summary>
    /// Records the result and hands the channel back.
    /// </summary>
    private IReadOnlyList<CalibrationAction> Finish(int hold, bool heldAtFloor, int? stop = null, int? start = null)
    {
        Result = new FanCalibration
        {
            ChannelId = _channelId,
            TachId = _tachId,
            RulesVersion = 1,
            Machine = _machine,
            HoldDutyPercent = hold,
            HeldAtFloor = heldAtFloor,
            StopDutyPercent = stop,
            StartDutyPercent = start,
            Table = Table
        };

        _phase = Phase.Finished;
        _duty = null;

        return new[] { new CalibrationAction(CalibrationActionKind.HandBack, 0) };
    }

    /// <summary>
    /// The readings within the settle window ending at <paramref name="now"/>.
    /// </summary>
    private IEnumerable<double> Window(DateTime now) => _samples
        .Where(s => now - s.At <= CalibrationRules.SettleWindow)
        .Select(static s => s.Rpm);

    /// <summary>
    /// Settled means the step (or, before the first step, the phase) has run for
    /// at least the settle window, and the readings within it spread by no more
    /// than two percent of their average or 50 rpm, whichever is larger.
    /// </summary>
    private bool Settled(DateTime now)
    {
        if ((_stepSince ?? _phaseSince) is not { } since || _samples.Count == 0 || now - since < CalibrationRules.SettleWindow)
            return false;

        var window = Window(now).ToArray();
        if (window.Length < 2)
            return false;

        // With an average of 1200 rpm, two percent is 24, so the tolerance is 50 rpm. At 3000 rpm
        // it is 60.
        var tolerance = Math.Max(
            0.02 * window.Average(),
            50);

        return window.Max() - window.Min() <= tolerance;
    }

    private enum Phase { HandOver, Sweep, Start, Refine, Finished, Aborted }
}
