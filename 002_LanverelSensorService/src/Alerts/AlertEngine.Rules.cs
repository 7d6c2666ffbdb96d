using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Lanverel.SensorService.Alerts;

// =====================================================================
// The rule engine.
//
// Every rule, every sweep (~1 s), Service thread, nothing awaits:
//
//   met?      value/band/fan-stopped/sensor-lost: the READING status says so.
//             nvme-limit is NOT a single reading — the sensor side publishes
//             no limit — so it computes the verdict from (drive temperature)
//             >= (that drive's warning temperature), and it reports readings
//             without a value as absent.
//             smart-change is a CHOICE over the backend's own lifetime
//             counters, exactly as hardware-error is a choice over Event Log
//             records. hardware-error needs more than the last event time.
//
//   arrival:  timestamp compares inside the payload only — never host clock
//             against host clock (pipeline timing can change the publish time
//             without the sensor changing) except the freshness checks, which are
//             about THIS host's read.
//
// Rule state lives in this class, NOT in the log; only the SMART baseline and the
// hardware-error cursor are kept in the log's state. The log is always complete.
// Restart loses rule state only; the next sweep re-evaluates from current readings.
//
// One rule, one thread. The whole decision is synchronous over a snapshot and the
// state this class owns; the caller applies outside that work.
// =====================================================================

/// The single rule-evaluation entry point.
///
/// Pure core: <see cref="Evaluate"/> over the collector's last-good data plus this
/// engine's own state, returning the events to apply. The IO shell stays separate.
internal sealed partial class AlertEngine
{
    // A drive's temperature reading: storage.<n>.temperature.
    private static readonly Regex StorageTemp = new(@"^storage\.\d+\.temperature$", RegexOptions.CultureInvariant);

    /// A fan seen turning this recently before it reads zero is taken to have
    /// stopped, so its zero counts toward the rule even when the service does
    /// not drive it.
    public const long RecentlyTurningMs = 60_000;

    /// How old the fan read may be before the quiet report is turned off rather
    /// than believed — the collector's own FanFreshnessMs. A fork of it here
    /// would disagree about when a fan has been silent, and the report would go
    /// out detailing a silence the collector had given up on.
    private const long FanStaleMs = 30_000;

    /// How long the collector serves a stopped fan before letting it go.
    private const long FanGoneMs = 60_000;

    /// The SSD thermal hysteresis margin: stay active until current < limit - margin; above that the
    /// condition is still met (active stays). The firmware limit is
    /// not an invariant, so the margin is the safety floor.
    public const double NvmeClearMarginC = 2.0;

    // --- Dependencies, state -------------------------------------------------
    private readonly IAlertLog _log;
    private readonly Func<string> _newId;
    private readonly Dictionary<string, RuleState> _states = new(StringComparer.Ordinal);
    private readonly Dictionary<string, FanTrack> _fans = new(StringComparer.Ordinal);
    private long? _fanSnapshotSeenAt;
    private readonly Dictionary<string, Presence> _presence = new(StringComparer.Ordinal);
    private bool _readingsPublishedBefore;

    // Smart-drive change detection state. Baseline survives restart through the log;
    // each read is processed once, gated by its ReadAt.
    private long? _smartSeenAt;
    private (long SnapshotMs, List<SmartChangeRow> Rows, bool First)? _smartChanges;

    // Hardware error feed state. The cursor and count survive restart through the
    // log; each read is processed once, gated by its ReadAt.
    private long? _hardwareSeenAt;
    private (long SnapshotMs, int New, JsonObject? Evidence, string Level, bool First)? _hardwareNew;

    public AlertEngine(IAlertLog log, Func<string>? newId = null)
    {
        _log = log;
        // The default id is "al-" plus 12 hex characters of a GUID, 15 characters in all; callers
        // may pass their own source.
        _newId = newId ?? (() => "al-" + Guid.NewGuid().ToString("N")[..12]);
    }

    // --- Fed once per sweep, before rules ------------------------------------
    // Remembers which fans are turning and which channels are expected to stay
    // still. A zero reading's meaning is context, not level: a channel the service
    // drives (Controllable, NOT Auto, nothing blocking it) is one whose stop
    // counts; otherwise a zero counts only right after the fan was seen turning.
    //
    // Timed on the snapshot's OWN counter, never now: a fan module that stops
    // being read keeps publishing its last values, and keying on the host clock
    // would count the channel as turning while it has no read at all. Each
    // snapshot is processed once.
    private void FeedFans(AlertFanInput f)
    {
        // A snapshot already processed is skipped, so sweeps over the same snapshot neither move
        // timestamps nor re-judge the window.
        if (f.Fans is null || f.At is null || f.At == _fanSnapshotSeenAt) return;
        _fanSnapshotSeenAt = f.At.Value;

        var channels = new Dictionary<string, AlertFanChannel>(StringComparer.Ordinal);
        foreach (var ch in f.Channels) channels[ch.ChannelId] = ch;

        foreach (var fan in f.Fans)
        {
            channels.TryGetValue(fan.Id, out var ch);
            // LastSeenAt is not refreshed here either, so for an active rule a channel unreadable
            // for longer than FanGoneMs reads as gone.
            if (ch?.Unreadable is not null) continue;  // unread is not at rest — holds classification
            if (ch?.TachShownOn is not null) continue; // a sibling's tach, shown here only
            if (fan.Rpm is not { } r) continue;
            var driven = ch is not null && ch.Controllable && !ch.Auto && ch.BlockReason is null;
            if (!_fans.TryGetValue(fan.Id, out var t))
            {
                // A fan first seen at zero has no LastTurningAt, so its zero counts only if the
                // channel is driven.
                t = new FanTrack { Label = fan.Label, Driven = driven, LastSeenAt = f.At.Value };
                _fans[fan.Id] = t; // "when was it turning", unbounded — says nothing about NOW.
            }
            t.Label = fan.Label;
            t.LastSeenAt = f.At.Value;
            t.Driven = driven;
            if (r > 0)
            {
                // Turning again ends the zero window and its judgement; the next zero starts both
                // afresh.
                t.LastTurningAt = f.At.Value;
                t.LastRpm = r;
                t.ZeroSince = null;
                t.Expected = false;
            }
            // What the sweep first saw at zero — the base the window is judged
            // from.
            else if (t.ZeroSince is null)
            {
                t.ZeroSince = f.At.Value;
                // Expected is judged once, at the first zero. Example: turning at 100_000 and zero
                // at 150_000 is 50_000 apart, within 60_000, so it counts. A first zero at 170_000
                // does not count unless the channel is driven.
                t.Expected = driven || (t.LastTurningAt is { } lt && f.At.Value - lt <= RecentlyTurningMs);
            }
            // The window only ever strengthens its own judgement.
            else if (driven) t.Expected = true;
        }
    }

    // Presence of one reading through the snapshot stream: present and Ok
    // refreshes it; absent with a reason marks it withheld (known, not lost);
    // absent without one starts (or continues) its missing time.
    private void TrackPresence(string id, string label, string? unit, double? value, bool ok, string? reason, long now)
    {
        // A reading first seen not Ok creates no entry, so it cannot count as lost until it has
        // once been Ok.
        _presence.TryGetValue(id, out var p);
        if (ok)
        {
            if (p is null) _presence[id] = new Presence { Label = label, Unit = unit, LastOkAt = now, LastValue = value };
            else { p.Label = label; p.LastOkAt = now; p.LastValue = value; p.MissingSince = null; p.Withheld = null; }
        }
        else if (p is not null)
        {
            // Clearing MissingSince means a later unexplained absence starts its missing time from
            // then.
            if (reason is not null) { p.Withheld = reason; p.MissingSince = null; } // known and withheld — not absence
            else { p.MissingSince ??= now; p.Withheld = null; }
        }
    }

    // Decreases are ignored — back under the limit is the rule's hysteresis path.
    private static bool Rose(double? was, double? now) => was is { } a && now is { } b && b > a;

    private static bool Rose(ulong? was, ulong? now) => was is { } a && now is { } b && b > a;

    // Drives that appeared later have no baseline and stay quiet that sweep.
    // Rows are rebuilt from current drives every sweep; Unavailable drives
    // contribute no rows. Each read is processed once, gated by ReadAt.
    private void FeedSmart(AlertSmartInput s)
    {
        if (s.Drives is null || s.ReadAt is not { } seen || seen == _smartSeenAt) return;
        _smartSeenAt = seen;

        var baseline = _log.State.SmartBaseline ?? new Dictionary<string, SmartBaselineDrive>();
        var next = new Dictionary<string, SmartBaselineDrive>(StringComparer.Ordinal);
        var rows = new List<SmartChangeRow>();
        for (var i = 0; i < s.Drives.Length; i++)
        {
            var d = s.Drives[i];
            // The key is index plus model. A drive that changes index has no baseline under its
            // new key and stays quiet for that read; two drives of one model keep separate
            // baselines.
            var key = $"{i}:{d.Model}";
            // Every drive OBSERVED this sweep becomes a baseline — including the
            // Unavailable one. The rows below still only come from Available drives.
            next[key] = new SmartBaselineDrive
            {
                Model = d.Model,
                WearPercent = d.WearPercent,
                ReallocatedSectors = d.ReallocatedSectors,
                MediaErrors = d.MediaErrors,
                SmartHealthOk = d.SmartHealthOk,
                SeenAt = seen,
            };
            // A key missing from the stored baseline or a drive marked Unavailable gives no rows,
            // yet its values above still replace the baseline.
            if (!baseline.TryGetValue(key, out var prev) || d.Unavailable) continue;

            if (Rose(prev.WearPercent, d.WearPercent))
                rows.Add(new SmartChangeRow(d.Model, AlertFacts.SmartChange(d.Model, "wear", prev.WearPercent, d.WearPercent), false));
            if (Rose(prev.ReallocatedSectors, d.ReallocatedSectors))
                rows.Add(new SmartChangeRow(d.Model, AlertFacts.SmartChange(d.Model, "reallocated", prev.ReallocatedSectors, d.ReallocatedSectors), false));
            if (Rose(prev.MediaErrors, d.MediaErrors))
                rows.Add(new SmartChangeRow(d.Model, AlertFacts.SmartChange(d.Model, "integrity", prev.MediaErrors, d.MediaErrors), false));
            // Health flipping passed → failed is a change alerts as an error
            // (the rule's limit), unlike the warn-level counter diffs above.
            if (prev.SmartHealthOk == true && d.SmartHealthOk == false)
                rows.Add(new SmartChangeRow(d.Model, AlertFacts.SmartChange(d.Model, "health", null, null), true));
        }

        // No baseline yet means first contact: nothing to compare against, the
        // rule waits for the next read.
        var first = baseline.Count == 0;

        // The baseline is replaced, not merged. A drive missing from this read drops out of it and
        // starts over as first contact for its key when it returns.
        _log.State.SmartBaseline = next;
        _log.SaveState();
        _smartChanges = (seen, rows, first);
    }

    // Hardware error events: unknown is sacred. A fresh read arms detection; a read
    // failure leaves cursor and count as they were. At every armed read the cursor moves
    // to the newest matching record's clock; the device count diff promises no times.
    private void FeedHardwareErrors(AlertWheaInput h)
    {
        // A failed read changes nothing, not even the once-per-read gate, so the next good read is
        // processed.
        if (!h.Read || h.ReadAt is not { } seen || seen == _hardwareSeenAt) return;
        _hardwareSeenAt = seen;

        var state = _log.State;
        var cursor = state.HardwareErrorCursor;
        var total = state.HardwareErrorTotal;
        // Recent is read as newest-first, here and where the newest time is taken below.
        // LastEventMs wins when present; with neither, latest is null and the cursor keeps its old
        // value after an armed read.
        var latest = h.LastEventMs
            ?? (h.Recent.Length == 0 ? null : h.Recent[0].TimeMs);

        // First contact: both empty — establish a read baseline and report nothing.
        if (cursor is null && total is null)
        {
            // Even when latest is null the total is stored, so the next read is not first contact.
            // From then on a null cursor makes every timed record count as new.
            state.HardwareErrorCursor = latest;
            state.HardwareErrorTotal = h.Total;
            _log.SaveState();
            _hardwareNew = (seen, 0, (JsonObject?)null, "warn", true);
            return;
        }

        // Matching events newer than the cursor. A null TimeMs is unusable: only the
        // device count diff counts those.
        var new_ = h.Recent.Where(e => e.TimeMs is { } t && (cursor is null || t > cursor)).ToList();
        // Count diff, clamped at zero: a stored total of 5 and a read of 8 give 3; a read that
        // drops to 2 gives 0. With no stored total it adds nothing.
        var previous = total is { } known ? Math.Max(0, h.Total - known) : 0;
        // Max, not sum: the timed records and the device count diff can describe the same records,
        // so adding them would count one record twice. Example: two timed records newer than the
        // cursor and a count up by 3 give 3, not 5.
        var extra = Math.Max(new_.Count, previous);
        if (extra > 0)
        {
            var fatalN = new_.Count(e => e.Severity == "fatal");
            var corrN = new_.Count(e => e.Severity is "corrected" or "recoverable");
            var newest = new_.Count > 0 ? new_[0].TimeMs : latest;
            // The fatal and corrected split is given only when timed records exist; a count-only
            // diff passes null.
            var ev = AlertFacts.HardwareErrors(extra, new_.Count > 0 ? fatalN : null, new_.Count > 0 ? corrN : null, newest);
            _hardwareNew = (seen, extra, ev, fatalN > 0 ? "error" : "warn", false);
        }
        else _hardwareNew = (seen, 0, (JsonObject?)null, "warn", false);

        // A read without any record time leaves the cursor where it was.
        state.HardwareErrorCursor = latest ?? cursor;
        state.HardwareErrorTotal = h.Total;
        _log.SaveState();
    }

    // Wire the words in WHY.
    private static WaitingV Waiting(string why, string? reason = null) => new(AlertFacts.Waiting(why, reason));

    // --------------------------------------------------------------- rules
    private static AlertMetric? MetricById(AlertInputs inputs, string id) =>
        inputs.Metrics.FirstOrDefault(m => m.Id == id);

    private static AlertReading? ReadingById(AlertInputs inputs, string id) =>
        inputs.Readings?.FirstOrDefault(r => r.Id == id);

    /// A rule recorded without a band level is judged as "high".
    private static Verdict EvaluateBand(AlertRule rule, AlertInputs inputs)
    {
        var metric = MetricById(inputs, rule.MetricId!);
        if (metric is null) return Waiting("not-arrived");
        // Only a band-carrying approximate metric waits.
        if (metric.Band is not null && metric.Approximate) return Waiting("approximate");
        var level = rule.Band ?? "high";
        return AlertMetrics.Meets(metric.Band, level)
            ? new MetV(metric.Value, metric.Unit,
                AlertFacts.BandMet(metric.Value, metric.Unit, level), rule)
            : new ClearV(metric.Value, AlertFacts.BandClear(level, metric.Value, metric.Unit));
    }

    // A reading looked up first among the readings, then among the metrics. The
    // reason comes through unchanged; an approximate metric value is flagged.
    private sealed record Found(double? Value, string? Unit, string? Reason, bool Approximate);

    private static Found? FindReading(AlertInputs inputs, string id)
    {
        if (ReadingById(inputs, id) is { } r) return new Found(r.Value, r.Unit, r.Reason, false);
        var m = MetricById(inputs, id);
        // A null value is not flagged approximate, so it reaches the unavailable path with its
        // reason.
        return m is null ? null : new Found(m.Value, m.Unit ?? AlertMetrics.UnitOf(id), m.Reason, m.Value is not null && m.Approximate);
    }

    private static Verdict EvaluateValue(AlertRule rule, AlertInputs inputs, RuleState st)
    {
        var found = FindReading(inputs, rule.ReadingId!);
        if (found is null) return Waiting("not-arrived");
        if (found.Approximate) return Waiting("approximate");
        if (found.Value is not { } v) return Waiting("unavailable", found.Reason);

        // No threshold means 0.
        var threshold = rule.Threshold ?? 0;
        var clear = rule.ClearThreshold ?? threshold;
        var side = rule.Above ? "above" : "below";
        var met = rule.Above ? v > threshold : v < threshold;
        // Hysteresis: green only once `clear` is crossed on the other side (`clear`
        // defaults to `threshold` itself — crossing back is enough).
        var green = rule.Above ? v < clear : v > clear;
        var verdict = new MetV(v, found.Unit,
            AlertFacts.ValueMet(v, found.Unit, side, threshold), rule);

        if (st.Active) return green ? new ClearV(v, AlertFacts.ValueClear(side, clear, v, found.Unit)) : verdict;
        return met ? verdict : new ClearV(v);
    }

    /// A fan read problem holds the rule in waiting. A stale fan read turns the
    /// report off rather than believing it. An active rule follows the fan it
    /// fired on: gone from the collector clears, turning again clears, still at
    /// zero stays met.
    private Verdict EvaluateFanStopped(AlertRule rule, AlertFanInput f, long now, RuleState st)
    {
        if (f.Fans is null || f.At is not { } at) return Waiting(f.Problem ? "fans-unread" : "fans-not-read");
        // Host clock against the snapshot's time: a read older than 30_000 ms is not believed.
        if (now - at > FanStaleMs) return new WaitingV(AlertFacts.FansStale(now - at));

        // An active rule follows the fan it fired on, even when the rule itself names no fan.
        if (st.Active && st.Focused?.Kind == "fan-stopped" && st.Focused.FanId is { } kept)
        {
            if (!_fans.TryGetValue(kept, out var t) || now - t.LastSeenAt > FanGoneMs)
                return new ClearV(null, AlertFacts.FanGone());
            if (t.ZeroSince is null) return new ClearV(t.LastRpm is { } a ? a : null, AlertFacts.FanTurning(t.LastRpm ?? 0));
            return new MetV(0, "rpm", AlertFacts.FanStill(t.Label), st.Focused, t.ZeroSince);
        }

        // Without a fan id, the first expected zero in the track's enumeration order fires, and
        // the verdict is narrowed to that one fan.
        var ids = rule.FanId is null ? _fans.Keys.ToList() : new List<string> { rule.FanId };
        foreach (var id in ids)
        {
            if (_fans.TryGetValue(id, out var t) && t.ZeroSince is { } zs && t.Expected && now - t.LastSeenAt <= FanGoneMs)
                return new MetV(0, "rpm", AlertFacts.FanMet(t.Label, t.Driven, t.LastRpm, t.LastTurningAt),
                    rule with { FanId = id, Label = t.Label }, zs);
        }
        // Reached only when nothing fired: a named fan never tracked waits instead of reporting
        // clear.
        if (rule.FanId is not null && !_fans.ContainsKey(rule.FanId)) return Waiting("no-fan-id");
        return new ClearV();
    }

    private Verdict EvaluateSensorLost(AlertRule rule, RuleState st)
    {
        string? asking = st.Active && st.Focused?.Kind == "sensor-lost" ? st.Focused.ReadingId : null;
        if (asking is not null)
        {
            if (!_presence.TryGetValue(asking, out var p)) return new ClearV(null, AlertFacts.LostUnlisted()); // object vanished
            if (p.MissingSince is null)
            {
                if (p.Withheld is null) return new ClearV(p.LastValue, AlertFacts.LostArriving(p.LastValue, p.Unit));
                return new ClearV(null, AlertFacts.LostWithheld(p.Withheld));
            }
            return new MetV(null, p.Unit, AlertFacts.LostStill(p.Label), st.Focused, p.MissingSince);
        }

        var ids = rule.ReadingId is null ? _presence.Keys.ToList() : new List<string> { rule.ReadingId };
        foreach (var id in ids)
        {
            if (!_presence.TryGetValue(id, out var p)) continue;
            if (p.MissingSince is not { } ms) continue;
            return new MetV(null, p.Unit, AlertFacts.LostMet(p.Label, p.LastValue, p.Unit, p.LastOkAt),
                rule with { ReadingId = id, Label = p.Label }, ms);
        }
        // Named, and never seen — worth saying why quiet. A reading known but
        // withheld is not "not arrived"; the words say which it is.
        if (rule.ReadingId is not null)
        {
            if (!_presence.TryGetValue(rule.ReadingId, out var known)) return Waiting("lost-not-arrived");
            if (known.Withheld is { } reason) return new ClearV(null, null, AlertFacts.Withheld(reason));
        }
        return new ClearV();
    }

    // One drive's name: the first number in the id is the drive (shown 1-based),
    // the first device path segment gives the kind.
    internal static string DriveName(string id, string device)
    {
        var p = id.Split('.');
        // Example: id storage.0.temperature with device /nvme/0 gives "Drive 1 (NVMe)"; an id with
        // no number gives "Drive ?".
        var n = p.Length > 1 && int.TryParse(p[1], out var i) ? (i + 1).ToString() : "?";
        var d = device.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        var t = d == "nvme" ? " (NVMe)" : d == "ssd" ? " (SSD)" : "";
        return $"Drive {n}{t}";
    }

    private static Verdict EvaluateNvmeLimit(AlertRule rule, AlertInputs inputs, RuleState st)
    {
        var readings = inputs.Readings;
        if (readings is null) return Waiting("no-readings");
        // The $ anchor keeps storage.<n>.temperature.warning from being taken as a drive
        // temperature itself.
        var temps = readings.Where(r => StorageTemp.IsMatch(r.Id)
            && (rule.Drive is null || r.Id == rule.Drive + ".temperature")).ToList();
        if (temps.Count == 0) return Waiting(rule.Drive is null ? "nvme-none" : "nvme-no-drive");

        string? focusDrive = st.Active && st.Focused?.Kind == "nvme-limit" ? st.Focused.Drive : null;
        // The focused drive is judged first, so an active rule follows the drive it fired on
        // before another drive can return a met verdict. The trailing dot keeps storage.1 from
        // matching storage.10.
        var ordered = focusDrive is null
            ? temps
            : temps.Where(t => t.Id.StartsWith(focusDrive + ".", StringComparison.Ordinal))
                .Concat(temps.Where(t => !t.Id.StartsWith(focusDrive + ".", StringComparison.Ordinal))).ToList();

        var whys = new List<JsonObject>();
        foreach (var t in ordered)
        {
            var prefix = t.Id[..^".temperature".Length];
            var name = DriveName(t.Id, t.Device);
            // The limit sits beside the drive temperature under the same prefix.
            var warnSensor = readings.FirstOrDefault(r => r.Id == prefix + ".temperature.warning");
            double warning;
            if (warnSensor is null) { whys.Add(AlertFacts.NvmeWhy(name, "not-published")); continue; }
            if (warnSensor.Value is { } wv) warning = wv;
            else
            {
                whys.Add(warnSensor.Reason == "limit_not_reported"
                    ? AlertFacts.NvmeWhy(name, "not-reported") : AlertFacts.NvmeWhy(name, "reason", warnSensor.Reason));
                continue;
            }
            if (t.Value is not { } current) { whys.Add(AlertFacts.NvmeWhy(name, "reason", t.Reason)); continue; }
            var verdict = new MetV(current, "C", AlertFacts.NvmeMet(name, current, warning),
                rule with { Drive = prefix, Label = name });
            if (focusDrive == prefix)
                return current < warning - NvmeClearMarginC ? new ClearV(current, AlertFacts.NvmeClear(warning, current)) : verdict;
            if (current >= warning) return verdict;
        }
        // Waiting only when every drive gave a reason; if any drive was judged and none fired, the
        // rule is clear. A focused drive that cannot be judged only adds a reason, and the outcome
        // then rests on the other drives.
        return whys.Count == temps.Count ? new WaitingV(AlertFacts.NvmeWaiting(whys)) : new ClearV();
    }

    // Detection is a wear increase, a reallocated-sector increase, a media-error
    // increase, or SMART health passed → failed, against the baseline. One event
    // per read lists every change of the matching drives.
    private Verdict EvaluateSmartChange(AlertRule rule, AlertSmartInput s, RuleState st)
    {
        if (s.Drives is null || _smartChanges is not { } pair)
            return Waiting(s.Problem ? "drives-unread" : "drives-not-read");
        // First contact stays until a read with a new ReadAt is fed.
        if (pair.First) return Waiting("drives-first");

        // The same ReadAt is offered on every sweep until a new read arrives; LastEventAt holds
        // the snapshot time already recorded, so each read makes at most one event per rule.
        if (st.LastEventAt == pair.SnapshotMs)
            return new ClearV(null, null, AlertFacts.At("last-look", pair.SnapshotMs));

        // Here rule.Drive is matched against the model, unlike the index prefix nvme-limit uses.
        var rows = pair.Rows.Where(c => rule.Drive is null || c.Model == rule.Drive).ToList();
        if (rows.Count == 0)
            return new ClearV(null, null, AlertFacts.At("no-change", pair.SnapshotMs));
        return new EventV(pair.SnapshotMs, rows.Count,
            AlertFacts.SmartChanges(rows.Select(c => c.Fact)),
            rows.Any(c => c.HealthBad) ? "error" : "warn");
    }

    // One event per read that found new records; its level was fixed when the
    // read was fed.
    private Verdict EvaluateHardwareError(AlertWheaInput h, RuleState st)
    {
        if (!h.Read || _hardwareNew is not { } pair)
            return Waiting(h.Problem ? "errors-unread" : "errors-not-read");
        if (pair.First) return Waiting("errors-first");
        if (st.LastEventAt == pair.SnapshotMs || pair.New == 0)
            return new ClearV(null, null, AlertFacts.At("no-new-record", pair.SnapshotMs));
        return new EventV(pair.SnapshotMs, pair.New, pair.Evidence!, pair.Level);
    }

    // --------------------------------------------------------------- evaluate

    private Verdict EvaluateRule(AlertRule rule, AlertInputs inputs, long now, RuleState st) => rule.Kind switch
    {
        "band" => EvaluateBand(rule, inputs),
        "value" => EvaluateValue(rule, inputs, st),
        "fan-stopped" => EvaluateFanStopped(rule, inputs.Fans, now, st),
        "sensor-lost" => EvaluateSensorLost(rule, st),
        "nvme-limit" => EvaluateNvmeLimit(rule, inputs, st),
        "smart-change" => EvaluateSmartChange(rule, inputs.Smart, st),
        "hardware-error" => EvaluateHardwareError(inputs.HardwareErrors, st),
        _ => Waiting("unknown-kind"),
    };

    /// Honest running peak: the worst value seen while active,
    /// kind-appropriate — value-below records its running MINIMUM, never a max.
    private static double? PeakOf(AlertRule rule, double? current, double? value)
    {
        if (value is null) return current;
        if (current is null) return value;
        // Example: a value-below rule seeing 12 then 9 keeps 9; every other kind keeps the larger
        // value.
        return rule.Kind == "value" && !rule.Above ? Math.Min(current.Value, value.Value) : Math.Max(current.Value, value.Value);
    }

    // --- State transitions (per rule, synchronous) ----------------------------
    private void Fire(AlertRule rule, MetV verdict, long now, RuleState st, List<AlertEngineEvent> events)
    {
        // Example: met since 10_000 and fired at 40_000 gives 30_000 sustained.
        var sustainedMs = now - (st.MetSince ?? now);
        var evidence = AlertFacts.Fired((JsonObject)verdict.Reading.DeepClone(), sustainedMs);

        // A level from the verdict wins; otherwise only a critical band is an error.
        var level = verdict.Level ?? (rule.Kind == "band" && rule.Band == "critical" ? "error" : "warn");
        var id = _newId();
        var focusedJson = verdict.Focused.ToJson();
        var record = new JsonObject
        {
            ["id"] = id,
            ["ruleId"] = rule.Id,
            ["kind"] = rule.Kind,
            ["rule"] = focusedJson.DeepClone(),
            ["firedAt"] = now,
            ["clearedAt"] = null,
            ["peakValue"] = verdict.Value,
            ["unit"] = verdict.Unit,
            ["evidence"] = evidence,
            ["clearedEvidence"] = null,
            ["oneShot"] = false,
        };
        _log.Append(record);
        // Each JsonNode can have only one parent, so the log and the event each get their own
        // copy; focusedJson goes into the event and its clone into the record.
        events.Add(new AlertEngineEvent("fired", rule.Id, (JsonObject)record.DeepClone(), focusedJson, level, id));

        st.Active = true;
        st.ActiveSince = now;
        st.LogId = id;
        st.Peak = verdict.Value;
        st.Unit = verdict.Unit;
        st.Focused = verdict.Focused;
    }

    private void Clear(AlertRule rule, ClearV verdict, long now, RuleState st, List<AlertEngineEvent> events)
    {
        var focusedJson = (st.Focused ?? rule).ToJson();
        var logId = st.LogId;
        // Without a log id nothing is written and no event goes out, but the state below is still
        // reset.
        if (logId is not null)
        {
            var duration = st.ActiveSince is { } a ? now - a : (long?)null;
            var cleared = verdict.Words is null ? null : AlertFacts.Cleared(verdict.Words, duration);
            var peak = st.Peak;
            _log.Update(logId, e =>
            {
                e["clearedAt"] = now;
                // Cloned because the same cleared evidence is also attached to the event record
                // below.
                e["clearedEvidence"] = cleared?.DeepClone();
                e["peakValue"] = peak;
            }, true);
            var record = new JsonObject
            {
                ["id"] = logId, ["ruleId"] = rule.Id, ["kind"] = rule.Kind,
                ["rule"] = focusedJson.DeepClone(), ["clearedAt"] = now,
                ["peakValue"] = peak, ["unit"] = st.Unit, ["clearedEvidence"] = cleared?.DeepClone(),
            };
            events.Add(new AlertEngineEvent("cleared", rule.Id, record, focusedJson, "ok", logId));
        }

        st.Active = false;
        st.ActiveSince = null;
        st.LogId = null;
        st.Peak = null;
        st.Unit = null;
        st.Focused = null;
        st.MetSince = null;
    }

    // A one-shot event: one log record, already closed in the sense that it never
    // clears, and no sustain clock.
    private void RecordEvent(AlertRule rule, EventV verdict, long now, RuleState st, List<AlertEngineEvent> events)
    {
        var id = _newId();
        var rj = rule.ToJson();
        var record = new JsonObject
        {
            ["id"] = id, ["ruleId"] = rule.Id, ["kind"] = rule.Kind,
            ["rule"] = rj.DeepClone(), ["firedAt"] = now, ["clearedAt"] = null,
            ["peakValue"] = verdict.Count, ["unit"] = null, ["evidence"] = verdict.Evidence.DeepClone(),
            ["clearedEvidence"] = null, ["oneShot"] = true,
        };
        _log.Append(record);
        events.Add(new AlertEngineEvent("event", rule.Id, (JsonObject)record.DeepClone(), rj, verdict.Level, id));
        // The snapshot time, not now, so the comparisons in the event rules match it.
        st.LastEventAt = verdict.At;
    }

    private void Apply(AlertRule rule, Verdict verdict, long now, RuleState st, List<AlertEngineEvent> events)
    {
        var sustain = rule.Duration;
        switch (verdict)
        {
            case WaitingV w:
                // A rule not active forgets its sustain clock and says why it waits;
                // an active one stays active and says why it cannot judge now.
                if (!st.Active)
                {
                    // Any waiting sweep restarts the sustain clock of a rule that has not fired
                    // yet.
                    st.MetSince = null;
                    st.Status = new AlertRuleStatus(rule.Id, "waiting",
                        st.Status.Phase == "waiting" ? st.Status.Since : now, w.Why);
                }
                else
                    st.Status = new AlertRuleStatus(rule.Id, "active", st.ActiveSince,
                        AlertFacts.ActiveWaiting(w.Why), st.Focused?.ToJson(), st.Unit);
                break;
            case ClearV c:
                if (st.Active) Clear(rule, c, now, st, events);
                st.MetSince = null;
                st.Status = new AlertRuleStatus(rule.Id, "clear", null, c.Detail);
                break;
            case MetV m:
                if (st.Active)
                {
                    var better = PeakOf(rule, st.Peak, m.Value);
                    // The log is written only when the peak actually moves, not once per sweep.
                    if (better != st.Peak)
                    {
                        st.Peak = better;
                        if (st.LogId is { } id)
                            _log.Update(id, e => e["peakValue"] = better, false);
                    }
                    st.Status = new AlertRuleStatus(rule.Id, "active", st.ActiveSince,
                        AlertFacts.Active(), (st.Focused ?? rule).ToJson(), st.Unit);
                    break;
                }
                // An earlier met moment still counts. Since never points ahead of
                // now — a negative age on an evidence line is worse than none.
                st.MetSince = st.MetSince is null ? (m.Since is { } s ? Math.Min(s, now) : now)
                    : m.Since is { } ms && ms < st.MetSince.Value ? ms : st.MetSince;
                var metFor = now - st.MetSince;
                // A duration of 0 fires on the first met sweep.
                if (metFor >= sustain)
                {
                    Fire(rule, m, now, st, events);
                    st.Status = new AlertRuleStatus(rule.Id, "active", now, AlertFacts.Active(),
                        m.Focused.ToJson(), m.Unit);
                }
                else
                    st.Status = new AlertRuleStatus(rule.Id, "pending", st.MetSince,
                        AlertFacts.Pending(m.Reading, sustain), m.Focused.ToJson(), m.Unit);
                break;
            case EventV ev:
                RecordEvent(rule, ev, now, st, events);
                // An event kind never becomes active; it goes straight back to clear.
                st.Status = new AlertRuleStatus(rule.Id, "clear", null, AlertFacts.At("recorded", now));
                break;
        }
    }

    /// <summary>
    /// One sweep: returns the state transitions this snapshot caused (in rule
    /// order) for the IO layer to emit and write the log for. Only the rules of
    /// the current tier take part.
    /// </summary>
    public IReadOnlyList<AlertEngineEvent> Evaluate(
        IReadOnlyList<AlertRule> allRules, bool control, AlertInputs inputs, long now)
    {
        var rules = AlertRule.ForTier(allRules, control);
        var events = new List<AlertEngineEvent>();
        FeedPresence(inputs, now); // after evaluate's inputs, before rules
        FeedFans(inputs.Fans);     // and ahead of every rule, fan-stopped among them

        // Smart-drives and hardware error feeds: process only once per matching snapshot.
        if (rules.Any(r => r.Enabled && r.Kind == "smart-change")) FeedSmart(inputs.Smart);
        if (rules.Any(r => r.Enabled && r.Kind == "hardware-error")) FeedHardwareErrors(inputs.HardwareErrors);

        var live = new HashSet<string>(StringComparer.Ordinal);
        foreach (var rule in rules)
        {
            live.Add(rule.Id);
            // Disabled and window-judged rules lose their state every sweep.
            if (!rule.Enabled || AlertMetrics.JudgedBy(rule) == "window")
            {
                Drop(rule.Id, events);
                continue;
            }
            if (!_states.TryGetValue(rule.Id, out var st)) _states[rule.Id] = st = new RuleState(rule.Id);
            Apply(rule, EvaluateRule(rule, inputs, now, st), now, st, events);
        }
        // Rules no longer in this sweep's list.
        foreach (var id in _states.Keys.ToList())
            if (!live.Contains(id)) Drop(id, events);
        return events;
    }

    /// <summary>A rule that left: its state goes; only an active one reports being dropped.</summary>
    private void Drop(string ruleId, List<AlertEngineEvent> events)
    {
        if (!_states.Remove(ruleId, out var st)) return;
        // The dropped event carries the log id; the record itself is not closed here.
        if (st.Active) events.Add(new AlertEngineEvent("dropped", ruleId, null, null, "ok", st.LogId));
    }

    /// <summary>Current per-rule status for the service state file (every tier).</summary>
    public List<AlertRuleStatus> Statuses(IReadOnlyList<AlertRule> allRules)
    {
        var list = new List<AlertRuleStatus>(allRules.Count);
        foreach (var r in allRules)
        {
            // Window-judged rules never hold state in this class, so their status comes from the
            // rule alone.
            if (AlertMetrics.JudgedBy(r) == "window")
            {
                list.Add(new AlertRuleStatus(r.Id, r.Enabled ? "window" : "off", null));
                continue;
            }
            list.Add(_states.TryGetValue(r.Id, out var st)
                ? st.Status
                : new AlertRuleStatus(r.Id, r.Enabled ? "clear" : "off", null));
        }
        return list;
    }

    /// <summary>
    /// Restart wipes state only: a met-but-not-yet-fired sustain
    /// clock is gone, a still-met rule re-fires after another full sustain, a
    /// now-clear rule writes nothing. Active records stay open in the log — no
    /// new record appears for them, no clear either.
    /// </summary>
    public void Reset()
    {
        // Only in-memory state goes. The SMART baseline and error cursor stay in the log, so a
        // read fed again after Reset compares against itself and finds nothing new.
        _states.Clear();
        _fans.Clear();
        _fanSnapshotSeenAt = null;
        _presence.Clear();
        _readingsPublishedBefore = false;
        _smartSeenAt = null;
        _smartChanges = null;
        _hardwareSeenAt = null;
        _hardwareNew = null;
    }

    // What a rule's evaluation concluded this sweep.
    private abstract record Verdict;
    private sealed record ClearV(double? Value = null, JsonObject? Words = null, JsonObject? Detail = null) : Verdict;
    private sealed record MetV(double? Value, string? Unit, JsonObject Reading, AlertRule Focused, long? Since = null, string? Level = null) : Verdict;
    private sealed record WaitingV(JsonObject Why) : Verdict;
    private sealed record EventV(long At, int Count, JsonObject Evidence, string Level) : Verdict;

    private sealed class RuleState
    {
        public long? MetSince;
        public bool Active;
        public long? ActiveSince;
        public string? LogId;
        public double? Peak;
        public string? Unit;
        public AlertRule? Focused;
        public long? LastEventAt;       // the event `at` already recorded (event kind)
        public AlertRuleStatus Status;
        public RuleState(string ruleId) => Status = new AlertRuleStatus(ruleId, "clear", null);
    }

    /// <summary>A fan's own zero window, timed on the snapshot's stamps.</summary>
    private sealed class FanTrack
    {
        public string Label = "";
        public long? LastTurningAt;  // the snapshot's `at` when this fan's rpm last read > 0
        public int? LastRpm;
        public long? ZeroSince;      // that `at` when it was first seen at 0 — not now
        public bool Expected;        // the zero counts: a driven channel, or a fan seen turning just before
        public bool Driven;          // service owns the output
        public long LastSeenAt;
    }

    /// <summary>One reading's presence through the snapshot stream.</summary>
    private sealed class Presence
    {
        public string Label = "";
        public string? Unit;
        public long LastOkAt;
        public double? LastValue;
        public long? MissingSince;
        public string? Withheld;     // the reason the snapshot gave for withholding the reading
    }

    /// <summary>One drive's diff, carrying what the headline needs to put the emphasis in
    /// the right place — the words themselves come from AlertFacts, one words per fact.</summary>
    private sealed record SmartChangeRow(string Model, JsonObject Fact, bool HealthBad);
}
