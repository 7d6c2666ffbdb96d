/*
 * Turns a stream of sensor frames and trigger events into incident records, each a time window of
 * samples around one or more triggers. Frames built by FrameOf go into Add, which keeps a bounded
 * ring of recent frames and hands each frame to every open incident whose window covers it.
 * Trigger opens or joins incidents and back-fills them from that ring. Incidents close once a
 * frame or Tick passes their end, and Finish then sorts their frames, pads them to a common width,
 * derives notes and gaps, and ranks the columns that moved.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanverel.SensorService.Incidents;

/// <summary>Keeps a ring of recent frames and turns triggers into incident
/// records. Each record gets a window from <see cref="IncidentOptions.PreMs"/>
/// before the trigger to <see cref="IncidentOptions.PostMs"/> after it. Nearby
/// triggers fold into one incident, and refires of the same key are counted
/// rather than opened again. Notes record what the samples could not cover.
/// <para>Single-threaded: callers must not call in from several threads at once.</para></summary>
internal sealed class IncidentEngine
{
    /// <summary>
    /// Mutable state of an incident still collecting frames; Finish turns it into a record. Notes
    /// is a set, so a note added twice appears once.
    /// </summary>
    private sealed class Open
    {
        public required string Id;
        public required long StartMs;
        public required long EndMs;
        public readonly List<IncidentTrigger> Triggers = [];
        public readonly List<IncidentFrame> Frames = [];
        public readonly HashSet<string> Notes = [];
    }

    private readonly IncidentOptions _o;
    /// <summary>
    /// Maps a sensor id to its column slot; together with _columns it only grows, so a slot index
    /// means the same sensor in every later frame.
    /// </summary>
    private readonly Dictionary<string, int> _index = new(StringComparer.Ordinal);
    private readonly List<IncidentColumn> _columns = [];
    private readonly LinkedList<IncidentFrame> _ring = new();
    private readonly List<Open> _open = [];
    /// <summary>
    /// Per trigger key: when it last fired, that trigger object (whose Repeats a refire bumps) and
    /// the incident it landed in.
    /// </summary>
    private readonly Dictionary<string, (long At, IncidentTrigger Trigger, string? Incident)> _lastByKey = new(StringComparer.Ordinal);
    /// <summary>
    /// Note added in Finish when an incident's window starts before the first frame seen; CutShort
    /// and MemoryBegins can replace it.
    /// </summary>
    private string _memoryBegan = "started_recently";

    /// <summary>Frame times that came right after a sleep, kept while an
    /// incident could still reach back to them.</summary>
    private readonly HashSet<long> _wokeAt = [];

    /// <summary>Repeats of a trigger whose incident had already closed, as
    /// (incident id, trigger key).</summary>
    public List<(string, string)> LateRepeats { get; } = [];

    public IncidentEngine(IncidentOptions? options = null) => _o = options ?? IncidentOptions.Default;
    public IncidentOptions Options => _o;

    public int OpenCount => _open.Count;
    public int RingCount => _ring.Count;
    internal int RefireKeyCount => _lastByKey.Count;
    internal int ColumnCount => _columns.Count;

    /// <summary>Builds a frame from a collector bundle. It has one slot per sensor
    /// seen so far, and a sensor seen for the first time becomes a new column.
    /// A slot holds the value when the reading is ok and finite, and NaN
    /// otherwise. A reading that arrived without a usable value records its
    /// reason, or its status, in the frame's gaps.</summary>
    public IncidentFrame FrameOf(BundleResult bundle, long atMs)
    {
        var readings = bundle.Readings ?? [];
        foreach (var r in readings)
        {
            // This first pass registers every new sensor before the value array is sized, so the
            // frame has a slot for each reading it carries.
            if (_index.TryGetValue(r.Id, out _)) continue;
            _index[r.Id] = _columns.Count;
            _columns.Add(new IncidentColumn(r.Id, r.Label, r.Unit, r.Kind, r.Device));
        }
        var v = new float[_columns.Count];
        Array.Fill(v, float.NaN);
        Dictionary<int, string>? gaps = null;
        foreach (var r in readings)
        {
            var at = _index[r.Id];
            // Only an ok status with a finite value fills the slot; anything else leaves NaN and
            // records why under the same index, in a gaps map that stays null when every reading
            // was usable.
            if (r.Status == "ok" && r.Value is { } value && float.IsFinite(value))
                v[at] = value;
            else (gaps ??= [])[at] = r.Reason ?? r.Status;
        }
        return new IncidentFrame(atMs, v, gaps);
    }

    /// <summary>Adds a frame and returns the records it completed.</summary>
    public List<IncidentRecord> Add(IncidentFrame frame, bool afterSleep = false)
    {
        List<IncidentRecord>? cut = null;
        // A frame not newer than the last is either jitter, dropped with no effect, or a clock set
        // back. With GapMs 5000 and the last frame at 100000, a frame at 97000 is dropped, while
        // one at 90000 cuts every open incident short.
        if (_latestMs != long.MinValue && frame.T <= _latestMs)
        {
            if (_latestMs - frame.T <= _o.GapMs) return []; // wall-clock jitter
            cut = CutShort("clock_set_back", "clock_set_back_recently");
            _lastEndMs = long.MinValue; // its own stretch, not a repeat of the last one
            // Refire times from before the jump cannot be compared with the new clock, so repeats
            // are forgotten.
            _lastByKey.Clear();
        }
        _latestMs = frame.T;
        // After CutShort clears it, the next frame becomes the first one, which Finish uses to
        // blame a missing lead-in on memory beginning.
        _firstFrameMs ??= frame.T;
        // The ring keeps frames no older than RingMs before the newest; with RingMs 600000 and a
        // frame at 1000000, frames before 400000 are dropped.
        _ring.AddLast(frame);
        while (_ring.First is { } head && head.Value.T < frame.T - _o.RingMs) _ring.RemoveFirst();
        if (afterSleep) _wokeAt.Add(frame.T);
        // Wake times are kept RingMs + MaxLengthMs back, as far as an incident's start could
        // reach, so Finish can still match its first frame.
        if (_wokeAt.Count > 0) _wokeAt.RemoveWhere(t => t < frame.T - _o.RingMs - _o.MaxLengthMs);

        foreach (var open in _open)
            if (frame.T >= open.StartMs && frame.T <= open.EndMs) open.Frames.Add(frame);

        // Closes incidents whose end this frame has reached, with no GapMs grace as in Tick;
        // records cut by a clock jump come first in the result.
        var done = FinishDue(frame.T);
        if (cut != null) done.InsertRange(0, cut);
        return done;
    }

    private long? _firstFrameMs;
    private int _seq;
    private long _lastEndMs = long.MinValue;
    private long _latestMs = long.MinValue;

    /// <summary>
    /// Callers pass a from that lies past the frames the incident already holds, so no frame is
    /// added twice.
    /// </summary>
    private void AddFramesFromRing(Open open, long from)
    {
        foreach (var f in _ring)
            if (f.T >= from && f.T <= open.EndMs) open.Frames.Add(f);
    }

    /// <summary>Closes the open incidents whose window ended at least
    /// <see cref="IncidentOptions.GapMs"/> before <paramref name="nowMs"/> and
    /// returns their records.</summary>
    public List<IncidentRecord> Tick(long nowMs) => FinishDue(nowMs - _o.GapMs);

    /// <summary>
    /// Walks by index so a removal does not skip the next element; an end exactly at throughMs
    /// closes.
    /// </summary>
    private List<IncidentRecord> FinishDue(long throughMs)
    {
        var done = new List<IncidentRecord>();
        for (var i = 0; i < _open.Count;)
        {
            if (_open[i].EndMs <= throughMs) { done.Add(Finish(_open[i])); _open.RemoveAt(i); }
            else i++;
        }
        return done;
    }

    /// <summary>Closes every open incident now (shutdown, time jumps), adding
    /// <paramref name="note"/> to each. The ring is dropped. If
    /// <paramref name="memoryBegins"/> is given, it becomes the note for
    /// incidents that reach back before the next frame.</summary>
    public List<IncidentRecord> CutShort(string note, string? memoryBegins = null)
    {
        // Finish runs before the ring, wake times and first-frame time are cleared, so it still
        // sees them when choosing notes.
        var done = _open.Select(o => Finish(o, note)).ToList();
        _open.Clear();
        _ring.Clear();
        _wokeAt.Clear();
        _firstFrameMs = null;
        _latestMs = long.MinValue;
        if (memoryBegins != null) _memoryBegan = memoryBegins;
        return done;
    }

    /// <summary>Sets the note for incidents that start before the first frame
    /// this engine has seen.</summary>
    public void MemoryBegins(string why) => _memoryBegan = why;

    /// <summary>Opens or joins an incident for a trigger and returns the
    /// incident's id. A trigger whose key already fired inside the refire
    /// window counts as a repeat of the earlier one. A trigger within reach of
    /// an open incident joins it and extends its end, but never past the
    /// maximum length.</summary>
    public string Trigger(IncidentTrigger t)
    {
        // Purging first keeps the map from holding keys that can no longer refire.
        foreach (var stale in _lastByKey.Where(p => t.AtMs - p.Value.At >= _o.RefireMs)
                                        .Select(p => p.Key).ToList()) _lastByKey.Remove(stale);
        // A repeat answers with the earlier incident's id, even after that
        // incident has closed.
        if (_lastByKey.TryGetValue(t.Key, out var last) && t.AtMs - last.At < _o.RefireMs && t.AtMs >= last.At)
        {
            // The t.AtMs >= last.At check makes a trigger stamped earlier than the stored one open
            // or join an incident instead of counting as a repeat.
            last.Trigger.Repeats++;
            if (!_open.Any(o => o.Id == last.Incident) && last.Incident is { } closed)
                LateRepeats.Add((closed, t.Key));
            return last.Incident!;
        }
        // Joins the newest open incident ending no more than PreMs before the trigger and still
        // under its maximum length. With PreMs 30000, PostMs 60000, MaxLengthMs 300000 and an
        // incident 0–60000, a trigger at 80000 joins and the end becomes min(140000, 300000) =
        // 140000.
        var join = _open.LastOrDefault(o => o.EndMs >= t.AtMs - _o.PreMs && o.StartMs + _o.MaxLengthMs > t.AtMs);
        if (join != null)
        {
            join.Triggers.Add(t);
            var cap = join.StartMs + _o.MaxLengthMs;
            join.EndMs = Math.Max(join.EndMs, Math.Min(t.AtMs + _o.PostMs, cap));
            if (t.AtMs + _o.PostMs > cap) join.Notes.Add("reached_max_length");
            // Back-fills only ring frames after the last one already held, covering the newly
            // extended end.
            AddFramesFromRing(join, join.Frames.Count == 0 ? join.StartMs : join.Frames[^1].T + 1);
            _lastByKey[t.Key] = (t.AtMs, t, join.Id);
            return join.Id;
        }
        // A new incident may not overlap any closed or open one: its start is raised to one past
        // the latest end. With a previous end of 100000, a trigger at 110000 and PreMs 30000,
        // start is max(80000, 100001) = 100001.
        var startedAt = Math.Max(_lastEndMs,
            _open.Count > 0 ? _open.Max(o => o.EndMs) : long.MinValue);
        var start = Math.Max(t.AtMs - _o.PreMs, startedAt == long.MinValue ? long.MinValue : startedAt + 1);
        var id = $"inc-{Math.Max(0, t.AtMs)}-{++_seq}"; // wall clock can be set back, never negative in an id
        // The end is never before the start, even when the start was pushed past the trigger's
        // post window.
        var open = new Open { Id = id, StartMs = start, EndMs = Math.Max(start, t.AtMs + _o.PostMs) };
        open.Triggers.Add(t);
        // This note stops Finish from explaining a missing lead-in.
        if (t.Kind == "serviceRestart") open.Notes.Add("not_running_before");
        AddFramesFromRing(open, open.StartMs);
        _open.Add(open);
        _lastByKey[t.Key] = (t.AtMs, t, id);
        return id;
    }

    /// <summary>Re-learns the refire memory from incidents already written. A
    /// trigger replayed after a restart then counts as a repeat instead of
    /// opening a second incident. Service restarts, future triggers and
    /// triggers outside the refire window are skipped.</summary>
    public void Remember(IEnumerable<IncidentMeta> written, long nowMs)
    {
        // Several written incidents can carry the same key; keep the latest
        // trigger of each.
        var folded = new Dictionary<string, (long At, IncidentTrigger Trigger, string Incident)>(StringComparer.Ordinal);
        foreach (var m in written)
            foreach (var t in m.Triggers)
                if (t is not { Kind: "serviceRestart" } && t.AtMs <= nowMs && nowMs - t.AtMs < _o.RefireMs
                    && (!folded.TryGetValue(t.Key, out var seen) || seen.At < t.AtMs))
                    folded[t.Key] = (t.AtMs, t, m.Id);
        // TryAdd leaves keys already in live memory alone, so a refire recorded in this run wins
        // over the written one.
        foreach (var (key, last) in folded) _lastByKey.TryAdd(key, last);
    }

    private IncidentRecord Finish(Open open, string? cutShort = null)
    {
        // Raising _lastEndMs here is what keeps the next new incident from starting inside this
        // one.
        _lastEndMs = Math.Max(_lastEndMs, open.EndMs);
        var frames = open.Frames.OrderBy(f => f.T).ToList();
        var notes = new HashSet<string>(open.Notes);
        if (cutShort != null) notes.Add(cutShort);
        // An open incident always holds at least one trigger, so Min has input; the earliest
        // trigger splits before from after for Moved.
        var triggerMs = open.Triggers.Min(t => t.AtMs);
        long? heldFrom = frames.Count > 0 ? frames[0].T : null;
        // A first frame more than GapMs after the start means a missing lead-in, blamed on memory
        // beginning when the engine's first frame came after the start, on a wake when that frame
        // followed a sleep, and otherwise on frames arriving late.
        if (frames.Count == 0) notes.Add("no_samples");
        else if (!notes.Contains("not_running_before") && heldFrom!.Value - open.StartMs > _o.GapMs)
        {
            // The lead-in is missing: either this engine was not running yet,
            // the machine had just woken, or the frames simply came late.
            if (_firstFrameMs is { } first && first > open.StartMs) notes.Add(_memoryBegan);
            else notes.Add(_wokeAt.Contains(heldFrom.Value) ? "woke_recently" : "seen_late");
        }
        // A cut-short incident ends early anyway, so a missing tail is noted only for incidents
        // that ran to their end.
        if (frames.Count > 0 && cutShort == null && open.EndMs - frames[^1].T > _o.GapMs)
            notes.Add("no_samples_after");

        var gaps = new List<IncidentGap>();
        for (var i = 1; i < frames.Count; i++)
            if (frames[i].T - frames[i - 1].T > _o.GapMs) gaps.Add(new IncidentGap(frames[i - 1].T, frames[i].T));

        // Frames built before a sensor first appeared are shorter; since columns are only
        // appended, the widest frame's length selects the matching leading columns and shorter
        // frames are padded with NaN.
        var width = frames.Count == 0 ? 0 : frames.Max(f => f.V.Length);
        var columns = _columns.Take(width).ToList();
        var padded = frames.Select(f => f.V.Length == width ? f : Pad(f, width)).ToList();
        var meta = new IncidentMeta
        {
            Id = open.Id,
            StartMs = open.StartMs,
            EndMs = open.EndMs,
            HeldFromMs = heldFrom,
            HeldToMs = frames.Count > 0 ? frames[^1].T : null,
            SampleCount = frames.Count,
            ColumnCount = columns.Count,
            Triggers = open.Triggers.OrderBy(t => t.AtMs).ToList(),
            Gaps = gaps,
            Notes = notes.OrderBy(n => n, StringComparer.Ordinal).ToList(),
            Moved = Moved(columns, padded, triggerMs, _o.MovedListed),
        };
        return new IncidentRecord(meta, columns, padded);
    }

    private static IncidentFrame Pad(IncidentFrame f, int width)
    {
        var v = new float[width];
        Array.Fill(v, float.NaN);
        Array.Copy(f.V, v, Math.Min(f.V.Length, width));
        return f with { V = v };
    }

    /// <summary>The smallest change in <paramref name="unit"/> worth reporting;
    /// null for flags and unknown units.</summary>
    internal static double? StepFor(string unit, string kind)
    {
        // Flags are never ranked, whatever their unit.
        if (kind == "flag") return null;
        switch (unit)
        {
            case "°C":
            case "C":
                return 1;
            case "%":
                return 1;
            case "W":
                return 1;
            case "MHz":
                return 100;
            case "rpm":
                return 100;
            case "V":
                return 0.05;
            case "A":
                return 0.5;
            case "MB/s":
                return 10;
            case "L/h":
                return 10;
            default:
                return null;
        }
    }

    /// <summary>Columns whose value after the trigger strayed furthest from
    /// their mean before it, in steps of <see cref="StepFor"/>. Columns that
    /// moved less than one step are left out. The result is sorted by the
    /// number of steps, largest first, and cut to <paramref name="take"/>.</summary>
    internal static List<IncidentMoved> Moved(IReadOnlyList<IncidentColumn> columns,
        IReadOnlyList<IncidentFrame> frames, long triggerMs, int take)
    {
        var scored = new List<(double Steps, IncidentMoved Moved)>();
        for (var c = 0; c < columns.Count; c++)
        {
            if (StepFor(columns[c].Unit, columns[c].Kind) is not { } step) continue;
            double sum = 0;
            var count = 0;
            foreach (var f in frames)
            {
                // Finish passes frames sorted by time, so the first frame at or after the trigger
                // ends the baseline.
                if (f.T >= triggerMs) break;
                if (c < f.V.Length && float.IsFinite(f.V[c])) { sum += f.V[c]; count++; }
            }
            if (count == 0) continue;
            var mean = sum / count;
            double? peak = null;
            // The first finite value after the trigger at the largest distance from the mean wins;
            // a later value at the same distance does not replace it.
            foreach (var f in frames)
                if (f.T >= triggerMs && c < f.V.Length && float.IsFinite(f.V[c])
                    && (peak == null || Math.Abs(f.V[c] - mean) > Math.Abs(peak.Value - mean)))
                    peak = f.V[c];
            if (peak is not { } p) continue;
            // A °C column with mean 60 and peak 67.5 is 7.5 steps; with peak 60.8 it is 0.8 and
            // left out.
            var steps = Math.Abs(p - mean) / step;
            if (steps < 1) continue;
            scored.Add((steps, new IncidentMoved(columns[c].Id, columns[c].Label, columns[c].Unit,
                Math.Round(mean, 2), Math.Round(p, 2))));
        }
        // Ties in steps fall back to column id in ordinal order, so equal scores keep a fixed
        // order.
        return scored.OrderByDescending(s => s.Steps)
            .ThenBy(s => s.Moved.Id, StringComparer.Ordinal)
            .Take(take)
            .Select(s => s.Moved)
            .ToList();
    }
}
