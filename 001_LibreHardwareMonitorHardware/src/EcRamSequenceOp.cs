/*
 * Three sequence operations, numbered zero to two: Take, SetDuty, HandBack.
 */
namespace LibreHardwareMonitor.Hardware;

public enum EcRamSequenceOp
{
    Take,
    SetDuty,
    HandBack,
}
