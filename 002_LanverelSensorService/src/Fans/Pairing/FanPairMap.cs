/*
 * Holds one immutable view of control's pairing result, indexed three ways: each output's record,
 * the tach each paired output reads, and, for tachs paired from a different output, which output
 * claimed them. A map is built with From and swapped in whole with Publish. Readers take Current
 * and call Apply on either the fan groups or the control channels. Both Apply overloads route each
 * id through RpmFor, so a channel shows its own rpm, its paired tach's rpm, or nothing.
 * PumpSignature separately judges from a pair's two rpm samples whether the tach behaves like a
 * pump.
 */
using Lanverel.SensorService.Fans.Control;

namespace Lanverel.SensorService.Fans.Pairing;

/// <summary>
/// Whether a paired channel's tach read looks like a pump, judged from the two RPM
/// samples around its own write.
/// </summary>
internal static class PumpSignature
{
    /// <summary>
    /// A pump idles far above any case fan, so the rises a duty step makes are small fractions
    /// of its rpm.
    /// </summary>
    public const int MinBaselineRpm = 1500;
    /// <summary>
    /// With a 2000 rpm baseline, a raised read up to 2500 rpm counts as pump-like and 2600 rpm does
    /// not; a baseline under 1500 rpm or a missing sample never does.
    /// </summary>
    public const double MaxRiseFraction = 0.25;

    /// <summary>Whether the sampled read answered its own write like a loaded pump rather than anything else.</summary>
    public static bool Looks(int? baselineRpm, int? raisedRpm)
        => baselineRpm is { } baseline && raisedRpm is { } raised
           && baseline >= MinBaselineRpm
           && raised - baseline <= MaxRiseFraction * baseline;

    /// <summary>Whether the tach is named as a pump at all.</summary>
    public static bool NamedPump(string? label)
        => label != null && label.Contains("pump", StringComparison.OrdinalIgnoreCase);

    /// <summary>The fact a pair's pump identity rests on: its sampled signature, else the board's name for it.</summary>
    public static string? HintFor(FanPairingOutput output, string? label)
    {
        // Only paired outputs get a hint. The sampled signature wins over the label, and a label
        // containing pump in any case is used only when the samples do not match.
        if (output.Outcome != "paired") return null;
        if (Looks(output.BaselineRpm, output.RaisedRpm)) return "signature";
        return NamedPump(label) ? "board_name" : null;
    }
}

/// <summary>
/// The identity map control built its pairs from, and the one correction two consumers apply to it:
/// the fan list names the tach each channel controls, and the control surface names one fan per
/// control output. Nothing here re-derives a pair; it only applies the result control published.
/// </summary>
internal sealed class FanPairMap
{
    /// <summary>
    /// Shared map for a null result; From returns this same instance instead of building an empty
    /// map.
    /// </summary>
    public static readonly FanPairMap Empty = new(null);

    /// <summary>
    /// Starts empty, so before any Publish both Apply overloads return their input unchanged
    /// because Result is null.
    /// </summary>
    private static FanPairMap _current = Empty;

    private readonly Dictionary<string, FanPairingOutput> _outputs = new(StringComparer.Ordinal);

    /// <summary>
    /// Holds only outputs whose outcome is paired and that name a tach; an output paired to its own
    /// id maps to itself.
    /// </summary>
    private readonly Dictionary<string, string> _tachOf = new(StringComparer.Ordinal);

    /// <summary>
    /// Reverse index for tachs read through another output; if several outputs pair to one tach,
    /// the last in result order wins.
    /// </summary>
    private readonly Dictionary<string, string> _claimedBy = new(StringComparer.Ordinal);

    private FanPairMap(FanPairingResult? result)
    {
        Result = result;
        if (result is null) return;
        foreach (var output in result.Outputs)
        {
            _outputs[output.OutputId] = output;
            if (output.Outcome != "paired" || output.TachId is not { } tach) continue;
            _tachOf[output.OutputId] = tach;
            if (tach != output.OutputId) _claimedBy[tach] = output.OutputId;
        }
    }

    /// <summary>Builds a map from control's discovery answer; <see langword="null"/> is the empty map.</summary>
    public static FanPairMap From(FanPairingResult? result) => result is null ? Empty : new FanPairMap(result);

    /// <summary>Control's own answer, for the fields beyond the tach.</summary>
    public FanPairingResult? Result { get; }

    /// <summary>One output's pairing, or <see langword="null"/> if discovery did not report one.</summary>
    public FanPairingOutput? Output(string outputId)
        => _outputs.TryGetValue(outputId, out var output) ? output : null;

    /// <summary>The tach an output paired to, or <see langword="null"/>.</summary>
    public string? TachOf(string outputId)
        => _tachOf.TryGetValue(outputId, out var tach) ? tach : null;

    /// <summary>The output which paired to this channel's tach instead of this one, or <see langword="null"/>.</summary>
    public string? ClaimedBy(string channelId)
        => _claimedBy.TryGetValue(channelId, out var owner) ? owner : null;

    /// <summary>
    /// Every output that paired to a tach reported under a different identity, as
    /// (output, tach).
    /// </summary>
    public IEnumerable<(string OutputId, string TachId)> CrossIndexPairs
        => _tachOf.Where(kv => kv.Key != kv.Value).Select(kv => (kv.Key, kv.Value));

    /// <summary>
    /// The RPM an identity shows under the pairing. A channel paired to its own tach keeps its
    /// reading; one paired to another tach shows that tach's reading when it is found and readable,
    /// else none; a channel whose tach another output claimed shows none.
    /// </summary>
    public int? RpmFor(
        string channelId, int? ownRpm, Func<string, (bool Found, int? Rpm, bool Readable)> read)
    {
        // Example: output A paired to tach B shows B's reading, while B, claimed by A, shows none,
        // so the one fan appears once, under A.
        if (TachOf(channelId) is { } tach)
        {
            if (tach == channelId) return ownRpm; // control's own answer; nothing to rename
            var lookup = read(tach);
            // A tach missing from the lookup or marked unreadable gives null; the channel's own
            // value is not used as a fallback.
            return lookup.Found && lookup.Readable ? lookup.Rpm : null;
        }
        // A channel with no pair that no other output claimed keeps its own reading.
        return ClaimedBy(channelId) is null ? ownRpm : null;
    }

    /// <summary>Rewrites the channels so one fan has one RPM under the pairing.</summary>
    public FanControlChannel[] Apply(FanControlChannel[] channels)
    {
        // With no result or no pair at all, the same array is returned.
        if (Result is null || (_tachOf.Count == 0 && _claimedBy.Count == 0)) return channels;
        var byId = new Dictionary<string, FanControlChannel>(StringComparer.Ordinal);
        // Lookups read the original records, not the rewritten ones, so channel order does not
        // change the result; duplicate ids keep the last entry.
        foreach (var c in channels) byId[c.ChannelId] = c;
        return channels.Select(c => c with
        {
            Rpm = RpmFor(c.ChannelId, c.Rpm,
                id => byId.TryGetValue(id, out var entry)
                    ? (true, entry.Rpm, entry.Unreadable is null)
                    : (false, null, false)),
        }).ToArray();
    }

    /// <summary>Rewrites the fan list so one fan has one RPM under the pairing.</summary>
    public FanGroupResult[] Apply(FanGroupResult[] groups)
    {
        if (Result is null || (_tachOf.Count == 0 && _claimedBy.Count == 0)) return groups;
        // Indexes fans across all groups, so a tach in one device's group can supply the rpm of an
        // output in another. Fan-list entries are always treated as readable here, because an
        // unreadable tach already carries a null rpm from the reader.
        var byId = new Dictionary<string, FanResult>(StringComparer.Ordinal);
        foreach (var g in groups)
            foreach (var f in g.Fans) byId[f.Id] = f;
        return groups.Select(g => g with
        {
            Fans = g.Fans.Select(f => f with
            {
                Rpm = RpmFor(f.Id, f.Rpm, id => byId.TryGetValue(id, out var fan) ? (true, fan.Rpm, true) : (false, null, false)),
            }).ToArray(),
        }).ToArray();
    }

    /// <summary>The map readers apply. One reference, swapped whole.</summary>
    public static FanPairMap Current => Volatile.Read(ref _current);

    /// <summary>Publishes a map.</summary>
    public static void Publish(FanPairMap map) => Volatile.Write(ref _current, map);
}
