/*
 * The hardware surface fan control drives: the machine and its chips as the provider describes
 * them, the channels it enumerates, and the writes it makes. The engine reaches the hardware only
 * through this interface, so a provider that cannot drive fans simply does not implement it.
 */
namespace Lanverel.SensorService.Fans.Control;

/// <summary>
/// What a snapshot provider that can drive fans offers the fan-control engine.
/// </summary>
internal interface IFanControlSurface
{
    /// <summary>The board, its fan chips and the identities the pairing result is kept under.</summary>
    FanControlMachine DescribeMachine();

    /// <summary>Every fan channel with its live duty and rpm; refresh reads the chips again.</summary>
    FanControlChannel[] EnumerateChannels(bool refresh = true);

    /// <summary>What the board's chips are and whether this build reads or drives them.</summary>
    BoardChipNote[] DescribeChips();

    /// <summary>Puts the channel under software control at the duty; reassert writes it again even when unchanged.</summary>
    FanWriteResult SetDuty(string channelId, int dutyPercent, bool reassert);

    /// <summary>Hands the channel back to the board and reads the chip to confirm it.</summary>
    FanWriteResult RestoreAuto(string channelId);

    /// <summary>Resends the board's own setting kept from the last take of the channel.</summary>
    FanWriteResult ResendHandBack(string channelId);

    /// <summary>Hands every channel held by software back to the board, one result each.</summary>
    FanHandBack[] RestoreAllAuto();
}

/// <summary>
/// One fan channel as the provider reads it this pass. A record, so the pair map can show the
/// paired tach's reading on it with a with-copy.
/// </summary>
internal sealed record FanControlChannel(
    string ChannelId,
    string Label,
    string Source,
    bool Controllable,
    int? MeasuredDutyPercent,
    int? Rpm,
    bool UnderSoftwareControl,
    bool? ManualOnChip,
    string? Unreadable,
    string? DutyWithheld,
    bool OnBoard,
    bool ChipNotDriven,
    FanHeader? Header,
    bool AfterSystemFans,
    bool SlowResponse);

/// <summary>
/// The machine as the provider describes it: the board's make and model, its fan chips, the BIOS
/// version and the chips' own identities.
/// </summary>
internal sealed record FanControlMachine(
    string? BoardVendor,
    string? BoardModel,
    string[] Chips,
    string? BiosVersion,
    string[]? ChipIdentities);

/// <summary>
/// The outcome of one write or hand-back: Ok, or the reason it failed; Note carries what a
/// successful write still wants said.
/// </summary>
internal readonly record struct FanWriteResult(bool Ok, string? FailureReason, string? Note)
{
    public static FanWriteResult Success => new(true, null, null);

    public static FanWriteResult Fail(string reason) => new(false, reason, null);

    public static FanWriteResult SuccessNoting(string note) => new(true, null, note);
}

/// <summary>One channel's hand-back from a sweep of every held channel.</summary>
internal readonly record struct FanHandBack(string ChannelId, FanWriteResult Result);
