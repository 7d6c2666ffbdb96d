/*
 * Pairs each fan control output with the speed reading that answers it, driven entirely by a
 * caller that calls Step with the current time and fresh channel readings and then carries out the
 * Raise or HandBack actions returned. Step first appends every on-board reading to a per-reading
 * sample history, then runs the current phase: hand-over waits for readings to settle, baseline
 * captures each reading's level and raises the output, raised watches which readings climb or
 * drop, and falling checks that the answer dropped back before re-baselining, retrying or
 * concluding. Conclude records one outcome per output, resets the per-output state and moves on;
 * after the last output, shared readings and fanless outputs are reworked across all outcomes.
 */
using Lanverel.SensorService.Fans.Control;

namespace Lanverel.SensorService.Fans.Pairing;

/// <summary>
/// Pairs fan outputs with speed readings one output at a time: a baseline read, a raise, a
/// hand-back, and a decision taken only from the readings actually seen.
///
/// Nothing in here waits or reads a clock of its own. The caller owns time: it calls
/// <see cref="Step"/> with the moment now and the readings it has just taken, and acts on what
/// comes back.
/// </summary>
internal sealed class PairingRun
{
    /// <summary>
    /// Test order: _index points into this list, and CurrentOutput reads from it.
    /// </summary>
    private readonly IReadOnlyList<string> _outputs;
    /// <summary>
    /// Outputs skipped unless a non-deferred output on the same chip has already been paired.
    /// </summary>
    private readonly IReadOnlySet<string> _deferred;
    /// <summary>
    /// Earlier matches keyed by output; only CouldNotShow reads them, to explain a raise that
    /// showed nothing.
    /// </summary>
    private readonly IReadOnlyDictionary<string, EarlierMatch> _matched;
    private readonly List<PairingOutcome> _outcomes = new();

    // Every output the run raised.
    private readonly HashSet<string> _raised = new(StringComparer.Ordinal);

    // One entry per pass over the current output.
    private readonly List<Attempt> _attempts = new();
    /// <summary>
    /// Readings that ever read above zero during the whole run; never cleared, and read by
    /// NoFanFound after the last output.
    /// </summary>
    private readonly HashSet<string> _turned = new(StringComparer.Ordinal);
    /// <summary>
    /// Sample history per on-board reading; Enter trims it at each phase change, so it mostly
    /// covers the current phase.
    /// </summary>
    private readonly Dictionary<string, List<(DateTime At, double Rpm)>> _samples = new(StringComparer.Ordinal);
    /// <summary>
    /// First moment each reading answered during the current raise; cleared before each raise, so a
    /// later dip does not undo it within a pass.
    /// </summary>
    private readonly Dictionary<string, DateTime> _started = new(StringComparer.Ordinal);
    /// <summary>
    /// First moment each reading dropped more than max(noise, 50) rpm below its level during the
    /// current raise.
    /// </summary>
    private readonly Dictionary<string, DateTime> _fellAt = new(StringComparer.Ordinal);
    /// <summary>
    /// Readings seen moving on their own; never cleared, so they stay marked for every later output
    /// in the run.
    /// </summary>
    private readonly HashSet<string> _restless = new(StringComparer.Ordinal);

    /// <summary>
    /// Starts as HandOver, the enum's first member, so a fresh run first waits for readings to
    /// settle.
    /// </summary>
    private Phase _phase;
    /// <summary>
    /// Null until the first Step, which stamps it with that step's time; Enter restamps it on every
    /// phase change.
    /// </summary>
    private DateTime? _phaseSince;
    private int _index;
    /// <summary>
    /// Full restarts of the current output; each cause allows one, and Conclude and the slow retry
    /// reset it.
    /// </summary>
    private int _retries;
    /// <summary>
    /// Set once per output by ConcludeOrRetrySlow; makes later baselines give the raise
    /// StartWithinSlow instead of the ordinary wait.
    /// </summary>
    private bool _slowRetry;
    /// <summary>
    /// Set by Decide when the dominant answer began after the attempt's StartWithin; read straight
    /// after by ConcludeOrRetrySlow.
    /// </summary>
    private bool _decidedLate;
    /// <summary>
    /// Sticky once set during a raise; the falling phase then concludes BoardTookBack.
    /// </summary>
    private bool _tookBack;
    private int? _baselineDuty;
    private Attempt? _attempt;
    private Said? _lowered;
    private (string TachId, int From, int To)? _fall;
    /// <summary>
    /// Counts falls that recovered; the second recovered fall concludes AlreadyNearFull.
    /// </summary>
    private int _fallConfirmed;
    private double? _fallMin;
    /// <summary>
    /// When the fallen reading first climbed clearly above its trough.
    /// </summary>
    private DateTime? _recoveryBeganAt;

    public PairingRun(
        IReadOnlyList<string> outputs,
        IReadOnlyDictionary<string, EarlierMatch>? matched = null,
        IReadOnlySet<string>? deferred = null)
    {
        _outputs = outputs;
        _deferred = deferred ?? new HashSet<string>(StringComparer.Ordinal);
        _matched = matched ?? new Dictionary<string, EarlierMatch>(StringComparer.Ordinal);
        // No outcome exists yet, so every deferred output at the head of the list is skipped; an
        // empty list or an all-deferred list leaves the run finished at once.
        PassOverDeferred();
        if (_index >= outputs.Count) _phase = Phase.Finished;
    }

    /// <summary>
    /// Skips deferred outputs, unless another output on the same chip has already been paired.
    /// </summary>
    private void PassOverDeferred()
    {
        // Stops at the first output that is not deferred or has a paired non-deferred neighbour on
        // its chip, leaving _index equal to the count when none remain.
        while (_index < _outputs.Count
               && _deferred.Contains(_outputs[_index])
               && !PairedBeside(_outputs[_index]))
            _index++;
    }

    private bool PairedBeside(string output)
    {
        var chip = ChipOf(output);
        // Only pairs of non-deferred outputs count, so pairing one deferred output does not unlock
        // another.
        return _outcomes.Any(o => o.Kind == PairingOutcomeKind.Paired
                                  && o.OutputId != output
                                  && !_deferred.Contains(o.OutputId)
                                  && ChipOf(o.OutputId) == chip);
    }

    private static string ChipOf(string channelId)
    {
        // The chip is everything before the last slash: "a/b/c" gives "a/b"; an id with no slash,
        // or whose only slash is first, is its own chip.
        var slash = channelId.LastIndexOf('/');
        return slash <= 0 ? channelId : channelId[..slash];
    }

    public bool Finished => _phase == Phase.Finished;
    public bool Aborted => _phase == Phase.Aborted;
    public string? AbortReason { get; private set; }

    /// <summary>The output being tested, for the narration. Null once the run has ended.</summary>
    public string? CurrentOutput => _phase is Phase.Finished or Phase.Aborted ? null : _outputs[_index];

    /// <summary>Whether the current output is being held raised.</summary>
    public bool Holding => _phase == Phase.Raised;

    /// <summary>The index of the output being tested, or of where the run stopped.</summary>
    public int OutputIndex => _index;
    public int OutputCount => _outputs.Count;

    /// <summary>The outcomes decided so far.</summary>
    public IReadOnlyList<PairingOutcome> Outcomes => _outcomes;

    // ------------------------------------------------------------------ step

    public IReadOnlyList<PairingAction> Step(DateTime now, IReadOnlyList<FanControlChannel> channels)
    {
        if (_phase is Phase.Finished or Phase.Aborted) return Array.Empty<PairingAction>();
        // The first step of the run stamps the phase start here.
        var since = _phaseSince ??= now;

        var output = _outputs[_index];
        // May be null when the output is absent from this read; the phases then skip duty and
        // read-back checks.
        var outputChannel = channels.FirstOrDefault(c => c.ChannelId == output);

        foreach (var channel in channels)
        {
            // Only on-board channels with a reading are sampled, so other channels never hold back
            // settling or baselines.
            if (!channel.OnBoard || channel.Rpm is not { } rpm) continue;
            if (!_samples.TryGetValue(channel.ChannelId, out var list))
                _samples[channel.ChannelId] = list = new();
            list.Add((now, rpm));
            if (rpm > 0) _turned.Add(channel.ChannelId);
        }

        // Samples are added before dispatch, so every phase sees this step's reading as Latest.
        return _phase switch
        {
            Phase.HandOver => StepHandOver(now),
            Phase.Baseline => StepBaseline(now, output, outputChannel),
            Phase.Raised => StepRaised(now, output, outputChannel),
            Phase.Falling => StepFalling(now, output),
            _ => Array.Empty<PairingAction>()
        };
    }

    /// <summary>
    /// During the falling phase the output has already been handed back, so only a held raise
    /// yields an action here.
    /// </summary>
    public IReadOnlyList<PairingAction> Abort(string reason)
    {
        // A second ending on a run that is already over is not another one.
        if (_phase is Phase.Finished or Phase.Aborted) return Array.Empty<PairingAction>();

        // An output held raised is handed back.
        var handedBack = Holding
            ? new[] { new PairingAction(PairingActionKind.HandBack, _outputs[_index]) }
            : Array.Empty<PairingAction>();
        _phase = Phase.Aborted;
        AbortReason = reason;
        return handedBack;
    }

    // ------------------------------------------------------------- hand-over

    private IReadOnlyList<PairingAction> StepHandOver(DateTime now)
    {
        // Waits for every reading to settle, or at most FallCap, before the baseline.
        var settled = _samples.Count > 0 && _samples.Keys.All(id => Settled(id, 0, now));
        // With no samples at all, settled stays false and hand-over waits the full FallCap; noise
        // 0 leaves Settled its 2% or 50 rpm band.
        if (!settled && now - _phaseSince!.Value < PairingRules.FallCap) return Array.Empty<PairingAction>();
        // Entering Baseline keeps the last Baseline span of samples, so a baseline can be judged
        // on the very next step.
        Enter(Phase.Baseline, now);
        return Array.Empty<PairingAction>();
    }

    // ------------------------------------------------------------ baseline ---

    private IReadOnlyList<PairingAction> StepBaseline(DateTime now, string output, FanControlChannel? outputChannel)
    {
        // Ready needs every reading's history to span Baseline and stay flat within that window.
        bool Ready() => _samples.Count > 0 && _samples.Values.All(l =>
            now - l[0].At >= PairingRules.Baseline && Flat(Window(l, now)));
        // Otherwise the baseline proceeds anyway once Baseline has passed since the phase began.
        if (!Ready() && now - _phaseSince!.Value < PairingRules.Baseline) return Array.Empty<PairingAction>();

        // The speeds as they read at that moment.
        var before = _samples.Where(kv => Window(kv.Value, now).Any())
            .ToDictionary(kv => kv.Key, kv => LevelOf(Window(kv.Value, now)), StringComparer.Ordinal);
        // The duty the output was at before the first pass, for the narration.
        if (_attempts.Count == 0) _baselineDuty = outputChannel?.MeasuredDutyPercent;
        // A duty of 70% or more concludes without raising.
        if (outputChannel?.MeasuredDutyPercent is { } onDuty && onDuty >= PairingRules.NearFullDutyPercent)
        {
            // Already running near full, so a raise would show nothing.
            return Conclude(now, PairingOutcome.Of(output, PairingOutcomeKind.AlreadyNearFull, null, null, null,
                new Said("fanSetup.service.pairing.nearFull", $"its duty already read {onDuty}%")
                    .With("duty", onDuty)));
        }

        // StartWithin is fixed per attempt, so Decide later judges lateness against the wait this
        // pass actually used.
        _attempt = new()
        {
            Before = before,
            StartWithin = _slowRetry
                ? PairingRules.StartWithinSlow
                : PairingRules.StartWithinFor(outputChannel)
        };
        // Both maps describe one raise only, so they are emptied before it begins.
        _started.Clear();
        _fellAt.Clear();
        _raised.Add(output);
        Enter(Phase.Raised, now);
        // The caller performs the raise; the next Step sees its effect.
        return new[] { new PairingAction(PairingActionKind.Raise, output) };
    }

    // ------------------------------------------------------------- raised ---

    private IReadOnlyList<PairingAction> StepRaised(DateTime now, string output, FanControlChannel? outputChannel)
    {
        var attempt = _attempt!;
        // Time since the Raise was returned.
        var held = now - _phaseSince!.Value;

        // Whether the board put its own value back: read after the grace, off the manual bit
        // or off a duty that fell below what was asked for.
        if (held >= PairingRules.ReadBackGrace && outputChannel is { } readBack
            && (readBack.ManualOnChip is false
                || (readBack.MeasuredDutyPercent is { } dutyNow && dutyNow < 77)))
        {
            // A manual bit reading false or a duty below 77% after the grace both count as taken
            // back.
            _tookBack = true;
        }

        foreach (var (id, before) in attempt.Before)
        {
            if (Latest(id) is not { } rpm) continue;
            // Example: level mean 800, max 820, floor max(100, 80) = 100; a reading of 1500 is 680
            // above the max, so it answers.
            if (!_started.ContainsKey(id) && Answers(before, rpm)) _started[id] = now;
            // Example: mean 1200, noise 20 gives a threshold of 50; a reading of 1140 is 60 below,
            // so it has fallen.
            if (!_fellAt.ContainsKey(id) && before.Mean - rpm > Math.Max(before.Noise, 50))
                _fellAt[id] = now;
        }

        // A fan that falls when raised means the board already ran it faster. Where another
        // reading has started to rise as well, the falling one is only marked restless.
        var lowered = Lowered(attempt);
        // The falling reading is only marked and the hold carries on.
        if (lowered is { } faller && _started.Count > 0)
            _restless.Add(faller.TachId);
        else if (lowered is { } low)
        {
            // With nothing rising, the largest fall is kept and the output handed back to see
            // whether it recovers.
            _fall = low;
            _lowered = new Said("fanSetup.service.pairing.lowered",
                    $"a speed reading fell from {low.From} to {low.To} rpm when it was raised to 80%, "
                    + "and came back when it was handed back, so the board already ran it faster")
                .With("from", low.From).With("to", low.To).With("raise", PairingRules.RaiseDutyPercent);
            // With _lowered set, the falling phase takes its fall branch rather than judging
            // answers.
            Enter(Phase.Falling, now);
            return new[] { new PairingAction(PairingActionKind.HandBack, output) };
        }

        // The started reading with the largest gain over its baseline mean; null when nothing has
        // started.
        var leader = _started.Keys.OrderByDescending(id => Latest(id).GetValueOrDefault() - attempt.Before[id].Mean).FirstOrDefault();
        // Ends on a read-back, the hold cap, no answer after StartWithin plus SettleWindow, or a
        // leader settled after at least MinHold.
        var end = _tookBack
                  || held >= PairingRules.HoldCap
                  || (leader is null && held >= attempt.StartWithin + PairingRules.SettleWindow)
                  || (leader is not null && held >= PairingRules.MinHold && Settled(leader, attempt.Before[leader].Noise, now));
        if (!end) return Array.Empty<PairingAction>();

        // True only when no reading rose or fell during this raise.
        attempt.NothingMoved = _started.Count == 0 && _fellAt.Count == 0;
        // A reading that started but has since dropped back under the answer threshold is not
        // recorded; each kept answer stores its gain over the mean and the delay from raise to
        // first answer.
        foreach (var (id, started) in _started)
        {
            if (Latest(id) is { } answered)
            {
                if (Answers(attempt.Before[id], answered))
                    attempt.Answers[id] = (answered - attempt.Before[id].Mean, started - _phaseSince!.Value);
            }
        }

        Enter(Phase.Falling, now);
        return new[] { new PairingAction(PairingActionKind.HandBack, output) };
    }

    // ------------------------------------------------------------- fallen ---

    private IReadOnlyList<PairingAction> StepFalling(DateTime now, string output)
    {
        var attempt = _attempt!;
        var fallen = now - _phaseSince!.Value;
        var lowered = _lowered;

        // This branch runs only after a fall with nothing rising ended the raise.
        if (lowered is not null && _fall is { } fall)
        {
            // Tracks the trough of the fallen reading and when it began to climb back.
            if (Latest(fall.TachId) is { } fallenRpm)
            {
                _fallMin = Math.Min(_fallMin ?? fallenRpm, fallenRpm);
                // Example: trough 900, noise 20 gives 50, so a reading above 950 marks the start
                // of recovery.
                var repeat = Math.Max(attempt.Before[fall.TachId].Noise, 50);
                if (_recoveryBeganAt is null && fallenRpm > _fallMin + repeat)
                    _recoveryBeganAt = now;
            }
            // Waits until every reading is settled, or FallCap passes. Recovery then needs the
            // climb to start within RecoverWithin and reach halfway back: from 1500 to 900 needs
            // 1200 or more.
            if (!_samples.Keys.All(id =>
                    Settled(id, attempt.Before.TryGetValue(id, out var b) ? b.Noise : 0, now)) && fallen < PairingRules.FallCap) return Array.Empty<PairingAction>();
            // Recovered: climbed back within RecoverWithin and at least half way to where it was.
            var recovered = _recoveryBeganAt is { } recovering
                            && recovering - _phaseSince!.Value <= PairingRules.RecoverWithin
                            && Latest(fall.TachId) is { } cameBackTo
                            && cameBackTo - fall.To >= 0.5 * (fall.From - fall.To);
            var restless = _restless.Contains(fall.TachId);
            // Fall state is cleared before choosing, so every path below starts the next baseline
            // clean.
            _lowered = null;
            _fall = null;
            _fallMin = null;
            _recoveryBeganAt = null;
            _attempt = null;
            _tookBack = false;
            // A recovered fall seen twice stands.
            if (recovered && _fallConfirmed > 0)
                return Conclude(now, PairingOutcome.Of(output, PairingOutcomeKind.AlreadyNearFull, null, null, null, lowered));
            // The first recovered fall earns a fresh baseline and raise to confirm it.
            if (recovered)
            {
                _fallConfirmed++;
                Enter(Phase.Baseline, now);
                return Array.Empty<PairingAction>();
            }
            // A fall on a reading already restless counts as an ordinary pass, kept with whatever
            // answers it has.
            if (restless)
            {
                _attempts.Add(attempt);
                if (_attempts.Count < 2) { Enter(Phase.Baseline, now); return Array.Empty<PairingAction>(); }
                return ConcludeOrRetrySlow(now, output);
            }
            // Marking the reading restless makes a repeat fall on it count as a pass after the one
            // restart.
            _restless.Add(fall.TachId);
            if (_retries < 1)
            {
                _retries++;
                _attempts.Clear();
                Enter(Phase.Baseline, now);
                return Array.Empty<PairingAction>();
            }
            return Conclude(now, Unclear(output,
                new Said("fanSetup.service.pairing.curveMoved",
                    "a fan slowed while it was tested and stayed slower after the hand-back, " + "so the board's own curve moved it")));
        }

        // The strongest answer, by gain, is the one that must drop back for the hand-back to be
        // settled.
        var leader = attempt.Answers.Count == 0
            ? null
            : attempt.Answers.MaxBy(kv => kv.Value.Gained).Key;
        // Settled once the strongest answer has fallen back and every other answer has either
        // stayed up or settled.
        var settled = leader is null
            ? fallen >= PairingRules.SettleWindow
            : FellBack(leader)
              && attempt.Answers.Keys.All(id => !FellBack(id) || Settled(id, attempt.Before[id].Noise, now));
        // After settling, answers that stayed up are dropped and the strongest staying up is
        // flagged; answers under half the rise their reading gave for an output paired earlier are
        // dropped too.
        if (!settled && fallen < PairingRules.FallCap) return Array.Empty<PairingAction>();

        // An answer that did not fall back after the hand-back was not this output's.
        foreach (var id in attempt.Answers.Keys.ToArray())
            if (!FellBack(id)) { attempt.Answers.Remove(id); _restless.Add(id); if (id == leader) attempt.StrongestStayedUp = true; }
        // An answer well short of what its reading gave when it was paired to another output is
        // not this output's either.
        foreach (var id in attempt.Answers.Keys.ToArray())
            if (PairedRise(id) is { } said && attempt.Answers[id].Gained * 2 < said)
                attempt.Answers.Remove(id);
        // This pass now counts toward the two Decide needs.
        _attempts.Add(attempt);
        _attempt = null;

        // A read-back overrides whatever the readings showed.
        if (_tookBack)
        {
            return Conclude(now, PairingOutcome.Of(output,
                PairingOutcomeKind.BoardTookBack,
                null, null, null,
                new Said("fanSetup.service.pairing.boardTookBack",
                    "the board put its own value back while it was raised")));
        }
        // The strongest reading staying up gets one restart, then the output is unclear.
        if (attempt.StrongestStayedUp)
        {
            if (_retries < 1)
            {
                _retries++;
                _attempts.Clear();
                Enter(Phase.Baseline, now);
                return Array.Empty<PairingAction>();
            }
            return Conclude(now, Unclear(output,
                new Said("fanSetup.service.pairing.noFallBack", "the speed did not fall back after the hand-back")));
        }
        // A first, unretried pass in which nothing moved and every reading stays within its margin
        // is decided at once instead of raised again.
        if (_attempts.Count == 1 && _retries == 0 && attempt.NothingMoved
            && attempt.Before.All(kv =>
                Math.Abs((Latest(kv.Key) ?? kv.Value.Mean) - kv.Value.Mean) <= kv.Value.Margin))
        {
            return ConcludeOrRetrySlow(now, output);
        }
        // Two passes are needed before deciding.
        if (_attempts.Count < 2) { Enter(Phase.Baseline, now); return Array.Empty<PairingAction>(); }
        // When exactly one of the passes answered, the output is restarted once with no passes
        // kept.
        if (_attempts.Count(a => a.Answers.Count > 0) == 1 && _retries < 1)
        {
            _retries++;
            _attempts.Clear();
            Enter(Phase.Baseline, now);
            return Array.Empty<PairingAction>();
        }
        return ConcludeOrRetrySlow(now, output);

        // Fell back means at or below mean plus half the gain: mean 800, gain 700 needs 1150 or
        // less.
        bool FellBack(string id) =>
            Latest(id) is { } rpm && rpm <= attempt.Before[id].Mean + attempt.Answers[id].Gained * 0.5;
    }

    /// <summary>
    /// Decides the output, unless the answer came late and every pass so far used the ordinary
    /// wait: then the output is tested again from the start with the longer wait.
    /// </summary>
    private IReadOnlyList<PairingAction> ConcludeOrRetrySlow(DateTime now, string output)
    {
        // Decide runs first because it sets _decidedLate, which the check below reads.
        var outcome = Decide(output);
        // The slow retry happens at most once per output and only when no pass yet used the longer
        // wait; it drops all passes and restarts.
        if (_decidedLate && !_slowRetry && _attempts.All(a => a.StartWithin < PairingRules.StartWithinSlow))
        {
            _slowRetry = true;
            _retries = 0;
            _attempts.Clear();
            Enter(Phase.Baseline, now);
            return Array.Empty<PairingAction>();
        }
        return Conclude(now, outcome);
    }

    // ------------------------------------------------------------- decide ---

    private PairingOutcome Decide(string output)
    {
        // Cleared so only this decision can set it.
        _decidedLate = false;
        // Nothing showed at all.
        if (_attempts.All(a => a.Answers.Count == 0))
        {
            // A match known from earlier can explain why no rise showed.
            if (CouldNotShow(output) is { } close)
                return Unclear(output, new Said("fanSetup.service.pairing.couldNotShow",
                    $"its fan already ran at about {close.Before} rpm, too close to the {close.Raised} rpm "
                    + "the raise gave it when it was matched for a rise to show").With("rpm", close.Before)
                                         .With("raised", close.Raised));
            return PairingOutcome.Of(output, PairingOutcomeKind.NoFanFound, null, null, null,
                _baselineDuty is { } d
                    ? new Said("fanSetup.service.pairing.noneMovedFrom", $"no speed reading moved from {d}% to 80%")
                        .With("from", d).With("to", PairingRules.RaiseDutyPercent)
                    : new Said("fanSetup.service.pairing.noneMoved", "no speed reading moved"));
        }
        // Each pass needs a dominant reading at least twice the runner-up, answering in time, and
        // the same across passes: gains 600 and 250 pass, 600 and 320 do not.
        string? tach = null;
        foreach (var attempt in _attempts)
        {
            if (attempt.Answers.Count == 0) return Unclear(output, new Said("fanSetup.service.pairing.oneRaiseNoAnswer", "one raise had no answer"));
            var dominant = attempt.Answers.MaxBy(kv => kv.Value.Gained);
            var runnerUp = attempt.Answers.Where(kv => kv.Key != dominant.Key)
                .Select(kv => kv.Value.Gained).DefaultIfEmpty(0).Max();
            if (dominant.Value.Gained < 2 * runnerUp)
                return Unclear(output, new Said("fanSetup.service.pairing.twoMoved", "two speed readings moved together"));
            // Lateness ends the decision here, so ConcludeOrRetrySlow can try again with the
            // longer wait.
            if (dominant.Value.After > attempt.StartWithin)
            {
                _decidedLate = true;
                var seconds = Tenths(dominant.Value.After);
                var limit = (int)attempt.StartWithin.TotalSeconds;
                return Unclear(output, new Said("fanSetup.service.pairing.lateBy",
                        $"the speed started rising {seconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} s after the raise, "
                        + $"later than the {limit} s a fan is given")
                    .With("seconds", seconds).With("limit", limit));
            }
            if (tach is not null && tach != dominant.Key)
                return Unclear(output, new Said("fanSetup.service.pairing.differentReadings", "the two raises answered on different readings"));
            tach = dominant.Key;
        }

        // Baseline and raised speeds are averaged over the passes; the delay reported is the
        // slowest pass.
        var before = _attempts.Average(a => a.Before[tach!].Mean);
        var raised = _attempts.Average(a => a.Before[tach!].Mean + a.Answers[tach!].Gained);
        var after = _attempts.Max(a => a.Answers[tach!].After);
        // The longer-wait note shows only when a slow retry ran and some answer came later than
        // the ordinary StartWithin.
        var slow = _slowRetry && after > PairingRules.StartWithin
            ? new Said("fanSetup.service.pairing.answeredLate",
                "answered both raises, each within " + Tenths(after).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                + " s, so it was tested with the longer wait").With("seconds", Tenths(after))
            : new Said("fanSetup.service.pairing.answered", "answered both raises");

        // Speeds are rounded to whole rpm for the outcome.
        return PairingOutcome.Of(output, PairingOutcomeKind.Paired, tach, (int)Math.Round(before), (int)Math.Round(raised), slow);
    }

    /// <summary>
    /// A span in seconds, rounded up to the tenth.
    /// </summary>
    internal static double Tenths(TimeSpan span) => Math.Ceiling(Math.Round(span.TotalSeconds * 10.0, 6)) / 10.0;

    /// <summary>
    /// Where several outputs were paired with one reading, only the one whose rise is at least
    /// twice the next keeps it; the others are unclear.
    /// </summary>
    private void OneOutputPerTach()
    {
        // Runs once, after the last output, over paired outcomes grouped by reading.
        foreach (var group in _outcomes.Where(o => o.Kind == PairingOutcomeKind.Paired)
                     .GroupBy(o => o.TachId).ToArray())
        {
            if (group.Count() < 2) continue;
            var ordered = group.OrderByDescending(o => o.RaisedRpm - o.BaselineRpm).ToArray();
            // Rises of 900 and 400 keep the first; 900 and 500 make both unclear. A missing speed
            // makes the comparison false, so none is kept.
            var keep = (double?)(ordered[0].RaisedRpm - ordered[0].BaselineRpm)
                       >= 2.0 * (ordered[1].RaisedRpm - ordered[1].BaselineRpm)
                ? ordered[0] : null;
            // Every outcome in the group except the kept one is replaced in place.
            foreach (var o in ordered.Where(o => o != keep))
                _outcomes[_outcomes.IndexOf(o)] = Unclear(o.OutputId,
                    new Said("fanSetup.service.pairing.answersAnother", "its speed reading answers another output too"));
        }
    }

    /// <summary>
    /// Unclear outcomes carry no reading or speeds, only the reason.
    /// </summary>
    private static PairingOutcome Unclear(string output, Said why) =>
        PairingOutcome.Of(output, PairingOutcomeKind.Unclear, null, null, null, why);

    /// <summary>
    /// Once every fan that turned is paired to some output, an output that was already near full
    /// or taken back by the board, and whose own input never read a fan, has no fan.
    /// </summary>
    private void NoFanFound()
    {
        // Runs after OneOutputPerTach, so pairs made unclear there no longer count as paired here.
        var paired = _outcomes.Where(o => o.Kind == PairingOutcomeKind.Paired && o.TachId is not null)
            .Select(o => o.TachId!).ToHashSet(StringComparer.Ordinal);
        // A single turned reading left unpaired leaves every outcome as it was.
        if (_turned.Any(t => !paired.Contains(t))) return;
        for (var i = 0; i < _outcomes.Count; i++)
        {
            var o = _outcomes[i];
            // The output id is tested against readings that turned, so this relies on an output's
            // own input sharing its id.
            if ((o.Kind == PairingOutcomeKind.AlreadyNearFull || o.Kind == PairingOutcomeKind.BoardTookBack)
                && !_turned.Contains(o.OutputId))
                _outcomes[i] = PairingOutcome.Of(o.OutputId, PairingOutcomeKind.NoFanFound, null, null, null,
                    new Said("fanSetup.service.pairing.noFanFound",
                        "its own speed input read no fan, and every fan that turned is matched to another output"));
        }
    }

    /// <summary>
    /// For an output matched earlier: whether its fan already ran so close to the speed the raise
    /// gave it that no rise could show. Returns the speed it ran at and the raised speed.
    /// </summary>
    private (int Before, int Raised)? CouldNotShow(string output)
    {
        // Every pass must hold a level for the matched reading, not at rest, which the earlier
        // raised speed would not count as answering.
        if (!_matched.TryGetValue(output, out var match) || _attempts.Count == 0) return null;
        foreach (var attempt in _attempts)
        {
            if (!attempt.Before.TryGetValue(match.TachId, out var level) || level.AtRest || Answers(level, match.RaisedRpm))
                return null;
        }
        // Returns the averaged baseline of that reading with the speed it reached when matched.
        return ((int)Math.Round(_attempts.Average(a => a.Before[match.TachId].Mean)), match.RaisedRpm);
    }

    // The rise a reading gave for the output it is already paired with, if any.
    private int? PairedRise(string tach)
    {
        // The first paired outcome for that reading gives the rise.
        var paired = _outcomes.FirstOrDefault(o => o.Kind == PairingOutcomeKind.Paired && o.TachId == tach);
        return paired is null ? null : paired.RaisedRpm - paired.BaselineRpm;
    }

    /// <summary>
    /// _turned, _restless and the sample history carry on to the next output; everything else per
    /// output is reset.
    /// </summary>
    private IReadOnlyList<PairingAction> Conclude(DateTime now, PairingOutcome outcome)
    {
        _outcomes.Add(outcome);
        _attempts.Clear();
        _attempt = null;
        _retries = 0;
        _tookBack = false;
        _lowered = null;
        _fall = null;
        _fallMin = null;
        _recoveryBeganAt = null;
        _fallConfirmed = 0;
        _slowRetry = false;
        _baselineDuty = null;
        _index++;
        PassOverDeferred();
        // Finishing clears samples, then reworks outcomes for shared readings before fanless
        // outputs.
        if (_index >= _outputs.Count)
        {
            _phase = Phase.Finished;
            _samples.Clear();
            OneOutputPerTach();
            NoFanFound();
            return Array.Empty<PairingAction>();
        }
        Enter(Phase.Baseline, now);
        return Array.Empty<PairingAction>();
    }

    /// <summary>
    /// Also trims history: Baseline keeps the last Baseline span, other phases keep samples from
    /// now on, and each list keeps at least its last sample.
    /// </summary>
    private void Enter(Phase phase, DateTime now)
    {
        _phase = phase;
        _phaseSince = now;
        foreach (var list in _samples.Values)
        {
            // Example: entering Baseline at 10:00:30 with a Baseline span of 10 s keeps samples
            // from 10:00:20.
            var keepFrom = phase == Phase.Baseline ? now - PairingRules.Baseline : now;
            var first = list.FindIndex(s => s.At >= keepFrom);
            if (first < 0) first = list.Count - 1;
            if (first > 0) list.RemoveRange(0, first);
        }
    }

    /// <summary>
    /// Null for a reading that has never been sampled.
    /// </summary>
    private double? Latest(string id) => _samples.TryGetValue(id, out var l) && l.Count > 0 ? l[^1].Rpm : null;

    /// <summary>
    /// Samples no older than Baseline before now.
    /// </summary>
    private static IEnumerable<double> Window(List<(DateTime At, double Rpm)> samples, DateTime now) =>
        samples.Where(s => now - s.At <= PairingRules.Baseline).Select(s => s.Rpm);

    // ---------------------------------------------------------------------
    // reduce samples to one level, response before and after a raise

    // The band a speed can wander by and still be called the same: three times how far it
    // wandered, but never tighter than the floor.
    private static Level LevelOf(IEnumerable<double> samples)
    {
        // Example: 1000, 1010 and 990 give mean 1000, wander 20 and margin max(60, 100) = 100.
        var list = samples.ToList();
        var mean = list.Average();
        var max = list.Max();
        var wander = max - list.Min();
        var margin = Math.Max(3 * wander, Floor(mean));
        return new Level(mean, wander, max, margin);
    }

    /// <summary>
    /// 100 rpm or a tenth of the mean, whichever is larger: 2000 rpm gives 200.
    /// </summary>
    private static double Floor(double mean) => Math.Max(100, 0.1 * mean);

    private static bool Flat(IEnumerable<double> rpms)
    {
        var list = rpms.ToList();
        // Flat needs two samples; the band is half of max(2% of the mean, 50), so a mean of 1000
        // allows a 25 rpm spread.
        if (list.Count < 2) return false;
        var band = Math.Max(0.02 * list.Average(), 50) / 2;
        return list.Max() - list.Min() <= band;
    }

    /// <summary>
    /// Whether a speed rose far enough above its level to count as an answer; from rest it must
    /// also reach 400 rpm.
    /// </summary>
    private static bool Answers(Level level, double rpm) =>
        rpm - level.Max > Floor(level.Mean) && (!level.AtRest || rpm >= 400);

    /// <summary>
    /// Picks the reading that fell most below its level during the raise, skipping readings already
    /// paired.
    /// </summary>
    private (string TachId, int From, int To)? Lowered(Attempt attempt)
    {
        (string TachId, int From, int To)? fell = null;
        var fallen = 0.0;
        foreach (var (id, before) in attempt.Before)
        {
            if (Latest(id) is not { } rpm) continue;
            if (!_fellAt.TryGetValue(id, out var since)) continue;
            if (PairedRise(id) is not null) continue;
            // A fall that began after StartWithin is not taken as an answer to the raise, only
            // marked restless.
            if (since - _phaseSince!.Value > attempt.StartWithin) { _restless.Add(id); continue; }
            var delta = before.Mean - rpm;
            // The drop must exceed the level's margin and beat the largest drop found so far.
            if (delta <= before.Margin || delta <= fallen) continue;
            fallen = delta;
            fell = (id, (int)Math.Round(before.Mean), (int)Math.Round(rpm));
        }
        return fell;
    }

    /// <summary>
    /// Settled needs history spanning SettleWindow and at least two recent samples within the band.
    /// </summary>
    private bool Settled(string id, double noise, DateTime now)
    {
        if (!_samples.TryGetValue(id, out var list) || list.Count == 0) return false;
        if (now - list[0].At < PairingRules.SettleWindow) return false;
        var recent = list.Where(s => now - s.At <= PairingRules.SettleWindow).Select(s => s.Rpm).ToArray();
        if (recent.Length < 2) return false;
        // The band is the largest of 2% of the mean, 50 rpm and the given noise: mean 1000 with
        // noise 30 gives 50.
        var band = Math.Max(Math.Max(0.02 * recent.Average(), 50), noise);
        return recent.Length >= 2 && recent.Max() - recent.Min() <= band;
    }

    private enum Phase { HandOver, Baseline, Raised, Falling, Finished, Aborted }

    private sealed record Level(double Mean, double Noise, double Max, double Margin)
    {
        /// <summary>
        /// Below 400 rpm counts as at rest, so an answer from rest must also reach 400.
        /// </summary>
        public bool AtRest => Mean < 400;
    }

    /// <summary>
    /// One pass over the current output: the levels it started from, the wait it allowed and the
    /// answers seen.
    /// </summary>
    private sealed class Attempt
    {
        public required IReadOnlyDictionary<string, Level> Before { get; init; }
        public required TimeSpan StartWithin { get; init; }
        /// <summary>
        /// Gain over the baseline mean and delay from the raise, per reading that answered.
        /// </summary>
        public Dictionary<string, (double Gained, TimeSpan After)> Answers { get; } = new(StringComparer.Ordinal);
        public bool StrongestStayedUp { get; set; }
        public bool NothingMoved { get; set; }
    }
}
