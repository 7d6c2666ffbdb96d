/*
 * Bundles the perf-counter reading and the per-adapter ADL samples into one immutable value. Each
 * source is read through a wrapper that logs and returns null or an empty list on any exception.
 * WithAdl and AfterGpuReset build a new bundle and keep the existing perf reading instead of
 * reading it again.
 */
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Lhm;

/// <summary>
/// The GPU reads that run on their own: the perf-counter read
/// (<see cref="GpuPerfCounterReader.Read"/>) and the per-adapter ADL read
/// (<see cref="AdlReader.ReadPerAdapter"/>). A failure in either yields an empty
/// reading rather than an exception.
/// </summary>
internal sealed class GpuUnlockedReads
{
    private static readonly ILogger s_log = ServiceLog.For(typeof(GpuUnlockedReads));

    /// <summary>
    /// Test seams: when set, they replace the live reads in the current async flow.
    /// </summary>
    internal static readonly AsyncLocal<Func<GpuPerfCounterResult?>?> PerfOverride = new();
    /// <summary>
    /// AsyncLocal values flow only into the async work of the flow that set them, so concurrent
    /// tests do not see each other's overrides.
    /// </summary>
    internal static readonly AsyncLocal<Func<IReadOnlyList<AdlAdapterSample>>?> AdlOverride = new();

    public GpuPerfCounterResult? Perf { get; init; }

    public IReadOnlyList<AdlAdapterSample> Adl { get; init; } = [];

    /// <summary>
    /// Perf is read before ADL, and each mark comes after its read, so the timer attributes the
    /// time to the right source.
    /// </summary>
    public static GpuUnlockedReads Read(ReadTimer? timer = null, bool readAdl = true)
    {
        var perf = ReadPerf();
        timer?.Mark("perf-gpu");

        // With readAdl false, the ADL call is skipped entirely and the bundle carries an empty
        // list.
        IReadOnlyList<AdlAdapterSample> adl = readAdl ? ReadAdl() : [];
        timer?.Mark("adl");

        return new GpuUnlockedReads { Perf = perf, Adl = adl };
    }

    public GpuUnlockedReads WithAdl(ReadTimer? timer = null)
    {
        var adl = ReadAdl();
        timer?.Mark("adl");
        return new GpuUnlockedReads { Perf = Perf, Adl = adl };
    }

    /// <summary>
    /// The reset is requested before the bundle is built. ADL is left at its empty default so that
    /// samples from before the reset are not carried over.
    /// </summary>
    public GpuUnlockedReads AfterGpuReset()
    {
        AdlReader.RequestReset();
        return new GpuUnlockedReads { Perf = Perf };
    }

    private static GpuPerfCounterResult? ReadPerf()
    {
        try
        {
            // An override, when present, fully replaces the live read, including its deadline and
            // breaker.
            return PerfOverride.Value is { } read ? read() : GpuPerfCounterReader.Read();
        }
        catch (Exception ex)
        {
            s_log.LogInformation("[sensor-bundle] perf-gpu read failed: {Type}", ex.GetType().Name);
            return null;
        }
    }

    private static IReadOnlyList<AdlAdapterSample> ReadAdl()
    {
        // A failed vendor enumeration must not take every other sensor with it.
        try
        {
            return AdlOverride.Value is { } read ? read() : AdlReader.ReadPerAdapter();
        }
        catch (Exception ex)
        {
            s_log.LogInformation("[sensor-bundle] adl read failed: {Type}", ex.GetType().Name);
            return [];
        }
    }
}
