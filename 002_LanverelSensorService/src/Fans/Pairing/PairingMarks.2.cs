using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanverel.SensorService.Fans.Pairing
{
    /// <summary>
    /// Device-class marks carried into and out of a pairing result: pumps carried over from earlier,
    /// fan answers kept, and the marks restored after a revert.
    /// </summary>
    internal static class PairingMarks
    {
        /// <summary>
        /// Adds the pumps this result has no entry for. A paired output whose tach is one of those
        /// pumps' tachs becomes unclear, since its speed reading answers a pump's output too.
        /// </summary>
        public static FanPairingOutput[] WithCarriedPumps(
            FanPairingOutput[] outcomes, IReadOnlyDictionary<string, FanPairingOutput> pumps)
        {
            // A pump is carried only when this result has no entry for its output id, whatever
            // that entry's outcome.
            var carried = pumps.Values.Where(p => outcomes.All(o => o.OutputId != p.OutputId)).ToArray();
            if (carried.Length == 0) return outcomes;
            // Carried pumps without a tach id cannot clash with anything and add no tach here.
            var pumpTachs = carried.Select(p => p.TachId).OfType<string>().ToHashSet(StringComparer.Ordinal);
            // The replacement is a fresh entry, so the stripped output loses its tach, its
            // readings and any device class.
            var stripped = outcomes.Select(o => o.Outcome == PairingOutcomeToken.Paired
                && o.TachId is { } tach && pumpTachs.Contains(tach)
                ? new FanPairingOutput { OutputId = o.OutputId, Outcome = PairingOutcomeToken.Unclear,
                    Detail = "its speed reading answers a pump's output too" }
                : o);
            // Carried pumps go after the result's own entries.
            return stripped.Concat(carried).ToArray();
        }

        /// <summary>
        /// Paired, untyped outputs that look like a pump by their numbers but have a kept answer are
        /// kept as fans, taking the answer's source and kept-from time.
        /// </summary>
        public static FanPairingOutput[] WithKeptFanAnswers(
            FanPairingOutput[] outcomes, IReadOnlyList<FanPairingOutput> answers)
        {
            if (answers.Count == 0) return outcomes;
            // ToDictionary throws if two answers share an output id.
            var byOutput = answers.ToDictionary(a => a.OutputId, StringComparer.Ordinal);
            // Where the kept answer names no source, the fan mark is credited to "signature".
            return outcomes.Select(o =>
                o.Outcome == PairingOutcomeToken.Paired && o.DeviceClass == null
                    && PumpSignature.Looks(o.BaselineRpm, o.RaisedRpm)
                    && byOutput.TryGetValue(o.OutputId, out var a)
                    ? o with { DeviceClass = "fan", DeviceClassFrom = a.DeviceClassFrom ?? "signature",
                        AnswerKeptFromUtc = a.AnswerKeptFromUtc }
                    : o).ToArray();
        }

        /// <summary>
        /// The earlier result once a revert is applied, with the device class of every paired, marked
        /// output in the reverted result carried over to it, and its pumps carried back in.
        /// </summary>
        public static FanPairingOutput[] OnRestored(FanPairingOutput[] earlier, FanPairingOutput[] reverted)
        {
            // ToDictionary throws if the reverted result pairs and marks the same output twice.
            var marked = reverted.Where(o => o.Outcome == PairingOutcomeToken.Paired && o.DeviceClass != null)
                .ToDictionary(o => o.OutputId, StringComparer.Ordinal);
            if (marked.Count == 0) return earlier;
            // Unpaired earlier entries for a marked pump step back; the pump is carried in instead.
            // The kept-from time survives only where the class did not change.
            var pumps = marked.Values.Where(m => m.DeviceClass == "pump").ToDictionary(m => m.OutputId, StringComparer.Ordinal);
            // Earlier entries that were paired stay even when they are marked pumps, which also
            // keeps WithCarriedPumps from adding a second entry for them.
            var kept = earlier.Where(o => o.Outcome == PairingOutcomeToken.Paired || !pumps.ContainsKey(o.OutputId))
                .Select(o => o.Outcome != PairingOutcomeToken.Paired || !marked.TryGetValue(o.OutputId, out var m) ? o
                    : o with { DeviceClass = m.DeviceClass, DeviceClassFrom = m.DeviceClassFrom,
                        AnswerKeptFromUtc = o.DeviceClass == m.DeviceClass ? o.AnswerKeptFromUtc : null });
            var carried = kept.ToArray();
            // Earlier paired outputs that share a carried pump's tach become unclear here.
            return WithCarriedPumps(carried, pumps);
        }
    }
}
