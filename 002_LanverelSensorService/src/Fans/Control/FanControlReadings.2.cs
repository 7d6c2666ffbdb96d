/*
 * Turns the fan controller's current status into sampler readings. The constructor registers the
 * instance with the sampler, and each Contribute call reads the engine's status and hands it to
 * Build. Build emits six readings for each controllable channel: two duty setpoints, a behaviour
 * state code and three 0/1 flags, all keyed by a number or name taken from the channel label. The
 * setpoints and the behaviour are reported as unavailable, with a reason, whenever the channel is
 * not being driven. The hosted-service methods do nothing.
 */
using System.Text.RegularExpressions;
using Lanverel.SensorService.Lhm;
using Lanverel.SensorService.Sampling;
using Microsoft.Extensions.Hosting;

namespace Lanverel.SensorService.Fans.Control;

/// <summary>
/// What the fan controller is doing, contributed to the sampler alongside the sensors.
/// </summary>
internal sealed class FanControlReadings : IReadingContributor, IHostedService
{
    internal const string KindSetpoint = "setpoint";
    internal const string KindState = "state";
    internal const string SourceName = "fan-control";

    /// <summary>
    /// The controller's name for each mode, written as a number.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, int> BehaviourCodes = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["following"] = 1,      ["holding"] = 2,
        ["easing_up"] = 3,      ["easing_down"] = 4,
        ["starting"] = 5,       ["emergency"] = 6,
        ["fixed"] = 7,          ["triggered"] = 8,
        ["idle"] = 9,           ["synced"] = 10,
        ["restarting"] = 11,    ["targeting"] = 12,
        ["curve_fallback"] = 13
    };

    private readonly FanControlEngine _engine;

    public FanControlReadings(FanControlEngine engine, SensorSampler sampler)
    {
        _engine = engine;
        // Registration happens at construction, so the instance is known to the sampler as soon as
        // it is built.
        sampler.RegisterContributor(this);
    }

    /// <summary>
    /// The status is read once per call, so every reading in one batch comes from the same
    /// snapshot.
    /// </summary>
    public SensorReadingResult[] Contribute(long qpcTicks) => Build(_engine.Status);

    internal static SensorReadingResult[] Build(FanControlStatus status)
    {
        var channels = status.Channels ?? [];
        // Sized for six readings per channel; channels skipped below leave it oversized, which is
        // harmless.
        var readings = new List<SensorReadingResult>(channels.Length * 6);

        foreach (var channel in channels)
        {
            if (!channel.Controllable) continue;

            var fanKey = FanKey(channel.Label);
            var device = channel.ChannelId;
            // A channel in Bios mode, or one with any block reason, is not driven. For example, a
            // non-Bios channel blocked with "board_override" gets reason "board_override" here and
            // its override flag reads 1.
            var driving = channel.ActiveMode != FanControlMode.Bios && channel.BlockReason is null;
            // The reason is null exactly when the channel is driven, which the later fallbacks
            // rely on.
            var reason = driving ? null : channel.BlockReason ?? "not_driving";

            readings.Add(Setpoint($"fan.{fanKey}.duty.target", channel.TargetDutyPercent,
                driving, reason, device, $"{channel.Label} commanded duty"));
            readings.Add(Setpoint($"fan.{fanKey}.duty.curve", channel.CurveDutyPercent,
                driving, reason, device, $"{channel.Label} curve duty"));

            // A behaviour string missing from BehaviourCodes yields no code. If the channel is
            // driven, the reading then falls back to "no_behaviour" as its reason.
            var behaviour = channel.Behaviour is not null && BehaviourCodes.TryGetValue(channel.Behaviour, out var code)
                ? (int?)code : null;
            // Unlike the setpoints, the ok behaviour reading carries the raw behaviour string as
            // its label.
            readings.Add(driving && behaviour.HasValue
                ? new SensorReadingResult($"fan.{fanKey}.control.behaviour", KindState, "", "ok",
                    behaviour.Value, null, SourceName, device, channel.Behaviour)
                : new SensorReadingResult($"fan.{fanKey}.control.behaviour", KindState, "", "unavailable",
                    null, reason ?? "no_behaviour", SourceName, device, $"{channel.Label} behaviour"));

            readings.Add(Flag($"fan.{fanKey}.control.emergency", channel.EmergencyOverride, device,
                $"{channel.Label} emergency limit"));
            readings.Add(Flag($"fan.{fanKey}.control.override", channel.BlockReason == "board_override",
                device, $"{channel.Label} board override"));
            readings.Add(Flag($"fan.{fanKey}.control.stalled", channel.Stalled, device,
                $"{channel.Label} stalled"));
        }

        return [.. readings];
    }

    private static SensorReadingResult Setpoint(string id, int? value, bool driving, string? reason,
        string device, string label)
    {
        // Absent, not zero, when nothing is driving it: a reading of 0 would look like
        // a fan commanded off, which is not what is happening.
        return driving && value is { } v
            ? new SensorReadingResult(id, KindSetpoint, "%", "ok", v, null, SourceName, device, label)
            : new SensorReadingResult(id, KindSetpoint, "%", "unavailable", null,
                reason ?? "no_setpoint", SourceName, device, label);
    }

    // 1 or 0 rather than a sentence.
    private static SensorReadingResult Flag(string id, bool on, string device, string label)
        => new(id, "flag", "", "ok", on ? 1f : 0f, null, SourceName, device, label);

    // A label of the form "Fan #N" keys on its number; any other label is keyed by the
    // sensor catalogue.
    internal static string FanKey(string label)
    {
        // A null label is matched as empty. "Fan #3" gives "3", and "fan 12" gives "12", because
        // the '#' is optional and case is ignored.
        var numbered = NumberedFan.Match(label ?? "");
        return numbered.Success ? numbered.Groups["n"].Value : SensorCatalogue.FanKey(label ?? "");
    }
    private static readonly Regex NumberedFan = new(@"^Fan #?(?<n>\d+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Nothing to start or stop.
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
