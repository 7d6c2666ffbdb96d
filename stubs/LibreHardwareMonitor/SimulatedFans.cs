// Stand-in (no upstream counterpart): the simulated fans behind a stand-in chip's controls. An
// output's "control" entry in the machine file names the tachs it drives ("drives"), the duty a
// fan starts at ("startDuty"), its speed range ("minRpm", "maxRpm"), how many passes it takes to
// settle ("lag") and whether it is a pump that never stops ("pump"). Each Update() moves a driven
// tach a step toward the speed its output's duty gives, so SetSoftware/SetDefault show on later passes.
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace LibreHardwareMonitor.Hardware;

internal sealed class SimulatedFan
{
    private readonly Hardware _hardware;
    private readonly int _tach;
    private double? _rpm;

    private SimulatedFan(Hardware hardware, int tach)
    {
        _hardware = hardware;
        _tach = tach;
    }

    internal static SimulatedFan For(Hardware hardware, int tach) =>
        SimulatedFans.Table.GetOrCreateValue(hardware).GetOrAdd(tach, t => new SimulatedFan(hardware, t));

    /// <summary>One pass: the first output driving this tach sets its target; the tach moves 1/lag of the way.</summary>
    internal void Step()
    {
        Control? control = SimulatedFans.DriversOf(_hardware, _tach).FirstOrDefault();
        if (control is null)
            return;
        JsonObject model = control.Model;
        double start = Sensor.Number(model["startDuty"]) ?? 20;
        double min = Sensor.Number(model["minRpm"]) ?? 500;
        double max = Sensor.Number(model["maxRpm"]) ?? 2000;
        double lag = Math.Max(1, Sensor.Number(model["lag"]) ?? 1);
        bool pump = model["pump"]?.GetValue<bool>() ?? false;
        double duty = control.Duty;
        double target = duty < start
            ? (pump ? min : 0)
            : min + (max - min) * (duty - start) / Math.Max(1, 100 - start);
        _rpm = _rpm is { } now ? now + (target - now) / lag : target;
        foreach (Sensor tach in _hardware.OwnSensors().Where(s => s.SensorType == SensorType.Fan && s.Index == _tach))
            tach.Value = (float)Math.Round(_rpm.Value);
    }
}

internal static class SimulatedFans
{
    internal static readonly ConditionalWeakTable<Hardware, System.Collections.Concurrent.ConcurrentDictionary<int, SimulatedFan>> Table = new();

    /// <summary>The tach indexes an output's entry says it drives.</summary>
    private static IEnumerable<int> DrivenBy(Control control) =>
        control.Model["drives"] switch
        {
            JsonArray list => list.Select(n => n?.GetValue<int>() ?? -1),
            JsonValue one => [one.GetValue<int>()],
            _ => [],
        };

    private static IEnumerable<Control> Controls(Hardware hardware) =>
        hardware.OwnSensors().Where(s => s.SensorType == SensorType.Control).Select(s => s.Control).OfType<Control>();

    internal static IEnumerable<Control> DriversOf(Hardware hardware, int tach) =>
        Controls(hardware).Where(c => DrivenBy(c).Contains(tach));

    internal static bool Drives(Hardware hardware, int tach) => DriversOf(hardware, tach).Any();

    internal static IEnumerable<SimulatedFan> Of(Hardware hardware) =>
        Controls(hardware).SelectMany(DrivenBy).Where(t => t >= 0).Distinct().Select(t => SimulatedFan.For(hardware, t));
}
