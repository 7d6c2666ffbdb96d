/*
 * Polls the firmware fan reader and turns each answer into a fan group plus one rpm reading per
 * fan. It remembers every tach ever reported, so a tach that drops out stays listed as unavailable
 * instead of vanishing. Read takes the lock, computes a pass and publishes it for Latest, which
 * reads the device only when no pass exists yet. While the reader has never answered, misses back
 * off exponentially so the device is not walked on every poll. Compose and WithReadings append a
 * pass's group and readings onto results built from the hardware library.
 */
namespace Lanverel.SensorService.Fans;

/// <summary>The firmware's own fan tachs, joined into the fan list.</summary>
internal sealed class AsusFanReadings
{
    /// <summary>The source word the group and every reading carry.</summary>
    internal const string Source = "asus-acpi";

    /// <summary>
    /// Reason carried by every unavailable reading, written when a known tach is missing from the
    /// current answer or has no rpm.
    /// </summary>
    internal const string ReasonFirmwareReadFailed = "firmware_read_failed";

    /// <summary>First wait after the family answers absent: long enough that the poll does not hammer the driver, short enough that a driver that finishes starting is picked up within a minute.</summary>
    internal const long FirstAbsentRetryMs = 30 * 1000;

    /// <summary>Ceiling the absent-answer back-off doubles up to, so a family starting late is picked up within half an hour at most.</summary>
    internal const long MaxAbsentRetryMs = 30 * 60 * 1000;

    /// <summary>Serializes the family poll.</summary>
    private readonly object _readLock = new();

    /// <summary>The read the snapshot uses, injectable so the absence back-off is tested without the device.</summary>
    private readonly Func<FanGroupResult?> _read;

    /// <summary>Millisecond clock, injectable for the same reason.</summary>
    private readonly Func<long> _nowMs;

    /// <summary>Every fan tach the driver has ever reported, in id order - its known roster.</summary>
    private readonly SortedDictionary<string, string> _seen = new(StringComparer.Ordinal);

    /// <summary>Earliest time a pass may read again after reading found no driver at all.</summary>
    private long _absentUntilMs = long.MinValue;

    /// <summary>The delay the next absent answer waits, doubled per miss.</summary>
    private long _absentDelayMs;

    /// <summary>The newest pass, so a device-free walk reads no device at all.</summary>
    private Pass? _last;

    /// <summary>A device-free pass: no group, no readings, nothing moved to unavailable.</summary>
    private static readonly Pass Nothing = new(null, []);

    /// <summary>
    /// Default wiring uses the real reader and Environment.TickCount64, a count since system start,
    /// so wall-clock changes do not disturb the back-off.
    /// </summary>
    public AsusFanReadings() : this(() => AsusAcpiFanReader.Read(), () => Environment.TickCount64) { }

    /// <summary>
    /// Both delegates are stored as given and called once per pass, under the read lock.
    /// </summary>
    internal AsusFanReadings(Func<FanGroupResult?> read, Func<long> nowMs)
    {
        _read = read;
        _nowMs = nowMs;
    }

    /// <summary>The reading id one fan's tach is published under.</summary>
    internal static string ReadingId(string fanId)
    {
        // Keeps only the last path segment, drops a leading 0x in any case and lower-cases the
        // rest: an id ending in /0x1A becomes laptop.0.fan.1a.rpm. Ids that differ only before the
        // last slash map to the same reading id.
        var index = fanId.LastIndexOf('/');
        var name = index < 0 ? fanId : fanId[(index + 1)..];
        if (name.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) name = name[2..];
        return $"laptop.0.fan.{name.ToLowerInvariant()}.rpm";
    }

    /// <summary>The current state of the family's fan tachs, one sample in the same pass.</summary>
    public Pass Read()
    {
        // The lock makes the roster update, the back-off fields and the publish of the pass one
        // step, so two concurrent misses cannot double the delay twice.
        lock (_readLock)
        {
            var pass = ReadLocked();
            // Volatile write so Latest, which reads without the lock, sees a fully built pass.
            Volatile.Write(ref _last, pass);
            return pass;
        }
    }

    /// <summary>One pass; the caller holds the read lock.</summary>
    private Pass ReadLocked()
    {
        var now = _nowMs();
        // Nothing known and the back-off still running: say nothing instead of walking the driver.
        if (_seen.Count == 0 && now < _absentUntilMs) return Nothing;

        FanGroupResult? group;
        try
        {
            // Any exception from the reader is treated as a null answer, so a throwing driver
            // takes the same path as an absent one.
            group = _read();
        }
        catch (Exception)
        {
            group = null;
        }
        if (group != null)
        {
            var current = group.Fans;
            // Adds new tachs and refreshes labels; ids are never removed, so the roster only grows
            // for the life of this instance.
            foreach (var fan in current) _seen[fan.Id] = fan.Label;
            // A successful answer resets the back-off, so a later run of misses starts again from
            // the first delay.
            _absentDelayMs = 0;
            _absentUntilMs = long.MinValue;
        }
        else if (_seen.Count == 0)
        {
            // Delays over consecutive misses run 30 s, 60 s, 120 s, 240 s, 480 s, 960 s; the next
            // doubling would be 1920 s, so it is capped at 1800 s and stays there.
            _absentDelayMs = _absentDelayMs == 0 ? FirstAbsentRetryMs : Math.Min(_absentDelayMs * 2, MaxAbsentRetryMs);
            _absentUntilMs = now + _absentDelayMs;
            return Nothing;
        }

        // When the read failed but the roster is not empty, group is null here and byId stays
        // empty, so every known tach is written as unavailable.
        var byId = new Dictionary<string, FanResult>(StringComparer.Ordinal);
        if (group != null) foreach (var fan in group.Fans) byId[fan.Id] = fan;

        var fans = new List<FanResult>(_seen.Count);
        var readings = new List<SensorReadingResult>(_seen.Count);
        // Iterates the sorted roster, not the live answer, so output order is stable by ordinal id
        // and fans missing from this read still appear.
        foreach (var (id, label) in _seen)
        {
            var readingId = ReadingId(id);
            // A fan present in the answer but with no rpm is written the same way as a missing
            // one.
            if (byId.TryGetValue(id, out var live) && live.Rpm is { } rpm)
            {
                fans.Add(live);
                readings.Add(new SensorReadingResult(
                    readingId, "fan", "rpm", "ok", rpm, null, Source, Source, live.Label));
            }
            else
            {
                // A tach the driver stopped reporting is gone, not zero: a 0 here would read as a
                // fan that stopped.
                fans.Add(new FanResult(id, label, null, null));
                readings.Add(new SensorReadingResult(
                    readingId, "fan", "rpm", "unavailable", null,
                    ReasonFirmwareReadFailed, Source, Source, label));
            }
        }
        // The group always holds one fan per roster entry, in the same order as the readings.
        return new Pass(new FanGroupResult(Source, fans.ToArray()), readings.ToArray());
    }

    /// <summary>The newest pass, read from the device when none has happened yet in this process.</summary>
    public Pass Latest() => Volatile.Read(ref _last) ?? Read();

    /// <summary>Adds the firmware's group to the detected boards, leaving the other groups untouched.</summary>
    public FanSnapshotResult Compose(FanSnapshotResult lhm) => Compose(lhm, Latest().Group);

    /// <summary>The snapshot with the firmware's group appended, unchanged when there is none.</summary>
    internal static FanSnapshotResult Compose(FanSnapshotResult lhm, FanGroupResult? asus)
    {
        // A null group, as in the device-free pass, returns the input snapshot itself.
        if (asus is null) return lhm;
        // Builds a new array instead of changing lhm.Groups; the firmware group always goes last,
        // and its fan count, unavailable fans included, is added to the total.
        var groups = new FanGroupResult[lhm.Groups.Length + 1];
        lhm.Groups.CopyTo(groups, 0);
        groups[^1] = asus;
        return lhm with { Groups = groups, TotalFans = lhm.TotalFans + asus.Fans.Length };
    }

    /// <summary>The bundle with the family's readings appended, unchanged when there are none.</summary>
    internal static BundleResult WithReadings(BundleResult bundle, Pass pass)
    {
        // An empty pass returns the same bundle instance; a null Readings on the bundle is treated
        // as empty.
        if (pass.Readings.Length == 0) return bundle;
        var existing = bundle.Readings ?? [];
        var readings = new SensorReadingResult[existing.Length + pass.Readings.Length];
        existing.CopyTo(readings, 0);
        pass.Readings.CopyTo(readings, existing.Length);
        return bundle with { Readings = readings };
    }

    /// <summary>One pass of the family poll: the group it answered, and the reading written for each fan.</summary>
    internal sealed record Pass(FanGroupResult? Group, SensorReadingResult[] Readings);
}
