/*
 * Defines immutable positional records for board chip debug data: checked and described ranges,
 * capture counters with per-flag sample totals, and timestamped dumps and changes holding their
 * content as strings.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Lanverel.SensorService.Lhm;

internal sealed record BoardChipRangeCheck(
    string Name,
    string First,
    int Length,
    string Outcome);

internal sealed record BoardChipRangeInfo(
    string Name,
    string First,
    int Length);

internal sealed record BoardChipCaptureStats(
    int Dumps,
    int Changes,
    int Recordings,
    IReadOnlyDictionary<string, long> SamplesByFlag);

/// <summary>
/// Mark is a nullable int, so a dump can be recorded without one.
/// </summary>
internal sealed record BoardChipDump(
    string At,
    long QpcUs,
    int? Mark,
    string Flag,
    IReadOnlyList<string> Pages);

internal sealed record BoardChipChange(
    string At,
    long QpcUs,
    IReadOnlyList<string> Bytes);
