using Lanverel.SensorService.Fans.Control;

namespace Lanverel.SensorService.Tests.Fans;

/// <summary>
/// A board's fan outputs as a test drives them: each output moves the tach of the fan cabled to
/// it (not always its own index), the rpm follows the duty with a lag and stops and starts with
/// hysteresis, and the board holds its own duty until software takes the output.
/// </summary>
internal sealed class SimulatedFans
{
    internal sealed class Output
    {
        public required string Id { get; init; }
        public required string Label { get; init; }
        /// <summary>The channel whose tach this output's fan reports on.</summary>
        public required string TachOf { get; init; }
        public int BoardDuty { get; init; } = 40;
        public int? Written { get; set; }
        public bool Manual { get; set; }
        public required Func<int, double> RpmAt { get; init; }
        /// <summary>Below this duty a turning fan stops; from rest it needs StartDuty.</summary>
        public int StopDuty { get; init; }
        public int StartDuty { get; init; }
        public double Rpm { get; set; }
        public bool Turning { get; set; } = true;
        public int Duty => Manual && Written is { } w ? w : BoardDuty;
    }

    public List<Output> Outputs { get; } = new();

    /// <summary>Moves every fan towards its duty's speed over dt, with a 0.7 s lag.</summary>
    public void Advance(TimeSpan dt)
    {
        foreach (var o in Outputs)
        {
            if (o.Turning && o.Duty < o.StopDuty) o.Turning = false;
            else if (!o.Turning && o.Duty >= o.StartDuty) o.Turning = true;
            var target = o.Turning ? o.RpmAt(o.Duty) : 0;
            o.Rpm += (target - o.Rpm) * (1 - Math.Exp(-dt.TotalSeconds / 0.7));
        }
    }

    public void Settle()
    {
        for (var i = 0; i < 40; i++) Advance(TimeSpan.FromMilliseconds(500));
    }

    public FanControlChannel[] Channels() => Outputs.Select(o =>
    {
        var fan = Outputs.Single(f => f.TachOf == o.Id);
        return new FanControlChannel(o.Id, o.Label, "Nuvoton NCT6799D", true, o.Duty, (int)Math.Round(fan.Rpm),
            o.Manual, o.Manual, null, null, true, false, null, false, false);
    }).ToArray();

    public void Write(string id, int duty)
    {
        var o = Outputs.Single(x => x.Id == id);
        o.Written = duty;
        o.Manual = true;
    }

    public void HandBack(string id)
    {
        var o = Outputs.Single(x => x.Id == id);
        o.Manual = false;
        o.Written = null;
    }

    /// <summary>A case fan: 450 rpm at 20 %, 1500 at 100 %.</summary>
    public static Func<int, double> CaseFan => duty => 450 + (1500 - 450) * (duty - 20) / 80.0;
}
