/*
 * One disk-health row per physical drive, as the smart verb and --smart show them. The drives come
 * from WMI's disk list; for each, the storage driver's raw ATA SMART sector (WmiSmartReader) gives
 * the attributes, reallocated sectors, media errors, power-on hours and wear, and its failure
 * prediction gives health; the storage stack's reliability counter (StorageReliabilityReader)
 * gives bus type, wear, power-on hours and health where the drive reports them, and wins over the
 * attribute figures. A drive neither source knows anything about is listed unavailable, with the
 * reason.
 */
namespace Lanverel.SensorService.Smart;

internal static class SmartReader
{
    public const string NoSmartData = "no_smart_data";
    public const string WearNotReported = "wear_not_reported";

    // ATA attribute ids.
    private const int ReallocatedSectorCount = 5;
    private const int PowerOnHours = 9;
    private const int WearLevelingCount = 177;
    private const int ReportedUncorrectable = 187;
    private const int SsdLifeLeft = 231;
    private const int MediaWearoutIndicator = 233;

    // The SMART READ DATA sector: a two-byte version, then 30 attributes of 12 bytes each.
    private const int AttributeOffset = 2;
    private const int AttributeSize = 12;
    private const int AttributeCount = 30;

    public static SmartDiskResult[] Read()
    {
        var wmi = WmiSmartReader.CollectByDriveIndex();
        var stack = StorageReliabilityReader.CollectByDriveIndex();
        var drives = WmiSmartReader.ListPhysicalDrives();
        // A drive the storage stack lists but the disk list missed is still shown.
        foreach (var index in stack.Keys.Where(i => drives.All(d => d.Index != i)))
            drives.Add((index, stack[index].Model ?? $"Physical drive {index}"));
        return drives.OrderBy(d => d.Index)
            .Select(d => Merge(d.Model, wmi.GetValueOrDefault(d.Index), stack.GetValueOrDefault(d.Index)))
            .ToArray();
    }

    internal static SmartDiskResult Merge(string model, WmiSmartReader.WmiSmart? wmi, StorageReliabilityReader.StackHealth? stack)
    {
        if (wmi is null && stack is null)
            return new SmartDiskResult(model, null, false, NoSmartData, null, null, null, null,
                FailureReasonSay: new Said("smart.noData", "Windows reports no SMART data for this drive"));

        var attributes = wmi?.AttributeData is { } data ? Decode(data) : [];
        SmartAttribute? Attr(int id) => attributes.FirstOrDefault(a => a.Id == id);

        // Wear from the storage stack, else from the drive's remaining-life attribute.
        var lifeLeft = Attr(WearLevelingCount) ?? Attr(SsdLifeLeft) ?? Attr(MediaWearoutIndicator);
        var wear = stack?.WearPercent ?? (lifeLeft is { Current: > 0 and <= 100 } l ? 100 - l.Current : null);
        // The power-on hours counter sits in the low four bytes of the raw value.
        var hours = stack?.PowerOnHours ?? (Attr(PowerOnHours) is { } poh ? poh.Raw & 0xFFFF_FFFF : null);
        bool? healthOk = stack?.HealthOk ?? (wmi?.PredictFailure is { } fail ? !fail : null);

        return new SmartDiskResult(
            stack?.Model ?? model,
            stack?.BusType,
            true,
            null,
            wear is { } w ? (float)w : null,
            hours,
            Attr(ReallocatedSectorCount)?.Raw,
            healthOk,
            MediaErrors: Attr(ReportedUncorrectable)?.Raw,
            WearUnavailableReason: wear is null ? WearNotReported : null,
            Attributes: attributes.Length == 0 ? null : attributes);
    }

    /// <summary>
    /// The attributes of a raw SMART sector: id, flags (2), current, worst, raw (6 bytes,
    /// little-endian), reserved. Slots with id 0 are empty.
    /// </summary>
    internal static SmartAttribute[] Decode(byte[] sector)
    {
        var list = new List<SmartAttribute>();
        for (var i = 0; i < AttributeCount; i++)
        {
            var at = AttributeOffset + i * AttributeSize;
            if (at + AttributeSize > sector.Length) break;
            var id = sector[at];
            if (id == 0) continue;
            ulong raw = 0;
            for (var b = 5; b >= 0; b--) raw = (raw << 8) | sector[at + 5 + b];
            list.Add(new SmartAttribute(id, sector[at + 3], sector[at + 4], raw));
        }
        return list.ToArray();
    }
}
