/*
 * Turns each present's simulation-start and input-ping timestamps into a PC start time by keeping,
 * per process and swap chain, a smoothed input-to-sim distance. Observe finds or creates the chain
 * and caches one result per present stamp, so a repeated present returns the same value. It hands
 * everything else to Advance, which lengthens a run on undisplayed presents and folds a sample
 * into the average on displayed ones. All chains share one dictionary capped at MaxChains, and a
 * shared counter orders them for eviction.
 */
namespace Lanverel.SensorService.Fps.Capture;

/// <summary>
/// PC latency per presented frame, in QPC ticks.
/// <para>
/// Each displayed present yields its simulation-start timestamp less a smoothed
/// estimate of the distance from the input to that simulation start. The
/// estimate is sampled from the input ping where one arrives. Otherwise it is
/// sampled from the run of sim timestamps carried by presents that displayed
/// nothing, summed up to the next displayed present.
/// </para>
/// <para>Per chain (pid + swap chain address), carried across presents.</para>
/// </summary>
internal sealed class PcLatencyTracker
{
    /// <summary>Most chains held at once; the least recently seen is evicted beyond it.</summary>
    public const int MaxChains = 256;

    /// <summary>Smoothing factor of the input-distance average.</summary>
    public const double Alpha = 0.1;

    /// <summary>
    /// Each value keeps its own average and run, so chains never mix samples.
    /// </summary>
    private readonly Dictionary<(int, ulong), Chain> _chains = [];
    /// <summary>
    /// Monotonic counter stamped into LastSeen, giving EvictOldest an order without reading a
    /// clock.
    /// </summary>
    private long _seen;
    public int ChainCount => _chains.Count;

    /// <summary>
    /// Records one present. Returns the image's PC start time in QPC ticks, or 0
    /// until the simulation start and a display are both known.
    /// </summary>
    public long Observe(int pid, ulong swapChain, long presentQpc, long displayQpc, long simStartQpc, long inputPingQpc)
    {
        if (!_chains.TryGetValue((pid, swapChain), out var c))
        {
            // A chain is created only once a present carries a sim start; earlier presents on an
            // unseen chain return 0 and leave no state.
            if (simStartQpc == 0) return 0;
            // Evicting before inserting keeps the count at most MaxChains.
            if (_chains.Count >= MaxChains) EvictOldest();
            c = new Chain();
            _chains[(pid, swapChain)] = c;
        }
        c.LastSeen = ++_seen;
        // A present seen again keeps the result of its first observation.
        if (!c.HasPending || c.PendingQpc != presentQpc)
        {
            c.HasPending = true;
            c.PendingQpc = presentQpc;
            // Computed for undisplayed presents too, so Advance sees every present in order; the
            // return below withholds the value unless this present displayed.
            c.PendingStart = Advance(c, displayQpc > 0, simStartQpc, inputPingQpc);
        }
        return displayQpc > 0 ? c.PendingStart : 0;
    }

    /// <summary>
    /// Advances the chain by one present. Presents that display nothing only
    /// extend the run of sim distances; a displayed present samples the
    /// average, from its ping or from the run, and returns its sim start (or
    /// the last known one) less the average. 0 while either is unknown.
    /// </summary>
    private static long Advance(Chain c, bool displayed, long sim, long ping)
    {
        if (!displayed)
        {
            if (sim != 0)
            {
                // Without a ping, and with no run under way, Accumulated stays 0; a run whose gaps
                // sum to 0 also counts as not under way.
                if (ping != 0)
                {
                    // A ping starts the run from the input.
                    c.Accumulated = Gap(ping, sim);
                }
                else if (c.Accumulated != 0)
                {
                    // Extend a run already under way.
                    c.Accumulated += Gap(c.LastNotDisplayedSim, sim);
                }
                // Moved even when no run is under way, so the next gap is measured from the latest
                // undisplayed sim.
                c.LastNotDisplayedSim = sim;
            }
            return 0;
        }
        // Example: a ping at 1000 and undisplayed sims at 1500 and 1800 give Accumulated 500, then
        // 800; a displayed sim at 2000 samples 800 + 200 = 1000, the same as the ping-to-sim
        // distance.
        if (sim != 0)
        {
            if (ping != 0)
            {
                c.Ema = Ema(c.Ema, Gap(ping, sim));
                // A ping sample replaces any run in progress; clearing the run keeps it from
                // becoming a later sample.
                c.Accumulated = 0;
                c.LastNotDisplayedSim = 0;
            }
            else if (c.Accumulated != 0)
            {
                // The run completed by this displayed present is the sample.
                c.Ema = Ema(c.Ema, c.Accumulated + Gap(c.LastNotDisplayedSim, sim));
                c.Accumulated = 0;
                c.LastNotDisplayedSim = 0;
            }
            // Set only on displayed presents, so a displayed present without a sim reuses the
            // previous displayed sim.
            c.LastSim = sim;
        }
        long source = sim != 0 ? sim : c.LastSim;
        // An Ema of exactly 0 stands for no sample yet, so a chain whose samples were all 0 keeps
        // returning 0.
        if (c.Ema == 0 || source == 0) return 0;
        // Example: Ema 1000.4 and sim 50000 give 50000 - 1000 = 49000 ticks.
        return source - (long)Math.Round(c.Ema);
    }

    /// <summary>Forward distance in ticks; 0 when the timestamps run backwards.</summary>
    private static double Gap(long from, long to) => to > from ? to - from : 0;

    /// <summary>
    /// The first sample seeds the average, and each later one moves it 10% toward the sample: prev
    /// 1000 and sample 2000 give 1100.
    /// </summary>
    private static double Ema(double prev, double sample) => prev == 0 ? sample : prev + Alpha * (sample - prev);

    /// <summary>
    /// Linear scan for the smallest LastSeen; it runs only on insertion into a full map, so its
    /// cost is bounded by MaxChains.
    /// </summary>
    private void EvictOldest()
    {
        (int, ulong) oldest = default;
        long oldestSeen = long.MaxValue;
        foreach (var (key, c) in _chains)
        {
            if (c.LastSeen < oldestSeen)
            {
                oldestSeen = c.LastSeen;
                oldest = key;
            }
        }
        _chains.Remove(oldest);
    }

    /// <summary>
    /// Per-chain state owned by the tracker; every field starts at 0, which the code reads as
    /// unknown.
    /// </summary>
    private sealed class Chain
    {
        public long LastSeen;
        public bool HasPending;
        /// <summary>
        /// PendingQpc and PendingStart hold the last present's stamp and result for the repeat
        /// check in Observe.
        /// </summary>
        public long PendingQpc;
        public long PendingStart;
        public double Ema;          // smoothed distance from the input to the sim, QPC ticks
        public double Accumulated;   // sim distances of undisplayed presents, awaiting the next display
        public long LastNotDisplayedSim;
        public long LastSim;        // the last sim seen, for presents whose own sim is missing
    }
}
