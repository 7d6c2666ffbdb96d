/*
 * Merges pairing outcomes across a revert so earlier classifications survive. OnRestored takes the
 * paired, classified outcomes of the reverted run as marks and lays their class over the earlier
 * paired outcomes. It drops earlier unpaired outcomes of outputs marked pump and hands those pumps
 * to WithCarriedPumps. WithCarriedPumps appends each pump whose output has no outcome yet, and
 * turns Unclear any paired outcome reading that pump's tach. WithKeptFanAnswers stands apart: it
 * names as fans the paired, unclassified outcomes that PumpSignature.Looks accepts and that have a
 * kept answer.
 */
namespace Lanverel.SensorService.Fans.Pairing;

/// <summary>Notes the pairing outcomes to keep show, which the revert hasn't got to yet.</summary>
internal static class PairingMarks
{
    private static readonly Said PumpTooWords = new Said("fanSetup.service.pairing.answersPump", "its speed reading answers a pump's output too");

    /// <summary>
    /// The outcomes to keep show — the carried pumps included. A plain outcome stays as it
    /// is; one whose speed reading is also a carried pump's is marked unclear.
    /// </summary>
    public static FanPairingOutput[] WithCarriedPumps(FanPairingOutput[] outcomes, IReadOnlyDictionary<string, FanPairingOutput> pumps)
    {
        // A pump whose output already has an outcome is not carried, so no output id appears twice
        // in the result.
        var carried = pumps.Values.Where(p => !outcomes.Any(o => o.OutputId == p.OutputId)).ToArray();

        if (carried.Length == 0)
        {
            // With nothing to carry, the caller's own array comes back rather than a copy.
            return outcomes;
        }

        // A paired output whose speed reading is a carried pump's: its answer was the pump.
        var pumpTachs = carried.Select(p => p.TachId).Where(t => t is not null).ToHashSet(StringComparer.Ordinal);

        // Example: output A paired on tach T1, with a carried pump also reading T1, makes A
        // Unclear. The replacement keeps only the output id, so A's tach, speeds and class are
        // dropped.
        var kept = outcomes.Select(o => o.Outcome == PairingOutcomeToken.Paired && o.TachId is { } tach && pumpTachs.Contains(tach)
            ? new FanPairingOutput
            {
                OutputId = o.OutputId,
                Outcome = PairingOutcomeToken.Unclear,
                Detail = PumpTooWords.En,
                DetailSay = PairingWords.Of(PumpTooWords),
            }
            : o);

        // Kept outcomes come first and carried pumps after.
        return [.. kept, .. carried];
    }

    /// <summary>
    /// Restores the answers that pumpless run kept: a pairing stands, the run has since
    /// ended, and a stick can pump. Named for what they are; the rest of what it found,
    /// the fans and the pumps, waits for a run with the pump in.
    /// </summary>
    public static FanPairingOutput[] WithKeptFanAnswers(FanPairingOutput[] outcomes, IReadOnlyList<FanPairingOutput> answers)
    {
        if (answers.Count == 0)
        {
            return outcomes;
        }

        // ToDictionary throws when two answers share an output id.
        var byOutput = answers.ToDictionary(a => a.OutputId, StringComparer.Ordinal);

        return outcomes
            .Select(o => o.Outcome == PairingOutcomeToken.Paired
                && o.DeviceClass is null
                && PumpSignature.Looks(o.BaselineRpm, o.RaisedRpm)
                && byOutput.TryGetValue(o.OutputId, out var answer)
                ? o with { DeviceClass = "fan", DeviceClassFrom = answer.DeviceClassFrom ?? "signature", AnswerKeptFromUtc = answer.AnswerKeptFromUtc }
                : o)
            .ToArray();
    }

    /// <summary>
    /// The fans a pumpless run left alone once it had to undo its own pairing under them:
    /// the outcome taken back, the classification done before it.
    /// </summary>
    public static FanPairingOutput[] OnRestored(FanPairingOutput[] earlier, FanPairingOutput[] reverted)
    {
        // ToDictionary throws if two reverted outcomes share an output id.
        var marked = reverted.Where(o => o.Outcome == PairingOutcomeToken.Paired && o.DeviceClass is not null)
            .ToDictionary(o => o.OutputId, StringComparer.Ordinal);

        if (marked.Count == 0)
        {
            return earlier;
        }

        // The pumps those marks say, carried along as pumps.
        var pumps = marked.Values.Where(m => m.DeviceClass == "pump").ToDictionary(m => m.OutputId, StringComparer.Ordinal);

        // An earlier unpaired outcome of a pump-marked output is dropped, so the mark takes its
        // place as a carried pump. An earlier paired one stays, so WithCarriedPumps doesn't carry
        // it again. AnswerKeptFromUtc survives only when the class is unchanged.
        var kept = earlier
            .Where(o => o.Outcome == PairingOutcomeToken.Paired || !pumps.ContainsKey(o.OutputId))
            .Select(o => o.Outcome == PairingOutcomeToken.Paired && marked.TryGetValue(o.OutputId, out var mark)
                ? o with
                {
                    DeviceClass = mark.DeviceClass,
                    DeviceClassFrom = mark.DeviceClassFrom,
                    AnswerKeptFromUtc = o.DeviceClass == mark.DeviceClass ? o.AnswerKeptFromUtc : null,
                }
                : o)
            .ToArray();

        return WithCarriedPumps(kept, pumps);
    }
}
