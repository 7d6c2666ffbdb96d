// Stand-in for the upstream LibreHardwareMonitor library's board node (Motherboard, Manufacturer,
// Model) and Super I/O node (SuperIOHardware), written from this repository's callers only. The
// machine file entry's "manufacturer" names the maker; the Super I/O chips sit in its "sub" list.
using LibreHardwareMonitor.Hardware.Motherboard.Lpc;

namespace LibreHardwareMonitor.Hardware.Motherboard;

public enum Manufacturer
{
    Unknown,
    ASRock,
    ASUS,
    Biostar,
    Gigabyte,
    MSI
}

/// <summary>Board models a reported board name resolves to (the fork's own examples).</summary>
public enum Model
{
    Unknown,
    B650M_PG_CF,
    Z790_AORUS_MASTER
}

public class Motherboard : Hardware
{
    internal Motherboard(string name, Identifier identifier, ISettings settings) : base(name, identifier, settings)
    {
    }

    public override HardwareType HardwareType => HardwareType.Motherboard;

    public Manufacturer Manufacturer =>
        Enum.TryParse(Spec["manufacturer"]?.GetValue<string>(), true, out Manufacturer maker) ? maker : Manufacturer.Unknown;
}

/// <summary>A Super I/O chip's node: its sensors, the voltages it declares and the chip it reads.</summary>
internal sealed class SuperIOHardware : Hardware
{
    private readonly SimulatedSuperIo _superIO;

    internal SuperIOHardware(string name, Identifier identifier, ISettings settings) : base(name, identifier, settings) =>
        _superIO = new SimulatedSuperIo(this);

    public override HardwareType HardwareType => HardwareType.SuperIO;

    /// <summary>An ITE chip reads no duty while its own curve drives the fan; the others read the curve's duty.</summary>
    internal override bool ReportsAutoDuty => !(Spec["chip"]?.GetValue<string>() ?? "").StartsWith("IT", StringComparison.OrdinalIgnoreCase);

    /// <summary>The voltage sensors the chip declares, read by the service through reflection.</summary>
    private IEnumerable<ISensor> _voltages = Array.Empty<ISensor>();

    /// <summary>One pass runs under the ISA bus mutex, as every port access to the chip does.</summary>
    public override void Update()
    {
        if (!Mutexes.WaitIsaBus(10))
            return;
        try
        {
            base.Update();
            _voltages = OwnSensors().Where(s => s.SensorType == SensorType.Voltage).ToArray();
        }
        finally
        {
            Mutexes.ReleaseIsaBus();
        }
    }

    private sealed class SimulatedSuperIo : ISuperIO
    {
        private readonly SuperIOHardware _hardware;

        internal SimulatedSuperIo(SuperIOHardware hardware) => _hardware = hardware;

        public float?[] Voltages
        {
            get
            {
                Sensor[] inputs = _hardware.OwnSensors().Where(s => s.SensorType == SensorType.Voltage).ToArray();
                float?[] values = new float?[inputs.Length == 0 ? 0 : inputs.Max(s => s.Index) + 1];
                foreach (Sensor input in inputs)
                    values[input.Index] = input.Value;
                return values;
            }
        }
    }
}
