/*
 * Holds the fan-control step sequence set that is currently active and the built-in set it starts
 * with. Each (fan layout, operation) pair maps to a template list whose Reg and Duty slots are
 * filled in per fan. UseOverride swaps the active set, and readers get it through Current. Parse
 * reads a sequence file against the built-in set and returns either a set or an error with its
 * line.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace LibreHardwareMonitor.Hardware
{
    /// <summary>
    /// What Parse hands back: the parsed set, or the error and the line it was found on.
    /// </summary>
    public sealed record EcRamSequenceParse(EcRamSequenceSet Set, string Error, int Line)
    {
        /// <summary>
        /// The parse succeeded exactly when Set is non-null; otherwise Error and Line describe the
        /// failure.
        /// </summary>
        public bool Ok => Set != null;
    }

    /// <summary>
    /// The steps the driver runs to take, drive and hand back a fan.
    /// </summary>
    public static class EcRamSequences
    {
        /// <summary>
        /// The steps the driver is running, which is BuiltIn when no override replaced it.
        /// </summary>
        public static EcRamSequenceSet Current => Volatile.Read(ref s_current);

        /// <summary>
        /// Replaces the set the driver runs.
        /// </summary>
        public static void UseOverride(EcRamSequenceSet set)
        {
            // Volatile write pairs with the Volatile.Read in Current, so other threads see the new
            // set. A null set throws and the active set is left unchanged.
            Volatile.Write(ref s_current, set ?? throw new ArgumentNullException(nameof(set)));
        }

        /// <summary>
        /// Parses a sequence file against the built-in set.
        /// </summary>
        public static EcRamSequenceParse Parse(string text) => EcRamSequenceParser.Parse(text, BuiltIn);

        /// <summary>
        /// Writes the duty and sets the fan's enable bit on ClassicMode. It then wraps a second
        /// duty write between verbs 0x80 and 0x40, each followed by a 50 ms wait.
        /// </summary>
        private static readonly IReadOnlyList<EcRamTemplateStep> ClassicTake = new[]
        {
            new EcRamTemplateStep(EcRamStepKind.Write, 0, 0, Slots: EcRamSlot.Reg | EcRamSlot.Duty),
            new EcRamTemplateStep(EcRamStepKind.SetBit, EcRamSequenceRules.ClassicMode, 0, Slots: EcRamSlot.Bit),
            new EcRamTemplateStep(EcRamStepKind.Verb, 0, 0x80),
            new EcRamTemplateStep(EcRamStepKind.Wait, 0, 0, TimeoutMs: 50),
            new EcRamTemplateStep(EcRamStepKind.Write, 0, 0, Slots: EcRamSlot.Reg | EcRamSlot.Duty),
            new EcRamTemplateStep(EcRamStepKind.Verb, 0, 0x40),
            new EcRamTemplateStep(EcRamStepKind.Wait, 0, 0, TimeoutMs: 50),
        };

        /// <summary>
        /// Same verb, wait and write tail as ClassicTake, without the first write and the setbit.
        /// </summary>
        private static readonly IReadOnlyList<EcRamTemplateStep> ClassicSetDuty = new[]
        {
            new EcRamTemplateStep(EcRamStepKind.Verb, 0, 0x80),
            new EcRamTemplateStep(EcRamStepKind.Wait, 0, 0, TimeoutMs: 50),
            new EcRamTemplateStep(EcRamStepKind.Write, 0, 0, Slots: EcRamSlot.Reg | EcRamSlot.Duty),
            new EcRamTemplateStep(EcRamStepKind.Verb, 0, 0x40),
            new EcRamTemplateStep(EcRamStepKind.Wait, 0, 0, TimeoutMs: 50),
        };

        /// <summary>
        /// Series800 takes a fan with just a duty write and one setbit on Enable800, with no verbs
        /// or waits.
        /// </summary>
        private static readonly IReadOnlyList<EcRamTemplateStep> Series800Take = new[]
        {
            new EcRamTemplateStep(EcRamStepKind.Write, 0, 0, Slots: EcRamSlot.Reg | EcRamSlot.Duty),
            new EcRamTemplateStep(EcRamStepKind.SetBit, EcRamSequenceRules.Enable800, 0, Slots: EcRamSlot.Bit),
        };

        private static readonly IReadOnlyList<EcRamTemplateStep> DutyOnly = new[]
        {
            new EcRamTemplateStep(EcRamStepKind.Write, 0, 0, Slots: EcRamSlot.Reg | EcRamSlot.Duty),
        };

        /// <summary>
        /// One HandBack step, shared by both layouts' hand-back entries.
        /// </summary>
        private static readonly IReadOnlyList<EcRamTemplateStep> HandBackAll = new[]
        {
            new EcRamTemplateStep(EcRamStepKind.HandBack),
        };

        /// <summary>
        /// Static initializers run in the order they appear, so the template lists above must come
        /// before this property and this property before s_current. Otherwise s_current would start
        /// as null.
        /// </summary>
        public static EcRamSequenceSet BuiltIn { get; } = new EcRamSequenceSet(new Dictionary<(EcRamFanMap, EcRamSequenceOp), IReadOnlyList<EcRamTemplateStep>>
        {
            [(EcRamFanMap.Classic, EcRamSequenceOp.Take)] = ClassicTake,
            [(EcRamFanMap.Classic, EcRamSequenceOp.SetDuty)] = ClassicSetDuty,
            [(EcRamFanMap.Classic, EcRamSequenceOp.HandBack)] = HandBackAll,
            [(EcRamFanMap.Series800, EcRamSequenceOp.Take)] = Series800Take,
            [(EcRamFanMap.Series800, EcRamSequenceOp.SetDuty)] = DutyOnly,
            [(EcRamFanMap.Series800, EcRamSequenceOp.HandBack)] = HandBackAll,
        }, null);

        private static EcRamSequenceSet s_current = BuiltIn;
    }
}
