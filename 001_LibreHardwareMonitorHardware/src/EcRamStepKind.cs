/*
 * Nine step kinds, each stored in one byte, with Read as zero.
 */
namespace LibreHardwareMonitor.Hardware;

public enum EcRamStepKind : byte
{
    Read,
    Write,
    Verb,
    Wait,
    Poll,
    HandBack,
    Restore,
    SetBit,
    ClearBit,
}
