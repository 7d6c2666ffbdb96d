/*
 * Looks up private LHM members once, when the type is first used, then reads a SuperIO board's
 * declared voltage sensors and its chip's raw voltage array through them. Callers merge the
 * declared sensors into the active list with WithDeclared and flag empty chip inputs with Unread.
 * If any lookup fails, the member stays null and the helpers return null instead of throwing.
 */
using System.Collections;
using System.Reflection;
using LibreHardwareMonitor.Hardware;

namespace Lanverel.SensorService.Lhm;

// Reads, by reflection, the voltage sensors a SuperIOHardware declares and the values its
// chip reports, so declared voltages missing from the hardware's sensor list can be listed.
internal static class SuperIoVoltages
{
    internal const string SuperIoHardwareTypeName = "LibreHardwareMonitor.Hardware.Motherboard.SuperIOHardware";
    internal const string SuperIoInterfaceTypeName = "LibreHardwareMonitor.Hardware.Motherboard.Lpc.ISuperIO";
    internal const string DeclaredVoltagesField = "_voltages";
    internal const string ChipField = "_superIO";
    internal const string ChipVoltagesProperty = "Voltages"; // float?[]

    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    // True when the declared voltages field, the chip field and the chip's voltages
    // property were all found in the loaded LHM.
    internal static bool Resolved => s_declared is not null && s_chip is not null && s_chipVoltages is not null;

    /// <summary>
    /// All lookups search the assembly that holds Computer. A renamed or moved member yields null
    /// here, and that null carries through to Resolved.
    /// </summary>
    private static readonly Type? s_superIoHardware = typeof(Computer).Assembly.GetType(SuperIoHardwareTypeName);
    private static readonly FieldInfo? s_declared = s_superIoHardware?.GetField(DeclaredVoltagesField, Private);
    private static readonly FieldInfo? s_chip = s_superIoHardware?.GetField(ChipField, Private);
    /// <summary>
    /// The property comes from the ISuperIO interface, so one PropertyInfo reads the voltages of
    /// whichever chip class _superIO holds.
    /// </summary>
    private static readonly PropertyInfo? s_chipVoltages =
        typeof(Computer).Assembly.GetType(SuperIoInterfaceTypeName)?.GetProperty(ChipVoltagesProperty);

    private static bool IsSuperIo(IHardware hw) => s_superIoHardware?.IsInstanceOfType(hw) == true;

    // The hardware's declared voltage sensors, null when not resolved or not a SuperIOHardware.
    internal static System.Collections.Generic.IReadOnlyList<ISensor>? Declared(IHardware hw)
    {
        // A null field value also returns null. Entries that are not ISensor are skipped, so the
        // list can be shorter than the field.
        if (!IsSuperIo(hw) || s_declared?.GetValue(hw) is not IEnumerable declared)
            return null;
        List<ISensor> sensors = [];
        foreach (var entry in declared)
            if (entry is ISensor sensor)
                sensors.Add(sensor);
        return sensors;
    }

    // The chip's value for each voltage input, null when unresolved or not a SuperIOHardware.
    // A null element means the chip has no reading there.
    internal static float?[]? ChipValues(IHardware hw)
    {
        if (!IsSuperIo(hw) || s_chip?.GetValue(hw) is not { } chip)
            return null;
        // A null chip returns null above. The `as` gives null if the property's value is not a
        // float?[].
        return s_chipVoltages?.GetValue(chip) as float?[];
    }

    // hw.Sensors followed by the declared voltage sensors missing from it.
    internal static IEnumerable<ISensor> WithDeclared(
        IReadOnlyList<ISensor> active, IReadOnlyList<ISensor>? declared)
    {
        // Every active sensor is yielded, whatever its type. Active [A, B] with declared [A, C,
        // T], where A and C are voltages and T is a temperature, yields A, B, C.
        foreach (var sensor in active)
            yield return sensor;

        if (declared is null)
            yield break;

        // Presence is checked by reference against hw.Sensors.
        foreach (var sensor in declared)
        {
            if (sensor.SensorType != SensorType.Voltage)
                continue;
            var present = false;
            // Each declared voltage sensor scans the whole active list, so a distinct object with
            // equal values counts as missing.
            foreach (var made in active)
                if (ReferenceEquals(made, sensor))
                {
                    present = true;
                    break;
                }
            if (!present)
                yield return sensor;
        }
    }

    // "no_reading" for a voltage input within the chip's values that has no value;
    // null otherwise.
    internal static string? Unread(SensorType type, int index, float?[]? chipValues)
        => type == SensorType.Voltage && chipValues is not null && index >= 0 && index < chipValues.Length
           && chipValues[index] is null
            ? "no_reading" : null;
}
