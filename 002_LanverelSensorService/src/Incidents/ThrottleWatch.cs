/*
 * Turns each sample bundle's throttle flag readings into at most one incident per episode of
 * throttling. Ordinary causes go through a sliding window of recent samples per flag id. Power
 * causes need an unbroken ON run plus a settled temperature-at-limit or clock-drop case, both read
 * from other sensors in the same bundle. State sits in two dictionaries keyed by flag id and is
 * pruned whenever a flag is missing from a bundle, so Observe must be called once per sample, in
 * time order. ThrottleVerdict wraps the detector for use across threads and publishes which flags
 * are currently held.
 */
using System.Text.RegularExpressions;

namespace Lanverel.SensorService.Incidents;

/// <summary>
/// Throttle detector: a spell opens on an OK, finite reading of at least 1, and
/// there is one incident per spell with ≥ hold ON samples inside the last window.
///
/// Two extra cases for the power causes. The cause worth an incident is a power
/// ceiling costing clocks AND actually getting felt:
///   throttle:cpu.N:temperature_at_limit — the limit reads 1 while the package is
///       within PowerTempLimitMarginC of TjMax, for ≥ hold samples.
///   throttle:cpu.N:clock_drop — while the limit reads 1, the part's effective
///       clock sits at or below the clock captured when the run began times
///       PowerClockDropShare, for ≥ hold samples. The effective clock is the
///       hardware's own average over its last sampling period; the mean of the
///       package's per-core clocks stands in where that counter does not answer.
///       Temperature at limit is the calm-box tell and the clock drop the hot-box
///       one; either one settled makes the cap real. A run whose part has no clock
///       only keys the temperature tell, so the detector never fires where it
///       cannot compare a clock like with like.
///
/// Causes named "idle", "status", "display-clock" and "sync-boost" are not
/// throttling, and the NVIDIA "applications-clocks" state is the card holding its
/// OWN energy limit (power-saving clock caps at idle are not throttling).
/// </summary>
internal sealed partial class ThrottleWatch
{
    /// <summary>
    /// Number of ON samples needed to fire; the constructor never lets it fall below 1.
    /// </summary>
    private readonly int _hold;
    /// <summary>
    /// Length of the sliding window for ordinary causes, never shorter than _hold, so a spell can
    /// always reach its count.
    /// </summary>
    private readonly int _window;
    /// <summary>
    /// Fraction of the run's starting clock at or below which a sample counts as a drop; with 0.8
    /// and a 4800 start, the bar is 3840.
    /// </summary>
    private readonly double _dropShare;
    private readonly double _marginC;
    /// <summary>
    /// Power-cause state, present for a flag id only while that flag has read ON in every sample
    /// since its run began.
    /// </summary>
    private readonly Dictionary<string, Run> _runs = new(StringComparer.Ordinal);
    /// <summary>
    /// Window state for the other causes, kept while at least one ON sample remains inside the
    /// window.
    /// </summary>
    private readonly Dictionary<string, Spell> _spells = new(StringComparer.Ordinal);

    /// <summary>
    /// Parse rejects these causes, so they keep no state and never fire.
    /// </summary>
    private static readonly HashSet<string> NotACause = new(StringComparer.Ordinal)
    {
        "idle", "status", "applications-clocks", "display-clock", "sync-boost",
    };

    /// <summary>
    /// Cause names that mean a board/firmware ceiling is binding — the only causes
    /// the two extra temperature/clock cases apply to.
    /// </summary>
    private static readonly HashSet<string> PowerCauses = new(StringComparer.Ordinal) { "power-limit", "power-cap", "ppt" };

    // "cpu.0.throttle.power-limit", "board.0.throttle.bidirectional-prochot"
    [GeneratedRegex(@"^(?<device>cpu|gpu|board)\.\d+\.throttle\.(?<cause>[a-z0-9-]+)$")]
    private static partial Regex Flag();

    /// <summary>A core inside a discovered CPU package: "cpu.N.core.M.clock".</summary>
    [GeneratedRegex(@"^cpu\.(?<n>\d+)\.core\.\d+\.clock$")]
    private static partial Regex CpuCoreClock();

    /// <summary>
    /// Only the hold count is given; every other setting keeps the IncidentOptions default.
    /// </summary>
    public ThrottleWatch(int holdSamples) : this(new IncidentOptions { ThrottleHoldSamples = holdSamples }) { }

    public ThrottleWatch(IncidentOptions options)
    {
        // Clamping keeps the thresholds reachable: a hold of 0 becomes 1, and a window of 2 with a
        // hold of 5 becomes 5.
        _hold = Math.Max(1, options.ThrottleHoldSamples);
        _window = Math.Max(_hold, options.ThrottleWindowSamples);
        _dropShare = options.PowerClockDropShare;
        _marginC = options.PowerTempLimitMarginC;
    }

    /// <summary>
    /// For example, "cpu.0.throttle.power-limit" gives ("cpu", "power-limit"). Ids the pattern
    /// rejects, or excluded causes, give null, and Observe skips them.
    /// </summary>
    internal static (string Device, string Cause)? Parse(string id)
    {
        var m = Flag().Match(id);
        if (!m.Success)
        {
            return null;
        }
        var cause = m.Groups["cause"].Value;
        if (NotACause.Contains(cause))
        {
            return null;
        }
        return (m.Groups["device"].Value, cause);
    }

    internal static bool IsPowerCause(string cause) => PowerCauses.Contains(cause);

    public List<IncidentTrigger> Observe(BundleResult bundle, long atMs)
    {
        var triggers = new List<IncidentTrigger>();
        // Collects the recognized flag ids in this bundle; after the loop, state for any id not in
        // it is dropped, so a vanished flag ends its spell or run.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var readings = bundle.Readings ?? [];
        PartReadings? parts = null; // built only when a power-cause flag reads on
        foreach (var reading in readings)
        {
            if (reading.Kind != "flag")
            {
                continue;
            }
            var parsed = Parse(reading.Id);
            if (parsed is null)
            {
                continue;
            }
            var (device, cause) = parsed.Value;
            seen.Add(reading.Id);
            // Only an ok status with a finite value of at least 1 counts as ON; an error status, a
            // missing value, NaN or 0.5 all count as OFF.
            var on = reading.Status == "ok" && reading.Value is { } v && float.IsFinite(v) && v >= 1f;

            if (!IsPowerCause(cause))
            {
                // The ordinary spell: `hold` ON samples inside the last window.
                var fired = ObserveSpell(reading.Id, on, atMs);
                if (fired is not null)
                {
                    triggers.Add(new IncidentTrigger("throttle", $"throttle:{reading.Id}", fired.Value, reading.Id, reading.Label, $"{device}:{cause}"));
                }
                continue;
            }
            if (!on)
            {
                // An OFF sample ends the run outright, so the next ON starts a fresh run with a
                // new baseline clock, and that run may fire again.
                _runs.Remove(reading.Id);
                continue;
            }
            if (!_runs.TryGetValue(reading.Id, out var run))
            {
                run = new Run { Since = atMs };
                _runs[reading.Id] = run;
            }
            run.Count++;
            var detail = $"{device}:{cause}";
            // Built lazily, once per bundle, and shared by every power flag in that bundle.
            parts ??= PartReadings.Of(readings);
            // Cuts the id down to its part: "gpu.1.throttle.power-cap" becomes "gpu.1".
            // PartReadings has no clock or temperature rule for board parts, so their runs never
            // settle a case.
            var part = reading.Id[..reading.Id.IndexOf(".throttle.", StringComparison.Ordinal)];
            var clock = parts.Clock(part);
            // The baseline is the first positive clock seen during the run, which may come later
            // than the run's first sample; until it exists, DropCount stays 0.
            if (run.StartClock is null && clock is > 0)
            {
                run.StartClock = clock;
            }
            // At or below the clock at the run's start times the drop share counts;
            // no clock to compare at all resets the count. The detector stays silent
            // rather than inventing a drop.
            if (run.StartClock is { } startClock && clock is { } nowClock && nowClock <= startClock * _dropShare)
            {
                // Post-increment: DropSince is set only on the first sample of the current drop
                // streak.
                if (run.DropCount++ == 0)
                {
                    run.DropSince = atMs;
                }
            }
            else
            {
                run.DropCount = 0;
            }
            // Pinned at a temperature limit: tjmax known and close enough. The calm
            // box that drops no clocks surfaces here line after line; the hot box
            // surfaces through the clock drop above first.
            if (parts.AtTemperatureLimit(part, _marginC))
            {
                if (run.HotCount++ == 0)
                {
                    run.HotSince = atMs;
                }
            }
            else
            {
                run.HotCount = 0;
            }
            // A fired run stays silent until it ends, and nothing fires before the run has hold ON
            // samples.
            if (run.Fired || run.Count < _hold)
            {
                continue;
            }
            // Hot before the clock cause when both have settled in the same sample.
            string? caseKey = null;
            // The trigger carries the time the settled case's streak began. For example, with hold
            // 3 and hot samples at 1000, 2000 and 3000, it fires on the third sample with time
            // 1000.
            long caseFirstAt = 0;
            if (run.HotCount >= _hold)
            {
                caseFirstAt = run.HotSince;
                caseKey = "temperature_at_limit";
            }
            else if (run.DropCount >= _hold)
            {
                caseFirstAt = run.DropSince;
                caseKey = "clock_drop";
            }
            if (caseKey is null)
            {
                continue;
            }
            run.Fired = true;
            run.FiredAt = caseFirstAt;
            triggers.Add(new IncidentTrigger(
                "throttle", $"throttle:{reading.Id}", caseFirstAt, reading.Id, reading.Label, detail, null, caseKey));
        }
        // Keys are copied with ToList first because a dictionary can't be changed while it is
        // enumerated.
        foreach (var key in _runs.Keys.Where(k => !seen.Contains(k)).ToList())
        {
            _runs.Remove(key);
        }
        foreach (var key in _spells.Keys.Where(k => !seen.Contains(k)).ToList())
        {
            _spells.Remove(key);
        }
        return triggers;
    }

    /// <summary>
    /// Example with hold 3 and window 5: ON, OFF, ON, OFF, ON fires on the fifth sample, timed at
    /// the first ON. An OFF sample for an id with no spell creates nothing.
    /// </summary>
    private long? ObserveSpell(string id, bool on, long atMs)
    {
        if (!_spells.TryGetValue(id, out var spell))
        {
            if (!on)
            {
                return null;
            }
            spell = new Spell();
            _spells[id] = spell;
        }
        spell.Last.Enqueue((atMs, on));
        if (on)
        {
            spell.On++;
        }
        // Drops the oldest samples and keeps On equal to the number of ON entries left in the
        // queue.
        while (spell.Last.Count > _window)
        {
            if (spell.Last.Dequeue().On)
            {
                spell.On--;
            }
        }
        // A window with no ON sample ends the spell, so a later ON opens a new spell that can fire
        // again.
        if (spell.On == 0)
        {
            _spells.Remove(id);
            return null;
        }
        if (spell.Fired || spell.On < _hold)
        {
            return null;
        }
        spell.Fired = true;
        // The fire time is the earliest ON sample still in the window, not the sample that reached
        // the count.
        spell.FiredAt = spell.Last.First(x => x.On).At;
        return spell.FiredAt;
    }

    /// <summary>Throttle flags whose spell or run has fired, sorted by id.</summary>
    public IReadOnlyList<ThrottleHeldResult> Held()
    {
        var result = new List<ThrottleHeldResult>();
        foreach (var (id, spell) in _spells)
        {
            if (spell.Fired)
            {
                result.Add(new ThrottleHeldResult(id, spell.FiredAt));
            }
        }
        foreach (var (id, run) in _runs)
        {
            if (run.Fired)
            {
                result.Add(new ThrottleHeldResult(id, run.FiredAt));
            }
        }
        // Ordinal sort gives a stable order whatever the dictionaries' enumeration order is.
        result.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
        return result;
    }

    private sealed class Spell
    {
        /// <summary>
        /// Count of ON entries in Last, updated on every enqueue and dequeue.
        /// </summary>
        public int On;
        public bool Fired;
        public long FiredAt;
        public readonly Queue<(long At, bool On)> Last = new();
    }

    /// <summary>
    /// One power-cause flag's continuous ON run: the clock the slot was running when
    /// it began (captured on the first reading the slot's clock resolved — the flag
    /// is raised after whatever the slot was doing, so the first sample can already be
    /// the limit's work and would serve as a baseline lower than what was dropped
    /// from), the consecutive samples at or below that baseline while the limit held
    /// (reset by any sample above it — relative, so a clock energy management lowers
    /// first is measured against what the slot ran), the same count for the pinned
    /// part at its temperature limit, and the first sample of each case — the
    /// incident's first-sample time and the timeline's amended span end.
    /// </summary>
    private sealed class Run
    {
        public int Count;
        public long Since;
        public bool Fired;
        public long FiredAt;
        public double? StartClock;
        public int DropCount;
        public long DropSince;
        public int HotCount;
        public long HotSince;
    }

    /// <summary>
    /// One bundle's sensor values keyed by id, with the slot clocks a power-cause
    /// flag is read against. Built once per bundle and only when a power-cause flag
    /// reads on, so the common sample (no flag held) never scans.
    /// </summary>
    private sealed class PartReadings
    {
        /// <summary>
        /// Every ok, finite reading by id; for a duplicate id, the later reading wins.
        /// </summary>
        private readonly Dictionary<string, float> _ok = new(StringComparer.Ordinal);
        /// <summary>
        /// Per-core clock values grouped by package key "cpu.N".
        /// </summary>
        private readonly Dictionary<string, List<float>> _coreClocks = new(StringComparer.Ordinal);

        public static PartReadings Of(IReadOnlyList<SensorReadingResult> readings)
        {
            var parts = new PartReadings();
            foreach (var reading in readings)
            {
                if (reading.Status != "ok" || reading.Value is not { } v || !float.IsFinite(v))
                {
                    continue;
                }
                parts._ok[reading.Id] = v;
                // A core inside a discovered package, which is the clock a flag is
                // read against when the hardware's own counter does not answer.
                var match = CpuCoreClock().Match(reading.Id);
                if (match.Success)
                {
                    var part = "cpu." + match.Groups["n"].Value;
                    if (!parts._coreClocks.TryGetValue(part, out var cores))
                    {
                        parts._coreClocks[part] = cores = [];
                    }
                    cores.Add(v);
                }
            }
            return parts;
        }

        /// <summary>
        /// The part's effective clock, read two ways so a drop under the limit
        /// settles on every machine lanverel runs on. The hardware's own
        /// <c>clock.effective</c> counter — LibreHardwareMonitor's APERF/MPERF over
        /// the last sampling period — is primary. Where it does not answer, the
        /// mean of the package's per-core clock readings stands in; a GPU falls
        /// back to its <c>clock.core</c> reading alone.
        /// </summary>
        public double? Clock(string part)
        {
            if (part.StartsWith("cpu.", StringComparison.Ordinal))
            {
                // Only a positive effective clock is used; a zero or absent counter falls back to
                // the core mean.
                if (_ok.TryGetValue(part + ".clock.effective", out var effective) && effective > 0)
                {
                    return effective;
                }
                // Average over every core reading this package exposes.
                return _coreClocks.TryGetValue(part, out var cores) && cores.Count > 0 ? cores.Average() : null;
            }
            // For a GPU, only a positive core clock counts; any other part gets null, so it has no
            // clock case.
            return part.StartsWith("gpu.", StringComparison.Ordinal) && _ok.TryGetValue(part + ".clock.core", out var gpu) && gpu > 0 ? gpu : null;
        }

        /// <summary>
        /// Whether a CPU package's die temperature is within <paramref name="marginC"/>
        /// of its TjMax — the limit it pitches against. False without both readings,
        /// so a sensor that does not answer means no "temperature at limit" case.
        /// AMD readers publish the TjOff headroom (<c>package.temperature.tjmax-offset</c>)
        /// rather than TjMax itself: the real ceiling is TjMax − TjOff, the PROCHOT
        /// point the package pitches against. Without the offset reading the ceiling
        /// is plain TjMax.
        /// </summary>
        public bool AtTemperatureLimit(string part, double marginC)
        {
            if (!part.StartsWith("cpu.", StringComparison.Ordinal))
            {
                return false;
            }
            // Both the package temperature and a positive TjMax are required; without them, the
            // part has no temperature case.
            if (!_ok.TryGetValue(part + ".package.temperature", out var temp) || !_ok.TryGetValue(part + ".package.temperature.tjmax", out var tjmax) || tjmax <= 0)
            {
                return false;
            }
            // The offset is used only if it lies in [0, TjMax). With TjMax 95, offset 10 and
            // margin 5, the test is temp ≥ 80; without the offset, it is temp ≥ 90.
            double offset = _ok.TryGetValue(part + ".package.temperature.tjmax-offset", out var off) && off >= 0 && off < tjmax ? off : 0f;
            return temp >= tjmax - offset - marginC;
        }
    }
}

/// <summary>A held throttle flag: its id and the first-sample time of the spell or run that fired.</summary>
internal sealed record ThrottleHeldResult(string Id, long SinceMs);

/// <summary>
/// The throttle watch fed off the sample feed: each sample is observed under a lock,
/// and the held flags are published as a snapshot readers take without locking.
/// </summary>
internal sealed class ThrottleVerdict(IncidentOptions options)
{
    private readonly ThrottleWatch _watch = new(options);
    /// <summary>
    /// Serializes Observe calls, because the detector's dictionaries are not synchronized.
    /// </summary>
    private readonly object _feed = new();
    private ThrottleHeldResult[] _held = [];

    public void Observe(BundleResult bundle, long atMs)
    {
        lock (_feed)
        {
            // Triggers are discarded here; this wrapper publishes only the held set.
            _ = _watch.Observe(bundle, atMs);
            // A new array is published each sample, so a reader holding an earlier array never
            // sees it change.
            Volatile.Write(ref _held, _watch.Held().ToArray());
        }
    }

    public ThrottleHeldResult[] Held => Volatile.Read(ref _held);
}
