using System.Text.RegularExpressions;

namespace Lanverel.SensorService.Forensics;

/// <summary>
/// Finds what else was happening at a frame stutter.
///
/// This is the heart of the feature. A stutter at time t is, on its own, just a
/// number. It becomes interesting when something sensor-shaped changed at the same
/// moment: a clock falling, a power limit biting, a temperature stepping, a fan
/// ramping. One signal means little; its time-aligned coincidence means a cause.
///
/// Everything here is generated straight from the sensors that the telemetry pipeline
/// actually emits (chip.&lt;n&gt;.throttle.&lt;cause&gt;, chip.&lt;n&gt;.power.&lt;n&gt;.percent-of-limit,
/// chip.&lt;n&gt;.clock.core) rather than from a fixed list. A fixed list would silently
/// miss any signal the telemetry pipeline learns to emit.
/// </summary>
internal static partial class CoincidenceFinder
{
    /// <summary>Finds every signal that shifted around <paramref name="episode"/>, strongest first.</summary>
    public static List<Coincidence> Find(StutterEpisode episode,
        IReadOnlyList<Series> sensors,
        CoincidenceOptions? options = null)
    {
        var opts = options ?? CoincidenceOptions.Default;
        // The window a coincidence has to land inside: the stutter itself, padded at
        // both ends by WindowPadMs for capture and sensor-poll jitter.
        long winFrom = episode.StartMs - opts.WindowPadMs;
        // For example, an episode from 10000 to 10300 ms with a pad of 500 gives a window of 9500
        // to 10800 ms.
        long winTo = episode.EndMs + opts.WindowPadMs;

        // The "normal" a shift is measured against, taken from before the event.
        long baseFrom = episode.StartMs - opts.BaselineMs;

        var found = new List<Coincidence>();
        foreach (var s in sensors)
        {
            // An empty series has nothing to report, and every query on it would return null
            // anyway.
            if (s.Count == 0) continue;
            string id = s.Id;

            // Throttling, absolute cause flags. These are levels in 0..1, not
            // percentages, so the percent-of-limit rule does not apply here.
            var flag = ThrottleFlag().Match(id);
            // The rules below are tried in order, and each match ends with continue, so an id is
            // judged by the first rule that matches it. The flag and percent patterns cannot both
            // match, because a cause holds no dots.
            if (flag.Success)
            {
                string cause = flag.Groups["cause"].Value;
                // `idle` and `status` are the sensor saying nothing's wrong, not a
                // thing to accuse a stutter of.
                if (cause is "idle" or "status") continue;
                double? peak = s.MaxIn(winFrom, winTo);
                // Only a fully raised flag counts. A level between 0 and 1 inside the window is
                // ignored.
                if (peak is double p && p >= 1.0)
                    found.Add(new Coincidence(CoincidenceKind.Throttle, id,
                        $"{Pretty(cause)} throttling reported", 1.0));
                continue;
            }

            var pct = ThrottlePercent().Match(id);
            if (pct.Success)
            {
                double? peak = s.MaxIn(winFrom, winTo);
                // Any non-zero share in the window counts, because the sensor only reports a share
                // while that cause is active.
                if (peak is double p && p > 0)
                    found.Add(new Coincidence(CoincidenceKind.Throttle, id,
                        $"{Pretty(pct.Groups["cause"].Value)} throttling at {p:N0}%", 0.9));
                continue;
            }

            // Power pushed against its hard limit.
            if (PercentOfLimit().IsMatch(id))
            {
                double? peak = s.MaxIn(winFrom, winTo);
                // PowerLimitPct is in percent, the same unit as the sensor. For example, with 95,
                // a peak of 97.2 is reported as "at 97% of its power limit".
                if (peak is double p && p >= opts.PowerLimitPct)
                    found.Add(new Coincidence(CoincidenceKind.PowerLimit, id,
                        $"at {p:N0}% of its power limit", 0.9));
                continue;
            }

            // Core clock falling below its own recent behaviour.
            if (Clock().IsMatch(id))
            {
                double? baseline = s.MedianIn(baseFrom, episode.StartMs);
                double? trough = s.MinIn(winFrom, winTo);
                // b > 0 guards the t / b in the message. For example, a baseline of 2000 MHz with
                // ClockDropFraction 0.15 needs a trough at or below 1700, and 1600 reads as "fell
                // 20%".
                if (baseline is double b && b > 0 && trough is double t
                    && t <= b * (1.0 - opts.ClockDropFraction))
                    found.Add(new Coincidence(CoincidenceKind.ClockDrop, id,
                        $"fell {100.0 * (1.0 - t / b):N0}% below its pace ({b:N0} to {t:N0} MHz)", 0.7));
                continue;
            }

            // A temperature climbing into a stutter.
            if (Temperature().IsMatch(id))
            {
                double? baseline = s.MedianIn(baseFrom, episode.StartMs);
                double? peak = s.MaxIn(winFrom, winTo);
                // This is an absolute step in degrees, not a ratio. A baseline needs at least two
                // values before the episode, so a sensor that changed less often than that is
                // skipped.
                if (baseline is double b && peak is double p && p - b >= opts.TemperatureStepC)
                    found.Add(new Coincidence(CoincidenceKind.TemperatureStep, id,
                        $"rose {p - b:N1} degrees ({b:N0} to {p:N0})", 0.3));
                continue;
            }

            // A fan ramping up.
            if (FanRpm().IsMatch(id))
            {
                double? baseline = s.MedianIn(baseFrom, episode.StartMs);
                double? peak = s.MaxIn(winFrom, winTo);
                // Both the relative and the absolute test must pass. A near-zero baseline passes
                // the relative test easily, so the rpm floor stops a small absolute rise from
                // counting. For example, with 800 rpm, 0.25 and 300, the peak must reach 1100.
                if (baseline is double b && peak is double p
                    && p >= b * (1.0 + opts.FanRampFraction) && p - b >= opts.FanRampMinRpm)
                    found.Add(new Coincidence(CoincidenceKind.FanRamp, id,
                        $"ramped {p - b:N0} rpm ({b:N0} to {p:N0})", 0.3));
            }
        }

        // Strongest first, so a report leads with what most plausibly caused the
        // thing rather than with a temperature drift.
        found.Sort((a, b) =>
        {
            int cmp = b.Strength.CompareTo(a.Strength);
            // List.Sort is not stable, so ties are broken by ordinal id. This keeps the output
            // order independent of the order the sensors arrived in.
            return cmp != 0 ? cmp : string.CompareOrdinal(a.MetricId, b.MetricId);
        });
        return found;
    }

    /// <summary>
    /// Whether the episode was compute-bound or presentation-bound, judged from where
    /// the GPU time actually went.
    /// </summary>
    /// <remarks>
    /// This needs both the frame time and the GPU busy time. Without either this returns
    /// <see cref="Attribution.Unknown"/> rather than guessing.
    /// </remarks>
    public static Attribution Attribute(StutterEpisode episode, Series? frametime, Series? gpuBusy,
        CoincidenceOptions? options = null)
    {
        var opts = options ?? CoincidenceOptions.Default;
        if (frametime == null || gpuBusy == null) return Attribution.Unknown;
        double? frame = frametime.MeanIn(episode.StartMs, episode.EndMs);
        double? busy = gpuBusy.MeanIn(episode.StartMs, episode.EndMs);
        // A zero or negative frame time would make the ratio meaningless or divide by zero.
        if (frame is null or <= 0 || busy is null) return Attribution.Unknown;

        // For example, 15 ms of GPU busy in a 16 ms frame gives 0.94.
        double ratio = busy.Value / frame.Value;
        // GpuBound is checked first, so it wins if the two thresholds ever overlap.
        if (ratio >= opts.GpuBoundRatio) return Attribution.GpuBound;
        if (ratio <= opts.CpuBoundRatio) return Attribution.CpuBound;
        return Attribution.Mixed;
    }

    // "idle-or-rest" reads badly, so swap the hyphen for a space in what we report.
    private static string Pretty(string cause) => cause.Replace('-', ' ');

    /// <summary>A throttle flag (level 0..1) such as chip.0.throttle.power-or-rails.</summary>
    [GeneratedRegex(@"^(?:cpu|gpu|board)\.\d+\.throttle\.(?<cause>[a-z0-9-]+)$")]
    private static partial Regex ThrottleFlag();

    /// <summary>
    /// A throttle share in percent, such as gpu.0.throttle.power-or-rails.percent.
    /// Shares its prefix with the flag, so the two are told apart by the trailing
    /// ".percent".
    /// </summary>
    [GeneratedRegex(@"^(?:cpu|gpu|board)\.\d+\.throttle\.(?<cause>[a-z0-9-]+)\.percent$")]
    private static partial Regex ThrottlePercent();

    /// <summary>A power domain expressed as a share of its limit.</summary>
    [GeneratedRegex(@"\.percent-of-limit$")]
    private static partial Regex PercentOfLimit();

    /// <summary>A core clock, either the core or the effective one.</summary>
    [GeneratedRegex(@"\.clock\.(?:core|effective)$")]
    private static partial Regex Clock();

    /// <summary>
    /// This matches a ".temperature" segment anywhere in the id, whether it ends the id or more
    /// segments follow it.
    /// </summary>
    [GeneratedRegex(@"\.temperature(?:\.|$)")]
    private static partial Regex Temperature();

    [GeneratedRegex(@"\.fan\.\d+\.rpm$")]
    private static partial Regex FanRpm();
}
