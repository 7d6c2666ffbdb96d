/*
 * Seven byte constants numbered zero to six; being const, callers embed their values when
 * compiled.
 */
namespace LibreHardwareMonitor.Hardware;

public static class EcRamOp
{
    public const byte Read = 0;
    public const byte Write = 1;
    public const byte Request = 2;
    public const byte Wait = 3;
    public const byte Poll = 4;
    public const byte HandBack = 5;
    public const byte RestoreOriginal = 6;
}
