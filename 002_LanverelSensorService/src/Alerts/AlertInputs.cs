/*
 * What one alert sweep reads: the readings and metrics of the sample, and the fan, SMART and
 * hardware-error inputs the service asks for at their own pace. Each input that can be absent has
 * a None: nothing asked, nothing known, and no problem.
 */
namespace Lanverel.SensorService.Alerts;

/// <summary>One sweep's inputs. Readings is null when the sample carried no reading list.</summary>
internal sealed record AlertInputs(
    AlertReading[]? Readings,
    AlertMetric[] Metrics,
    AlertFanInput Fans,
    AlertSmartInput Smart,
    AlertWheaInput Whea)
{
    /// <summary>The hardware-error rule reads the WHEA input under this name.</summary>
    public AlertWheaInput HardwareErrors => Whea;
}

/// <summary>
/// The fans of the last fan snapshot, stamped with the snapshot's time, and the channels' ownership
/// facts. Problem says the last ask failed; the fans of the read before it stay.
/// </summary>
internal sealed record AlertFanInput(AlertFan[]? Fans, long? At, AlertFanChannel[] Channels, bool Problem)
{
    public static readonly AlertFanInput None = new(null, null, [], false);
}

/// <summary>The drives of the last SMART read, stamped when the read completed.</summary>
internal sealed record AlertSmartInput(AlertDrive[]? Drives, long? ReadAt, bool Problem)
{
    public static readonly AlertSmartInput None = new(null, null, false);
}

/// <summary>One drive's SMART figures; Unavailable marks a drive SMART could not be read from.</summary>
internal sealed record AlertDrive(
    string Model,
    double? WearPercent,
    ulong? ReallocatedSectors,
    ulong? MediaErrors,
    bool? SmartHealthOk,
    bool Unavailable);

/// <summary>
/// One read of the hardware-error log: whether it was read, when, how many records it holds, the
/// newest record's time and the newest records parsed, newest first.
/// </summary>
internal sealed record AlertWheaInput(
    bool Read,
    long? ReadAt,
    int Total,
    long? LastEventMs,
    WheaRecord[] Recent,
    bool Problem)
{
    public static readonly AlertWheaInput None = new(false, null, 0, null, [], false);
}

/// <summary>One hardware-error record: its time, when it carries one, and its severity
/// (fatal, corrected or recoverable).</summary>
internal sealed record WheaRecord(long? TimeMs, string Severity);
