// Stand-in for the upstream LibreHardwareMonitor library's Super I/O chip list (Chip, ChipName) and
// chip interface (ISuperIO), written from this repository's callers only. Chip ids are the ids the
// chips report in their configuration space.
namespace LibreHardwareMonitor.Hardware.Motherboard.Lpc;

public enum Chip : ushort
{
    Unknown = 0,
    IT8613E = 0x8613,
    IT8620E = 0x8620,
    IT8625E = 0x8625,
    IT8628E = 0x8628,
    IT8631E = 0x8631,
    IT8655E = 0x8655,
    IT8665E = 0x8665,
    IT8686E = 0x8686,
    IT8688E = 0x8688,
    IT8689E = 0x8689,
    IT8696E = 0x8696,
    IT8721F = 0x8721,
    IT8728F = 0x8728,
    IT8792E = 0x8733,
    NCT6779D = 0xC560,
    NCT6683D = 0xC732,
    NCT6791D = 0xC803,
    NCT6792D = 0xC911,
    NCT6792DA = 0xC913,
    NCT6793D = 0xD121,
    NCT6795D = 0xD352,
    NCT6796D = 0xD423,
    NCT6798D = 0xD428,
    NCT6796DR = 0xD42A,
    NCT6686D = 0xD440,
    NCT6797D = 0xD451,
    NCT6687D = 0xD592,
    NCT6799D = 0xD802,
    NCT6701D = 0xD806
}

public static class ChipName
{
    /// <summary>The maker and the chip's printed name, e.g. "ITE IT8688E" or "Nuvoton NCT6796D-R".</summary>
    public static string GetName(Chip chip)
    {
        string name = chip.ToString();
        if (name.StartsWith("IT", StringComparison.Ordinal))
            return "ITE " + name;
        if (name.StartsWith("NCT", StringComparison.Ordinal))
            return "Nuvoton " + (name.EndsWith("DR", StringComparison.Ordinal) || name.EndsWith("DA", StringComparison.Ordinal) ? name[..^1] + "-" + name[^1] : name);
        return "Unknown";
    }
}

public interface ISuperIO
{
    float?[] Voltages { get; }
}
