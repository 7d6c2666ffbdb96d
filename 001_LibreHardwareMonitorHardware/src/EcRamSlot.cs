/*
 * Byte flags Reg, Duty and Bit combine by OR; None is zero.
 */
using System;

namespace LibreHardwareMonitor.Hardware;

[Flags]
public enum EcRamSlot : byte
{
    None,
    Reg = 1,
    Duty = 2,
    Bit = 4,
}
