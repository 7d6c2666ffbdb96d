/*
 * Resolves a reported board name to a Model value and keeps, per Super I/O chip, the manufacturer
 * fan labels for that model. Record calls BaseModelOf, asks the caller's callback for the model's
 * table, copies it and swaps it into a shared list; Sets returns a copy of that list. Both take
 * s_lock, so readers never see one chip listed twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LibreHardwareMonitor.Hardware.Motherboard;

/// <summary>
///   One fan header name as the manufacturer's BIOS labels it.
/// </summary>
/// <param name="Index">Fan header index.</param>
/// <param name="Name">The manufacturer label.</param>
public sealed record BoardTableFanName(int Index, string Name);

/// <summary>
///   One manufacturer fan name set, as recorded for a particular Super I/O chip on a particular board.
/// </summary>
/// <param name="Chip">Super I/O chip name, e.g. <c>Nuvoton NCT6686D</c>.</param>
/// <param name="BoardName">Board name as reported, trimmed, e.g. <c>B650M PG-CF-5G</c>.</param>
/// <param name="BaseModel">Normalized base <see cref="Model" /> name, e.g. <c>B650M_PG_CF</c>.</param>
/// <param name="Fans">Manufacturer labels, in table order.</param>
public sealed record BoardTableFanNameSet(string Chip, string BoardName, string BaseModel, IReadOnlyList<BoardTableFanName> Fans);

/// <summary>
///   In session map from recorded fan header indexes to the manufacturer's BIOS labels.
/// </summary>
/// <remarks>
///   One <see cref="BoardTableFanNameSet" /> is kept per Super I/O chip. Nothing is persisted and no hardware
///   access is performed.
/// </remarks>
public static class BoardTableFanNames
{
    private static readonly object s_lock = new();
    private static readonly List<BoardTableFanNameSet> s_sets = new();

    // A motherboard may report a finer marketing name than the Model enum,
    // e.g. "Z790 Aorus Master" for Model Z790_AORUS_MASTER, or carry a "-CF-5G" model suffix.
    private static readonly Regex s_suffix = new Regex("-[A-Z0-9]{1,3}$", RegexOptions.CultureInvariant);

    public static IReadOnlyList<BoardTableFanNameSet> Sets
    {
        get
        {
            lock (s_lock)
            {
                // Returning a copy lets callers enumerate while Record replaces entries on another
                // thread.
                return s_sets.ToArray();
            }
        }
    }

    /// <summary>
    ///   Resolve a reported board name to its base <see cref="Model" /> by longest prefix match on the enum's
    ///   name, or null when nothing matches.
    /// </summary>
    public static Model? BaseModelOf(string boardName)
    {
        // Null, empty or whitespace-only names give null rather than throwing.
        if (string.IsNullOrWhiteSpace(boardName))
        {
            return default;
        }

        var name = boardName.Trim().ToUpperInvariant();
        // Strips one trailing short hyphen suffix: "B650M PG-CF-5G" loses "-5G", leaving
        // "B650M PG-CF". Upper-casing first lets lower-case suffixes match the regex.
        if (s_suffix.IsMatch(name))
        {
            name = name.Substring(0, name.LastIndexOf('-'));
        }

        // Remaining hyphens become spaces so they line up with the underscores in enum names.
        name = name.Replace('-', ' ');
        Model? match = default;
        var matchLength = 0;
        foreach (Model model in Enum.GetValues(typeof(Model)))
        {
            if (model == Model.Unknown)
            {
                continue;
            }

            // Enum names become space-separated words with leading underscores dropped, e.g.
            // Z790_AORUS_MASTER gives "Z790 AORUS MASTER".
            var expected = model.ToString().TrimStart('_').Replace('_', ' ');
            // An exact match or a prefix ending at a word boundary counts, so "Z790 AORUS MASTER
            // X" matches "Z790 AORUS MASTER" but "Z790 AORUSX" does not match "Z790 AORUS". Strict
            // greater-than keeps the longest; on equal length the first in enum order wins.
            if (expected.Length > matchLength &&
                (string.Equals(name, expected, StringComparison.OrdinalIgnoreCase) || name.StartsWith(expected + " ", StringComparison.OrdinalIgnoreCase)))
            {
                match = model;
                matchLength = expected.Length;
            }
        }

        return match;
    }

    /// <summary>
    ///   Record the manufacturer label set for a Super I/O chip. <paramref name="tableFor" /> maps the resolved base
    ///   <see cref="Model" /> to its curated <c>(Header, Name)</c> table and is only invoked when the board resolves.
    ///   An empty table records nothing. Re recording the same chip replaces its prior entry.
    /// </summary>
    internal static void Record(string chip, string boardName, Func<Model, IReadOnlyList<(int Header, string Name)>> tableFor)
    {
        Model? baseModel = BaseModelOf(boardName);
        // An unresolved board records nothing and leaves any earlier entry for this chip in place.
        if (baseModel == null)
        {
            return;
        }

        IReadOnlyList<(int Header, string Name)> table = tableFor(baseModel.Value);
        // A null table is treated like an empty one.
        if (table == null || table.Count <= 0)
        {
            return;
        }

        var fans = table.Select(f => new BoardTableFanName(f.Header, f.Name)).ToArray();
        var set = new BoardTableFanNameSet(chip, boardName.Trim(), baseModel.Value.ToString(), fans);
        lock (s_lock)
        {
            // Remove and add share one lock, so a concurrent Sets call sees the old entry or the
            // new one, never both or neither.
            s_sets.RemoveAll(s => string.Equals(s.Chip, chip, StringComparison.OrdinalIgnoreCase));
            s_sets.Add(set);
        }
    }
}
