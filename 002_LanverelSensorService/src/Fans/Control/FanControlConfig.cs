namespace Lanverel.SensorService.Fans.Control;

using Lanverel.SensorService.Fans.Calibration;

/// <summary>
/// Mode of a fan channel. Auto = firmware defaults; Manual = a fixed duty;
/// Curve = duty from a TempC→DutyPercent polyline; Trigger = load duty when
/// hot, idle duty otherwise (with hysteresis); Sync = mirror another channel's output;
/// Target = drive duty toward a temperature target; Off = 0% output.
/// </summary>
internal enum FanChannelMode
{
    /// <summary>
    /// Keep these numbers stable; a config stored with numeric mode values would otherwise read
    /// back as a different mode.
    /// </summary>
    Auto = 0,
    Manual = 1,
    Curve = 2,
    Trigger = 3,
    Sync = 4,
    Target = 5,
    Off = 6,
}

/// <summary>
/// Helpers for the fan-channel mode enum. Centralises the "which modes are driven by a
/// temperature input" check.
/// </summary>
internal static class FanChannelModes
{
    /// <summary>
    /// True for modes whose output depends on a <see cref="FanTempSource"/> reading
    /// (Curve / Trigger / Target). Manual / Off / Auto /
    /// Sync are not; their output ignores the configured temp source.
    /// </summary>
    public static bool IsTemperatureDriven(FanChannelMode mode)
        => mode is FanChannelMode.Curve
            or FanChannelMode.Trigger
            or FanChannelMode.Target;
}

/// <summary>Which sensor a fan channel uses as its temperature input.</summary>
internal enum FanTempSource
{
    /// <summary>
    /// Zero, so it is also the value any unset source field takes.
    /// </summary>
    Hottest = 0,
    /// <summary>Use <see cref="FanChannelConfig.SourceIds"/> per <see cref="FanChannelConfig.SourceCombine"/>.</summary>
    Sensors = 1,
    Cpu = 2,
    Gpu = 3,
}

/// <summary>
/// How a fan channel combines multiple <see cref="FanChannelConfig.SourceIds"/> temperature
/// readings into a single value before applying its mode. <see cref="Hottest"/> picks the
/// hottest reading among the configured sources (useful as a safety baseline).
/// <see cref="Average"/> blends into a single mean temperature.
/// </summary>
internal enum FanSourceCombine
{
    /// <summary>Hottest among the configured sources (default).</summary>
    Hottest = 0,
    /// <summary>Arithmetic mean of the configured sources.</summary>
    Average = 1,
}

/// <summary>One point on a fan temperature→duty curve.</summary>
internal sealed record FanCurvePoint(double TempC, int DutyPercent);

/// <summary>
/// Runtime configuration for one fan channel. All unused mode parameters carry sensible
/// defaults and are ignored unless the matching <see cref="Mode"/> is selected.
/// </summary>
internal sealed record FanChannelConfig
{
    /// <summary>FanControlSnapshot.Channels[].Id this config addresses.</summary>
    public string ChannelId { get; init; } = "";
    /// <summary>
    /// No initializer, so a channel whose mode is never set falls back to Auto and stays on
    /// firmware defaults.
    /// </summary>
    public FanChannelMode Mode { get; init; }

    /// <summary>Used when <see cref="Mode"/> is <see cref="FanChannelMode.Manual"/>.</summary>
    public int ManualDutyPercent { get; init; } = 50;

    public FanTempSource TempSource { get; init; } = FanTempSource.Hottest;
    /// <summary>
    /// Only consulted when TempSource is Sensors; with Hottest these IDs are ignored.
    /// </summary>
    public string[] SourceIds { get; init; } = Array.Empty<string>();

    /// <summary>How to aggregate <see cref="SourceIds"/> when <see cref="TempSource"/> is Sensors.</summary>
    public FanSourceCombine SourceCombine { get; init; }

    /// <summary>Used when <see cref="Mode"/> is <see cref="FanChannelMode.Curve"/>.</summary>
    public FanCurvePoint[] Points { get; init; } = Array.Empty<FanCurvePoint>();

    /// <summary>Used when <see cref="Mode"/> is <see cref="FanChannelMode.Trigger"/>.</summary>
    public double TriggerOnC { get; init; } = 70;
    /// <summary>
    /// Sits below TriggerOnC to form the hysteresis band. With the defaults the channel goes to
    /// load duty at 70 °C and returns to idle at 60 °C, so readings inside that 10 °C band keep the
    /// current state.
    /// </summary>
    public double TriggerOffC { get; init; } = 60;
    public int IdleDutyPercent { get; init; } = 30;
    public int LoadDutyPercent { get; init; } = 80;

    /// <summary>Used when <see cref="Mode"/> is <see cref="FanChannelMode.Sync"/>.</summary>
    public string? LeaderChannelId { get; init; }

    /// <summary>
    /// Used when <see cref="Mode"/> is <see cref="FanChannelMode.Target"/>: the target temperature in
    /// Celsius.
    /// </summary>
    public double TargetTempC { get; init; } = 65;

    /// <summary>Deadband around <see cref="TargetTempC"/>; small errors produce no actuation.</summary>
    public double HysteresisC { get; init; } = 3;

    /// <summary>
    /// Percent-per-second cap on slewing UP. Zero = unlimited. The default is <c>8 %/s</c>.
    /// </summary>
    public double MaxRampPercentPerSecond { get; init; } = 8.0;

    /// <summary>
    /// Percent-per-second cap on slewing DOWN. Zero = unlimited. The default is <c>3 %/s</c>.
    /// </summary>
    public double MaxRampDownPercentPerSecond { get; init; } = 3.0;

    /// <summary>
    /// Low-pass filter time constant on the temperature input (seconds). Zero = no smoothing.
    /// </summary>
    public double TemperatureSmoothingSeconds { get; init; } = 6.0;

    /// <summary>
    /// Pre-spin kick duty (percent) applied for <see cref="SpinUpMilliseconds"/> when a
    /// fan transitions from a stop or a near-stop duty to a spinnable target.
    /// <c>0</c> disables the kick.
    /// </summary>
    public int SpinUpDutyPercent { get; init; } = 45;

    /// <summary>Duration of the pre-spin kick (milliseconds). <c>0</c> disables the kick.</summary>
    public int SpinUpMilliseconds { get; init; } = 1200;
}

/// <summary>Root config for fan control.</summary>
internal sealed record FanControlConfig
{
    /// <summary>
    /// Bump this when the stored shape changes so older configs can be told apart.
    /// </summary>
    public const int CurrentVersion = 1;
    /// <summary>
    /// When the field is absent from stored JSON, the initializer applies and the config is read as
    /// the current version.
    /// </summary>
    public int Version { get; init; } = CurrentVersion;
    /// <summary>
    /// Defaults to false, so fan control stays off until it is explicitly enabled.
    /// </summary>
    public bool Enabled { get; init; }
    public string? ProfileName { get; init; }
    /// <summary>
    /// Empty by default; each entry is matched to a fan through ChannelId.
    /// </summary>
    public FanChannelConfig[] Channels { get; init; } = Array.Empty<FanChannelConfig>();

    /// <summary>
    /// Per-channel calibration data, persisted alongside the engine config. Empty by default.
    /// </summary>
    public FanChannelCalibration[] Calibrations { get; init; } = Array.Empty<FanChannelCalibration>();

    /// <summary>
    /// The channels fan control has driven at these settings (SavedSettingMarker). After a
    /// restart a channel set but not listed here waits for the user to apply it.
    /// </summary>
    public string[] DrivenChannels { get; init; } = Array.Empty<string>();
}
