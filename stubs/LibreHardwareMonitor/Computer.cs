// Stand-in for the upstream LibreHardwareMonitor library's Computer, written from this repository's
// callers only: a simulated PC built from the machine file's "lhm" section. "hardware" lists the
// top-level nodes (type, id, name, sensors, and "sub" for nodes under them); "lpc" lists what the
// Super I/O probe found but did not read. Toggling IsGpuEnabled after Open rebuilds the GPU nodes.
using System.Text.Json.Nodes;
using LibreHardwareMonitor.Hardware.Cpu;
using LibreHardwareMonitor.Hardware.Gpu;
using LibreHardwareMonitor.Hardware.Motherboard;
using LibreHardwareMonitor.Hardware.Motherboard.Lpc;
using LibreHardwareMonitor.Hardware.Storage;
using LibreHardwareMonitor.StandIn;

namespace LibreHardwareMonitor.Hardware;

public class Computer : IComputer
{
    private readonly List<IHardware> _hardware = new();
    private readonly ISettings _settings = new StandInSettings();
    private bool _open;
    private bool _gpuEnabled;

    public IList<IHardware> Hardware
    {
        get { lock (_hardware) return _hardware.ToArray(); }
    }

    public bool IsBatteryEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsCpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }
    public bool IsPsuEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }

    public bool IsGpuEnabled
    {
        get => _gpuEnabled;
        set
        {
            if (_open && value != _gpuEnabled)
            {
                if (value)
                {
                    _gpuEnabled = true;
                    AddFromMachine(IsGpu);
                }
                else
                {
                    // Turning GPUs off only drops their nodes from the list. LibreHardwareMonitor
                    // closes each of them and raises HardwareRemoved for it.
                    lock (_hardware) _hardware.RemoveAll(h => IsGpu(h.HardwareType));
                }
            }
            _gpuEnabled = value;
        }
    }

    public event HardwareEventHandler? HardwareAdded;

    public void Open()
    {
        if (_open)
            return;
        _open = true;
        AddFromMachine(_ => true);
    }

    public void Close()
    {
        _open = false;
        // Close empties the list without closing the nodes or raising HardwareRemoved, unlike
        // LibreHardwareMonitor, which does both for each node.
        lock (_hardware) _hardware.Clear();
    }

    private static bool IsGpu(HardwareType type) => type is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel;

    /// <summary>
    /// Memory, network, battery and PSU nodes never pass this check, so they are never added even
    /// when their flags are set. LibreHardwareMonitor opens a group for each kind that is enabled.
    /// </summary>
    private bool Enabled(HardwareType type) => type switch
    {
        HardwareType.Cpu => IsCpuEnabled,
        HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => IsGpuEnabled,
        HardwareType.Motherboard => IsMotherboardEnabled,
        HardwareType.Cooler => IsControllerEnabled,
        HardwareType.Storage => IsStorageEnabled,
        _ => false,
    };

    private void AddFromMachine(Func<HardwareType, bool> which)
    {
        if (StandInMachine.Section("lhm")?["hardware"] is not JsonArray nodes)
            return;
        foreach (JsonObject spec in nodes.OfType<JsonObject>())
        {
            if (!StandInMachineTree.TypeOf(spec, out HardwareType type) || !which(type) || !Enabled(type))
                continue;
            Hardware hardware = Build(spec, type);
            lock (_hardware) _hardware.Add(hardware);
            HardwareAdded?.Invoke(hardware);
        }

        if (which(HardwareType.Motherboard) && IsMotherboardEnabled)
            RecordProbe();
    }

    private Hardware Build(JsonObject spec, HardwareType type)
    {
        string name = spec["name"]?.GetValue<string>() ?? type.ToString();
        Identifier id = new(spec["id"]?.GetValue<string>() ?? "/" + type.ToString().ToLowerInvariant() + "/0");
        Hardware hardware = type switch
        {
            HardwareType.Cpu => new GenericCpu(name, id, _settings),
            HardwareType.GpuNvidia => new NvidiaGpu(name, id, _settings),
            HardwareType.GpuAmd => new AmdGpu(name, id, _settings),
            HardwareType.Motherboard => new Motherboard.Motherboard(name, id, _settings),
            HardwareType.SuperIO => new SuperIOHardware(name, id, _settings),
            HardwareType.Storage when spec["nvme"] is JsonObject => new NVMeGeneric(name, id, _settings),
            _ => new StandInHardware(type, name, id, _settings),
        };
        hardware.Refresh(spec);
        if (spec["sub"] is JsonArray subs)
        {
            foreach (JsonObject sub in subs.OfType<JsonObject>())
            {
                if (StandInMachineTree.TypeOf(sub, out HardwareType subType))
                    hardware.AddSubHardware(Build(sub, subType));
            }
        }
        return hardware;
    }

    /// <summary>What the Super I/O probe found: every SuperIO node read, and the "lpc" lists of chips not read.</summary>
    private void RecordProbe()
    {
        foreach (JsonObject chip in StandInMachineTree.All().Where(s => s["type"]?.GetValue<string>() == nameof(HardwareType.SuperIO)))
        {
            if (Enum.TryParse(chip["chip"]?.GetValue<string>(), true, out Chip known))
                SuperIoInventory.Record(known, (ushort)(chip["address"]?.GetValue<int>() ?? 0), (ushort)(chip["port"]?.GetValue<int>() ?? 0x2E));
        }

        JsonNode? lpc = StandInMachine.Section("lhm")?["lpc"];
        foreach (JsonObject entry in (lpc?["notRecognised"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            SuperIoInventory.RecordUnrecognised(entry["vendor"]?.GetValue<string>() ?? "", entry["chipId"]?.GetValue<int>() ?? 0, (ushort)(entry["port"]?.GetValue<int>() ?? 0x2E));
        foreach (JsonObject entry in (lpc?["identifiedNotRead"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            if (Enum.TryParse(entry["chip"]?.GetValue<string>(), true, out Chip chip))
                SuperIoInventory.RecordNotRead(chip, (ushort)(entry["port"]?.GetValue<int>() ?? 0x2E));
        }
    }

    private sealed class StandInSettings : ISettings
    {
    }
}

/// <summary>A node of a type with no class of its own here (memory, cooler, embedded controller, ...).</summary>
internal sealed class StandInHardware : Hardware
{
    internal StandInHardware(HardwareType type, string name, Identifier identifier, ISettings settings) : base(name, identifier, settings) =>
        HardwareType = type;

    public override HardwareType HardwareType { get; }

    /// <summary>An embedded controller's pass goes as its entry's "pass" says; a busy or failed pass reads nothing.</summary>
    public override void Update()
    {
        if (HardwareType != HardwareType.EmbeddedController
            || Motherboard.Lpc.EC.AcpiEcBackend.CountPass(Spec["pass"]?.GetValue<string>()))
            base.Update();
    }
}

/// <summary>Finds the machine file's entry for a node by its identifier.</summary>
internal static class StandInMachineTree
{
    internal static bool TypeOf(JsonObject spec, out HardwareType type) =>
        Enum.TryParse(spec["type"]?.GetValue<string>(), true, out type);

    internal static IEnumerable<JsonObject> All()
    {
        static IEnumerable<JsonObject> Walk(JsonNode? list)
        {
            foreach (JsonObject spec in (list as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                yield return spec;
                foreach (JsonObject sub in Walk(spec["sub"]))
                    yield return sub;
            }
        }

        return Walk(StandInMachine.Section("lhm")?["hardware"]);
    }

    internal static JsonObject? Find(string identifier) =>
        All().FirstOrDefault(s => string.Equals(s["id"]?.GetValue<string>(), identifier, StringComparison.Ordinal));
}
