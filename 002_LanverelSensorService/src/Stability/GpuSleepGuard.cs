/*
 * Decides, for each display device on each pass, whether its power-state read is held back and
 * under which reason. Plan first folds the latest per-LUID load samples into a last-busy clock.
 * Then, only when a battery is present and discharging, the mode is letSleep and no lease is
 * active, it asks ReasonFor about each device; otherwise every device is read. Read devices stamp
 * a last-read clock, which later passes use to hold an idle card as resting until the idle
 * interval runs out. Both clocks, the held set and the latched asleep flag share one lock and last
 * for the guard's lifetime.
 */
namespace Lanverel.SensorService.Stability;

/// <summary>
/// The opt-out seam: every read of a display driver's power-state key runs behind
/// <see cref="GpuLeases"/>, keyed by the driver's registry instance Id with the
/// requester named in the lease file, and the graphics-card mode switches the guard
/// between holding and reading through a held sleep. The core is a pure computation over
/// the enumerated adapters, the battery source, and the injected per-LUID busyness map, so
/// every hold/read decision is testable with all three injected and with no Win32 calls.
/// </summary>
internal sealed class GpuSleepGuard
{
    /// <summary>The trace vocabulary: WDDM's own D3Cold at the sampled power-state read.</summary>
    public const string AsleepReason = "gpu_asleep";

    /// <summary>The prior-record branch: a past busy record was trusted longer than the responsiveness window, so a card with that for a record was read once every <see cref="IdleReadInterval" /> while no consumer was on it - the rich store and its inspector are the destination the one field's 30 s cadence feeds.</summary>
    public const string RestingReason = "gpu_resting";

    /// <summary>The busyness cut that bars a read: anything at or above 1% of an interval since the last sample counts a card busy, held or not, and renews the in-use window.</summary>
    public const float InUseLoadPct = 1f;

    public const bool WddmCountersWakeFree = false;

    private readonly GpuSleepSettings _settings;
    private readonly GpuLeases _leases;
    private readonly Func<long> _clockMs;
    /// <summary>
    /// Latches true the first time any pass sees a device in D3 and never resets; it feeds the
    /// status's Applies flag.
    /// </summary>
    private bool _seenAsleep;

    private readonly object _lock = new();
    /// <summary>
    /// Last moment each LUID sampled at or above InUseLoadPct; entries are only ever overwritten,
    /// never removed.
    /// </summary>
    private readonly Dictionary<string, long> _lastBusyMs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last pass that let each instance be read; held passes leave it alone, which is what makes a
    /// resting hold expire.
    /// </summary>
    private readonly Dictionary<string, long> _lastReadMs = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _held = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="clockMs">Monotonic milliseconds; injected so a test drives the windows.</param>
    public GpuSleepGuard(GpuSleepSettings settings, GpuLeases leases, Func<long>? clockMs = null)
    {
        _settings = settings;
        _leases = leases;
        // TickCount64 counts milliseconds since boot and does not wrap, so the window checks below
        // are plain subtraction.
        _clockMs = clockMs ?? (() => Environment.TickCount64);
    }

    public GpuSleepSettings Settings => _settings;

    public GpuLeases Leases => _leases;

    /// <summary>
    /// The instances the last pass held a reason over.
    /// </summary>
    public IReadOnlyCollection<string> HeldLastPass
    {
        get
        {
            lock (_lock)
            {
                // A copy is returned so a caller enumerating it is unaffected when the next Plan
                // clears and refills the set.
                return _held.ToArray();
            }
        }
    }

    /// <summary>
    /// Decides the pass: per device whether this pass holds a reason over it and
    /// why. Auto-detect is re-evaluated from the lived signals at every call: only on
    /// battery, in the let-sleep mode, and with no consumer holding a lease is any card
    /// held. A card counts busy when its LUID's load reached <see cref="InUseLoadPct" />
    /// within <see cref="InUseWindow" />, and an idle card is still read once per
    /// <see cref="IdleReadInterval" />.
    /// </summary>
    public GpuSleepPlan Plan(
        IReadOnlyList<DisplayDevicePower> devices,
        BatteryPower battery,
        IReadOnlyDictionary<string, float>? busyByLuid)
    {
        // Mode and lease activity are sampled once, before the guard's lock, so every device in
        // this pass is judged against the same two values.
        string mode = _settings.Mode;
        bool anyLease = _leases.AnyActive;

        lock (_lock)
        {
            long now = _clockMs();
            // A load of 0.8 leaves the previous busy time standing; 1.0 or more stamps it to now.
            if (busyByLuid != null)
            {
                foreach ((string luid, float loadPct) in busyByLuid)
                {
                    if (loadPct >= InUseLoadPct)
                    {
                        _lastBusyMs[luid] = now;
                    }
                }
            }

            if (devices.Any(d => d.InD3))
            {
                _seenAsleep = true;
            }

            // When this is false every device is read and stamped as read. So on the first enabled
            // pass after unplugging, a card read moments earlier is already inside its idle
            // interval and is held as resting unless it was busy.
            bool enabled = battery.HasBattery && battery.OnBattery
                && mode == GpuSleepSettings.LetSleep && !anyLease;
            Dictionary<string, string?> byInstance = new(StringComparer.OrdinalIgnoreCase);
            // The held set describes only the latest pass, so it is emptied before being refilled.
            _held.Clear();
            foreach (DisplayDevicePower device in devices)
            {
                string? reason = enabled ? ReasonFor(device, now) : null;
                byInstance[device.InstanceId] = reason;
                if (reason == null)
                {
                    _lastReadMs[device.InstanceId] = now;
                }
                else
                {
                    _held.Add(device.InstanceId);
                }
            }

            // Applies needs both a battery and the latched D3 sighting, so it stays true after the
            // machine returns to mains power.
            GpuSleepStatus status = new(
                Applies: battery.HasBattery && _seenAsleep,
                OnBattery: battery.OnBattery,
                Mode: mode,
                Leased: anyLease,
                Asleep: [],
                Announced: _settings.Announced);
            return new GpuSleepPlan(byInstance, devices, status);
        }
    }

    private string? ReasonFor(DisplayDevicePower d, long now)
    {
        // A card the bus sees in D3 is held with WDDM's own reason, whatever its
        // busyness record says; a card with no power-state reading, not in D0, or
        // without a LUID is read as it stands.
        if (d.PowerState == null)
        {
            return null;
        }

        if (d.InD3)
        {
            return AsleepReason;
        }

        if (!d.InD0)
        {
            return null;
        }

        if (d.Luid == null)
        {
            return null;
        }

        // Busy window example: last busy at 10000 ms and now 14000 gives 4000 <= 5000, so the card
        // is read; at 16000 the gap is 6000 and the idle check below decides.
        if (_lastBusyMs.TryGetValue(d.Luid, out long lastBusy)
            && now - lastBusy <= (long)InUseWindow.TotalMilliseconds)
        {
            return null;
        }

        // A card this guard has never read is read at once. Otherwise, with a last read at 16000
        // ms, it is held as resting through 45999 and read again at 46000, when the gap reaches
        // 30000.
        if (!_lastReadMs.TryGetValue(d.InstanceId, out long lastRead)
            || now - lastRead >= (long)IdleReadInterval.TotalMilliseconds)
        {
            return null;
        }

        // The prior-record branch of the responsiveness window: the card has only a past
        // busy record to stand on, so it is read at most once per read window to adopt new
        // load that arrived since.
        return RestingReason;
    }

    /// <summary>
    /// How recent a busy sample must be for the card to be read as busy without an active
    /// lease; past it, a card with no load drops into the once-per-<see cref="IdleReadInterval" />
    /// read.
    /// </summary>
    public static readonly TimeSpan InUseWindow = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The 30 s rich-field cadence: one fresh read per window is the proof
    /// that a card the rich store is keeping warm is still awake, printed as
    /// <see cref="RestingReason" />.
    /// </summary>
    public static readonly TimeSpan IdleReadInterval = TimeSpan.FromSeconds(30);
}
