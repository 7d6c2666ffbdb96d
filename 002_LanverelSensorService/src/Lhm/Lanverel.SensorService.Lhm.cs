/*
 * Declares immutable positional records that nest into one diagnostics report: the top record
 * holds a status, a reason, a header and three read-only lists, and the header carries a driver
 * record of read counters and chip identifiers.
 */
using System.Collections.Generic;

namespace Lanverel.SensorService.Lhm
{
    internal sealed record BoardChipDiagnostics(
        string Status,
        string Reason,
        BoardChipHeader Header,
        IReadOnlyList<BoardChipDump> Dumps,
        IReadOnlyList<BoardChipChange> Changes,
        IReadOnlyList<BoardChipRecording> Recordings);

        internal sealed record BoardChipHeader(
            string CapturedAt,
            bool FamilyOn,
            BoardChipDriver Driver,
            long BusyReadsWithData,
            IReadOnlyList<BoardChipChip> Chips,
            string Firmware,
            BoardChipSelfCheck SelfCheck,
            IReadOnlyList<string> MsiPrograms,
            IReadOnlyList<BoardChipRangeInfo> ChangeLogRanges,
            BoardChipCaptureStats Capture);

        /// <summary>
        /// Positional parameters become init-only properties, so a changed report is built as a
        /// copy with a with expression.
        /// </summary>
        internal sealed record BoardChipDriver(
            long FlagsAccepted,
            int Pair,
            string Scheme,
            string ChipId,
            string ChipRev,
            string Base,
            int BaseConflicts,
            long ReadsOk,
            long ReadsBusy,
            long ReadsRefused,
            long LostOwnership,
            long LongestWaitUs);
}
