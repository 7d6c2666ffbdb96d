/*
 * Publishes the fan-control engine's current status as readings on the sampler's bus, alongside
 * the sensor readings. The constructor registers the instance with the sampler, and each call to
 * Contribute reads the engine's Status afresh. Every controllable channel yields six readings:
 * target and curve duty setpoints, a numeric behaviour state, and emergency, override and stalled
 * flags. All of them share the key derived from the channel's label. The hosted-service methods do
 * nothing.
 */
namespace Lanverel.SensorService.Fans.Control;

using System.Text.RegularExpressions;
using Lanverel.SensorService.Lhm;
using Lanverel.SensorService.Sampling;
using Microsoft.Extensions.Hosting;

/// <summary>
/// What the controller is doing, on the same bus as the sensor readings, so a consumer
/// that already polls readings picks it up without a second call.
/// </summary>
internal sealed class FanControlReadings : Lanverel.SensorService.Sampling.IReadingContributor, IHostedService
{
    /// <summary>Marks the commanded values.</summary>
    internal const string KindSetpoint = "setpoint";
    /// <summary>A discrete regime, carried as a number.</summary>
    internal const string KindState = "state";
    internal const string SourceName = "fan-control";

    private readonly FanControlEngine _engine;

    /// <summary>Numeric codes for the behaviour vocabulary.</summary>
    internal static readonly IReadOnlyDictionary<string, int> BehaviourCodes = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["following"] = 1,
        ["holding"] = 2,
        ["easing_up"] = 3,
        ["easing_down"] = 4,
        ["starting"] = 5,
        ["emergency"] = 6,
        ["fixed"] = 7,
        ["triggered"] = 8,
        ["idle"] = 9,
        ["synced"] = 10,
        ["restarting"] = 11,
        ["targeting"] = 12,
        ["curve_fallback"] = 13,
    };

    /// <summary>
    /// Numbered fan labels such as "Fan #3" and "Fan 3" name the same header and share one key.
    /// </summary>
    private static readonly Regex NumberedFan = new("^Fan #?(?<n>\\d+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>The commanded-values key for a fan label.</summary>
    internal static string FanKey(string label)
    {
        var numbered = NumberedFan.Match(label ?? string.Empty);
        // "Fan #3" and "fan 3" both give "3", because the match ignores case. Any other label is
        // passed on to SensorCatalogue.FanKey, and a null label is treated as empty.
        return numbered.Success ? numbered.Groups["n"].Value : SensorCatalogue.FanKey(label ?? string.Empty);
    }

    public FanControlReadings(FanControlEngine engine, SensorSampler sampler)
    {
        _engine = engine;
        // Registration happens during construction, not in StartAsync, so the contributor is on
        // the bus as soon as the instance exists.
        sampler.RegisterContributor(this);
    }

    /// <summary>
    /// The tick value is not used; the readings depend only on the engine's status at the moment of
    /// the call.
    /// </summary>
    public SensorReadingResult[] Contribute(long qpcTicks) => Build(_engine.Status);

    /// <summary>
    /// The commanded values as readings.
    /// </summary>
    internal static SensorReadingResult[] Build(FanControlStatus status)
    {
        // A null Channels array gives an empty result. The capacity of six per channel matches the
        // six readings added for each controllable channel.
        var channels = status.Channels ?? Array.Empty<FanChannelState>();
        var readings = new List<SensorReadingResult>(channels.Length * 6);

        foreach (var channel in channels)
        {
            // Non-controllable channels are left out entirely; they do not appear as unavailable
            // readings.
            if (!channel.Controllable)
            {
                continue;
            }

            var key = FanKey(channel.Label);
            var device = channel.ChannelId;
            var driving = channel.ActiveMode != FanChannelMode.Auto && channel.BlockReason is null;
            // If the channel is blocked, its BlockReason becomes the reason. Otherwise the only
            // way not to be driving is Auto mode, which gives "not_driving".
            var why = driving ? null : channel.BlockReason ?? "not_driving";

            readings.Add(Setpoint($"fan.{key}.duty.target", channel.TargetDutyPercent, driving, why, device, $"{channel.Label} commanded duty"));
            readings.Add(Setpoint($"fan.{key}.duty.curve", channel.CurveDutyPercent, driving, why, device, $"{channel.Label} curve duty"));

            // A null behaviour, or text missing from BehaviourCodes, leaves this null. The reading
            // is then unavailable with reason why, or "no_behaviour" when the channel is driving.
            int? behaviour =
                channel.Behaviour is { } behaviourText
                && BehaviourCodes.TryGetValue(behaviourText, out var code)
                    ? code
                    : null;

            // When the reading is answered, its label is the behaviour text itself, such as
            // "holding", rather than the "… behaviour" label.
            readings.Add(driving && behaviour.HasValue
                ? new SensorReadingResult($"fan.{key}.control.behaviour", KindState, string.Empty, "ok", behaviour.Value, null, SourceName, device, channel.Behaviour)
                : new SensorReadingResult($"fan.{key}.control.behaviour", KindState, string.Empty, "unavailable", null, why ?? "no_behaviour", SourceName, device, $"{channel.Label} behaviour"));

            // Flags are always answered, never unavailable.
            readings.Add(Flag($"fan.{key}.control.emergency", channel.EmergencyOverride, device, $"{channel.Label} emergency limit"));
            // This is true only for the exact block reason "board_override". Such a channel is
            // also not driving, so its setpoints report that same reason.
            readings.Add(Flag($"fan.{key}.control.override", channel.BlockReason == "board_override", device, $"{channel.Label} board override"));
            readings.Add(Flag($"fan.{key}.control.stalled", channel.Stalled, device, $"{channel.Label} stalled"));
        }

        return readings.ToArray();
    }

    /// <summary>
    /// A channel can be driving while one duty is null; that setpoint is then unavailable with
    /// reason "no_setpoint".
    /// </summary>
    private static SensorReadingResult Setpoint(string id, int? value, bool driving, string? reason, string device, string label)
        => driving && value is { } answered
            ? new SensorReadingResult(id, KindSetpoint, "%", "ok", answered, null, SourceName, device, label)
            : new SensorReadingResult(id, KindSetpoint, "%", "unavailable", null, reason ?? "no_setpoint", SourceName, device, label);

    private static SensorReadingResult Flag(string id, bool on, string device, string label)
        => new(id, "flag", string.Empty, "ok", on ? 1f : 0f, null, SourceName, device, label);

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
