using LibreHardwareMonitor.Hardware;

namespace Lanverel.SensorService.Lhm;

/// <summary>State carried between read passes: the result ids the
/// previous pass reported as ok and the last core→sensor pin map.</summary>
internal sealed class PassMemory
{
    private HashSet<string> _okLastPass = new(StringComparer.Ordinal);

    /// <summary>
    /// Holds None until the first map is stored.
    /// </summary>
    private CorePinReport _lastPins = CorePinReport.None;

    public IReadOnlySet<string> OkLastPass => _okLastPass;

    /// <summary>Most recent pin map.</summary>
    public CorePinReport LastPins
    {
        get => Volatile.Read(ref _lastPins);
        internal set => Volatile.Write(ref _lastPins, value);
    }

    public void Remember(IEnumerable<SensorReadingResult> readings)
    {
        // A new set is built and swapped in, so a set already handed out through OkLastPass is
        // never changed. Status must equal "ok" exactly, and duplicate ids collapse into one.
        var okIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var result in readings)
            if (result.Status == "ok") okIds.Add(result.Id);
        _okLastPass = okIds;
    }
}
