using Lanverel.SensorService.Fans.Control;

namespace Lanverel.SensorService;

/// <summary>
/// Keeps the board's identity once it has been gathered: the board, its BIOS and its chips do
/// not change while the service runs, and gathering them costs WMI and registry round trips that
/// must stay off the pipe path. A gather that throws is not kept, so the next call tries again.
/// </summary>
internal sealed class MachineIdentityCache
{
    private readonly object _lock = new();
    private FanControlMachine? _machine;

    public FanControlMachine Get(Func<FanControlMachine> gather)
    {
        if (Volatile.Read(ref _machine) is { } known) return known;
        lock (_lock)
        {
            if (_machine is null) Volatile.Write(ref _machine, gather());
            return _machine!;
        }
    }
}
