/*
 * Immutable record of one chip's identity, causes, fan and tach data and voltages; equality
 * compares its collections by reference.
 */
using System.Collections.Generic;

namespace Lanverel.SensorService.Lhm;

internal sealed record BoardChipChip(
    string Identifier,
    string Name,
    string LatestCause,
    string ChipReason,
    IReadOnlyDictionary<string, long> PassesByCause,
    string FanMap,
    IReadOnlyList<string> ClassicTachsLive,
    IReadOnlyList<string> Series800TachsLive,
    string FaninCfg,
    IReadOnlyList<BoardChipVoltage> Voltages);
