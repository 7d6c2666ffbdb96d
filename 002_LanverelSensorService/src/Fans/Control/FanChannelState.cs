/*
 * Holds the published state of one fan channel as an immutable snapshot. Every property is
 * init-only, so a new state is built with an object initializer or a with expression, never
 * changed in place. Text properties default to an empty string; the nullable ones default to null,
 * which here means not known or not applicable rather than zero. As a sealed record, two states
 * compare equal only when every property matches, but SourcesUnavailable is an array, so that
 * comparison checks which array is held, not its contents. FanFloorSource supplies FloorFrom, and
 * System is imported for the DateTime properties.
 */
using System;

/// <summary>Interaction models 3 + 4 — lanverel.fans.channels[], lanverel.fans.take_back. The per-channel
/// view promoted and extended, and the App's re-assertion action.</summary>
namespace Lanverel.SensorService.Fans.Control;

/// <summary>One named fan channel in the fans channel model (interaction model 3) — plus the two fields the
/// server fills: the RPM reading identity, and the floor rows the fans controller reads.
/// Current fan-control answered "can we set this" with one boolean (<c>CpuFanSkipReason</c> non-null or an
/// empty <c>ControllableHeaders</c>) — model 3 answers "can we watch and set this channel, and can we take
/// back", per channel, and supersedes the trinary.</summary>
internal sealed record FanChannelState
{
    /// <summary>The stable channel key: the physical FAN header on a known model (<c>"45"</c>..<c>"50"</c>),
    /// or a synthetic <c>"&lt;product&gt;:&lt;name&gt;"</c> id off the lab unit. The bridge answers this key
    /// from <c>lanverel.fans.set</c> and echoes it in every channel in this answer.</summary>
    public string ChannelId { get; init; } = "";

    /// <summary>The flat fan-channel reading's id in the sensors set — <c>"&lt;device&gt;::fans::&lt;remote-key&gt;"</c>.
    /// The fan curves screen's RPM is just this reading's old-state value; "who watches
    /// temperature sources" asks whether this id is named in any group member.</summary>
    public string? RpmReadingId { get; init; }

    /// <summary>The header's name, as the hardware calls it ("Channel {N}" out of the catalog) — the
    /// App shows <c>Label</c> on every replica verbatim.</summary>
    public string Label { get; init; } = "";

    /// <summary>The backend, named from <c>lanverel.sensors</c>'s vocabulary. <c>"ec"</c> when
    /// <see cref="Controllable"/>; <c>kernel-driver</c>/<c>gpu-driver</c>/<c>unknown</c> is visibility-only, never writable.</summary>
    public string Source { get; init; } = "";

    /// <summary>Whether this channel accepts a duty write — the bridge's per-header verdict (the ASUS Q-equivalent
    /// whitelist on the asus-ec branch, and its lab-branch counterpart). Replaces the trinary's
    /// <c>CpuFanSkipReason</c> — fewer backend codes, bounded role vocabulary.</summary>
    public bool Controllable { get; init; }

    /// <summary>The device family this channel lives on — <c>"motherboard"</c> today (the live source is closed at
    /// N == 1); promoted in the same atomic wave as the visible board row and the chassis catalog entry.
    /// Never hardcode this client-side.</summary>
    public string? DeviceClass { get; init; }

    /// <summary>
    /// Declared without a question mark, unlike most of its neighbours, so every snapshot carries
    /// some pairing value. An initializer that leaves it out gets the default of FanChannelPairing.
    /// It takes part in record equality like any other property, so a different pairing alone makes
    /// two snapshots unequal.
    /// </summary>
    public FanChannelPairing Pairing { get; init; }

    /// <summary>Tach derived-by-running, named for the UI — LibreHardwareMonitor "shows the tach inside the
    /// motherboard device because it is the same chip." Present (non-null) exactly when the tach reading lives OUTSIDE
    /// this <c>device-class</c> — on the motherboard device for a <c>chassis</c> channel; <c>null</c> when the tach is on
    /// this channel's own device.</summary>
    public string? TachShownOn { get; init; }

    /// <summary>
    /// ActiveMode and ConfiguredMode share the FanChannelMode type but are separate properties, so
    /// one snapshot can hold a different value in each. Neither is nullable, so both always hold a
    /// value, which is the type's default when the initializer omits them. For example, two
    /// snapshots alike except for ActiveMode compare unequal. A with expression that sets only
    /// ConfiguredMode carries ActiveMode over from the old snapshot unchanged.
    /// </summary>
    public FanChannelMode ActiveMode { get; init; }

    /// <summary>
    /// Set independently of ActiveMode, and nothing in this record keeps the two in step. Any rule
    /// linking them is kept by the code that builds the snapshot, and a consumer comparing them
    /// sees exactly what that code set.
    /// </summary>
    public FanChannelMode ConfiguredMode { get; init; }

    /// <summary>
    /// Optional free text that stays null unless set. The record does not tie it to Controllable,
    /// Source or either mode, so its value carries no constraint from the other properties.
    /// Consumers must read it on its own and must not assume it is non-null on any particular kind
    /// of channel.
    /// </summary>
    public string? BlockReason { get; init; }

    /// <summary>Percent, 1..100; null when monitor.</summary>
    public int? TargetDutyPercent { get; init; }

    /// <summary>Percent, 1..100; null when nothing is driving the channel.</summary>
    public int? MeasuredDutyPercent { get; init; }

    /// <summary>
    /// Nullable so a missing reading stays null and cannot be confused with a fan at rest; a 0 here
    /// is a reported value. No range check is applied, just as the 1..100 range of the percent
    /// properties lives only in their comments, so whatever the builder sets is published
    /// unchanged. A with expression copies the old value forward, so a builder reusing an earlier
    /// snapshot must set this to null explicitly once the reading is lost. Stalled is a separate
    /// flag and is not computed from this number.
    /// </summary>
    public int? Rpm { get; init; }

    /// <summary>Why the target/measured readings are null while the channel still works — the target write
    /// rebuffed (<c>TargetRead</c>) or the channel's duty control unreadable (<c>MeasuredRead</c>); null
    /// when both are fine. (Carries the ASUS row's old <c>TargetDutyUnavailable</c> site on the ASUS branch.)</summary>
    public string? Unreadable { get; init; }

    /// <summary>Why <see cref="TargetDutyPercent"/> is kept null as a deliberate withhold in SILENCE for the
    /// hold-current-percent channel (<see cref="Behaviour"/> == <c>follow-cpu</c>) with no live CPU duty, whatever
    /// the reason — <c>"no-following-duty"</c> (never acquired one) OR <c>"no-recent-duty"</c> (one went stale). Null
    /// outside a follow-cpu take-back, and whenever the target is gettable. (<c>follow-cpu</c> writes the followed
    /// duty, or — per the hold-current-percent rule — a LEVEL dutyless can floor: hold the controller's CURRENT
    /// percent; a channel whose floor depends on <c>policy.every_sample_at_floor</c> — dell-cpu, ASUS-Chassis — can't hold
    /// a duty it never wrote and so soft-falls into SILENCE.) Composes with
    /// <see cref="Unreadable"/> — that one says the registers failed on a tractable channel; this one says the
    /// follow has nothing to write. Old daemons: the App reads an absent <c>dutyWithheld</c> as null.</summary>
    public string? DutyWithheld { get; init; }

    /// <summary>
    /// Optional reference to the channel's FanHeader, null unless set. ChannelId and Label are
    /// plain strings set on their own, so code that needs the channel's key or display name should
    /// read those and not depend on a header being present.
    /// </summary>
    public FanHeader? Header { get; init; }

    /// <summary>The proven stop-floor percent — null until the bench sweep measures one; where
    /// <c>hold-current-percent</c> falls back when it has no current percent to hold, and where a hold that can
    /// never find one floors. Way bench fact for asus-ec / W620ACV6: floor 25%, conservative between
    /// the observed silent 23.5% and noisy 29.7%.</summary>
    public int? StopFloorPercent { get; init; }

    /// <summary>The temperature this channel's driver acts on, °C — null when this channel has no curve
    /// (<c>monitor</c>), or before the CPU-family probes have acted. Temperature-tracking
    /// drivers publish their decision honestly; curve-chasing drivers publish their HUB demand (what the CPU
    /// decision consumes), not a per-channel temperature in the same slot.</summary>
    public double? DrivingTempC { get; init; }

    /// <summary>Whether this channel is inside a cpu-fan emergency override. Inside one, the channel's
    /// emergency duty leads this show — <see cref="TargetDutyPercent"/> and, for a targeted channel,
    /// <see cref="CurveDutyPercent"/> both carry that duty, because it IS what the flex is set to and the duty
    /// every restore returns the channel to; <see cref="DrivingTempC"/> stays the sensor reading that chose it.</summary>
    public bool EmergencyOverride { get; init; }

    /// <summary>The driver's behaviour for this channel — one of, bounded by
    /// <c>docs/CONTRACT.md</c>:
    /// <list type="bullet">
    ///   <item><c>discrete-cpu-steps</c> — the CPU-tied channel writing discrete temperature-decided steps;</item>
    ///   <item><c>hold-current-percent</c> — the CPU-tied LEVEL dutyless channel: no reported duty — only a
    ///       mode — so Auto holds the controller's current percent inside its envelope (or floors when there
    ///       is none), the CPU controller's one floor writer, and a chassis mirror rides along;</item>
    ///   <item><c>one-writer-sweep</c> — a floor-less CPU-tied channel riding one writer per sample;</item>
    ///   <item><c>follow-cpu</c> — a chassis-class channel mirroring the CPU fan's MEASURED duty
    ///       while Auto;</item>
    ///   <item><c>curve-to-enclosure-sensor</c> — a chassis-class channel driving its own curve from an
    ///       enclosure/board temperature probe;</item>
    ///   <item><c>monitor-only</c> — read-only, no curve.</item>
    /// </list>
    /// Replaces an inferred label: the reconciliation held CTS-parity BEFORE shipping, so these
    /// labels describe a behaviour the build ships. Null = unknown.</summary>
    public string? Behaviour { get; init; }

    /// <summary>For follow channels, the canonical <c>cpu-fan</c> catalog channel label named by the server —
    /// today <c>"CPU Fan"</c> / <c>"Processor Fan - P1"</c>, no longer the private <c>cpu-fan</c> id and no longer
    /// invented from the follow unit's header (which for a chassis channel is a different tach: FAN3 is
    /// <c>"Chassis Fan 3"</c>, not the CPU's <c>"Chassis Fan 5"</c>). Null elsewhere.</summary>
    public string? FollowingSource { get; init; }

    /// <summary>The signals this channel WOULD use that are unusable right now — reading registry indexes or
    /// labels in English, as in <c>"temperature-sensors:cpu-soc-temp"</c> (the sensor came up but no longer answers)
    /// or <c>"cpu-fan-channels"</c> (the group was deleted or its identity words no longer name one). The fallback
    /// ladder skipped them; the human can see why the lower rungs acted.</summary>
    public string[]? SourcesUnavailable { get; init; }

    /// <summary>The LIVE CPU thermal curve's own duty at the human's temperature, percent 1..100.
    /// Targets AND follow channels run a curve; for a target this repeats <see cref="TargetDutyPercent"/> (kept as is
    /// for the App reader). Null where no curve reading is live.</summary>
    public int? CurveDutyPercent { get; init; }

    /// <summary>A CPU-family channel under otherwise correct duty that has stopped spinning — its RPM stays 1 for 4s
    /// followed by a 10s cooling-down period, during which no minds are changed and the flex stays where it is.</summary>
    public bool Stalled { get; init; }

    /// <summary>Take-back readiness: true when Stay-small can give THIS channel back — the heal ladder's
    /// target rungs (measured duty, the silence baseline's duty, the arbiter's cached duty) publish one, or the
    /// channel's own control is rewritable (ranged, or discrete-and-answering) and the band floor inside
    /// the last-known configuration describes the silent point. On which the fans sheet
    /// activates its Restore — banner, section-name badge, body line — for that channel.</summary>
    public bool CanTakeBack { get; init; }

    /// <summary>Where each enabled zoned SUB-FAN header lands inside its device's own
    /// measured travel, read from the last-known-config row. Target channels only, Auto only
    /// — null on follow channels, under a manual target, and wherever the row carries no measured
    /// travel for that header. See the device class for the marks.</summary>
    public int? CalibratedFloorPercent { get; init; }

    /// <summary>
    /// Sits beside CalibratedFloorPercent, but the record does not require the two to be null
    /// together or set together. A DateTime carries its own Kind and nothing here forces it to be
    /// UTC, so the Utc in the name holds only if whoever sets the value keeps it. Unlike
    /// FanFloorSource.MeasuredUtc, which is always present once a floor source exists, this
    /// timestamp may be absent.
    /// </summary>
    public DateTime? CalibratedUtc { get; init; }

    /// <summary>When the CPU probe last gave the human a duty that the channel should have followed;
    /// null on target channels and while the follow has never landed. A channel that applies the follower duty but rejects
    /// the follower skip bookkeeping shows happy RPM and duty while its calibration is four months out of date (sample 8
    /// normal: the CPU fan tracks 7-60% duty with RPM responding, the chassis sat at 44%, setDuty=False).</summary>
    public string? CalibrationStale { get; init; }

    /// <summary>The channel's own effective floor percent — what it squeezed down to in the last 5s, per the last fan
    /// tick — published even while the channel is UNCONTROLLABLE (a chassis/board channel that can be MEASURED must
    /// be able to be an HONEST floor). The LOW pill derives only from this number, wherever the floor was measured, not
    /// from who rides the channel and not from accepting writes; null where the channel hasn't reported yet.</summary>
    public int? FloorPercent { get; init; }

    /// <summary>The channel the floor came from, with the floor percent and when it was measured. Names the
    /// channel for the HUMAN; the reason stays on the channel. Null exactly when
    /// <see cref="FloorPercent"/> is null.</summary>
    public FanFloorSource? FloorFrom { get; init; }

    /// <summary>Whether the channel's own last writes come from the CPU controller (true while WATCHING
    /// — and on a CPU-tied DISCRETE-steps channel, whose steps are the CPU curve's own decisions: the
    /// newest <c>cpu</c>, or a CPU write held within the same pause window the RPM dictates, including the one behind
    /// a comfort fallback inside a cpu-fan emergency override's own writes) — false while TAKEN, false before any
    /// write, AND false on a dutyless channel: manual-enter records the changed terms and the App's Take back
    /// whatever they are, so a temperature that happens to be CPU-silent proves nothing.
    /// FloorFrom stays null in the same cases, and for the same reason. (On the lab branch the CPU's own
    /// writes are recorded under the sensors-channel key <c>"sources.lhm_spans"</c>, and a lab CPU-tied channel is
    /// LEVEL — the dell-cpu reconciliation already shipped — so its CPU-authored badge comes from
    /// <see cref="Behaviour"/> == <c>hold-current-percent</c>, or on a lucky translated step, not from this flag.)
    /// A true flag is a writer-ACTION claim, not a calibration guarantee — cpu-fan writes the discrete steps
    /// WITHOUT a floor-claim, so FloorFrom can still be null.</summary>
    public bool CpuSide { get; init; }
}
