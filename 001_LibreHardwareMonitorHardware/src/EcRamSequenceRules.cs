/*
 * Sets the limits on what each step of a fan-control EC RAM sequence may do, for the two fan
 * layouts, Classic and Series800. DutyRegister and ChannelBit turn a fan index into the duty
 * register and enable bit its steps act on. CheckBlock and CheckStep test template steps, some of
 * which still carry slots, before a block is accepted. CheckFilledAddress tests a step once its
 * register slot holds a real address, so address checks skipped earlier are still made.
 */
using System.Collections.Generic;

namespace LibreHardwareMonitor.Hardware
{
    /// <summary>
    /// What a step of an EC RAM sequence may do.
    /// </summary>
    public static class EcRamSequenceRules
    {
        /// <summary>
        /// Enable register of the Classic layout; its bits are changed only by setbit and clearbit,
        /// and bit PumpBit is refused there.
        /// </summary>
        public const ushort ClassicMode = 0x0a00;
        public const ushort ClassicDutyCpu = 0x0a28;
        /// <summary>
        /// Excluded from every duty range: DutyRegister skips Classic index 1, and IsDutyRegister
        /// starts its Classic range above this address.
        /// </summary>
        public const ushort ClassicDutyPump = 0x0a29;
        public const ushort ClassicDutyLast = 0x0a2f;
        public const ushort Series800DutyFirst = 0x0260;
        public const ushort Series800DutyLast = 0x0265;
        public const ushort Series800DutySys7 = 0x08e9;
        public const ushort Enable800 = 0x080f;
        public const ushort CurveFirst = 0x0bf0;
        public const ushort CurveLast = 0x0c7f;
        /// <summary>
        /// Reads and polls of any address from here to ReadExcludedLast are rejected.
        /// </summary>
        public const ushort ReadExcludedFirst = 0x0174;
        public const ushort ReadExcludedLast = 0x017f;
        public const ushort AddressLast = 0x0fff;
        public const int PumpBit = 1;
        /// <summary>
        /// Upper bound in milliseconds for a wait step and a poll's timeout; both must be at least
        /// 1.
        /// </summary>
        public const uint WaitMaxMs = 200;

        /// <summary>
        /// How many steps one block may hold.
        /// </summary>
        public const int StepMax = 64;

        /// <summary>
        /// Series800 fan indexes 2 to 3 are the only ones DutyRegister and ChannelBit map; any
        /// other Series800 index gives null.
        /// </summary>
        public const int Series800ProvenFirst = 2;

        public const int Series800ProvenLast = 3;

        /// <summary>
        /// What the user calls a block's verb.
        /// </summary>
        public static string BlockName(EcRamFanMap map, EcRamSequenceOp op)
        {
            // Series800 with Take gives "800 take"; any other layout gives a name starting with
            // "classic".
            return (map == EcRamFanMap.Series800 ? "800" : "classic") + " " + op.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Classic index 0 gives 0x0A28 and indexes 2 to 7 give 0x0A2A to 0x0A2F, while index 1
        /// gives null. Series800 counts down from Series800DutyLast: index 2 gives 0x0265 and index
        /// 3 gives 0x0264.
        /// </summary>
        public static ushort? DutyRegister(EcRamFanMap map, int index)
        {
            switch (map)
            {
                case EcRamFanMap.Classic when index == 0 || (index >= 2 && index <= 7):
                    return (ushort)(ClassicDutyCpu + index);
                case EcRamFanMap.Series800 when index >= Series800ProvenFirst && index <= Series800ProvenLast:
                    return (ushort)(Series800DutyLast + 2 - index);
                default:
                    return null;
            }
        }

        /// <summary>
        /// The bit of the enable register a fan takes when it is started.
        /// </summary>
        public static int? ChannelBit(EcRamFanMap map, int index)
        {
            // Classic uses the index itself as the bit, so index 1 would give PumpBit, which is
            // why it is excluded. Series800 index 2 gives bit 7 and index 3 gives bit 6.
            switch (map)
            {
                case EcRamFanMap.Classic when index == 0 || (index >= 2 && index <= 7):
                    return index;
                case EcRamFanMap.Series800 when index >= Series800ProvenFirst && index <= Series800ProvenLast:
                    return 9 - index;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Both overloads return the same register; the one taking an index ignores the index.
        /// </summary>
        public static ushort EnableRegister(EcRamFanMap map)
        {
            return map == EcRamFanMap.Series800 ? Enable800 : ClassicMode;
        }

        /// <summary>
        /// The register carrying one channel's start bit: the layout's enable register.
        /// </summary>
        public static ushort EnableRegister(EcRamFanMap map, int index) => EnableRegister(map);

        /// <summary>
        /// Write targets are 0x08E9, 0x0260 to 0x0265, 0x0A28 and 0x0A2A to 0x0A2F. This covers all
        /// Series800 duty registers, not just the ones DutyRegister hands out.
        /// </summary>
        public static bool IsDutyRegister(ushort address)
        {
            if (address == Series800DutySys7)
                return true;

            if (address >= Series800DutyFirst && address <= Series800DutyLast)
                return true;

            return address == ClassicDutyCpu || (address > ClassicDutyPump && address <= ClassicDutyLast);
        }

        public static bool IsCurve(ushort address)
        {
            return address >= CurveFirst && address <= CurveLast;
        }

        /// <summary>
        /// What is wrong with a block: the block's problem as a sentence, else null.
        /// </summary>
        public static string CheckBlock(EcRamSequenceOp op, IReadOnlyList<EcRamTemplateStep> steps)
        {
            // Checks run in order and stop at the first problem, so only one error is ever
            // reported.
            if (steps.Count == 0)
                return "a sequence needs at least one step";

            if (steps.Count > StepMax)
                return $"{steps.Count} steps; one call carries at most {StepMax}";

            for (var i = 0; i < steps.Count; i++)
            {
                var why = CheckStep(op, steps[i]);
                if (why != null)
                    return $"step {i + 1} ({steps[i]}): {why}";
            }

            return null;
        }

        public static string CheckStep(EcRamSequenceOp op, EcRamTemplateStep s)
        {
            // A step with the Reg slot has no real address yet, so the checks on its address are
            // left to CheckFilledAddress once the slot is filled.
            var abstractRegister = s.Slots.HasFlag(EcRamSlot.Reg);
            if (!abstractRegister && s.Address > AddressLast)
                return $"the address is past 0x{AddressLast:X3}";

            if (!abstractRegister && IsCurve(s.Address))
                return "it names a curve block (0xBF0 to 0xC7F): no curve writes in this round";

            if (s.Slots.HasFlag(EcRamSlot.Duty))
            {
                // A duty slot is allowed only on a write, and never in a HandBack block, even on a
                // write.
                if (s.Kind != EcRamStepKind.Write || op == EcRamSequenceOp.HandBack)
                    return "{duty} is a write's value, and a hand-back has none";
            }

            if (s.Slots.HasFlag(EcRamSlot.Bit) && s.Kind is not (EcRamStepKind.SetBit or EcRamStepKind.ClearBit))
                return "{bit} is setbit's or clearbit's";

            if (abstractRegister && s.Kind is not (EcRamStepKind.Read or EcRamStepKind.Write or EcRamStepKind.Poll or EcRamStepKind.Restore))
                return "{reg} is an address of read, write, poll or restore";

            switch (s.Kind)
            {
                case EcRamStepKind.Read:
                case EcRamStepKind.Poll:
                    // The excluded read range applies to both reads and polls. A poll is also held
                    // to the same 1 to WaitMaxMs timeout as a wait.
                    if (!abstractRegister && s.Address is >= ReadExcludedFirst and <= ReadExcludedLast)
                        return "0x174 to 0x17F are never read";
                    if (s.Kind == EcRamStepKind.Poll && (s.TimeoutMs < 1 || s.TimeoutMs > WaitMaxMs))
                        return $"a poll lasts 1 to {WaitMaxMs} ms";
                    return null;

                case EcRamStepKind.Write:
                    if (abstractRegister)
                        return null;
                    if (s.Address == ClassicDutyPump)
                        return "A:29 is the pump's duty";
                    // A plain write to either enable register is refused, which forces bit-by-bit
                    // changes through setbit or clearbit.
                    if (s.Address is Enable800 or ClassicMode)
                        return $"A:00 and 0x{Enable800:X3} change by setbit or clearbit, one bit at a time";
                    return IsDutyRegister(s.Address) ? null : "not in the driver's write table";

                case EcRamStepKind.Verb:
                    return s.Value is 0x80 or 0x40 or 0xc0 ? null : "a verb is 80, 40 or C0";

                case EcRamStepKind.Wait:
                    return s.TimeoutMs >= 1 && s.TimeoutMs <= WaitMaxMs ? null : $"a wait lasts 1 to {WaitMaxMs} ms";

                case EcRamStepKind.HandBack:
                    return op == EcRamSequenceOp.HandBack ? null : "handback belongs in a handback block";

                case EcRamStepKind.Restore:
                    if (abstractRegister)
                        return null;
                    if (s.Address == ClassicDutyPump)
                        return "A:29 is the pump's duty";
                    // Unlike write, restore may target the enable registers.
                    if (s.Address is Enable800 or ClassicMode)
                        return null;
                    return IsDutyRegister(s.Address) ? null : "not in the driver's write table";

                case EcRamStepKind.SetBit:
                case EcRamStepKind.ClearBit:
                    // The address check applies even when a slot is present, because setbit and
                    // clearbit cannot carry the Reg slot.
                    if (s.Address is not (Enable800 or ClassicMode))
                        return $"setbit and clearbit work on A:00 and 0x{Enable800:X3} only";
                    // With a Bit slot, the bit range and the pump-bit check are skipped, because
                    // the bit is filled in later from ChannelBit.
                    if (!s.Slots.HasFlag(EcRamSlot.Bit) && s.Bit > 7)
                        return "a bit is 0 to 7";
                    if (!s.Slots.HasFlag(EcRamSlot.Bit) && s.Address == ClassicMode && s.Bit == PumpBit)
                        return $"A:00 bit {PumpBit} is the pump's";
                    return null;

                default:
                    return "unknown step";
            }
        }

        /// <summary>
        /// What is wrong with a step once its register is a number: null when it is one the driver would run,
        /// else the problem as a sentence.
        /// </summary>
        internal static string CheckFilledAddress(EcRamStep step)
        {
            // Works on the filled step's raw Op byte, compared against EcRamStepKind values cast
            // to byte.
            if (step.Address > AddressLast)
                return $"the address is past 0x{AddressLast:X3}";

            if (IsCurve(step.Address))
                return "it names a curve block";

            if (step.Op == (byte)EcRamStepKind.Write && step.Address == ClassicDutyPump)
                return "A:29 is the pump's duty";

            // Unlike CheckStep, a write to Enable800 or ClassicMode passes here, and only the pump
            // register is refused by name.
            if (step.Op == (byte)EcRamStepKind.Write
                && !IsDutyRegister(step.Address)
                && step.Address is not (Enable800 or ClassicMode))
                return "not in the driver's write table";

            if (step.Op is (byte)EcRamStepKind.Read or (byte)EcRamStepKind.Poll
                && step.Address is >= ReadExcludedFirst and <= ReadExcludedLast)
                return "0x174 to 0x17F are never read";

            return null;
        }
    }
}
