using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.Hardware.Cpu;

namespace Lanverel.SensorService.Lhm;

/// <summary>
/// The sensor catalogue's id mapping (catalogue §4) and value conventions (§5).
///
/// LibreHardwareMonitor names are vendor internals ("Core #1", "GPU Core",
/// "CPU Package"); the catalogue's ids are the contract the desktop app renders
/// and stores against. A sensor the tree does not carry simply contributes no reading.
///
/// Ids carry no per-device name; each device class is numbered in enumeration order.
/// Two sensors mapping to one id never overwrite each other: the later one gets a
/// ".N" segment (see Disambiguate).
/// </summary>
internal static class SensorCatalogue
{
    // Canonical kinds (§5). A value is stored in the base unit; unit is carried per row.
    public const string Temperature = "temperature";
    public const string Clock = "clock";
    public const string Load = "load";
    public const string Power = "power";
    public const string Voltage = "voltage";
    public const string Fan = "fan";
    public const string Control = "control";
    public const string Data = "data";
    public const string Throughput = "throughput";
    public const string Factor = "factor";
    public const string Current = "current";
    public const string Level = "level";
    public const string Flag = "flag";
    public const string Flow = "flow";
    // An operating LIMIT, not a measurement. Two families ride this class:
    // the CPU TjMax pair and the storage warning temperature.
    public const string Limit = "limit";
    /// <summary>
    /// The trailing space means a bare "Throttle" or "ThrottleX" is never treated as a throttle
    /// row.
    /// </summary>
    private const string ThrottlePrefix = "Throttle ";

    // A withheld reading's reason. The desktop phrases these; the C# side names
    // the cause once, at the source.
    public const string ReasonNoReading = "no_reading";
    public const string ReasonZeroRejected = "zero_rejected";
    public const string ReasonNonFinite = "non_finite";
    public const string ReasonAbovePhysicalLimit = "above_physical_limit";

    /// Silicon physical-limit ceiling in °C, applied to temperature readings.
    public const float TemperatureCeilingC = 200f;

    /// Cadence gate's withheld reason — the chip was not read for the published
    /// value, so the reading is withheld, not stale.
    public const string ReasonSkippedForCadence = "skipped_for_cadence";

    /// The chip read failed this pass.
    public const string ReasonChipUnreadable = "chip_unreadable";

    /// The contact gate's outcomes: `chip_busy` / `chip_read_failed` /
    /// `chip_monitoring_off`; `voltage_source_differs` records a differing voltage source.
    public const string ReasonChipBusy = "chip_busy";
    public const string ReasonChipReadFailed = "chip_read_failed";
    public const string ReasonChipMonitoringOff = "chip_monitoring_off";
    public const string ReasonVoltageSourceDiffers = "voltage_source_differs";

    /// The calibrated-scale gate's withheld reason — the chip's raw-unit
    /// faithfulness has not been proven, so no destination reads its values.
    public const string ReasonScaleUnconfirmed = "scale_unconfirmed";

    /// The fan map is unconfirmed — no destination maps a slot to a physical fan
    /// without an explicit confirmation.
    public const string ReasonFanMapUnconfirmed = "fan_map_unconfirmed";

    /// The device reports no limit — a zero or negative threshold.
    public const string ReasonLimitNotReported = "limit_not_reported";

    public const string AmdSource = "lhm/adl";
    public const string NvidiaSource = "lhm/nvapi";
    public const string WddmSource = "lhm/d3d";
    public const string CpuSource = "lhm/cpu";

    /// The VID chain's documented no-read value; a CPU voltage reading exactly this
    /// on an AMD VID-decoded label is withheld (see ToReading).
    public const float AmdZeroCodeVolts = 1.55f;

    /// <summary>
    /// Relabels a CPU reading that was not ok this pass but had a value last pass
    /// as withheld for cadence.
    ///
    /// <paramref name="okLastPass"/> is the set of ids whose reading was ok on the
    /// last pass that actually read. Cloning keeps the passed array intact.
    /// </summary>
    public static SensorReadingResult[] RelabelSkipped(
        SensorReadingResult[] readings, IReadOnlySet<string> okLastPass)
    {
        SensorReadingResult[]? clone = null;
        for (int i = 0; i < readings.Length; i++)
        {
            SensorReadingResult r = readings[i];
            // Only CPU readings that are not ok now, and were ok on the last reading pass, are
            // relabelled; everything else passes through unchanged.
            if (r.Status == "ok" || r.Source != CpuSource || !okLastPass.Contains(r.Id)) continue;
            // The copy is made only on the first relabel. When nothing changes, the caller's own
            // array instance is returned.
            clone ??= (SensorReadingResult[])readings.Clone();
            clone[i] = r with { Status = "unavailable", Value = null, Reason = ReasonSkippedForCadence };
        }
        return clone ?? readings;
    }

    /// <summary>
    /// The ids the fast lane re-reads: a gpu.N node's clock.*, load.*,
    /// power.package, or throttle.* leaf. Percent-of-limit ids are excluded.
    /// </summary>
    public static bool IsFastLaneId(string id) =>
        FastLanePathRegex.IsMatch(id) && !id.Contains(".percent-of-limit", StringComparison.Ordinal);

    /// <summary>
    /// The vendor-telemetry ids on a GPU: temperatures, clocks, power, voltages,
    /// fans, core load and throttle leaves.
    /// </summary>
    public static bool IsVendorTelemetryId(string id) => VendorTelemetryRegex.IsMatch(id);

    /// <summary>
    /// Ids published from a GPU's D3D nodes.
    /// </summary>
    public static bool IsWddmId(string id) => id.Contains(".d3d.", StringComparison.Ordinal);

    /// <summary>AMD device present but its vendor telemetry unreadable: every telemetry id
    /// becomes unavailable with the given reason.
    /// </summary>
    public static SensorReadingResult[] AmdVendorTelemetryUnavailable(int deviceIndex, string device, string reason)
    {
        // These suffixes are the ones MapGpu produces, so the withheld rows land on the ids a
        // readable AMD card would publish; fan.1.rpm follows FanNumber's default.
        string prefix = "gpu." + deviceIndex.ToString(CultureInfo.InvariantCulture) + ".";
        SensorReadingResult R(string suffix, string kind, string unit, string label) =>
            new(prefix + suffix, kind, unit, "unavailable", null, reason, AmdSource, device, label);
        return new[]
        {
            R("temperature.core", Temperature, "C", "GPU Core"),
            R("temperature.hotspot", Temperature, "C", "GPU Hot Spot"),
            R("clock.core", Clock, "MHz", "GPU Core"),
            R("clock.memory", Clock, "MHz", "GPU Memory"),
            R("load.core", Load, "%", "GPU Core"),
            R("power.package", Power, "W", "GPU Package"),
            R("voltage.core", Voltage, "V", "GPU Core"),
            R("fan.1.rpm", Fan, "rpm", "GPU Fan"),
        };
    }

    /// <summary>
    /// Classifies a vendor type as a catalogue §5 kind and its scaled unit; null for a sensor
    /// type the catalogue does not carry.
    /// </summary>
    public static (string Kind, string Unit)? Classify(SensorType type) => type switch
    {
        SensorType.Temperature => (Temperature, "C"),
        SensorType.Clock => (Clock, "MHz"),
        SensorType.Load => (Load, "%"),
        SensorType.Power => (Power, "W"),
        SensorType.Voltage => (Voltage, "V"),
        SensorType.Fan => (Fan, "rpm"),
        SensorType.Control => (Control, "%"),
        SensorType.SmallData => (Data, "MB"),
        SensorType.Data => (Data, "GB"),
        SensorType.Throughput => (Throughput, "MB/s"),
        SensorType.Factor => (Factor, ""),
        SensorType.Current => (Current, "A"),
        SensorType.Level => (Level, "%"),
        SensorType.Flow => (Flow, "L/h"),
        _ => null,
    };

    /// <summary>
    /// A throttling factor sensor is a flag; everything else is classified by type.
    /// </summary>
    public static (string Kind, string Unit)? KindFor(SensorType type, string name)
    {
        // "Throttle Status" stays a Factor; every other "Throttle …" factor becomes a flag.
        // MapThrottle still maps it to throttle.status.
        if (type == SensorType.Factor && name.StartsWith(ThrottlePrefix, StringComparison.Ordinal)
            && name != "Throttle Status")
            return (Flag, "");

        return Classify(type);
    }

    /// <summary>
    /// The adapter that reads a device class, named for the vendor mechanism.
    /// An Intel GPU is read through its D3D nodes.
    /// </summary>
    public static string SourceFor(HardwareType type) => type switch
    {
        HardwareType.Cpu => CpuSource,
        HardwareType.GpuNvidia => NvidiaSource,
        HardwareType.GpuAmd => AmdSource,
        HardwareType.GpuIntel => WddmSource,
        HardwareType.Motherboard => "lhm/board",
        HardwareType.SuperIO => "lhm/superio",
        HardwareType.EmbeddedController => "lhm/ec",
        HardwareType.Storage => "lhm/storage",
        HardwareType.Cooler => "lhm/cooler",
        _ => "lhm",
    };

    /// <summary>
    /// Maps one LHM sensor identity to its catalogue id, or null when the tree carries
    /// a sensor the catalogue does not name. deviceIndex is this class's ordinal
    /// (cpu=0, first gpu=0, second gpu=1, …); device names never ride the id.
    /// </summary>
    public static string? MapId(HardwareType hardware, int deviceIndex, SensorType type, string name)
    {
        string? suffix = hardware switch
        {
            HardwareType.Cpu => MapCpu(type, name),
            HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => MapGpu(type, name),
            HardwareType.Motherboard or HardwareType.SuperIO or HardwareType.EmbeddedController
                => MapBoard(type, name),
            HardwareType.Storage => MapStorage(type, name),
            HardwareType.Cooler => MapCooler(type, name),
            _ => null,
        };
        if (suffix == null) return null;

        // Motherboard, Super I/O and embedded controller all root at "board".
        string root = hardware switch
        {
            HardwareType.Cpu => "cpu",
            HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => "gpu",
            HardwareType.Storage => "storage",
            HardwareType.Cooler => "cooler",
            _ => "board",
        };
        // Example: an AMD card counted second, with "GPU Core" temperature, gives
        // gpu.1.temperature.core.
        return root + "." + deviceIndex.ToString(CultureInfo.InvariantCulture) + "." + suffix;
    }

    private static string? MapThrottle(SensorType type, string name)
    {
        if (!name.StartsWith(ThrottlePrefix, StringComparison.Ordinal)) return null;
        // The reason is slugged from the text after the prefix. A remainder with no letters or
        // digits gives no id, which keeps "throttle..percent" from forming.
        string reason = Slug(name[ThrottlePrefix.Length..]);
        if (reason.Length == 0) return null;
        return type switch
        {
            SensorType.Load => "throttle." + reason + ".percent",
            SensorType.Factor => "throttle." + reason,
            _ => null,
        };
    }

    private static string? MapCpu(SensorType type, string name)
    {
        string? throttle = MapThrottle(type, name);
        if (throttle != null) return throttle;

        // Per-core rows map to core.<n>.<kind>; thread loads carry a thread qualifier.
        Match core = CoreRegex.Match(name);
        if (core.Success)
        {
            string n = core.Groups["n"].Value;
            string rest = core.Groups["rest"].Value;
            // "Core #3 Thread #2" as a load gives core.3.thread.2.load. Power maps only with the "
            // (SMU)" suffix. Voltage accepts a bare "Core #n" or "Core #n VID", both as vid.
            return type switch
            {
                SensorType.Temperature => rest.Length == 0 ? "core." + n + ".temperature" : null,
                SensorType.Clock => rest.Length == 0 ? "core." + n + ".clock" : null,
                SensorType.Load => rest.Length == 0 ? "core." + n + ".load"
                    : (ThreadRegex.Match(rest) is { Success: true } t
                        ? "core." + n + ".thread." + t.Groups["m"].Value + ".load" : null),
                SensorType.Power => rest == " (SMU)" ? "core." + n + ".power" : null,
                SensorType.Voltage => rest is "" or " VID" ? "core." + n + ".vid" : null,
                SensorType.Factor => rest.Length == 0 ? "core." + n + ".multiplier" : null,
                _ => null,
            };
        }

        // CCD names map only for temperature; other types fall through to the exact-name table.
        Match ccd = CcdRegex.Match(name);
        if (ccd.Success && type == SensorType.Temperature)
            return "ccd." + ccd.Groups["n"].Value + ".temperature";

        // Several vendor names share one id, such as package.temperature and package.power. A tree
        // carrying both gets a ".2" copy through the collision rule.
        return (type, name) switch
        {
            (SensorType.Temperature, "CPU Package") => "package.temperature",
            (SensorType.Temperature, "Core (Tctl/Tdie)") => "package.temperature",
            (SensorType.Temperature, "Core (Tdie)") => "package.temperature.tdie",
            (SensorType.Temperature, "Core (Tctl)") => "package.temperature.tctl",
            (SensorType.Temperature, "Core Max") => "core.max.temperature",
            (SensorType.Temperature, "Core Average") => "core.average.temperature",
            (SensorType.Temperature, "CCDs Max (Tdie)") => "ccd.max.temperature",
            (SensorType.Temperature, "CCDs Average (Tdie)") => "ccd.average.temperature",
            (SensorType.Clock, "Bus Speed") => "bus.clock",
            (SensorType.Load, "CPU Total") => "load.total",
            (SensorType.Load, "CPU Core Max") => "load.core.max",
            (SensorType.Power, "CPU Package") => "package.power",
            (SensorType.Power, "Package") => "package.power",
            (SensorType.Power, "CPU Cores") => "cores.power",
            (SensorType.Power, "CPU Graphics") => "graphics.power",
            (SensorType.Power, "CPU Memory") => "memory.power",
            (SensorType.Power, "CPU Platform") => "platform.power",
            (SensorType.Voltage, "CPU Core") => "core.voltage",
            (SensorType.Voltage, "Core (SVI2 TFN)") => "core.voltage",
            (SensorType.Voltage, "SoC (SVI2 TFN)") => "soc.voltage",
            _ => null,
        };
    }

    /// <summary>
    /// Vendor → catalogue id on a GPU. Fans and fan duty map through the shared fan
    /// number; D3D node loads map to d3d.*; everything else by exact name.
    /// </summary>
    private static string? MapGpu(SensorType type, string name)
    {
        string? throttle = MapThrottle(type, name);
        if (throttle != null) return throttle;

        // Each GPU fan reads as its own fan number.
        if (type is SensorType.Fan or SensorType.Control)
        {
            // A GPU fan or duty name the regex rejects gets no id, so it is recorded as a gap
            // instead of reaching the exact-name table. "GPU Fan 2" as Control gives fan.2.duty.
            Match gpuFan = GpuFanRegex.Match(name);
            if (!gpuFan.Success) return null;
            string fanId = FanNumber(gpuFan);
            return "fan." + fanId + (type == SensorType.Fan ? ".rpm" : ".duty");
        }

        // Only loads are matched here: "D3D Video Decode" gives d3d.video-decode.load. The D3D
        // memory rows are SmallData and go to the exact-name table.
        if (type == SensorType.Load && D3dNodeRegex.Match(name) is { Success: true } wddm)
            return "d3d." + Slug(wddm.Groups["node"].Value) + ".load";

        return (type, name) switch
        {
            (SensorType.Temperature, "GPU Core") => "temperature.core",
            (SensorType.Temperature, "GPU Hot Spot") => "temperature.hotspot",
            (SensorType.Temperature, "GPU Memory Junction") => "temperature.memory-junction",
            (SensorType.Temperature, "GPU Memory") => "temperature.memory",
            (SensorType.Temperature, "GPU VR SoC") => "temperature.vrm.soc",
            (SensorType.Temperature, "GPU Liquid") => "temperature.liquid",
            (SensorType.Temperature, "GPU Board") => "temperature.board",
            (SensorType.Temperature, "GPU Power Supply") => "temperature.vrm",
            (SensorType.Temperature, "GPU VR VDDC") => "temperature.vrm",
            (SensorType.Temperature, "GPU VR MVDD") => "temperature.vrm.memory",
            (SensorType.Temperature, "GPU PLX") => "temperature.plx",
            (SensorType.Clock, "GPU Core") => "clock.core",
            (SensorType.Clock, "GPU Memory") => "clock.memory",
            (SensorType.Clock, "GPU Shader") => "clock.shader",
            (SensorType.Clock, "GPU Video") => "clock.video",
            (SensorType.Clock, "GPU SoC") => "clock.soc",
            (SensorType.Load, "GPU Core") => "load.core",
            (SensorType.Load, "GPU Memory Controller") => "load.memory-controller",
            (SensorType.Load, "GPU Video Engine") => "load.video-engine",
            (SensorType.Load, "GPU Bus") => "load.bus",
            (SensorType.Load, "GPU Memory") => "memory.load",
            (SensorType.Load, "GPU Power") => "power.percent-of-limit",
            (SensorType.Load, "GPU Board Power") => "power.board.percent-of-limit",
            (SensorType.Power, "GPU Package") => "power.package",
            (SensorType.Power, "GPU Power") => "power.package",
            (SensorType.Power, "GPU Core") => "power.core",
            (SensorType.Power, "GPU PPT") => "power.ppt",
            (SensorType.Power, "GPU SoC") => "power.soc",
            (SensorType.Voltage, "GPU Core") => "voltage.core",
            (SensorType.Voltage, "GPU Memory") => "voltage.memory",
            (SensorType.Voltage, "GPU SoC") => "voltage.soc",
            (SensorType.SmallData, "GPU Memory Used") => "memory.used",
            (SensorType.SmallData, "GPU Memory Free") => "memory.free",
            (SensorType.SmallData, "GPU Memory Total") => "memory.total",
            // Device-wide D3D memory pools.
            (SensorType.SmallData, "D3D Dedicated Memory Used") => "memory.d3d.dedicated-used",
            (SensorType.SmallData, "D3D Dedicated Memory Free") => "memory.d3d.dedicated-free",
            (SensorType.SmallData, "D3D Dedicated Memory Total") => "memory.d3d.dedicated-total",
            (SensorType.SmallData, "D3D Shared Memory Used") => "memory.d3d.shared-used",
            (SensorType.SmallData, "D3D Shared Memory Free") => "memory.d3d.shared-free",
            (SensorType.SmallData, "D3D Shared Memory Total") => "memory.d3d.shared-total",
            (SensorType.Throughput, "GPU PCIe Rx") => "pcie.rx",
            (SensorType.Throughput, "GPU PCIe Tx") => "pcie.tx",
            _ => null,
        };
    }

    /// <summary>
    /// Catalogue §5 board rows.
    /// </summary>
    private static string? MapBoard(SensorType type, string name)
    {
        // A numbered name whose kind word disagrees with the sensor type gets no id; it does not
        // fall through to the slug rules.
        Match numbered = NumberedRegex.Match(name);
        if (numbered.Success)
        {
            string n = numbered.Groups["n"].Value;
            string kind = numbered.Groups["kind"].Value;
            return (type, kind) switch
            {
                (SensorType.Temperature, "Temperature") => "temperature." + n,
                (SensorType.Fan, "Fan") => "fan." + n + ".rpm",
                (SensorType.Control, "Fan") => "fan." + n + ".duty",
                (SensorType.Voltage, "Voltage") => "voltage." + n,
                _ => null,
            };
        }

        // Unnumbered board rows are named from their own text: a Fan sensor "CPU Fan" gives
        // fan.cpu.rpm.
        return type switch
        {
            SensorType.Temperature => "temperature." + Slug(name),
            SensorType.Fan => "fan." + FanKey(name) + ".rpm",
            SensorType.Control => "fan." + FanKey(name) + ".duty",
            SensorType.Voltage => "voltage." + Slug(name),
            SensorType.Current => "current." + Slug(name),
            _ => null,
        };
    }

    /// <summary>
    /// The storage temperature suffix is the bare kind, giving storage.0.temperature. Two names map
    /// to data.written, so a drive with both gets a disambiguated copy.
    /// </summary>
    private static string? MapStorage(SensorType type, string name) => (type, name) switch
    {
        (SensorType.Temperature, "Temperature") => Temperature,
        (SensorType.Load, "Used Space") => "load.used",
        (SensorType.Load, "Read Activity") => "load.read",
        (SensorType.Load, "Write Activity") => "load.write",
        (SensorType.Load, "Total Activity") => "load.total",
        (SensorType.Throughput, "Read Rate") => "throughput.read",
        (SensorType.Throughput, "Write Rate") => "throughput.write",
        (SensorType.Data, "Total Bytes Written") => "data.written",
        (SensorType.Data, "Data Written") => "data.written",
        (SensorType.Data, "Data Read") => "data.read",
        (SensorType.Level, "Available Spare") => "health.spare",
        (SensorType.Level, "Available Spare Threshold") => "health.spare-threshold",
        (SensorType.Level, "Percentage Used") => "health.used",
        _ => null,
    };

    /// <summary>
    /// The coolant loop: its liquid temperature and its flowmeters.
    /// </summary>
    private static string? MapCooler(SensorType type, string name) => type switch
    {
        // The coolant temperature has its own catalogue key so it never reads
        // as ordinary air temperature.
        SensorType.Temperature when name is "Liquid" or "Coolant" or "Water Temperature" or "Internal Water" => "temperature.liquid",
        SensorType.Flow => FlowmeterRegex.Match(name) is { Success: true } flow
            ? "flow." + flow.Groups["n"].Value : Flow,
        _ => null,
    };

    /// <summary>
    /// The per-sensor chip gate: an Aquastream XT's flow reading is withheld under
    /// "scale_unconfirmed"; everything else publishes (null).
    /// </summary>
    internal static string? CoolerWithheld(HardwareType hardware, string hardwareName, SensorType type)
    {
        if (hardware != HardwareType.Cooler || type != SensorType.Flow)
            return null;
        // Ordinal, case-sensitive prefix match; a null hardware name arrives here as "" and
        // publishes.
        return hardwareName.StartsWith("Aquastream XT", StringComparison.Ordinal)
            ? ReasonScaleUnconfirmed
            : null;
    }

    /// <summary>
    /// The shared fan map: GPU Fan/GPU 1 → 1, GPU Fan 2/GPU 2 → 2, bare GPU → 1.
    /// </summary>
    private static string FanNumber(Match gpuFan) =>
        gpuFan.Groups["n"].Success ? gpuFan.Groups["n"].Value : "1";

    /// <summary>
    /// Names a chip's fan by its own words, lowercased with "fan" removed:
    /// "CPU Fan" → "cpu", "System Fan #1" → "system-1", and
    /// "Super I/O Fan Pump" → "super-i-o-pump"; a name that is only "Fan" → "fan".
    /// </summary>
    internal static string FanKey(string name)
    {
        // "Fan" spelled out is noise in an id; where it carried a number the
        // number already follows it, and where it did not the chip's name says
        // which fan this is.
        string stripped = Regex.Replace(name, @"\bFan\b", " ", RegexOptions.IgnoreCase);
        // A name that was only "Fan" slugs to empty and falls back to "fan". The \b anchors leave
        // "Fans" intact.
        string key = Slug(stripped);
        return key.Length == 0 ? Fan : key;
    }

    /// <summary>
    /// Lowercase, alphanumeric-and-dash; '#' is dropped and a run of separators becomes
    /// one dash, so "Fan Pump #2" and "Fan-Pump #2" are the same fan.
    /// </summary>
    internal static string Slug(string name)
    {
        var b = new StringBuilder(name.Length);
        bool dash = false;
        foreach (char c in name.ToLowerInvariant())
        {
            // '#' is dropped without marking a separator: "Fan #2" gives "fan-2", but "Fan#2"
            // gives "fan2".
            if (c == '#') continue;
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9')
            {
                // The length test keeps a leading separator from emitting a dash. A trailing
                // separator never emits one, because the dash is written only before the next
                // letter or digit. Non-ASCII letters count as separators.
                if (dash && b.Length > 0) b.Append('-');
                dash = false;
                b.Append(c);
            }
            else dash = true;
        }
        return b.ToString();
    }

    /// <summary>
    /// The direct kind classification kept next to its id, the written catalogue
    /// unit, and the source family. Withheld names the calibrated-scale gate's
    /// cause; null = publishes.
    /// </summary>
    public sealed record MappedSensor(
        IHardware Hardware, ISensor Sensor, string Id, string Kind, string Unit, string Source,
        string? Withheld = null);

    /// <summary>
    /// The cast selects the root-list overload below.
    /// </summary>
    public static List<MappedSensor> MapTree(
        Computer computer, List<string>? gaps, Func<HardwareType, bool>? include = null) =>
        MapTree((IEnumerable<IHardware>)computer.Hardware, gaps, include);

    /// <summary>
    /// The walk over a hardware tree, not a Computer, so it can run against any
    /// set of roots.
    /// </summary>
    internal static List<MappedSensor> MapTree(
        IEnumerable<IHardware> roots, List<string>? gaps, Func<HardwareType, bool>? include = null)
    {
        var placed = new List<MappedSensor>(128);
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // Keys are class names: one counter per device class, in enumeration order.
        var counters = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (IHardware hw in roots)
            Walk(hw, placed, seen, counters, gaps, include);
        return placed;
    }

    private static void Walk(
        IHardware hw, List<MappedSensor> placed, HashSet<string> seen,
        Dictionary<string, int> counters, List<string>? gaps,
        Func<HardwareType, bool>? include)
    {
        string? deviceClass = DeviceClassOf(hw.HardwareType);
        if (deviceClass != null && (include == null || include(hw.HardwareType)))
        {
            // A missing key leaves ordinal at 0, so the first device of a class is 0. Only devices
            // passing include consume an ordinal. NVIDIA, AMD and Intel GPUs share the "gpu"
            // counter, so an NVIDIA card then an AMD card are gpu.0 and gpu.1.
            counters.TryGetValue(deviceClass, out int ordinal);
            counters[deviceClass] = ordinal + 1;
            string source = SourceFor(hw.HardwareType);
            // Hardware.Identifier is used only for gap evidence; it never rides an id.
            string hardwareId = hw.Identifier.ToString();

            foreach (ISensor sensor in hw.Sensors)
            {
                (string Kind, string Unit)? kind = KindFor(sensor.SensorType, sensor.Name);
                // A type Classify does not carry is skipped without a gap entry; only classified
                // sensors with no id are recorded.
                if (kind == null) continue;

                string? id = MapId(hw.HardwareType, ordinal, sensor.SensorType, sensor.Name);
                if (id == null)
                {
                    // Unmapped sensors are recorded, not dropped silently.
                    gaps?.Add($"{hardwareId} {sensor.SensorType} '{sensor.Name}'");
                    continue;
                }
                // Two sensors mapping to one id — never overwrite silently.
                int collisions = 2;
                var candidate = id;
                // The seen set spans every root of the walk, so enumeration order decides which
                // sensor keeps the plain id. Each clash tries the next number until one is free;
                // disambiguated ids also enter the set.
                while (!seen.Add(candidate))
                    candidate = Disambiguate(id, collisions++);

                placed.Add(new MappedSensor(
                    hw, sensor, candidate, kind.Value.Kind, kind.Value.Unit,
                    IsWddmId(candidate) ? WddmSource : source,
                    CoolerWithheld(hw.HardwareType, hw.Name ?? "", sensor.SensorType)));
            }
        }
        // Children are walked even when this node has no class or was filtered out, so a
        // motherboard's Super I/O and EC chips are still numbered, under the shared "board"
        // counter.
        foreach (IHardware h in hw.SubHardware) Walk(h, placed, seen, counters, gaps, include);
    }

    /// <summary>The catalogue §4 class a vendor hardware type is enumerated under, or null.
    /// A motherboard node is not a class of its own; its sub-hardware is walked.</summary>
    public static string? DeviceClassOf(HardwareType type) => type switch
    {
        HardwareType.Cpu => "cpu",
        HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => "gpu",
        HardwareType.SuperIO or HardwareType.EmbeddedController => "board",
        HardwareType.Cooler => "cooler",
        HardwareType.Storage => "storage",
        _ => null,
    };

    /// <summary>
    /// A collision id made unique by a ".N" segment inserted before its last
    /// segment, so the sensor kind keeps its place at the end of the id.
    /// </summary>
    public static string Disambiguate(string id, int ordinal)
    {
        // Example: ("cooler.0.flow", 2) gives "cooler.0.2.flow". An id with no dot gets the number
        // appended.
        int dot = id.LastIndexOf('.');
        return dot >= 0
            ? id[..dot] + "." + ordinal.ToString(CultureInfo.InvariantCulture) + id[dot..]
            : id + "." + ordinal.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The AMD labels whose voltage is decoded from the VID chain, where
    /// 1.55 V is the no-read value.
    /// </summary>
    internal static bool IsAmdVidDecodedVoltage(string label) =>
        label is "Core (SVI2 TFN)" or "SoC (SVI2 TFN)"
            || (label.StartsWith("Core #", StringComparison.Ordinal) && label.EndsWith(" VID", StringComparison.Ordinal));

    /// <summary>
    /// A reading through the catalogue's conventions (§5): guard-first, so a vendor fault
    /// becomes unavailable or error rather than a plausible number. A temperature, or a
    /// CPU clock, power or voltage, must be above zero; any other kind must not be negative.
    /// Throughput is divided into MiB.
    /// </summary>
    public static SensorReadingResult ToReading(
        string id, string kind, string unit, float? raw, string source, string device, string label)
    {
        // A sensor with no value is withheld as no_reading rather than published as zero.
        if (raw is not float value)
            return new SensorReadingResult(id, kind, unit, "unavailable", null, ReasonNoReading, source, device, label);
        // This must run before the sign checks: NaN compares false both ways and would pass them.
        // A non-finite value is status "error", not "unavailable".
        if (!float.IsFinite(value))
            return new SensorReadingResult(id, kind, unit, "error", null, ReasonNonFinite, source, device, label);
        // Zero is a fault for every temperature, but for clock, power and voltage only on the CPU
        // source; a GPU clock, power or voltage of 0 publishes as ok.
        bool zeroIsFault = kind == Temperature
            || ((kind is Clock or Power or Voltage) && source == CpuSource);
        if (zeroIsFault ? value <= 0f : value < 0f)
            return new SensorReadingResult(id, kind, unit, "unavailable", null, ReasonZeroRejected, source, device, label);
        // The ceiling is exclusive: 200 °C publishes, 200.1 °C is withheld.
        if (kind == Temperature && value > TemperatureCeilingC)
            return new SensorReadingResult(id, kind, unit, "unavailable", null, ReasonAbovePhysicalLimit, source, device, label);
        // The VID chain's no-read value is not a voltage.
        if (kind == Voltage && source == CpuSource && value == AmdZeroCodeVolts && IsAmdVidDecodedVoltage(label))
            return new SensorReadingResult(id, kind, unit, "unavailable", null, ReasonZeroRejected, source, device, label);
        // Scaling runs after every guard, so the guards see the raw value: 5,242,880 raw becomes
        // 5.
        if (kind == Throughput) value /= 1024f * 1024f;
        return new SensorReadingResult(id, kind, unit, "ok", value, Reason: null, source, device, label);
    }

    /// <summary>
    /// A reading of a device whose chip could not be read this pass.
    /// </summary>
    public static SensorReadingResult ChipUnreadableReading(
        string id, string kind, string unit, string source, string device, string label) =>
        WithheldReading(id, kind, unit, source, device, label, ReasonChipUnreadable);

    /// <summary>A withheld reading: unavailable, no value, the cause named in reason.</summary>
    public static SensorReadingResult WithheldReading(
        string id, string kind, string unit, string source, string device, string label, string reason) =>
        new(id, kind, unit, "unavailable", null, reason, source, device, label);

    /// <summary>
    /// The CPU operating limit pair as evidence rows: TjMax and its offset, each
    /// independently withheld. A limit is not a measurement.
    /// </summary>
    public static SensorReadingResult[] CpuLimitReadings(int deviceIndex, string device, CpuThermalTarget? target)
    {
        string idPrefix = "cpu." + deviceIndex.ToString(CultureInfo.InvariantCulture) + ".package.temperature.";
        string primaryId = idPrefix + "tjmax";
        string offsetId = idPrefix + "tjmax-offset";

        SensorReadingResult Unavailable(string id, string label, string reason) =>
            WithheldReading(id, Limit, "C", CpuSource, device, label, reason);
        SensorReadingResult Ok(string id, string label, float value) =>
            new(id, Limit, "C", "ok", value, null, CpuSource, device, label);

        // A null target gives a null source. That is neither Unavailable nor Register, so it takes
        // the one-row limit_not_reported branch and no offset row is emitted.
        ThermalTargetSource? primarySource = target?.Source;
        // Only an explicit Unavailable source yields both rows, each as no_reading.
        if (primarySource == ThermalTargetSource.Unavailable)
            return [Unavailable(primaryId, "TjMax", ReasonNoReading), Unavailable(offsetId, "TjMax offset", ReasonNoReading)];
        // The null test is already implied by the source test; it lets the compiler treat target
        // as non-null below.
        if (primarySource != ThermalTargetSource.Register || target == null)
            return [Unavailable(primaryId, "TjMax", ReasonLimitNotReported)];

        float primary = target.TjMax;
        float offset = target.TccOffset;
        // A NaN, infinite, zero or negative TjMax is rejected, and its offset is then withheld
        // regardless of its own value.
        if (!float.IsFinite(primary) || primary <= 0f)
            return [Unavailable(primaryId, "TjMax", ReasonZeroRejected), Unavailable(offsetId, "TjMax offset", ReasonNoReading)];

        // The offset must lie in [0, TjMax): with TjMax 100, an offset of 10 publishes, while 100
        // or -1 is withheld.
        bool offsetValid = float.IsFinite(offset) && offset >= 0f && offset < primary;
        return [Ok(primaryId, "TjMax", primary),
            offsetValid ? Ok(offsetId, "TjMax offset", offset)
                : Unavailable(offsetId, "TjMax offset", ReasonNoReading)];
    }

    /// <summary>
    /// The storage warning temperature as an evidence row: the device's own
    /// threshold when above zero, otherwise withheld as limit_not_reported.
    /// </summary>
    public static SensorReadingResult[] StorageLimitReadings(int deviceIndex, string device, short? warningCelsius)
    {
        string id = "storage." + deviceIndex.ToString(CultureInfo.InvariantCulture) + ".temperature.warning";
        string source = SourceFor(HardwareType.Storage);
        // Both null and zero-or-negative thresholds are withheld.
        return warningCelsius is > 0
            ? [new SensorReadingResult(id, Limit, "C", "ok", warningCelsius.Value, null, source, device, "Warning temperature")]
            : [WithheldReading(id, Limit, "C", source, device, "Warning temperature", ReasonLimitNotReported)];
    }

    /// <summary>
    /// The optional "CPU " prefix lets both naming styles share one per-core mapping. rest holds
    /// everything after the core number.
    /// </summary>
    private static readonly Regex CoreRegex = new(@"^(?:CPU )?Core #(?<n>\d+)(?<rest>.*)$", RegexOptions.Compiled);
    private static readonly Regex ThreadRegex = new(@"^ Thread #(?<m>\d+)$", RegexOptions.Compiled);
    private static readonly Regex CcdRegex = new(@"^CCD(?<n>\d+) \(Tdie\)$", RegexOptions.Compiled);
    private static readonly Regex NumberedRegex = new(@"^(?<kind>Temperature|Fan|Voltage) #(?<n>\d+)$", RegexOptions.Compiled);
    /// <summary>
    /// Accepts "GPU", "GPU Fan", "GPU 2" and "GPU Fan 2"; with no number the fan is 1.
    /// </summary>
    private static readonly Regex GpuFanRegex = new(@"^GPU(?: Fan)?(?: (?<n>\d+))?$", RegexOptions.Compiled);
    private static readonly Regex D3dNodeRegex = new(@"^D3D (?<node>.+)$", RegexOptions.Compiled);
    private static readonly Regex FlowmeterRegex = new(@"^Flowmeter (?<n>\d+)$", RegexOptions.Compiled);
    /// <summary>
    /// Only leaves directly under clock., load. or throttle. match, plus an exact power.package.
    /// d3d.*.load and memory.load do not match, nor does a disambiguated gpu.0.power.2.package.
    /// </summary>
    private static readonly Regex FastLanePathRegex =
        new(@"^gpu\.\d+\.(clock\.|load\.|power\.package$|throttle\.)", RegexOptions.Compiled);
    /// <summary>
    /// load.core is anchored, so other GPU loads are not vendor telemetry. power. also covers the
    /// percent-of-limit rows, and fan. covers duty.
    /// </summary>
    private static readonly Regex VendorTelemetryRegex = new(
        @"^gpu\.\d+\.(temperature\.|clock\.|power\.|voltage\.|fan\.|load\.core$|throttle\.)", RegexOptions.Compiled);
}
