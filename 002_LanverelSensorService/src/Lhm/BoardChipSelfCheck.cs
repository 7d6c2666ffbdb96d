/*
 * Groups a self-check's At string, port and range lists, busy-read count and one-call check.
 */
using System.Collections.Generic;

namespace Lanverel.SensorService.Lhm;

internal sealed record BoardChipSelfCheck(
    string At,
    IReadOnlyList<BoardChipPortCheck> Ports,
    IReadOnlyList<BoardChipRangeCheck> Ranges,
    long BusyReadsWithData,
    BoardChipOneCallCheck OneCall);
