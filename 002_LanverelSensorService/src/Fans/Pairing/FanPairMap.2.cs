using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lanverel.SensorService.Fans.Control;

namespace Lanverel.SensorService.Fans.Pairing
{
    /// <summary>
    /// The spin pairing's settled answer, served to the rest of the fan pipeline.
    ///
    /// Every point that reports a channel's speed sees one answer: where a paired output's speed is
    /// read on another channel, that channel's reading is used; a channel whose tach a pairing claimed
    /// reports none of its own. Where the test never ran, the own-index read stands.
    ///
    /// One map at a time, read through a volatile reference. Empty until a pairing finishes.
    /// </summary>
    internal sealed class FanPairMap
    {
        /// <summary>The map with nothing paired — the initial publication and the fallback.</summary>
        public static readonly FanPairMap Empty = new(null);

        private readonly Dictionary<string, FanPairingOutput> _outputs = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _tachOf = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _claimedBy = new(StringComparer.Ordinal);

        private FanPairMap(FanPairingResult? result)
        {
            Result = result;
            if (result == null) return;
            // One loop banks both facts: what answers (output → tach) and what a channel's tach reading
            // speaks for (tach → output).
            foreach (var o in result.Outputs)
            {
                // Every outcome is kept, paired or not; if an output id repeats, the last entry
                // wins.
                _outputs[o.OutputId] = o;
                if (o.Outcome != PairingOutcomeToken.Paired) continue;
                var tachId = o.TachId;
                // A paired outcome with no tach id is only kept in _outputs, so RpmFor treats it
                // as unpaired.
                if (tachId == null) continue;
                _tachOf[o.OutputId] = tachId;
                // An output paired to its own tach claims nothing, so that channel keeps its own
                // reading. If two outputs claim the same tach, the later one wins.
                if (tachId != o.OutputId) _claimedBy[tachId] = o.OutputId;
            }
        }

        /// <summary>
        /// A null result shares the single Empty instance rather than building a new map.
        /// </summary>
        public static FanPairMap From(FanPairingResult? result) => result is null ? Empty : new FanPairMap(result);

        public FanPairingResult? Result { get; }

        /// <summary>The settled answer published about one output, paired or not.</summary>
        public FanPairingOutput? Output(string outputId) => _outputs.TryGetValue(outputId, out var o) ? o : null;

        /// <summary>The tach channel whose reading speaks for an output, or null when none was paired.</summary>
        public string? TachOf(string outputId) => _tachOf.TryGetValue(outputId, out var t) ? t : null;

        /// <summary>The output a channel's tach reading speaks for; null while nothing answered with it.</summary>
        public string? ClaimedBy(string channelId) => _claimedBy.TryGetValue(channelId, out var o) ? o : null;

        /// <summary>
        /// Every pairing banked as (output, tach reading) pairs where they differ.
        /// </summary>
        public IEnumerable<(string OutputId, string TachId)> CrossIndexPairs =>
            _tachOf.Where(kv => kv.Key != kv.Value).Select(kv => (kv.Key, kv.Value));

        /// <summary>
        /// What is said about one channel's speed: its own index speaks for itself, a paired tach
        /// elsewhere answers when it has a readable value, and a claimed channel reports nothing.
        /// </summary>
        public int? RpmFor(string channelId, int? ownRpm, Func<string, (bool HasTach, int? Rpm, bool Readable)> read)
        {
            var target = TachOf(channelId);
            if (target != null)
            {
                if (target == channelId) return ownRpm; // its own tach is what it is
                var (hasTach, rpm, readable) = read(target);
                // If the paired tach is missing from this pass or unreadable, the answer is null,
                // not the channel's own reading.
                return hasTach && readable ? rpm : null;
            }
            // A claimed channel reports null, because its tach reading belongs to another output.
            // Channels no pairing touches keep their own value.
            return ClaimedBy(channelId) == null ? ownRpm : null;
        }

        /// <summary>
        /// Point the poll's channels at established answers, reading the paired tach from the same
        /// pass. Non-finite own readings are already null before this runs.
        /// </summary>
        public FanControlChannel[] Apply(FanControlChannel[] channels)
        {
            // With nothing paired or claimed, the input array itself is returned unchanged.
            if (Result == null || (_tachOf.Count == 0 && _claimedBy.Count == 0)) return channels;
            var byId = new Dictionary<string, FanControlChannel>(StringComparer.Ordinal);
            // If a channel id repeats, the last channel with that id supplies the tach reading.
            foreach (var ch in channels) byId[ch.ChannelId] = ch;
            // Here readability comes from each channel's Unreadable flag. Substituted values are
            // read from the input channels, not the rewritten ones.
            return (from c in channels
                    select c with { Rpm = RpmFor(c.ChannelId, c.Rpm, id => byId.TryGetValue(id, out var ch)
                        ? (true, ch.Rpm, ch.Unreadable == null) : (false, null, false)) })
                .ToArray();
        }

        /// <summary>The same substitution for the fan groups.</summary>
        public FanGroupResult[] Apply(FanGroupResult[] groups)
        {
            if (Result == null || (_tachOf.Count == 0 && _claimedBy.Count == 0)) return groups;
            // A fan id listed more than once keeps its last entry.
            var byId = new Dictionary<string, FanResult>(StringComparer.Ordinal);
            foreach (var g in groups) foreach (var f in g.Fans) byId[f.Id] = f;
            // Every fan found counts as readable here, because BuildFans has already nulled any
            // reading with an unreadable reason.
            return groups.Select(g => g with
            {
                Fans = g.Fans.Select(f => f with
                {
                    Rpm = RpmFor(f.Id, f.Rpm, id => byId.TryGetValue(id, out var tach)
                        ? (true, tach.Rpm, true) : (false, null, false)),
                }).ToArray(),
            }).ToArray();
        }

        // Lock-free: one volatile reference, replaced whole on publication.
        private static FanPairMap _current = Empty;

        /// <summary>The map the pipeline reads; never null.</summary>
        public static FanPairMap Current => Volatile.Read(ref _current);

        /// <summary>Replaces the published map.</summary>
        public static void Publish(FanPairMap map) => Volatile.Write(ref _current, map);
    }
}
