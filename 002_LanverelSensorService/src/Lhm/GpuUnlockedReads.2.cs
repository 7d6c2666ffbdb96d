using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Lhm;

/// <summary>
/// The GPU reads this service makes itself, bundled so that each one is
/// isolated from the others' failures: the Windows GPU performance counters
/// and the per-adapter ADL samples.
/// </summary>
internal sealed class GpuUnlockedReads
{
    private static readonly ILogger s_log = ServiceLog.For(typeof(GpuUnlockedReads));
    /// <summary>
    /// An override replaces the reader for the current async flow and the flows started from it.
    /// While it is null, the real reader is used.
    /// </summary>
    internal static readonly System.Threading.AsyncLocal<Func<GpuPerfCounterResult>> PerfOverride = new();
    internal static readonly System.Threading.AsyncLocal<Func<IReadOnlyList<AdlAdapterSample>>> AdlOverride = new();

    public GpuPerfCounterResult Perf { get; init; }

    /// <summary>
    /// Reads every channel, each one try/catch-isolated.
    /// </summary>
    public static GpuUnlockedReads Read(ReadTimer timer = null)
    {
        // Perf is read before ADL, and each Mark follows its own read so the timer can split the
        // time per channel.
        var perf = ReadPerf(); timer?.Mark("perf-gpu");
        var adl = ReadAdl(); timer?.Mark("adl");
        return new GpuUnlockedReads
        {
            Perf = perf,
            Adl = adl,
        };
    }

    /// <summary>
    /// Any exception becomes null, so the ADL read still runs.
    /// </summary>
    private static GpuPerfCounterResult ReadPerf()
    {
        try
        {
            return (PerfOverride.Value ?? GpuPerfCounterReader.Read)();
        }
        catch (Exception ex)
        {
            s_log.LogInformation("[sensor-bundle] perf-gpu read failed: " + ex.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Defaults to empty, so a bundle built without ADL samples, such as the one from
    /// AfterGpuReset, never exposes null.
    /// </summary>
    public IReadOnlyList<AdlAdapterSample> Adl { get; init; } = Array.Empty<AdlAdapterSample>();

    /// <summary>
    /// Requests an ADL reset and returns a bundle that keeps only this
    /// bundle's perf read; its ADL samples are empty.
    /// </summary>
    public GpuUnlockedReads AfterGpuReset()
    {
        // The returned bundle carries no ADL samples, so none taken before the reset are passed
        // on.
        AdlReader.RequestReset();
        return new()
        {
            Perf = Perf,
        };
    }

    private static IReadOnlyList<AdlAdapterSample> ReadAdl()
    {
        try
        {
            return (AdlOverride.Value ?? AdlReader.ReadPerAdapter)();
        }
        catch (Exception ex)
        {
            s_log.LogInformation("[sensor-bundle] adl read failed: " + ex.GetType().Name);
            // Returns empty rather than null, which matches the property default.
            return Array.Empty<AdlAdapterSample>();
        }
    }
}
