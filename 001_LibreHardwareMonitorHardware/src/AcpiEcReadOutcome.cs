/*
 * Six named results, with Ok as the zero default value.
 */
namespace LibreHardwareMonitor.Hardware;

internal enum AcpiEcReadOutcome
{
    Ok,
    Busy,
    Timeout,
    NoEc,
    Unavailable,
    Refused,
}
