using System;
using System.Collections.Generic;
using System.Linq;
using Lanverel.SensorService.Fans.Control;

namespace Lanverel.SensorService.Fans.Pairing;

/// <summary>
/// Finds out which fan on the board answers each output.
///
/// Nothing on the board says which header drives which speed reading, so nothing else can tell.
/// This run raises one output at a time, watches every reading for a rise that lasts, and hands the header
/// back before it moves on. The pair is what the ordinary run asks about: raising that header speeds that reading.
///
/// An output is paired only when the same reading rose clearly more than any other on both of its raises.
/// Nothing is sent from here: each step returns what the caller should send.
/// </summary>
internal sealed class PairingRun
{
    private readonly IReadOnlyList<string> _outputs;
    private readonly List<PairingOutcome> _outcomes = new();
    private readonly HashSet<string> _raised = new(StringComparer.Ordinal);
    private readonly List<Attempt> _attempts = new();
    private readonly Dictionary<string, List<(DateTime T, double Rpm)>> _samples = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTime> _started = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTime> _fellAt = new(StringComparer.Ordinal);
    /// <summary>Readings seen moving on their own while an output was being tested.</summary>
    private readonly HashSet<string> _restless = new(StringComparer.Ordinal);
    /// <summary>The raise being watched now.</summary>
    private PairingRun.Attempt _attempt;
    /// <summary>
    /// Why the board could not be asked, set while a reading that fell under a raise is being watched
    /// after the hand-back.
    /// </summary>
    private string _lowered;
    /// <summary>
    /// The reading that fell when the output was raised, set when <see cref="_lowered"/> is, with its level
    /// before and after.
    /// </summary>
    private (string Output, int Was, int Now)? _fall;
    /// <summary>Where that reading's speed is while it is being read back; only ever comes down.</summary>
    private double? _fallMin;
    /// <summary>When the speed was seen coming back up off that low, where it has one.</summary>
    private DateTime? _recoveryBeganAt;
    /// <summary>How many times this output has been seen get slower and come back.</summary>
    private int _fallConfirmed;

    private Phase _phase;
    private DateTime? _phaseSince;
    private int _index;
    private int _retries;
    private bool _tookBack;
    /// <summary>The output's measured duty before its first raise, for what the result records.</summary>
    private int? _baselineDuty;

    /// <param name="outputs">Every output that shows a fan, in board order. Empty finishes straight away.</param>
    public PairingRun(IReadOnlyList<string> outputs)
    {
        _outputs = outputs;
        // Otherwise the run starts in HandOver, the enum's default value.
        if (outputs.Count == 0) _phase = Phase.Finished;
    }

    public bool Finished => _phase == Phase.Finished;
    public bool Aborted => _phase == Phase.Aborted;

    /// <summary>Why the run was cancelled. Never set while it is running.</summary>
    public string AbortReason { get; private set; }

    /// <summary>The output under test; null once the run is over or aborted.</summary>
    public string CurrentOutput => _phase is Phase.Finished or Phase.Aborted ? null : _outputs[_index];

    /// <summary>
    /// Whether the output under test is raised, so a cancel has something to put right.
    /// </summary>
    public bool Holding => _phase == Phase.Raised;

    /// <summary>How far through the outputs it has got — those already finished — and how many there are.</summary>
    public int OutputIndex => _index;
    public int OutputCount => _outputs.Count;

    /// <summary>One per output that has been decided, in the order they were decided.</summary>
    public IReadOnlyList<PairingOutcome> Outcomes => _outcomes;

    /// <summary>
    /// One pass over what the caller has seen, at <paramref name="now"/>. Whatever the caller should send
    /// comes back, nothing is changed here. Safe to call before anything has been applied.
    /// </summary>
    public IReadOnlyList<PairingAction> Step(DateTime now, IReadOnlyList<FanControlChannel> channels)
    {
        if (_phase is Phase.Finished or Phase.Aborted) return Array.Empty<PairingAction>();
        // The first call starts the clock of the first phase.
        _phaseSince ??= now;
        var output = _outputs[_index];
        // Null when no channel has this id. The duty checks below then never fire, and the board
        // taking the header back cannot be seen.
        var outputChannel = channels.FirstOrDefault(c => c.ChannelId == output);

        // Only on-board channels with a speed are sampled; a step without a speed simply adds
        // nothing for that reading.
        foreach (var c in channels)
            if (c.OnBoard && c.Rpm is { } rpm)
            {
                if (!_samples.TryGetValue(c.ChannelId, out var list)) _samples[c.ChannelId] = list = new();
                list.Add((now, rpm));
            }

        return _phase switch
        {
            Phase.HandOver => StepHandOver(now),
            Phase.Baseline => StepBaseline(now, output, outputChannel),
            Phase.Raised   => StepRaised(now, output, outputChannel),
            Phase.Falling  => StepFalling(now, output),
            _              => Array.Empty<PairingAction>(),
        };
    }

    /// <summary>
    /// Cancel the run and hand back anything still raised. Not recorded as an answer: most outputs have not
    /// been reached yet and the one raised was never decided.
    /// </summary>
    public IReadOnlyList<PairingAction> Abort(string reason)
    {
        if (_phase is Phase.Finished or Phase.Aborted) return Array.Empty<PairingAction>();
        // Only the raised phase holds the header; while Falling it has already been handed back.
        var actions = Holding ? new[] { new PairingAction(PairingActionKind.HandBack, _outputs[_index]) } : Array.Empty<PairingAction>();
        _phase = Phase.Aborted;
        AbortReason = reason;
        return actions;
    }

    // --- phases ---------------------------------------------------------------

    private IReadOnlyList<PairingAction> StepHandOver(DateTime now)
    {
        // With no samples at all, or with a reading that never settles, the hand-over lasts the
        // whole FallCap. Noise 0 here still allows max(2 % of the average, 50).
        var asleep = _samples.Count > 0 && _samples.Keys.All(id => Settled(id, 0, now));
        if (!asleep && now - _phaseSince!.Value < PairingRules.FallCap) return Array.Empty<PairingAction>();
        Enter(Phase.Baseline, now);
        return Array.Empty<PairingAction>();
    }

    private IReadOnlyList<PairingAction> StepBaseline(DateTime now, string output, FanControlChannel outputChannel)
    {
        // A baseline is taken early only once every reading has been watched for the whole window and has
        // stayed flat over it; otherwise the window is waited out.
        var started = _samples.Count > 0 && _samples.Values.All(l => now - l[0].T >= PairingRules.Baseline && Flat(Window(l, now)));
        if (!started && now - _phaseSince!.Value < PairingRules.Baseline) return Array.Empty<PairingAction>();

        var before = _samples.Where(kv => Window(kv.Value, now).Any()).ToDictionary(kv => kv.Key, kv => LevelOf(Window(kv.Value, now)), StringComparer.Ordinal);

        // The first reading of this output is the one it was left at, which is what the result records.
        if (_attempts.Count == 0) _baselineDuty = outputChannel?.MeasuredDutyPercent;

        // Anything already running hard answers nothing: raising it again asks the board for more than it can
        // give, and its reading would not look any different for it.
        if (outputChannel?.MeasuredDutyPercent is { } duty and >= 70)
            return Conclude(now, new PairingOutcome(output, PairingOutcomeKind.TooBusy, null, null, null,
                $"its duty already read {duty} %"));

        _attempt = new() { Before = before };
        _started.Clear();
        _fellAt.Clear();
        _raised.Add(output);
        Enter(Phase.Raised, now);
        return new[] { new PairingAction(PairingActionKind.Raise, output) };
    }

    private IReadOnlyList<PairingAction> StepRaised(DateTime now, string output, FanControlChannel outputChannel)
    {
        var attempt = _attempt;
        var checkpoint = now - _phaseSince!.Value;
        // Whether the board took this header back is decided before the answer is looked for: the chip no
        // longer in manual mode, or a measured duty below 77 %.
        if (checkpoint >= PairingRules.ReadBackGrace && outputChannel is { } grace &&
            (grace.ManualOnChip == false || grace.MeasuredDutyPercent is { } d && d < 77))
            _tookBack = true;

        // When each reading first rose clearly above its baseline, and when it first fell below it.
        foreach (var (id, level) in attempt.Before)
        {
            var rpm = Latest(id);
            if (rpm is not { } r) continue;
            if (!_started.ContainsKey(id) && Answers(level, r)) _started[id] = now;
            // A fall is noted at max(noise, 50) below the mean, but Lowered takes it only past the
            // full margin. For mean 1000, max 1040 and noise 40, a rise counts above 1140. A fall
            // is noted below 950 and used only below 880.
            if (!_fellAt.ContainsKey(id) && level.Mean - r > Math.Max(level.Noise, 50)) _fellAt[id] = now;
        }
        // A reading that fell while another rose is marked restless; one that fell with nothing rising means
        // the board was already running it faster than the raise, so the header is handed back and watched.
        if (Lowered(attempt) is { } a && _started.Count > 0) _restless.Add(a.Reading);
        else if (Lowered(attempt) is var fell && fell is not null)
        {
            _fall = fell;
            // This text becomes the outcome only once the fall has come back on two raises;
            // otherwise it is dropped.
            _lowered = $"a speed reading fell from {fell.Value.Before} to {fell.Value.Now} rpm when it was raised to {80} %, and came back when it was handed back, so the board " +
                       "already ran it faster";
            Enter(Phase.Falling, now);
            return new[] { new PairingAction(PairingActionKind.HandBack, output) };
        }

        var first = _started.Count == 0 ? null
            : _started.Keys.OrderByDescending(id => (Latest(id) ?? 0) - attempt.Before[id].Mean).FirstOrDefault();
        // With nothing rising, the raise is held for the start-up window and a settle window; otherwise until
        // the strongest rise has settled after the minimum hold.
        bool HeldLongEnough() => first is null ? checkpoint >= PairingRules.StartWithin + PairingRules.SettleWindow
            : checkpoint >= PairingRules.MinHold && Settled(first, attempt.Before[first].Noise, now);
        // The hold ends at once when the board took the header back, or at HoldCap, even if no
        // rise has settled.
        if (!_tookBack && checkpoint < PairingRules.HoldCap && !HeldLongEnough()) return Array.Empty<PairingAction>();

        // What survives has to be watched again after the hand-back.
        attempt.NothingMoved = _started.Count == 0 && _fellAt.Count == 0;
        // Only readings still above their threshold at the hand-back are kept. Rise is measured
        // from the baseline mean. Since runs from the raise to the first clear rise, and Decide
        // holds it against StartWithin.
        foreach (var (id, rose) in _started)
            if (Latest(id) is { } rpm && Answers(attempt.Before[id], rpm))
                attempt.Answers[id] = (rpm - attempt.Before[id].Mean, rose - _phaseSince!.Value);

        Enter(Phase.Falling, now);
        return new[] { new PairingAction(PairingActionKind.HandBack, output) };
    }

    private IReadOnlyList<PairingAction> StepFalling(DateTime now, string output)
    {
        var attempt = _attempt;
        var checkpoint = now - _phaseSince!.Value;
        var lowered = _lowered;
        // A reading fell under the raise: watch whether it comes back once the header is handed back.
        if (lowered is not null && _fall is { } fall)
        {
            if (Latest(fall.Output) is { } seen)
            {
                _fallMin = Math.Min(_fallMin ?? seen, seen);
                // Recovery begins once the speed climbs more than max(noise, 50) above its lowest.
                // Lowest 700 with noise 30 needs more than 750.
                if (_recoveryBeganAt is null && seen > _fallMin + Math.Max(attempt.Before[fall.Output].Noise, 50)) _recoveryBeganAt = now;
            }
            // A reading first seen after this attempt's baseline has no level in Before, so it
            // keeps this waiting until FallCap.
            if (!_samples.Keys.All(id => attempt.Before.TryGetValue(id, out var l) && Settled(id, l.Noise, now)) && checkpoint < PairingRules.FallCap)
                return Array.Empty<PairingAction>();

            // Recovered: it began coming back soon after the hand-back and regained at least half of what it lost.
            var recovered = _recoveryBeganAt is { } began && began - _phaseSince!.Value <= PairingRules.RecoverWithin &&
                            Latest(fall.Output) is { } later && later - fall.Now >= 0.5 * (fall.Was - fall.Now);
            // _restless is never cleared between outputs, so a reading marked while an earlier
            // output was tested still counts as restless here.
            var restless = _restless.Contains(fall.Output);
            _lowered = null;
            _fall = null;
            _fallMin = null;
            _recoveryBeganAt = null;
            _attempt = null;
            _tookBack = false;
            // Recovering needs half the loss back: a fall from 1200 to 800 has to be back to at
            // least 1000. _fallConfirmed is reset only by Conclude, so it carries across this
            // output's baselines.
            if (recovered && _fallConfirmed > 0) return Conclude(now, new PairingOutcome(output, PairingOutcomeKind.TooBusy, null, null, null, lowered));
            if (recovered)
            {
                // The first recovery gets one more raise before it is trusted.
                _fallConfirmed++;
                // This attempt is not kept and _retries is untouched; the extra raise only tests
                // the fall again.
                Enter(Phase.Baseline, now);
                return Array.Empty<PairingAction>();
            }
            if (restless)
            {
                _attempts.Add(attempt);
                // This attempt goes in with no answers, because answers are only gathered on the
                // ordinary hand-back. As one of two attempts it ends in Decide as NoResponse, or
                // as Unclear for a raise with no answer.
                if (_attempts.Count < 2) { Enter(Phase.Baseline, now); return Array.Empty<PairingAction>(); }
                return Conclude(now, Decide(output));
            }
            _restless.Add(fall.Output);
            // One retry per output in all. _retries is shared with the other retry points and
            // reset only by Conclude.
            if (_retries < 1) { _retries++; _attempts.Clear(); Enter(Phase.Baseline, now); return Array.Empty<PairingAction>(); }
            return Conclude(now, Unclear(output, "a fan slowed while it was tested and stayed slower after the hand-back, so the board's own curve moved it"));
        }

        var check = attempt.Answers.Count == 0 ? null
            : attempt.Answers.MaxBy(kv => kv.Value.Rise).Key;
        var attemptRan = check is null ? checkpoint >= PairingRules.SettleWindow
            : Settled(check, attempt.Before[check].Noise, now) &&
              attempt.Answers.Keys.All(id => Settled(id, attempt.Before[id].Noise, now));
        if (!attemptRan && checkpoint < PairingRules.FallCap) return Array.Empty<PairingAction>();

        // A reading that did not come back after the hand-back did not rise because of the raise.
        foreach (var id in attempt.Answers.Keys.ToArray())
            if (!Settled(id, attempt.Before[id].Noise, now) || Latest(id) is { } up && Answers(attempt.Before[id], up))
            {
                attempt.Answers.Remove(id);
                _restless.Add(id);
                if (id == check) attempt.StrongestStayedUp = true;
            }

        // A reading already paired with another output is not an answer when it rose less than half as much here.
        {
            // If the earlier pairing rose 600, a rise of 250 here is dropped and one of 300 stays.
            foreach (var id in attempt.Answers.Keys.ToArray())
                if (PairedRise(id) is { } paired && attempt.Answers[id].Rise * 2 < paired)
                    attempt.Answers.Remove(id);
        }

        _attempts.Add(attempt);
        _attempt = null;
        // The attempt was added above, but Conclude clears it. Once the board took the header
        // back, nothing from this output's raises is used.
        if (_tookBack) return Conclude(now, new PairingOutcome(output, PairingOutcomeKind.CouldNotAsk, null, null, null,
            "the board put its own value back while it was raised"));
        // The strongest answer staying up earns one retry; a second time the output is left unclear.
        if (attempt.StrongestStayedUp)
        {
            if (_retries < 1) { _retries++; _attempts.Clear(); Enter(Phase.Baseline, now); return Array.Empty<PairingAction>(); }
            return Conclude(now, Unclear(output, "the speed did not fall back after the hand-back"));
        }
        // Nothing moved at all on the first raise and every reading is back where it was: decided from one look.
        if (_attempts.Count == 1 && _retries == 0 && attempt.NothingMoved && attempt.Before.All(kv =>
                Latest(kv.Key) is { } r && Math.Abs(r - kv.Value.Mean) <= kv.Value.Margin))
            return Conclude(now, Decide(output));
        if (_attempts.Count < 2) { Enter(Phase.Baseline, now); return Array.Empty<PairingAction>(); }
        // Exactly one of the two raises answered: both are run again once.
        if (_attempts.Count(a => a.Answers.Count > 0) == 1 && _retries < 1) { _retries++; _attempts.Clear(); Enter(Phase.Baseline, now); return Array.Empty<PairingAction>(); }
        return Conclude(now, Decide(output));
    }

    // --- deciding -------------------------------------------------------------

    private PairingOutcome Decide(string output)
    {
        if (_attempts.All(a => a.Answers.Count == 0))
            return new(output, PairingOutcomeKind.NoResponse, null, null, null,
                _baselineDuty is { } d ? $"no speed reading moved from {d} % to {80} %" : "no speed reading moved");

        string tach = null;
        foreach (var a in _attempts)
        {
            if (a.Answers.Count == 0) return Unclear(output, "one raise had no answer");
            var dominant = a.Answers.MaxBy(kv => kv.Value.Rise);
            // With a single answer the next rise is 0, so any rise passes. Otherwise 600 against
            // 250 passes and 600 against 350 does not.
            var nearest = a.Answers.Where(kv => kv.Key != dominant.Key).Select(kv => kv.Value.Rise).DefaultIfEmpty(0).Max();
            // The strongest rise has to be at least twice the next one.
            if (dominant.Value.Rise < 2 * nearest) return Unclear(output, "two speed readings moved together");
            // A reading that began rising well after the raise answered something else.
            if (dominant.Value.Since > PairingRules.StartWithin) return Unclear(output, "the speed started rising late");
            if (tach is not null && tach != dominant.Key) return Unclear(output, "the two raises answered on different readings");
            tach = dominant.Key;
        }

        // The loop above left tach as an answer in every attempt. Means 900 and 1000 with rises
        // 600 and 700 give 950 and 1600.
        var baseline = _attempts.Average(a => a.Before[tach].Mean);
        var raised = _attempts.Average(a => a.Before[tach].Mean + a.Answers[tach].Rise);
        return new(output, PairingOutcomeKind.Paired, tach, (int)Math.Round(baseline), (int)Math.Round(raised), "answered both raises");
    }

    /// <summary>
    /// Where more than one output was paired with the same reading, only the one whose rise is at least twice
    /// the next one's keeps it; the others are made <see cref="PairingOutcomeKind.Unclear"/>.
    /// </summary>
    private void OneOutputPerTach()
    {
        // ToArray builds every group before any outcome is replaced; replacing items while GroupBy
        // still reads the list would throw.
        foreach (var group in _outcomes.Where(o => o.Kind == PairingOutcomeKind.Paired).GroupBy(o => o.TachId).ToArray())
            if (group.Count() >= 2)
            {
                var ordered = group.OrderByDescending(o => o.RaisedRpm - o.BaselineRpm).ToArray();
                // When the top rise is not twice the second, keep is null and every output in the
                // group, the top one too, becomes Unclear. Rises of 800 and 300 keep the first;
                // 800 and 500 lose both.
                var keep = ordered[0].RaisedRpm - ordered[0].BaselineRpm >= 2 * (ordered[1].RaisedRpm - ordered[1].BaselineRpm) ? ordered[0] : null;
                foreach (var other in ordered.Where(o => o != keep))
                    _outcomes[_outcomes.IndexOf(other)] = Unclear(other.OutputId, "its speed reading answers another output too");
            }
    }

    private static PairingOutcome Unclear(string output, string why) =>
        new(output, PairingOutcomeKind.Unclear, null, null, null, why);

    /// <summary>How far a reading already paired with an output rose for it, where it has been paired.</summary>
    private int? PairedRise(string tach) =>
        _outcomes.FirstOrDefault(o => o.Kind == PairingOutcomeKind.Paired && o.TachId == tach) is { RaisedRpm: { } a, BaselineRpm: { } b } ? a - b : null;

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
        _baselineDuty = null;
        _index++;
        if (_index >= _outputs.Count)
        {
            _phase = Phase.Finished;
            _samples.Clear();
            // Runs once, only here. Until then PairedRise sees the first paired outcome for a
            // reading, before this pass.
            OneOutputPerTach();
            return Array.Empty<PairingAction>();
        }
        Enter(Phase.Baseline, now);
        return Array.Empty<PairingAction>();
    }

    private void Enter(Phase phase, DateTime now)
    {
        _phase = phase;
        _phaseSince = now;
        // Only what this phase will look at is kept: a baseline keeps its window, every other phase starts
        // from the newest sample.
        foreach (var list in _samples.Values)
        {
            // Trimming here also restarts the clock that Settled uses. The oldest sample left is
            // the one taken at entry, so no reading can count as settled until a full settle
            // window after any phase change.
            var keepFrom = phase == Phase.Baseline ? now - PairingRules.Baseline : now;
            var keep = list.FindIndex(s => s.T >= keepFrom);
            // When no sample is that recent, the newest is kept so Latest still has a value.
            if (keep < 0) keep = list.Count - 1;
            if (keep > 0) list.RemoveRange(0, keep);
        }
    }

    private double? Latest(string id) =>
        _samples.TryGetValue(id, out var l) && l.Count > 0 ? l[^1].Rpm : null;

    private static IEnumerable<double> Window(List<(DateTime T, double Rpm)> samples, DateTime now) =>
        samples.Where(s => now - s.T <= PairingRules.Baseline).Select(s => s.Rpm);

    /// <summary>
    /// The level a reading held over the window: its mean, how far it wandered, its highest value, and the
    /// margin a change has to clear — three times the noise, and never below the floor.
    /// </summary>
    private static Level LevelOf(IEnumerable<double> samples)
    {
        var list = samples.ToList();
        var mean = list.Average();
        var max = list.Max();
        var noise = max - list.Min();
        // Mean 1500 with noise 30: the floor is 150 and three times the noise is 90, so the margin
        // is 150.
        return new(mean, noise, max, Math.Max(3 * noise, Floor(mean)));
    }

    /// <summary>
    /// Mean 600 gives 100; mean 2000 gives 200.
    /// </summary>
    private static double Floor(double mean) => Math.Max(100, 0.1 * mean);

    /// <summary>
    /// Whether the readings stayed within half of 2 % of their average, and at least 25 rpm.
    /// </summary>
    private static bool Flat(IEnumerable<double> rpms)
    {
        var list = rpms.ToList();
        if (list.Count < 2) return false;
        // Average 1000 allows max(20, 50) / 2 = 25 rpm; average 4000 allows 40 rpm.
        var drift = Math.Max(0.02 * list.Average(), 50) / 2;
        return list.Max() - list.Min() <= drift;
    }

    /// <summary>
    /// A rise answers when it clears the highest value the baseline saw by more than the floor, and a reading
    /// that was <see cref="Level.AtRest"/> has to reach 400 rpm as well.
    /// </summary>
    private static bool Answers(Level level, double rpm) =>
        rpm - level.Max > Floor(level.Mean) && (!level.AtRest || rpm >= 400);

    /// <summary>
    /// The reading that fell furthest below its baseline soon after the raise, past its margin, among those not
    /// already paired. One that fell only later is marked restless instead.
    /// </summary>
    private (string Reading, int Before, int Now)? Lowered(Attempt attempt)
    {
        (string Reading, int Before, int Now)? fell = null;
        double deepest = 0;
        foreach (var (id, level) in attempt.Before)
            if (Latest(id) is { } rpm && _fellAt.TryGetValue(id, out var when) && PairedRise(id) == null)
            {
                if (when - _phaseSince!.Value > PairingRules.StartWithin) { _restless.Add(id); continue; }
                var fall = level.Mean - rpm;
                if (fall > level.Margin && fall > deepest)
                {
                    deepest = fall;
                    fell = (id, (int)Math.Round(level.Mean), (int)Math.Round(rpm));
                }
            }
        return fell;
    }

    /// <summary>
    /// Whether a reading has been watched for at least the settle window and stayed within 2 % of its average
    /// over it — at least 50 rpm, and never less than <paramref name="noise"/>.
    /// </summary>
    private bool Settled(string id, double noise, DateTime now)
    {
        if (!_samples.TryGetValue(id, out var list) || list.Count == 0) return false;
        if (now - list[0].T < PairingRules.SettleWindow) return false;
        var window = list.Where(s => now - s.T <= PairingRules.SettleWindow).Select(s => s.Rpm).ToArray();
        if (window.Length < 2) return false;
        // Average 3000 with noise 40 allows max(60, 50, 40) = 60 rpm.
        var allowed = Math.Max(Math.Max(0.02 * window.Average(), 50), noise);
        return window.Length >= 2 && window.Max() - window.Min() <= allowed;
    }

    /// <summary>
    /// What a reading held before a raise: <paramref name="Noise"/> is how far it wandered when nothing was
    /// asked of it, and <paramref name="Margin"/> is how far it has to move to count.
    /// </summary>
    private sealed record Level(double Mean, double Noise, double Max, double Margin)
    {
        /// <summary>
        /// Sitting under 400 rpm when it was handed over, so a rise off it has to reach 400 rpm to count.
        /// </summary>
        public bool AtRest => Mean < 400;
    }

    /// <summary>Everything one raise showed, kept together so the two attempts are read as a set.</summary>
    private sealed class Attempt
    {
        public required IReadOnlyDictionary<string, Level> Before { get; init; }

        public Dictionary<string, (double Rise, TimeSpan Since)> Answers { get; } = new(StringComparer.Ordinal);

        /// <summary>The reading that drew most of the rise did not come back down after the hand-back.</summary>
        public bool StrongestStayedUp { get; set; }

        /// <summary>No reading rose or fell while the output was raised.</summary>
        public bool NothingMoved { get; set; }
    }

    private enum Phase { HandOver, Baseline, Raised, Falling, Finished, Aborted }
}
