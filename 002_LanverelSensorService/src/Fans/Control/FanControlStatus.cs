using System.Text.Json.Serialization;

namespace Lanverel.SensorService.Fans.Control;

/// What <c>GET /api/fans/control</c> and the Control page answer from: the
/// gate, the driver, the fan siblings' bands, and the saved profile's
/// geometry — plus the profile itself, so the page can render settings it
/// never authored (the per-channel buttons start out reading the fixed set
/// this used to hardcode before the first intent posted).
internal sealed record FanControlStatus
{
    /// <summary>
    /// Licensing and driver write capability are separate flags, so the page can say which of the
    /// two stops control rather than one combined no.
    /// </summary>
    public bool ControlLicensed { get; init; }
    public bool DriverWriteCapable { get; init; }
    public string? DriverStatus { get; init; }
    public int DutyFloorPercent { get; init; }
    public string? BoardVendor { get; init; }
    public string? BoardModel { get; init; }
    public bool FamilyControllable { get; init; }
    /// <summary>
    /// Left unset, this is an empty array rather than null, so the JSON carries [] and a client can
    /// iterate it without a null check; the same holds for Channels and TemperatureSources.
    /// </summary>
    public BoardChipNote[] Chips { get; init; } = Array.Empty<BoardChipNote>();
    public DateTime? PairedUtc { get; init; }
    public string? PairingStale { get; init; }
    /// <summary>The identity parts the machine did not report, when that is why the pairing is stale.</summary>
    public string[]? PairingMachineUnreported { get; init; }

    /// Non-null when another program is driving board fans on this machine:
    /// the driver applies last writer wins, so every write we run would
    /// flip-flop against it — the page says so rather than leaving the
    /// operator to work out why nothing holds.
    public string? ForeignWriter { get; init; }

    public bool Enabled { get; init; }
    public string? ProfileName { get; init; }
    /// <summary>Null while fan control may drive; otherwise why every channel is with the board.</summary>
    public string? BlockReason { get; init; }
    public double EmergencyTempC { get; init; }
    public FanChannelState[] Channels { get; init; } = Array.Empty<FanChannelState>();
    /// <summary>The calibrated case-side fan whose floor every case-side fan is held at, if any.</summary>
    public FanFloorSource? CaseFanFloor { get; init; }
    /// <summary>
    /// Entries are not only live feeds: an option can be stale, inactive or unsupported, so a
    /// client checks each Status, or ValueC for number-or-not, before showing it as a reading.
    /// </summary>
    public FanTempSourceOption[] TemperatureSources { get; init; } = Array.Empty<FanTempSourceOption>();
    public string? CpuTempWithheld { get; init; }
    public string? CpuTempProvider { get; init; }
    public string? ConfigProblem { get; init; }
    public Said? ConfigProblemSay { get; init; }
    /// <summary>When the restart brake switched fan control off, while it stands.</summary>
    public DateTime? RestartBrakeUtc { get; init; }

    /// The saved profile, verbatim — what the Control page seeds its editor
    /// from on the page's first load. Posting this back is a round trip by
    /// construction: it is the same type <c>/api/fans/control/profile</c>
    /// takes, and its numbers are the clamped values the file holds.
    [JsonPropertyName("config")]
    public FanControlConfig Config { get; init; } = new();
}

/// A selectable temperature feed, as the status route describes it to a
/// client. <c>Status</c> is a state, not a yes/no: <c>discovered</c> is a
/// live reading, <c>stale</c> and <c>inactive</c> are withheld for a stated
/// reason, and <c>unsupported</c> exposes no numeric value at all — a client
/// that needs number-or-not reads <c>ValueC</c>, this is the state.
internal sealed record FanTempSourceOption(
    string Id,
    string Label,
    string Device,
    string Group,
    string Status,
    double? ValueC,
    string? Reason);
