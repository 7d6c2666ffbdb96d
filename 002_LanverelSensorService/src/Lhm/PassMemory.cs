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

    /// <summary>The GPU rows of the last pass that read the GPU.</summary>
    private SensorReadingResult[] _gpuLastRead = [];

    /// <summary>Keeps an unheld pass's GPU rows, so a held pass can still name them.</summary>
    public void RememberGpu(IEnumerable<SensorReadingResult> readings) =>
        _gpuLastRead = readings.Where(r => r.Id.StartsWith("gpu.", StringComparison.Ordinal)).ToArray();

    /// <summary>
    /// A held pass's readings: its own rows, plus the last read GPU rows sent as unavailable with
    /// the hold's reason, so a held GPU reads as withheld rather than as gone.
    /// </summary>
    public SensorReadingResult[] WithGpuHeld(IEnumerable<SensorReadingResult> readings, string reason) =>
        readings.Concat(_gpuLastRead.Select(r => r with { Status = "unavailable", Value = null, Reason = reason }))
            .ToArray();
}
