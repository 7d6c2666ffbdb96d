// Stand-in for the upstream LibreHardwareMonitor library's Hardware, Sensor and Control base types,
// written from this repository's callers only. Each node is built from one entry of the machine
// file's "lhm" section (see Computer.cs) and re-reads that entry on every Update(), so a changed
// machine file changes the readings. A sensor's value is "value" (fixed) or "values" (a sequence
// advanced on each Update()); a fan's tach may instead follow the controls that drive it.
using System.Globalization;
using System.Text.Json.Nodes;

namespace LibreHardwareMonitor.Hardware;

public abstract class Hardware : IHardware
{
    private readonly List<Sensor> _sensors = new();
    private readonly List<Hardware> _sub = new();
    private long _pass;

    protected Hardware(string name, Identifier identifier, ISettings settings)
    {
        Name = name;
        Identifier = identifier;
        Settings = settings;
    }

    public abstract HardwareType HardwareType { get; }

    public Identifier Identifier { get; }

    public string Name { get; }

    public IHardware? Parent { get; internal set; }

    public ISensor[] Sensors { get { lock (_sensors) return _sensors.ToArray<ISensor>(); } }

    public IHardware[] SubHardware { get { lock (_sub) return _sub.ToArray<IHardware>(); } }

    internal ISettings Settings { get; }

    /// <summary>Whether a control's duty reads while the chip's own curve drives it.</summary>
    internal virtual bool ReportsAutoDuty => true;

    /// <summary>This node's entry in the machine file, looked up by identifier each time.</summary>
    internal JsonObject Spec => StandInMachineTree.Find(Identifier.ToString()) ?? new JsonObject();

    public event SensorEventHandler? SensorAdded;

    internal void AddSubHardware(Hardware child)
    {
        child.Parent = this;
        lock (_sub) _sub.Add(child);
    }

    /// <summary>One pass: re-read the entry, add sensors it newly names, advance every value.</summary>
    public virtual void Update()
    {
        long pass = Interlocked.Increment(ref _pass);
        JsonObject spec = Spec;
        Refresh(spec);
        foreach (Sensor sensor in Sensors.Cast<Sensor>())
            sensor.Advance(pass);
        foreach (SimulatedFan fan in SimulatedFans.Of(this))
            fan.Step();
    }

    /// <summary>Builds or re-binds the sensors the entry names, raising SensorAdded for new ones.</summary>
    internal void Refresh(JsonObject spec)
    {
        if (spec["sensors"] is not JsonArray list)
            return;
        foreach (JsonObject entry in list.OfType<JsonObject>())
        {
            if (!Enum.TryParse(entry["type"]?.GetValue<string>(), true, out SensorType type))
                continue;
            int index = entry["index"]?.GetValue<int>() ?? 0;
            string name = entry["name"]?.GetValue<string>() ?? $"{type} #{index + 1}";
            Sensor? sensor;
            lock (_sensors)
                sensor = _sensors.FirstOrDefault(s => s.SensorType == type && s.Index == index);
            if (sensor is null)
            {
                sensor = new Sensor(name, index, type, this, Settings);
                if (type == SensorType.Control && entry["control"] is JsonObject)
                    sensor.Control = Control.Attach(sensor);
                lock (_sensors) _sensors.Add(sensor);
                sensor.Bind(entry);
                SensorAdded?.Invoke(sensor);
            }
            else
            {
                sensor.Bind(entry);
            }
        }
    }

    internal IEnumerable<Sensor> OwnSensors()
    {
        lock (_sensors) return _sensors.ToArray();
    }
}

public class Sensor : ISensor
{
    private JsonObject _spec = new();
    private float? _value;

    public Sensor(string name, int index, SensorType sensorType, Hardware hardware, ISettings settings)
    {
        Name = name;
        Index = index;
        SensorType = sensorType;
        Hardware = hardware;
    }

    public IControl? Control { get; internal set; }

    internal Hardware Hardware { get; }

    public int Index { get; }

    public string Name { get; }

    public SensorType SensorType { get; }

    public virtual float? Value
    {
        get => _value;
        set => _value = value;
    }

    public TimeSpan ValuesTimeWindow { get; set; } = TimeSpan.FromHours(1);

    internal JsonObject Spec => _spec;

    internal void Bind(JsonObject spec) => _spec = spec;

    /// <summary>The fixed value, or the sequence's entry for this pass; a tach driven by a control is set by its fan.</summary>
    internal void Advance(long pass)
    {
        if (SensorType == SensorType.Control && Control is Control control)
        {
            control.AutoDuty = control.DefaultDuty(pass);
            Value = control.ControlMode == ControlMode.Software ? control.SoftwareValue
                : Hardware.ReportsAutoDuty ? control.AutoDuty : null;
            return;
        }

        if (SimulatedFans.Drives(Hardware, Index) && SensorType == SensorType.Fan)
            return;
        Value = ValueOf(_spec, pass);
    }

    internal static float? ValueOf(JsonObject spec, long pass)
    {
        if (spec["values"] is JsonArray { Count: > 0 } values)
            return Number(values[(int)((pass - 1) % values.Count)]);
        return Number(spec["value"]);
    }

    internal static float? Number(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue(out double d) ? (float)d
        : node is JsonValue s && s.TryGetValue(out string? text) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f
        : null;
}

/// <summary>A fan output: software duty or the chip's own (default) curve, read from the entry's "control".</summary>
public class Control : IControl
{
    private readonly Sensor _sensor;

    internal Control(ISensor sensor, float minSoftwareValue, float maxSoftwareValue)
    {
        _sensor = (Sensor)sensor;
        MinSoftwareValue = minSoftwareValue;
        MaxSoftwareValue = maxSoftwareValue;
        ControlMode = ControlMode.Default;
    }

    public ControlMode ControlMode { get; private set; }

    public float MaxSoftwareValue { get; }

    public float MinSoftwareValue { get; }

    public float SoftwareValue { get; private set; }

    /// <summary>
    /// A chip output: registers with the fork how its hand-back is sent again and, where its chip
    /// keeps a mode word per channel ("modeWord", the word of the chip's own curve), how that reads.
    /// </summary>
    internal static Control Attach(Sensor sensor)
    {
        Control control = new(sensor, 0, 100);
        control.AutoDuty = control.DefaultDuty(1);
        ControlHandBack.Register(control, () => { control.SetDefault(); return ResendOutcome.Sent; }, () => ResendOutcome.Sent);
        ControlModeWord.Register(control, () => control.ControlMode == ControlMode.Software ? (byte)0
            : control.Model["modeWord"] is JsonValue word && word.TryGetValue(out int value) ? (byte)value : null);
        return control;
    }

    internal JsonObject Model => _sensor.Spec["control"] as JsonObject ?? new JsonObject();

    /// <summary>The duty the chip's own curve gives on a pass: "defaultDuty", fixed or a sequence.</summary>
    internal float DefaultDuty(long pass) =>
        Model["defaultDuty"] is JsonArray { Count: > 0 } seq
            ? Sensor.Number(seq[(int)(Math.Max(0, pass - 1) % seq.Count)]) ?? 0
            : Sensor.Number(Model["defaultDuty"]) ?? 0;

    /// <summary>The duty the chip's own curve gives on the latest pass.</summary>
    internal float AutoDuty { get; set; }

    /// <summary>The duty the output drives now.</summary>
    internal float Duty => ControlMode == ControlMode.Software ? SoftwareValue : AutoDuty;

    public void SetDefault()
    {
        ControlMode = ControlMode.Default;
    }

    public void SetSoftware(float value)
    {
        ControlMode = ControlMode.Software;
        SoftwareValue = Math.Clamp(value, MinSoftwareValue, MaxSoftwareValue);
    }
}
