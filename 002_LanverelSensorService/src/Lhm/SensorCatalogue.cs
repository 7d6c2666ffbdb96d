/*
 * Maps each LibreHardwareMonitor hardware node and sensor to a dotted manifest id, a kind, a unit
 * and a source tag, and turns raw values into ok, unavailable or error readings with a reason.
 * MapTree walks the device tree depth-first and numbers devices per class. For each sensor it asks
 * KindFor for a kind and MapId for an id, gathers a withheld reason from the Withheld helpers, and
 * makes repeated ids unique with Disambiguate. ToReading validates a raw value, and
 * AmdSvi3VidReading re-decodes a core VID that CpuVidReadAsSvi3 selects. The limit builders and
 * AmdVendorTelemetryUnavailable produce fixed readings with no sensor behind them. The only state
 * is the seen-id set and per-class counters local to one MapTree call; everything static is
 * constant or a compiled regex.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.Hardware.Cpu;
using LibreHardwareMonitor.Hardware.Motherboard;

namespace Lanverel.SensorService.Lhm;

/// <summary>
/// Translates LibreHardwareMonitor's per-device sensor tree into manifest ids.
/// LHM keeps every reading of a device in one table (`Sensor[]`) with a display
/// name and a type; the service's wire contract is hierarchical (`cpu.0.load.total`)
/// with a closed unit set. This is the single place that bridges the two.
/// </summary>
internal static class SensorCatalogue
{
    /// <summary>
    /// Manifest kind strings, written into each reading's kind field; ToReading's validation
    /// branches compare against these exact values, so renaming one changes which checks apply.
    /// </summary>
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
    public const string Limit = "limit";

    /// <summary>
    /// Reasons ToReading attaches when it rejects a raw value; zero_rejected also covers negative
    /// values and the AMD zero-code voltage.
    /// </summary>
    public const string ReasonNoReading = "no_reading";
    public const string ReasonZeroRejected = "zero_rejected";
    public const string ReasonNonFinite = "non_finite";
    public const string ReasonAbovePhysicalLimit = "above_physical_limit";

    /// <summary>
    /// Plausibility ceilings in ToReading: a temperature above 200 C, or a clock above 8000 MHz
    /// from the CPU or "pdh" source, is reported as above_physical_limit rather than ok.
    /// </summary>
    public const float TemperatureCeilingC = 200f;
    public const float CpuClockCeilingMhz = 8000f;

    /// <summary>
    /// Reasons for readings withheld before any value is looked at, by the cadence relabel, the
    /// chip and board checks, the scale checks and the limit builders.
    /// </summary>
    public const string ReasonSkippedForCadence = "skipped_for_cadence";
    public const string ReasonChipUnreadable = "chip_unreadable";
    public const string ReasonChipBusy = "chip_busy";
    public const string ReasonChipReadFailed = "chip_read_failed";
    public const string ReasonChipMonitoringOff = "chip_monitoring_off";
    public const string ReasonVoltageSourceDiffers = "voltage_source_differs";
    public const string ReasonScaleUnconfirmed = "scale_unconfirmed";
    public const string ReasonFanMapUnconfirmed = "fan_map_unconfirmed";
    public const string ReasonLimitNotReported = "limit_not_reported";
    public const string ReasonLabelUnconfirmed = "label_unconfirmed";

    /// <summary>
    /// Source tags; WddmSource is used for Intel GPUs and also replaces the vendor tag on any id
    /// containing ".d3d.", whatever the GPU vendor.
    /// </summary>
    public const string AmdSource = "lhm/adl";
    public const string NvidiaSource = "lhm/nvapi";
    public const string WddmSource = "lhm/d3d";
    public const string CpuSource = "lhm/cpu";

    /// <summary>
    /// Display label that RelabelFor substitutes for the Intel GPU "GPU Power" sensor.
    /// </summary>
    internal const string IntelGpuCoresPowerLabel = "GPU cores power";

    /// <summary>The volts LHM reports for an AMD VID code of zero.</summary>
    public const float AmdZeroCodeVolts = 1.55f;

    /// <summary>
    /// A CPU reading that was ok on the previous pass and is not ok on this one is
    /// reported as skipped for cadence rather than as a failure.
    /// </summary>
    public static SensorReadingResult[] RelabelSkipped(SensorReadingResult[] readings, IReadOnlySet<string> okLastPass)
    {
        // Copy-on-write: the input array is cloned only when the first reading needs rewriting, so
        // a pass with nothing to relabel returns the caller's own array instance.
        SensorReadingResult[]? overlay = null;
        for (var i = 0; i < readings.Length; i++)
        {
            var r = readings[i];
            // Only CPU readings that are not ok now but whose id was ok last pass are rewritten;
            // for example an "error" CPU reading that was ok last pass becomes unavailable with
            // skipped_for_cadence, while a GPU reading is never touched.
            if (r.Status == "ok" || r.Source != CpuSource || !okLastPass.Contains(r.Id))
            {
                continue;
            }

            overlay ??= (SensorReadingResult[])readings.Clone();
            overlay[i] = r with { Status = "unavailable", Value = null, Reason = ReasonSkippedForCadence };
        }

        return overlay ?? readings;
    }

    /// <summary>
    /// The GPU ids the fast lane reads: clocks, loads, package power and throttle
    /// flags, but never the percent-of-limit readings.
    /// </summary>
    public static bool IsFastLaneId(string id) =>
        FastLanePathRegex.IsMatch(id) && !id.Contains(".percent-of-limit", StringComparison.Ordinal);

    /// <summary>The GPU ids that come from the vendor's telemetry library.</summary>
    public static bool IsVendorTelemetryId(string id) => VendorTelemetryRegex.IsMatch(id);

    /// <summary>
    /// Matches both the d3d load ids from MapGpu and the memory.d3d.* ids, so both get WddmSource
    /// in Walk.
    /// </summary>
    public static bool IsWddmId(string id) => id.Contains(".d3d.", StringComparison.Ordinal);

    /// <summary>
    /// Every telemetry id AMD's vendor library owns, reported as unavailable with the
    /// given reason.
    /// </summary>
    public static SensorReadingResult[] AmdVendorTelemetryUnavailable(int deviceIndex, string device, string reason)
    {
        // Ids follow the MapId layout for GPUs, e.g. device index 1 gives
        // "gpu.1.temperature.core"; all eight match VendorTelemetryRegex.
        var prefix = "gpu." + deviceIndex.ToString(CultureInfo.InvariantCulture) + ".";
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
    /// The manifest unit and kind for each LHM sensor type the service exports, or
    /// null for a type it leaves out. Kept as plain strings rather than a dependency
    /// on the hub's contract types so this stays unit-testable on its own.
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
    /// The trailing space is part of the prefix, so "Throttle" alone or "ThrottleX" is not treated
    /// as a throttle sensor.
    /// </summary>
    const string ThrottlePrefix = "Throttle ";

    /// <summary>
    /// Named throttle factors are flags. "Throttle Status" is LHM's own fold across
    /// the cause flags and stays a plain factor.
    /// </summary>
    public static (string Kind, string Unit)? KindFor(SensorType type, string name)
    {
        // Example: Factor "Throttle Thermal" becomes a flag with an empty unit; Factor "Throttle
        // Status" falls through to Classify and stays a factor. Non-factor throttle sensors also
        // go through Classify.
        if (type == SensorType.Factor && name.StartsWith(ThrottlePrefix, StringComparison.Ordinal) && name != "Throttle Status")
        {
            return (Flag, "");
        }

        return Classify(type);
    }

    /// <summary>The manifest <c>source</c> for a device class.</summary>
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
    /// The manifest id for a sensor of a hardware node, or null for a kind or name
    /// the manifest has no id for.
    /// </summary>
    public static string? MapId(HardwareType hardware, int deviceIndex, SensorType type, string name)
    {
        // Motherboard nodes map through MapBoard here, but DeviceClassOf gives them no class, so
        // Walk never exports them directly, only their sub-nodes.
        var path = hardware switch
        {
            HardwareType.Cpu => MapCpu(type, name),
            HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => MapGpu(type, name),
            HardwareType.Motherboard or HardwareType.SuperIO or HardwareType.EmbeddedController => MapBoard(type, name),
            HardwareType.Storage => MapStorage(type, name),
            HardwareType.Cooler => MapCooler(type, name),
            _ => null,
        };
        if (path is null)
        {
            return null;
        }

        // The prefix must agree with DeviceClassOf's class names, because the device index comes
        // from Walk's per-class counter; e.g. CPU 0 and path "load.total" give "cpu.0.load.total".
        var prefix = hardware switch
        {
            HardwareType.Cpu => "cpu",
            HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => "gpu",
            HardwareType.Storage => "storage",
            HardwareType.Cooler => "cooler",
            _ => "board",
        };
        return $"{prefix}.{deviceIndex.ToString(CultureInfo.InvariantCulture)}.{path}";
    }

    /// <summary>
    /// Throttle factors map to their own ids; throttle loads are a different scale
    /// and get a ".percent" id.
    /// </summary>
    static string? MapThrottle(SensorType type, string name)
    {
        // Only CPU and GPU mapping call this; a null result lets the caller go on with its other
        // name rules.
        if (!name.StartsWith(ThrottlePrefix, StringComparison.Ordinal))
        {
            return null;
        }

        // Example: "Throttle Power Limit" slugs to "power-limit"; a Factor gives
        // "throttle.power-limit" and a Load gives "throttle.power-limit.percent".
        var slug = Slug(name[ThrottlePrefix.Length..]);
        // A name that is only the prefix, or the prefix plus '#' or punctuation, slugs to nothing
        // and is not given a throttle id.
        if (slug.Length == 0)
        {
            return null;
        }

        return type switch
        {
            SensorType.Load => "throttle." + slug + ".percent",
            SensorType.Factor => "throttle." + slug,
            _ => null,
        };
    }

    static string? MapCpu(SensorType type, string name)
    {
        // Throttle names are tried first so that a throttle name is not also matched by the core
        // or fixed-name rules.
        if (MapThrottle(type, name) is { } throttle)
        {
            return throttle;
        }

        // Only names with "Core #" followed by digits match, optionally after "CPU "; "Core
        // (Tdie)" and "CPU Core" fall through to the fixed-name switch below.
        var core = CoreRegex.Match(name);
        if (core.Success)
        {
            var n = core.Groups["n"].Value;
            var rest = core.Groups["rest"].Value;
            // The suffix after the core number picks the id: "CPU Core #2" Load gives
            // "core.2.load", "CPU Core #2 Thread #1" Load gives "core.2.thread.1.load", "Core #1
            // (SMU)" Power gives "core.1.power", and both "Core #1" and "Core #1 VID" voltages
            // give "core.1.vid". Any other combination returns null without trying the fixed
            // names.
            return type switch
            {
                SensorType.Temperature when rest.Length == 0 => "core." + n + ".temperature",
                SensorType.Clock when rest.Length == 0 => "core." + n + ".clock",
                SensorType.Load when rest.Length == 0 => "core." + n + ".load",
                SensorType.Load when ThreadRegex.Match(rest) is { Success: true } t => $"core.{n}.thread.{t.Groups["m"].Value}.load",
                SensorType.Power when rest == " (SMU)" => "core." + n + ".power",
                SensorType.Voltage when rest is "" or " VID" => "core." + n + ".vid",
                SensorType.Factor when rest.Length == 0 => "core." + n + ".multiplier",
                _ => null,
            };
        }

        // Only a temperature named like "CCD1 (Tdie)" gives "ccd.1.temperature"; CCD names of
        // other types continue to the fixed-name switch.
        var ccd = CcdRegex.Match(name);
        if (ccd.Success && type == SensorType.Temperature)
        {
            return "ccd." + ccd.Groups["n"].Value + ".temperature";
        }

        // Several names share one id ("CPU Package" and "Package" power, "Core (Tctl/Tdie)" and
        // "CPU Package" temperature). When a CPU reports both, Walk keeps the first and gives the
        // later one an ordinal id.
        return (type, name) switch
        {
            (SensorType.Temperature, "CPU Package") => "package.temperature",
            (SensorType.Temperature, "Core (Tdie)") => "package.temperature.tdie",
            (SensorType.Temperature, "Core (Tctl)") => "package.temperature.tctl",
            (SensorType.Temperature, "Core (Tctl/Tdie)") => "package.temperature",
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

    static string? MapGpu(SensorType type, string name)
    {
        if (MapThrottle(type, name) is { } throttle)
        {
            return throttle;
        }

        // Fan and control names either match the GPU fan pattern or are dropped; they never reach
        // the name switch. "GPU" gives fan 1 and "GPU Fan 2" gives fan 2.
        if (type == SensorType.Fan)
        {
            var fanSpeed = GpuFanRegex.Match(name);
            return fanSpeed.Success ? "fan." + FanNumber(fanSpeed) + ".rpm" : null;
        }

        if (type == SensorType.Control)
        {
            var fanControl = GpuFanRegex.Match(name);
            return fanControl.Success ? "fan." + FanNumber(fanControl) + ".duty" : null;
        }

        if (type == SensorType.Load)
        {
            // Checked before the name switch: the node labels are model-specific, so every
            // D3D node maps by its own name rather than through a closed list.
            var d3dLoad = D3dNodeRegex.Match(name);
            if (d3dLoad.Success)
            {
                // Example: "D3D Video Decode" gives "d3d.video-decode.load", which Walk tags with
                // WddmSource because it contains ".d3d.".
                return "d3d." + Slug(d3dLoad.Groups["node"].Value) + ".load";
            }
        }

        // Exact type and name pairs only; any other label returns null, and Walk records it in
        // gaps. Different names may share an id, such as "GPU Package" and "GPU Power" power.
        return (type, name) switch
        {
            (SensorType.Temperature, "GPU Core") => "temperature.core",
            (SensorType.Temperature, "GPU Hot Spot") => "temperature.hotspot",
            (SensorType.Temperature, "GPU Memory Junction") => "temperature.memory-junction",
            (SensorType.Temperature, "GPU Memory") => "temperature.memory",
            (SensorType.Temperature, "GPU Board") => "temperature.board",
            (SensorType.Temperature, "GPU Power Supply") => "temperature.vrm",
            (SensorType.Temperature, "GPU VR VDDC") => "temperature.vrm",
            (SensorType.Temperature, "GPU VR MVDD") => "temperature.vrm.memory",
            (SensorType.Temperature, "GPU VR SoC") => "temperature.vrm.soc",
            (SensorType.Temperature, "GPU Liquid") => "temperature.liquid",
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
            // Deliberately "memory.load", not "load.memory".
            (SensorType.Load, "GPU Memory") => "memory.load",
            (SensorType.Load, "GPU Power") => "power.percent-of-limit",
            (SensorType.Load, "GPU Board Power") => "power.board.percent-of-limit",
            (SensorType.Voltage, "GPU Core") => "voltage.core",
            (SensorType.Voltage, "GPU Memory") => "voltage.memory",
            (SensorType.Voltage, "GPU SoC") => "voltage.soc",
            (SensorType.SmallData, "GPU Memory Used") => "memory.used",
            (SensorType.SmallData, "GPU Memory Free") => "memory.free",
            (SensorType.SmallData, "GPU Memory Total") => "memory.total",
            (SensorType.SmallData, "D3D Dedicated Memory Used") => "memory.d3d.dedicated-used",
            (SensorType.SmallData, "D3D Dedicated Memory Free") => "memory.d3d.dedicated-free",
            (SensorType.SmallData, "D3D Dedicated Memory Total") => "memory.d3d.dedicated-total",
            (SensorType.SmallData, "D3D Shared Memory Used") => "memory.d3d.shared-used",
            (SensorType.SmallData, "D3D Shared Memory Free") => "memory.d3d.shared-free",
            (SensorType.SmallData, "D3D Shared Memory Total") => "memory.d3d.shared-total",
            (SensorType.Throughput, "GPU PCIe Rx") => "pcie.rx",
            (SensorType.Throughput, "GPU PCIe Tx") => "pcie.tx",
            (SensorType.Power, "GPU Package") => "power.package",
            (SensorType.Power, "GPU Power") => "power.package",
            (SensorType.Power, "GPU Core") => "power.core",
            (SensorType.Power, "GPU PPT") => "power.ppt",
            (SensorType.Power, "GPU SoC") => "power.soc",
            _ => null,
        };
    }

    static string? MapBoard(SensorType type, string name)
    {
        // Names like "Fan #2" map by number and type. A numbered name whose kind word does not fit
        // the sensor type, e.g. Control "Temperature #1", returns null rather than falling back to
        // the slug.
        var numbered = NumberedRegex.Match(name);
        if (numbered.Success)
        {
            var n = numbered.Groups["n"].Value;
            return (type, numbered.Groups["kind"].Value) switch
            {
                (SensorType.Temperature, "Temperature") => "temperature." + n,
                (SensorType.Fan, "Fan") => "fan." + n + ".rpm",
                (SensorType.Control, "Fan") => "fan." + n + ".duty",
                (SensorType.Voltage, "Voltage") => "voltage." + n,
                _ => null,
            };
        }

        // Other names are slugged: Temperature "CPU Core" gives "temperature.cpu-core", and Fan
        // "CPU Fan" gives "fan.cpu.rpm" through FanKey. Types not listed return null.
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
    /// Storage names must match exactly; "Total Bytes Written" and "Data Written" share the
    /// "data.written" id.
    /// </summary>
    static string? MapStorage(SensorType type, string name) => (type, name) switch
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
    /// Only the listed liquid names are exported as temperatures. "Flowmeter 2" gives "flow.2", and
    /// any other flow sensor gives the bare "flow" id, which Walk numbers if a node has several.
    /// </summary>
    static string? MapCooler(SensorType type, string name) => type switch
    {
        SensorType.Temperature when name is "Liquid" or "Coolant" or "Water Temperature" or "Internal Water" => "temperature.liquid",
        SensorType.Flow when FlowmeterRegex.Match(name) is { Success: true } fm => "flow." + fm.Groups["n"].Value,
        SensorType.Flow => Flow,
        _ => null,
    };

    /// <summary>
    /// The reason a cooler's sensor is withheld, or null when it is not: the flow of
    /// an "Aquastream XT" node is on an unconfirmed scale.
    /// </summary>
    internal static string? CoolerWithheld(HardwareType hardware, string hardwareName, SensorType type)
    {
        // The name test is ordinal and case-sensitive, and only flow sensors of cooler nodes are
        // affected; the id is still mapped and only its value is withheld.
        if (hardware != HardwareType.Cooler || type != SensorType.Flow || !hardwareName.StartsWith("Aquastream XT", StringComparison.Ordinal))
        {
            return null;
        }

        return ReasonScaleUnconfirmed;
    }

    /// <summary>
    /// Voltage labels on a page-select chip of an MSI board with an AMD CPU that are
    /// not confirmed to read what they say.
    /// </summary>
    internal static string? MsiAmdVoltageWithheld(bool msiBoard, bool amdCpu, string chipIdentifier, SensorType type, int index, string label)
    {
        // The page-select test is delegated to ChipReadability using the chip's identifier string;
        // all four conditions must hold before the label table is consulted.
        if (!msiBoard || !amdCpu || type != SensorType.Voltage || !ChipReadability.IsPageSelectChip(chipIdentifier))
        {
            return null;
        }

        // A label is withheld only when both the sensor index and the exact name match a table
        // entry: index 2 "Vcore" is withheld, and the same name at index 3 is not.
        return Array.Exists(MsiAmdDoubtfulVoltages, d => d.Index == index && d.Name == label)
            ? ReasonLabelUnconfirmed
            : null;
    }

    /// <summary>
    /// Voltage labels on a page-select chip of an MSI board with an Intel CPU that are
    /// not confirmed to read what they say.
    /// </summary>
    internal static string? MsiIntelVoltageWithheld(bool msiBoard, bool intelCpu, string chipIdentifier, SensorType type, int index, string label)
    {
        // Same test as the AMD variant, against the Intel table.
        if (!msiBoard || !intelCpu || type != SensorType.Voltage || !ChipReadability.IsPageSelectChip(chipIdentifier))
        {
            return null;
        }

        return Array.Exists(MsiIntelDoubtfulVoltages, d => d.Index == index && d.Name == label)
            ? ReasonLabelUnconfirmed
            : null;
    }

    static string? BoardWithheld(IHardware hw, ISensor sensor, Vendor cpuVendor)
    {
        // Only Super I/O nodes are checked; embedded controllers and other nodes never get a board
        // withheld reason.
        if (hw.HardwareType != HardwareType.SuperIO)
        {
            return null;
        }

        // LHM's Motherboard already resolved the maker for us; no need to read the product string independently.
        var msiBoard = hw.Parent is Motherboard board && board.Manufacturer == Manufacturer.MSI;
        // The chip identifier string is what ChipReadability.IsPageSelectChip is given.
        var chipIdentifier = hw.Identifier.ToString();
        // At most one of the two calls can match, because cpuVendor cannot be both AMD and Intel;
        // with no known CPU vendor both return null.
        return MsiAmdVoltageWithheld(msiBoard, cpuVendor == Vendor.AMD, chipIdentifier, sensor.SensorType, sensor.Index, sensor.Name)
            ?? MsiIntelVoltageWithheld(msiBoard, cpuVendor == Vendor.Intel, chipIdentifier, sensor.SensorType, sensor.Index, sensor.Name);
    }

    /// <summary>
    /// Looks only at top-level roots and takes the vendor of the first entry of the first non-empty
    /// CpuId group. When no root qualifies, FirstOrDefault yields the enum's default value, which
    /// the board checks treat as neither AMD nor Intel.
    /// </summary>
    static Vendor CpuVendorOf(IEnumerable<IHardware> roots) =>
        roots
            .Select(r => r is GenericCpu { CpuId: [{ Length: > 0 } cluster, ..] } ? cluster[0].Vendor : Vendor.Unknown)
            .FirstOrDefault(v => v != Vendor.Unknown);

    /// <summary>Intel GPU "GPU Power" is shown as the GPU cores' power.</summary>
    internal static string? RelabelFor(HardwareType hardware, SensorType type, string name)
    {
        // Returns only a display label for MappedSensor.Label; the id, which MapGpu already gave
        // from "GPU Power", is unchanged.
        return hardware == HardwareType.GpuIntel && type == SensorType.Power && name == "GPU Power" ? IntelGpuCoresPowerLabel : null;
    }

    /// <summary>
    /// null unless an AMD core VID is reported for a family and model on which neither
    /// the SVI2 decode nor the SVI3 re-decode is confirmed.
    /// </summary>
    internal static string? AmdVidWithheld(Vendor vendor, uint family, uint model, string label)
    {
        // Withholding needs an AMD CPU, a "Core #n VID" label and neither decode confirmed.
        // Example: family 25, model 0x61 is SVI3-confirmed, so it is not withheld and is
        // re-decoded instead; family 26 is confirmed by neither and gets scale_unconfirmed.
        if (vendor != Vendor.AMD || !IsCoreVidLabel(label) || AmdVidDecodeConfirmed(family, model) || AmdSvi3VidConfirmed(family, model))
        {
            return null;
        }

        return ReasonScaleUnconfirmed;
    }

    /// <summary>Whether LHM's SVI2 VID decode is confirmed for this AMD family and model.</summary>
    internal static bool AmdVidDecodeConfirmed(uint family, uint model)
    {
        // Arms are tried in order, so family 23 is handled before the "< 25" arm: family 23 is
        // confirmed except models 0xA0-0xAF, any other family below 25 is confirmed, family 25
        // only for the three listed model ranges, and higher families never.
        return family switch
        {
            23 => model is not (>= 0xA0 and <= 0xAF),
            < 25 => true,
            25 => model is <= 0x0F or (>= 0x20 and <= 0x2F) or (>= 0x50 and <= 0x5F),
            _ => false,
        };
    }

    /// <summary>Whether the AMD family and model reports its core VID on the SVI3 scale.</summary>
    internal static bool AmdSvi3VidConfirmed(uint family, uint model)
    {
        // Does not overlap the SVI2 ranges for family 25, so a model is never confirmed on both
        // scales.
        return family == 25 && model is >= 0x60 and <= 0x6F;
    }

    /// <summary>
    /// True when this reading, on this CPU, is a core VID that must be re-decoded as SVI3.
    /// </summary>
    internal static bool AmdVidReadAsSvi3(Vendor vendor, uint family, uint model, string label)
    {
        // Uses the same label and vendor tests as AmdVidWithheld, so a reading selected here is
        // exactly one that AmdVidWithheld let through because of the SVI3 range.
        return vendor == Vendor.AMD && IsCoreVidLabel(label) && AmdSvi3VidConfirmed(family, model);
    }

    /// <summary>
    /// Matches "Core #0 VID" but not "Core #0" or "CPU Core #0 VID".
    /// </summary>
    static bool IsCoreVidLabel(string label) =>
        label.StartsWith("Core #", StringComparison.Ordinal) && label.EndsWith(" VID", StringComparison.Ordinal);

    static string? CpuWithheld(IHardware hw, string sensorName)
    {
        // Non-CPU nodes and CPUs with an empty CpuId are never withheld here; family and model
        // come from the first entry of the first group.
        if (hw is GenericCpu { CpuId: [{ Length: > 0 } cluster, ..] })
        {
            var c = cluster[0];
            return AmdVidWithheld(c.Vendor, c.Family, c.Model, sensorName);
        }

        return null;
    }

    /// <summary>
    /// Uses the same CpuId entry as CpuWithheld, so the withhold and re-decode decisions always
    /// agree for a node.
    /// </summary>
    internal static bool CpuVidReadAsSvi3(IHardware hw, string sensorName)
    {
        if (hw is GenericCpu { CpuId: [{ Length: > 0 } cluster, ..] })
        {
            var c = cluster[0];
            return AmdVidReadAsSvi3(c.Vendor, c.Family, c.Model, sensorName);
        }

        return false;
    }

    /// <summary>
    /// Scale constants for the SVI2 decode attributed to the library and for the SVI3 re-decode
    /// below.
    /// </summary>
    const double Svi2TopVolts = 1.55;
    const double Svi2StepVolts = 0.00625;
    const double Svi3BaseVolts = 0.245;
    const double Svi3StepVolts = 0.005;

    /// <summary>
    /// The VID code LHM decoded its volts from on the SVI2 scale: volts = 1.55 - code * 0.00625.
    /// </summary>
    internal static int AmdVidCode(float libraryVolts) =>
        (int)Math.Round((Svi2TopVolts - libraryVolts) / Svi2StepVolts, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Re-decodes a core VID that LHM decoded as SVI2 onto the SVI3 scale:
    /// volts = 0.245 + code * 0.005. A code of zero or below is rejected.
    /// </summary>
    public static SensorReadingResult AmdSvi3VidReading(
        string id,
        string kind,
        string unit,
        float? libraryVolts,
        string source,
        string? device,
        string? label)
    {
        // Missing or non-finite inputs go through ToReading unchanged, so they get the same
        // no_reading or non_finite result as any other reading.
        if (libraryVolts is not { } v || !float.IsFinite(v))
        {
            return ToReading(id, kind, unit, libraryVolts, source, device, label);
        }

        // A code of zero or less means the library reported 1.55 V or more, which is rejected as
        // zero_rejected rather than re-decoded.
        var code = AmdVidCode(v);
        if (code <= 0)
        {
            return WithheldReading(id, kind, unit, source, device, label, ReasonZeroRejected);
        }

        // Example: code 72 gives 0.245 + 0.005 * 72 = 0.605 V, rounded to three decimals. The
        // result still passes through ToReading's usual checks.
        var converted = (float)Math.Round(Svi3BaseVolts + Svi3StepVolts * code, 3);
        return ToReading(id, kind, unit, converted, source, device, label);
    }

    /// <summary>
    /// The regex's number group is optional, so a bare "GPU" fan is numbered 1.
    /// </summary>
    static string FanNumber(Match gpuFan) => gpuFan.Groups["n"].Success ? gpuFan.Groups["n"].Value : "1";

    /// <summary>The slug of a fan's name without the word "Fan", or "fan" when nothing else is left.</summary>
    internal static string FanKey(string name)
    {
        // Example: "CPU Fan" becomes "CPU  " and slugs to "cpu"; "Fan" alone leaves nothing and
        // gives "fan". The word match ignores case and needs word boundaries, so "Fans" keeps its
        // letters.
        var key = Slug(Regex.Replace(name, @"\bFan\b", " ", RegexOptions.IgnoreCase));
        return key.Length != 0 ? key : Fan;
    }

    /// <summary>
    /// Lower-case letters and digits of a name, runs of anything else joined by a single
    /// dash; '#' is dropped.
    /// </summary>
    internal static string Slug(string name)
    {
        // A dash is held back until the next kept character, so leading and trailing separators
        // add nothing and a run collapses to one dash: "Core #1 VID" gives "core-1-vid". Letters
        // outside a-z after lower-casing, including accented ones, count as separators.
        var builder = new StringBuilder(name.Length);
        var pendingDash = false;
        foreach (var ch in name.ToLowerInvariant())
        {
            // Dropping '#' without setting pendingDash keeps any dash already pending, so "Fan #2"
            // still gives "fan-2".
            if (ch == '#')
            {
                continue;
            }

            if (ch is >= 'a' and <= 'z' or >= '0' and <= '9')
            {
                if (pendingDash && builder.Length > 0)
                {
                    builder.Append('-');
                }

                pendingDash = false;
                builder.Append(ch);
            }
            else
            {
                pendingDash = true;
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Casts to the sequence of roots so the internal overload can also be driven with hardware
    /// that is not a Computer.
    /// </summary>
    public static List<MappedSensor> MapTree(Computer computer, List<string>? gaps, Func<HardwareType, bool>? include = null)
    {
        return MapTree((IEnumerable<IHardware>)computer.Hardware, gaps, include);
    }

    internal static List<MappedSensor> MapTree(IEnumerable<IHardware> roots, List<string>? gaps, Func<HardwareType, bool>? include = null)
    {
        // placed keeps the tree's depth-first order; seen and counters are shared by every node of
        // one call, so ids and device indexes are unique across the whole tree but restart on each
        // call.
        var placed = new List<MappedSensor>(128);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var counters = new Dictionary<string, int>(StringComparer.Ordinal);
        // The CPU vendor is resolved once, before any node is walked, because board checks on
        // Super I/O nodes depend on it.
        var cpuVendor = CpuVendorOf(roots);
        foreach (var root in roots)
        {
            Walk(root, placed, seen, counters, gaps, include, cpuVendor);
        }

        return placed;
    }

    static void Walk(
        IHardware hw,
        List<MappedSensor> placed,
        HashSet<string> seen,
        Dictionary<string, int> counters,
        List<string>? gaps,
        Func<HardwareType, bool>? include,
        Vendor cpuVendor)
    {
        // Nodes with no device class, or excluded by include, export nothing and use no index, but
        // their sub-nodes are still walked below.
        var deviceClass = DeviceClassOf(hw.HardwareType);
        if (deviceClass is not null && (include is null || include(hw.HardwareType)))
        {
            // A missing class leaves deviceIndex at 0, so the first device of each class is 0; a
            // Super I/O node and a following embedded controller both count as "board", as 0 and
            // 1.
            counters.TryGetValue(deviceClass, out var deviceIndex);
            counters[deviceClass] = deviceIndex + 1;
            var source = SourceFor(hw.HardwareType);
            var device = hw.Identifier.ToString();
            // Chip values are taken once per node and reused for every sensor's Unread check; the
            // sensor list is widened by the node's declared voltages before mapping.
            var chipValues = SuperIoVoltages.ChipValues(hw);
            foreach (var sensor in SuperIoVoltages.WithDeclared(hw.Sensors, SuperIoVoltages.Declared(hw)))
            {
                // Sensor types Classify does not export are skipped silently; only types with a
                // kind but no id are recorded in gaps.
                if (KindFor(sensor.SensorType, sensor.Name) is not { } kind)
                {
                    continue;
                }

                var id = MapId(hw.HardwareType, deviceIndex, sensor.SensorType, sensor.Name);
                if (id is null)
                {
                    gaps?.Add($"{device} {sensor.SensorType} '{sensor.Name}'");
                    continue;
                }

                // Collisions keep the first id and number later ones from 2, always built from the
                // unnumbered id: a second "board.0.fan.cpu.rpm" becomes "board.0.fan.cpu.2.rpm"
                // and a third "board.0.fan.cpu.3.rpm".
                var ordinal = 2;
                var placedId = id;
                while (!seen.Add(placedId))
                {
                    placedId = Disambiguate(id, ordinal++);
                }

                // The first non-null reason wins, in this order: cooler scale, CPU VID scale, MSI
                // board label, then unread Super I/O voltage.
                placed.Add(new MappedSensor(
                    hw,
                    sensor,
                    placedId,
                    kind.Kind,
                    kind.Unit,
                    IsWddmId(placedId) ? WddmSource : source,
                    CoolerWithheld(hw.HardwareType, hw.Name ?? "", sensor.SensorType)
                        ?? CpuWithheld(hw, sensor.Name)
                        ?? BoardWithheld(hw, sensor, cpuVendor)
                        ?? SuperIoVoltages.Unread(sensor.SensorType, sensor.Index, chipValues),
                    RelabelFor(hw.HardwareType, sensor.SensorType, sensor.Name)));
            }
        }

        // Recursion happens whether or not this node was exported, so Motherboard nodes, which
        // have no class, still contribute their Super I/O and embedded-controller children.
        foreach (var sub in hw.SubHardware)
        {
            Walk(sub, placed, seen, counters, gaps, include, cpuVendor);
        }
    }

    /// <summary>The device class a hardware node is counted under, or null for one that is not exported.</summary>
    public static string? DeviceClassOf(HardwareType type) => type switch
    {
        HardwareType.Cpu => "cpu",
        HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => "gpu",
        HardwareType.SuperIO or HardwareType.EmbeddedController => "board",
        HardwareType.Cooler => "cooler",
        HardwareType.Storage => "storage",
        _ => null,
    };

    /// <summary>Inserts the ordinal before the last id segment: "fan.cpu.rpm" becomes "fan.cpu.2.rpm".</summary>
    public static string Disambiguate(string id, int ordinal)
    {
        // Every id from MapId contains a dot, so the no-dot branch only applies to ids from
        // elsewhere: "flow" with ordinal 2 gives "flow.2".
        var dot = id.LastIndexOf('.');
        var suffix = ordinal.ToString(CultureInfo.InvariantCulture);
        return dot >= 0 ? id[..dot] + "." + suffix + id[dot..] : id + "." + suffix;
    }

    internal static bool IsAmdVidDecodedVoltage(string label)
    {
        // These are the labels whose volts come from a VID code, for which ToReading treats
        // exactly 1.55 V as code zero.
        return label is "Core (SVI2 TFN)" or "SoC (SVI2 TFN)" || IsCoreVidLabel(label);
    }

    /// <summary>
    /// A raw library value as a reading: missing, non-finite, zero where zero means
    /// missing, and physically impossible values are reported as unavailable or error.
    /// Throughput is converted from bytes/s to MB/s.
    /// </summary>
    public static SensorReadingResult ToReading(string id, string kind, string unit, float? raw, string source, string? device, string? label)
    {
        // The order matters: null, then non-finite, then range. NaN would fail every comparison
        // below and otherwise be reported as ok.
        if (raw is not { } value)
        {
            return new SensorReadingResult(id, kind, unit, "unavailable", null, ReasonNoReading, source, device, label);
        }

        if (!float.IsFinite(value))
        {
            return new SensorReadingResult(id, kind, unit, "error", null, ReasonNonFinite, source, device, label);
        }

        // Zero means missing for any temperature and for CPU clocks, power and voltages. Negative
        // values are rejected for every kind, so a GPU clock of 0 MHz is ok while a CPU clock of 0
        // MHz is zero_rejected.
        var zeroIsMissing = kind == Temperature || (kind is Clock or Power or Voltage && source == CpuSource);
        if (zeroIsMissing ? value <= 0f : value < 0f)
        {
            return new SensorReadingResult(id, kind, unit, "unavailable", null, ReasonZeroRejected, source, device, label);
        }

        if (kind == Temperature && value > TemperatureCeilingC)
        {
            return new SensorReadingResult(id, kind, unit, "unavailable", null, ReasonAbovePhysicalLimit, source, device, label);
        }

        // The clock ceiling only applies to the CPU and "pdh" sources; a 9000 MHz GPU clock stays
        // ok.
        if (kind == Clock && source is CpuSource or "pdh" && value > CpuClockCeilingMhz)
        {
            return new SensorReadingResult(id, kind, unit, "unavailable", null, ReasonAbovePhysicalLimit, source, device, label);
        }

        // Exact float equality with the 1.55 constant is intended to catch a code of zero on
        // VID-decoded labels, e.g. "Core #0 VID" at exactly 1.55 V is reported as zero_rejected.
        if (kind == Voltage && source == CpuSource && value == AmdZeroCodeVolts && IsAmdVidDecodedVoltage(label!))
        {
            return new SensorReadingResult(id, kind, unit, "unavailable", null, ReasonZeroRejected, source, device, label);
        }

        if (kind == Throughput)
        {
            // Conversion comes after the checks, so they see bytes per second: 2097152 bytes/s is
            // reported as 2 MB/s.
            value /= 1048576f;
        }

        return new SensorReadingResult(id, kind, unit, "ok", value, null, source, device, label);
    }

    public static SensorReadingResult ChipUnreadableReading(string id, string kind, string unit, string source, string? device, string? label)
    {
        // Same as WithheldReading with the chip_unreadable reason.
        return WithheldReading(id, kind, unit, source, device, label, ReasonChipUnreadable);
    }

    public static SensorReadingResult WithheldReading(string id, string kind, string unit, string source, string? device, string? label, string reason)
    {
        return new SensorReadingResult(id, kind, unit, "unavailable", null, reason, source, device, label);
    }

    /// <summary>The CPU package's TjMax and TjMax offset as limit readings.</summary>
    public static SensorReadingResult[] CpuLimitReadings(int deviceIndex, string device, CpuThermalTarget? target)
    {
        SensorReadingResult Unavailable(string id, string label, string reason) =>
            WithheldReading(id, Limit, "C", CpuSource, device, label, reason);

        SensorReadingResult Ok(string id, string label, float value) =>
            new(id, Limit, "C", "ok", value, null, CpuSource, device, label);

        var prefix = "cpu." + deviceIndex.ToString(CultureInfo.InvariantCulture) + ".package.temperature.";
        var tjMaxId = prefix + "tjmax";
        var offsetId = prefix + "tjmax-offset";
        // A null target falls to the default below, as does any source other than the two handled
        // cases.
        switch (target?.Source)
        {
            case ThermalTargetSource.ReadFailed:
                return new[]
                {
                    Unavailable(tjMaxId, "TjMax", ReasonNoReading),
                    Unavailable(offsetId, "TjMax offset", ReasonNoReading),
                };
            case ThermalTargetSource.Msr:
            {
                // Only the Msr case reads values, so the null-forgiving access depends on
                // target.Source being Msr, which a null target never gives.
                var tjMax = target!.TjMax;
                var offset = target.TccOffset;
                // An invalid TjMax withholds both readings, because the offset has nothing valid
                // to be measured against.
                if (!float.IsFinite(tjMax) || tjMax <= 0f)
                {
                    return new[]
                    {
                        Unavailable(tjMaxId, "TjMax", ReasonZeroRejected),
                        Unavailable(offsetId, "TjMax offset", ReasonNoReading),
                    };
                }

                // The offset must be finite, non-negative and below TjMax: TjMax 100 with offset
                // 10 gives two ok readings, while offset 100 leaves TjMax ok and the offset
                // unavailable.
                var offsetValid = float.IsFinite(offset) && offset >= 0f && offset < tjMax;
                return new[]
                {
                    Ok(tjMaxId, "TjMax", tjMax),
                    offsetValid ? Ok(offsetId, "TjMax offset", offset) : Unavailable(offsetId, "TjMax offset", ReasonNoReading),
                };
            }
        }

        // Without a usable source only the TjMax id is returned, as limit_not_reported; no offset
        // reading is produced at all.
        return new[] { Unavailable(tjMaxId, "TjMax", ReasonLimitNotReported) };
    }

    /// <summary>A drive's warning temperature as a limit reading.</summary>
    public static SensorReadingResult[] StorageLimitReadings(int deviceIndex, string device, short? warningCelsius)
    {
        var id = "storage." + deviceIndex.ToString(CultureInfo.InvariantCulture) + ".temperature.warning";
        var source = SourceFor(HardwareType.Storage);
        // Zero and negative warnings count as not reported: 70 gives an ok limit of 70 C, while
        // null, 0 or -5 give limit_not_reported.
        if (warningCelsius is { } celsius && celsius > 0)
        {
            return new[] { new SensorReadingResult(id, Limit, "C", "ok", celsius, null, source, device, "Warning temperature") };
        }

        return new[] { WithheldReading(id, Limit, "C", source, device, "Warning temperature", ReasonLimitNotReported) };
    }

    /// <summary>
    /// The name patterns are anchored at both ends, so labels with extra text fall through to the
    /// next rule or to null.
    /// </summary>
    static readonly Regex CoreRegex = new(@"^(?:CPU )?Core #(?<n>\d+)(?<rest>.*)$", RegexOptions.Compiled);
    static readonly Regex ThreadRegex = new(@"^ Thread #(?<m>\d+)$", RegexOptions.Compiled);
    static readonly Regex CcdRegex = new(@"^CCD(?<n>\d+) \(Tdie\)$", RegexOptions.Compiled);
    static readonly Regex NumberedRegex = new(@"^(?<kind>Temperature|Fan|Voltage) #(?<n>\d+)$", RegexOptions.Compiled);
    static readonly Regex GpuFanRegex = new(@"^GPU(?: Fan)?(?: (?<n>\d+))?$", RegexOptions.Compiled);
    static readonly Regex D3dNodeRegex = new(@"^D3D (?<node>.+)$", RegexOptions.Compiled);
    static readonly Regex FlowmeterRegex = new(@"^Flowmeter (?<n>\d+)$", RegexOptions.Compiled);
    /// <summary>
    /// Fast-lane prefixes: any clock, load or throttle id, and power only as exactly
    /// "power.package"; e.g. "gpu.1.clock.memory" matches while "gpu.1.temperature.core" and
    /// "gpu.0.d3d.video-decode.load" do not.
    /// </summary>
    static readonly Regex FastLanePathRegex = new(@"^gpu\.\d+\.(clock\.|load\.|power\.package$|throttle\.)", RegexOptions.Compiled);
    /// <summary>
    /// Vendor-library ids: any temperature, clock, power, voltage, fan or throttle id, but among
    /// loads only "load.core" exactly.
    /// </summary>
    static readonly Regex VendorTelemetryRegex = new(@"^gpu\.\d+\.(temperature\.|clock\.|power\.|voltage\.|fan\.|load\.core$|throttle\.)", RegexOptions.Compiled);

    /// <summary>
    /// Pairs of Super I/O sensor index and exact name, matched together by MsiAmdVoltageWithheld.
    /// </summary>
    internal static readonly (int Index, string Name)[] MsiAmdDoubtfulVoltages =
    {
        (2, "Vcore"),
        (3, "Voltage #1"),
        (4, "DIMM"),
        (5, "CPU I/O"),
        (9, "CPU Termination"),
    };

    /// <summary>
    /// Pairs of Super I/O sensor index and exact name, matched together by MsiIntelVoltageWithheld.
    /// </summary>
    internal static readonly (int Index, string Name)[] MsiIntelDoubtfulVoltages =
    {
        (5, "CPU I/O"),
        (6, "CPU System Agent"),
    };

    /// <summary>A hardware node's <c>Sensor[]</c> resolved for export: the placed record plus where it came from.</summary>
    public sealed record MappedSensor(
        IHardware Hardware,
        ISensor Sensor,
        string Id,
        string Kind,
        string Unit,
        string Source,
        string? Withheld = null,
        string? Relabel = null)
    {
        /// <summary>What the hub renders for this sensor.</summary>
        public string Label => Relabel ?? Sensor.Name;
    }
}
