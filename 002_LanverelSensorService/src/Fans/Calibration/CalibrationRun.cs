/*
 * Drives one fan channel's calibration as a pure state machine: each Step call takes the time and
 * channel reading, stores an rpm sample and returns the Write or HandBack actions the caller must
 * perform. After a settling hand-over it writes 100% and descends in 5% rungs until the fan stops
 * or the floor is reached. It then climbs 5% at a time until the fan starts, and walks down 1% at
 * a time from the last turning rung. A rung is taken once its samples settle or a step cap passes,
 * and a finish builds a FanCalibration from the recorded duty-to-rpm table.
 */
using Lanverel.SensorService.Fans.Control;
using Lanverel.SensorService.Fans.Pairing;

namespace Lanverel.SensorService.Fans.Calibration;

/// <summary>
/// One retune's measured life, phase for phase. Pure: the runner reads a
/// channel's state, calls <see cref="Step"/>, and performs the actions it
/// is handed back. A run that ends on the channel's own feet —
/// <see cref="Aborted"/> — hands back control if it held a duty; one that
/// finished hands back control too and reports <see cref="Result"/>.
/// </summary>
internal sealed class CalibrationRun
{
    /// <summary>
    /// Only Sweep, Start and Refine hold a written duty; Finished and Aborted are terminal, and
    /// Step returns no actions once either is reached.
    /// </summary>
    private enum Phase { HandOver, Sweep, Start, Refine, Finished, Aborted }

    /// <summary>
    /// A step under this is the fan stopping.
    /// </summary>
    internal const int StoppedBelowRpm = 200;

    /// <summary>
    /// Fraction of the next higher rung's speed a reading may exceed before ReadsTrue rejects it,
    /// with a 50 rpm minimum.
    /// </summary>
    internal const double RiseTolerance = 0.1;

    private readonly string _channelId;
    private readonly string _tachId;
    private readonly int _floor;
    private readonly FanCalibrationMachine _machine;

    private Phase _phase = Phase.HandOver;
    private DateTime? _phaseSince;
    private DateTime? _stepSince;
    private int? _duty;
    private int? _lastTurning;     // the last duty the fan turned at
    private int? _stall;           // first duty that stopped the fan
    private int? _start;           // duty of the measured start
    private int _stepsDone;        // steps under way, for the progress line
    private int? _latestRpm;
    private readonly List<(DateTime At, double Rpm)> _samples = [];
    /// <summary>
    /// Keys sort from highest duty to lowest, so enumeration walks down the sweep and Keys.Last()
    /// is the lowest duty measured.
    /// </summary>
    private readonly SortedDictionary<int, int> _table = new(Comparer<int>.Create((a, b) => b.CompareTo(a)));
    /// <summary>
    /// Rungs taken at the step cap without settling; only these may be measured again.
    /// </summary>
    private readonly HashSet<int> _capped = [];
    /// <summary>
    /// Rungs already measured again, so each capped rung is revisited at most once.
    /// </summary>
    private readonly HashSet<int> _measuredAgain = [];

    public CalibrationRun(
        string channelId, string tachId, int driverFloorPercent,
        FanPairingMachine machine)
    {
        _channelId  = channelId;
        _tachId     = tachId;
        // Clamping keeps the sweep's arithmetic in range; a floor of 0 or 150 becomes 1 or 100.
        _floor      = Math.Clamp(driverFloorPercent, 1, 100);
        _machine    = FanCalibrationMachine.Of(machine);
    }

    /// <summary>The channel this run is measuring — for bookkeeping across ticks.</summary>
    public string ChannelId => _channelId;

    public bool Finished => _phase == Phase.Finished;

    public bool Aborted => _phase == Phase.Aborted;

    public string? AbortReason { get; private set; }

    /// <summary>The finished calibration; null until <see cref="Finished"/>.</summary>
    public FanCalibration? Result { get; private set; }

    /// <summary>True while the board holds a duty of this program's own.</summary>
    public bool Holding => _phase is Phase.Sweep or Phase.Start or Phase.Refine;

    /// <summary>The duty inside the current step — null outside one.</summary>
    public int? StepDutyPercent => Holding ? _duty : null;

    public int? LatestRpm => _latestRpm;

    /// <summary>Which point of the sweep the run is at, for the progress line.</summary>
    public string? PhaseToken => _phase switch
    {
        Phase.HandOver => "settling",
        Phase.Sweep    => "sweeping",
        Phase.Start    => "starting",
        Phase.Refine   => "refining",
        _ => null,
    };

    /// <summary>Steps under way, zero-based, for the progress line.</summary>
    public int StepIndex => Math.Min(_stepsDone, StepCount - 1);

    /// <summary>
    /// The steps a run is expected to take: the sweep's rungs from 100% down
    /// to the floor, plus a few for starting and refining.
    ///
    /// Soft: a run may end in fewer steps than this, and the index is held
    /// under it.
    /// </summary>
    public int StepCount => SweepSteps + 5;

    /// <summary>
    /// Rungs from 100 down to the floor in steps of 5, plus two; a floor of 20 gives 80 / 5 + 2 =
    /// 18, so StepCount is 23.
    /// </summary>
    private int SweepSteps => (100 - _floor) / 5 + 2;

    /// <summary>The curve measured so far — handy for a status line.</summary>
    public FanCalibrationPoint[] Table =>
        _table.Select(kv => new FanCalibrationPoint(kv.Key, kv.Value)).ToArray();

    public IReadOnlyList<CalibrationAction> Step(DateTime now, FanControlChannel? channel)
    {
        // _phaseSince is set on the first call only; Hold never overwrites it, so it marks when
        // the run began.
        if (_phase is Phase.Finished or Phase.Aborted) return [];
        _phaseSince ??= now;

        //  Without a tach there is nothing to measure and no curve to build —
        //  the run ends.
        if (channel?.Rpm is not { } rpm) return Abort("tach_lost");

        // Every reading is sampled, including during hand-over; Hold clears the samples when a new
        // duty is written.
        _latestRpm = rpm;
        _samples.Add((now, rpm));

        return _phase switch
        {
            Phase.HandOver => StepHandOver(now),
            _ => StepHeld(now, channel),
        };
    }

    /// <summary>End the run on the channel's own feet. Idempotent.</summary>
    public IReadOnlyList<CalibrationAction> Abort(string reason)
    {
        if (_phase is Phase.Finished or Phase.Aborted) return [];
        //  Only a run that holds a duty has anything to hand back.
        CalibrationAction[] actions = Holding ? [new(CalibrationActionKind.HandBack, 0)] : [];
        _phase = Phase.Aborted;
        AbortReason = reason;
        return actions;
    }

    private IReadOnlyList<CalibrationAction> StepHandOver(DateTime now)
    {
        var held = now - _phaseSince!.Value;
        // Hand-over ends when the speed settles or when HandOverCap has passed since the first
        // step, whichever comes first.
        if (!Settled(now) && held < CalibrationRules.HandOverCap) return [];
        return Hold(Phase.Sweep, 100, now);
    }

    private IReadOnlyList<CalibrationAction> StepHeld(DateTime now, FanControlChannel channel)
    {
        // Both values are set by Hold, which always runs before any held phase is entered.
        var duty = _duty!.Value;
        var inStep = now - _stepSince!.Value;

        //  Past the read-back grace, a chip that dropped manual control or
        //  reads well off the written duty means the board took the channel
        //  back, and that is no retune to keep measuring through.
        if (inStep >= CalibrationRules.ReadBackGrace
            && (channel.ManualOnChip is false
                || (channel.MeasuredDutyPercent is { } got && Math.Abs(got - duty) > 3)))
        {
            // Holding is still true here, so Abort returns a HandBack.
            return Abort("board_took_back");
        }

        var settled = Settled(now);
        var measured = inStep >= CalibrationRules.StepCap;
        // A step ends when its readings settle or when StepCap is reached, whichever comes first;
        // otherwise nothing is written this tick.
        if (!settled && !measured) return [];

        // The newest sample is always inside the window, so the average has at least one value.
        var rpm = (int)Math.Round(Window(now).Average());
        // A plausible reading below 200 rpm, or any implausible reading, counts as a stop.
        var stopped = rpm < StoppedBelowRpm || !ReadsTrue(duty, rpm);
        _stepsDone++;

        //  Descend until the fan stops, then keep the last duty that turned.
        if (_phase == Phase.Sweep)
        {
            if (stopped)
            {
                //  A reading too fast for this rung, against a rung above it
                //  that was measured without settling, says that rung was
                //  taken mid-change.
                if (rpm >= StoppedBelowRpm && ClimbedPast(duty, rpm) is { } again)
                {
                    // Recorded before the rung is removed, so a second too-fast reading against it
                    // falls through to a normal stall.
                    _measuredAgain.Add(again);
                    //  Forget that rung and everything slower measured before
                    //  it, and measure them again — once (`_measuredAgain`).
                    foreach (var below in _table.Keys.Where(k => k <= again).ToList())
                    {
                        _table.Remove(below);
                        _capped.Remove(below);
                    }
                    // With the descending order, the last key is the lowest rung still kept; if
                    // all were removed, nothing has turned yet.
                    _lastTurning = _table.Count > 0 ? _table.Keys.Last() : null;
                    return Hold(Phase.Sweep, again, now);
                }

                // A fan that does not turn at 100% has no curve to measure.
                if (duty >= 100) return Abort("fan_not_turning");
                _stall = duty;
                // Example: a stall at 40 writes 45, the first Start rung.
                return Hold(Phase.Start, Math.Min(100, duty + 5), now);
            }

            _table[duty] = rpm;
            //  A rung that never settled and was taken at the step cap is
            //  marked capped; only a capped rung may be measured again.
            if (settled) _capped.Remove(duty); else _capped.Add(duty);
            _lastTurning = duty;
            if (duty <= _floor) return Finish(duty, true, null, null);
            // Clamping to the floor makes the last rung land exactly on it; with a floor of 22,
            // the rung after 25 is 22, not 20.
            return Hold(Phase.Sweep, Math.Max(_floor, duty - 5), now);
        }

        //  Climb until the fan turns, then keep the first duty that did.
        if (_phase == Phase.Start)
        {
            if (stopped)
            {
                if (duty >= 100) return Abort("fan_not_turning");
                return Hold(Phase.Start, Math.Min(100, duty + 5), now);
            }
            _start = duty;
            // Example: stall 40, last turning rung 45, start measured at 50; refining begins at
            // 44.
            var stopDuty = _lastTurning!.Value;      // the rung below the stall
            var below = stopDuty - 1;
            // When the turning rung sits just above the stall, nothing lies between them to
            // refine.
            if (below <= _stall!.Value) return Finish(stopDuty, false, _stall, _start);
            return Hold(Phase.Refine, below, now);
        }

        //  Refine walks down one duty at a time from the last turning rung
        //  until the fan stops or the stall is reached.
        if (stopped) return Finish(_lastTurning!.Value, false, duty, _start);

        // Example: stall 40, refine turns at 44 and 43 and stops at 42; the finish holds at 43
        // with stop 42.
        _table[duty] = rpm;
        _lastTurning = duty;
        var next = duty - 1;
        // Reaching the stall duty without a stop finishes at the current duty and reports the
        // sweep's stall as the stop.
        if (next <= _stall!.Value) return Finish(duty, false, _stall, _start);
        return Hold(Phase.Refine, next, now);
    }

    private IReadOnlyList<CalibrationAction> Hold(Phase phase, int duty, DateTime now)
    {
        _phase = phase;
        _phaseSince ??= now;
        _duty = duty;
        _stepSince = now;
        // Clearing the samples keeps readings from the previous duty out of this step's window.
        _samples.Clear();
        return [new(CalibrationActionKind.Write, duty)];
    }

    private IReadOnlyList<CalibrationAction> Finish(
        int hold, bool heldAtFloor, int? stop, int? start)
    {
        // Table is copied into a new array here, highest duty first.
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
            Table = Table,
        };
        _phase = Phase.Finished;
        // With the phase Finished, Holding and StepDutyPercent no longer report a duty.
        _duty = null;
        return [new(CalibrationActionKind.HandBack, 0)];
    }

    /// <summary>
    /// Whether a reading is plausible for the current rung: under the rpm
    /// cap, and no more than 10% (at least 50 rpm) above the speed measured
    /// at the nearest higher duty. With no higher rung measured, any reading
    /// under the cap stands.
    /// </summary>
    private bool ReadsTrue(int duty, int rpm)
    {
        // Readings above 30000 rpm are never accepted.
        if (rpm > 30000) return false;
        int? above = null;
        foreach (var (d, r) in _table)
        {
            if (d <= duty) break;                    // descending keys: done
            above = r;
        }
        // Example: above 1000 rpm allows up to 1100; above 300 rpm allows up to 350, because the
        // 50 rpm minimum wins.
        if (above is not { } a) return true;
        return rpm <= a + Math.Max(a * RiseTolerance, 50);
    }

    /// <summary>
    /// The nearest measured duty strictly above the current rung, when that
    /// rung was capped and has not been measured again — otherwise null.
    /// </summary>
    private int? ClimbedPast(int duty, int rpm)
    {
        // Readings above 30000 rpm never trigger a re-measure.
        if (rpm > 30000) return null;
        int? above = null;
        foreach (var (d, _) in _table)
        {
            if (d <= duty) break;                    // descending keys: done
            above = d;
        }
        // Only an unsettled rung measured once can be blamed for a too-fast reading below it.
        return above is { } a && _capped.Contains(a) && !_measuredAgain.Contains(a)
            ? a
            : null;
    }

    /// <summary>
    /// Samples no older than SettleWindow, measured back from now.
    /// </summary>
    private IEnumerable<double> Window(DateTime now) =>
        _samples.Where(s => now - s.At <= CalibrationRules.SettleWindow).Select(s => s.Rpm);

    /// <summary>
    /// True once the window is full and its spread is small against its speed —
    /// 2% with a 50 rpm floor.
    /// </summary>
    private bool Settled(DateTime now)
    {
        // During hand-over no step has begun, so the window is timed from the run's start.
        var since = _stepSince ?? _phaseSince;
        if (since is null || _samples.Count == 0) return false;
        if (now - since.Value < CalibrationRules.SettleWindow) return false;
        var window = Window(now).ToArray();
        if (window.Length < 2) return false;
        // Example: an average of 1200 rpm gives a band of 50, since 2% is 24; 3000 rpm gives 60.
        var band = Math.Max(0.02 * window.Average(), 50);
        return window.Max() - window.Min() <= band;
    }
}
