// Stand-in for the upstream LibreHardwareMonitor library's NVMe drive node, written from this
// repository's callers only. The machine file entry's "nvme" holds "warningTemperature", the
// drive's warning composite temperature in degrees Celsius.
namespace LibreHardwareMonitor.Hardware.Storage;

public class NVMeGeneric : Hardware
{
    internal NVMeGeneric(string name, Identifier identifier, ISettings settings) : base(name, identifier, settings)
    {
    }

    public override HardwareType HardwareType => HardwareType.Storage;

    public short? WarningCompositeTemperatureCelsius => Spec["nvme"]?["warningTemperature"]?.GetValue<short>();
}
