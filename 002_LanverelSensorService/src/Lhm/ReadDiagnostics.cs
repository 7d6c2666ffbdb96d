using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace Lanverel.SensorService.Lhm;

/// <summary>One stage of a read and the wall time spent in it.</summary>
sealed record ReadStage(string Stage, double Ms, bool Nested = false);

/// <summary>Stage timings of one read, with optional notes.</summary>
sealed record ReadTiming(IReadOnlyList<ReadStage> Stages, double TotalMs, IReadOnlyList<string>? Notes = null)
{
    /// <summary>The stages a read spent at least half a millisecond in, largest first.</summary>
    public string Describe(int max = 12)
    {
        var sb = new StringBuilder(160);
        var ordered = new List<ReadStage>(Stages);
        // Descending by time.
        ordered.Sort(static (a, b) => b.Ms.CompareTo(a.Ms));
        var shown = 0;
        foreach (var s in ordered)
        {
            // The list is sorted, so the first stage under 0.5 ms ends the loop.
            if (s.Ms < 0.5) break;
            if (shown++ >= max) break;
            if (sb.Length > 0) sb.Append(" · ");
            // N0 rounds to whole milliseconds in the current culture, so 12.6 prints as "13".
            sb.Append(s.Stage).Append(' ').Append(s.Ms.ToString("N0"));
        }
        // A dash marks a read with no stage worth listing.
        if (sb.Length == 0) sb.Append('-');
        if (Notes is { Count: > 0 }) sb.Append(" | ").Append(string.Join("; ", Notes));
        return sb.ToString();
    }

    /// <summary>The single most expensive top-level stage, or null if there is none.</summary>
    public ReadStage? Largest()
    {
        ReadStage? best = null;
        foreach (var s in Stages)
            if (!s.Nested && (best is null || s.Ms > best.Ms)) best = s;
        return best;
    }
}

/// <summary>
/// Timestamps the stages of one read. It costs a <see cref="Stopwatch.GetTimestamp"/> per stage and a few
/// words of allocation.
/// </summary>
sealed class ReadTimer
{
    readonly List<ReadStage> _stages = new(12);
    readonly long _start = Stopwatch.GetTimestamp();
    long _last;
    List<string>? _notes;

    /// <summary>
    /// The first Mark therefore measures from construction.
    /// </summary>
    public ReadTimer() { _last = _start; }

    /// <summary>Records the time since the previous mark under <paramref name="stage"/>.</summary>
    public void Mark(string stage)
    {
        var now = Stopwatch.GetTimestamp();
        var ms = Stopwatch.GetElapsedTime(_last, now).TotalMilliseconds;
        _last = now;
        Add(stage, ms);
    }

    /// <summary>Records a time the caller measured itself; <paramref name="nested"/> stages overlap a parent stage.</summary>
    public void Add(string stage, double ms, bool nested = false)
    {
        // A repeated stage name adds to the existing entry, so Mark("x") at 2 ms and again at 3 ms
        // records x as 5 ms. The nested flag keeps its first value.
        for (var i = 0; i < _stages.Count; i++)
            if (_stages[i].Stage == stage)
            {
                _stages[i] = _stages[i] with { Ms = _stages[i].Ms + ms };
                return;
            }
        _stages.Add(new ReadStage(stage, ms, nested));
    }

    /// <summary>A note explaining a stage.</summary>
    public void Note(string note) => (_notes ??= new List<string>(2)).Add(note);

    /// <summary>Restarts the clock without recording the interval.</summary>
    public void Skip() => _last = Stopwatch.GetTimestamp();

    /// <summary>
    /// The total includes intervals dropped by Skip, so it can exceed the sum of the stages.
    /// </summary>
    public ReadTiming Finish() => new(_stages.ToArray(), Stopwatch.GetElapsedTime(_start).TotalMilliseconds, _notes?.ToArray());
}
