/*
 * Decides which paid features may run by verifying two machine-bound licence files (Control and
 * Clutch) through a native library and publishing the outcome as an immutable snapshot. Every
 * trigger funnels into one evaluation routine: start-up, an hourly timer, debounced file and
 * network events, after-start rechecks, a secured-folder notice and relayed server verdicts. That
 * routine reads both files, checks each machine binding, applies Control's offline allowance,
 * swaps the snapshot under a lock and raises an event when the snapshot changes. Relayed verdicts
 * are verified again here and then either recorded as check-ins or used to delete a withdrawn
 * licence file.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using Lanverel.SensorService.Security;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Licensing;

/// <summary>
/// The service's verdict on what may run, read from the licence files on this machine.
/// </summary>
internal sealed class LicenseGate : IDisposable
{
    /// <summary>
    /// Used as both the first due time and the period of the timer created in StartEvaluating, so
    /// the first periodic evaluation comes one hour after start.
    /// </summary>
    internal static readonly TimeSpan RevalidateInterval = TimeSpan.FromHours(1);
    /// <summary>
    /// Each file event replaces the pending timer, so a burst of writes ends in a single evaluation
    /// one second after the last event.
    /// </summary>
    private static readonly TimeSpan Debounce = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Both licence names share the .aklc extension that WatchFiles filters on, so one watcher
    /// covers the Control and Clutch files.
    /// </summary>
    private const string LicenseFileName = "license.aklc";
    private const string ClutchLicenseFileName = "clutch.aklc";

    /// <summary>Version of the native licence ABI this build expects.</summary>
    internal const uint ExpectedAbiVersion = 4;

    /// <summary>Byte-for-byte size of the native licence struct this shell expects.</summary>
    internal const int ExpectedStructSize = 104;

    /// <summary>Byte-for-byte size of the native verdict struct this shell expects.</summary>
    internal const int ExpectedVerdictStructSize = 88;

    /// <summary>A verdict older than this, or this far in the future, is not applied.</summary>
    internal const long VerdictMaxAgeSeconds = 259200;

    /// <summary>Clock skew allowed between a verdict's server time and its licence file's write time.</summary>
    internal const long VerdictSkewSeconds = 600;

    /// <summary>
    /// How long a Control licence stays in force without a check-in.
    /// </summary>
    internal const long OfflineAllowanceSeconds = 31708800;

    /// <summary>The Reason a Snapshot carries while the allowance is spent.</summary>
    internal const string OfflineAllowanceEnded = "offline_allowance_ended";
    /// <summary>
    /// The .akvd extension is outside the watcher's *.aklc filter, so recording a check-in never
    /// raises a file event of its own.
    /// </summary>
    private const string CheckInFileName = "license.akvd";
    private const string ServiceFolderName = "SensorService";

    /// <summary>
    /// Guards _current, the timers, the watcher and the flags. _evaluateLock serialises whole
    /// evaluations and is always taken before _lock, never inside it.
    /// </summary>
    private readonly object _lock = new();
    private readonly object _evaluateLock = new();
    private readonly ILogger _logger;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Called once per evaluation. The delegate it returns maps a bound fingerprint to the one this
    /// machine presents for it, or null when none is available.
    /// </summary>
    private readonly Func<PresentedFingerprint> _machine;
    private readonly Func<PresentedFingerprint, LicenseSnapshot> _readLicences;
    /// <summary>
    /// The check-in record that restarts Control's offline allowance. ApplyVerdict writes to it,
    /// LastCheckIn reads it and ReadLicenceFiles clears it.
    /// </summary>
    private readonly KeptCheckIn _kept;
    private FileSystemWatcher? _watcher;
    /// <summary>
    /// Set only by Start. FolderSecured re-creates the watcher only while this is true, so a gate
    /// started through StartEvaluating alone never gains one.
    /// </summary>
    private bool _watchingFiles;
    /// <summary>
    /// Disposed and replaced on every file event. Only the most recent timer can fire.
    /// </summary>
    private ITimer? _debounceTimer;
    private ITimer? _revalidateTimer;
    internal static readonly TimeSpan NetworkDebounce = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Created once on first use and re-armed with Change. It is never replaced, unlike the file
    /// debounce timer.
    /// </summary>
    private ITimer? _networkTimer;
    /// <summary>
    /// Offsets are measured from _startedAt, not from the previous step. The chain ends ten minutes
    /// after start, and the last entry also feeds the log messages.
    /// </summary>
    internal static readonly TimeSpan[] AfterStartRechecks =
    {
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(10),
    };
    /// <summary>
    /// At most one after-start recheck is armed at a time. Each step arms the next.
    /// </summary>
    private ITimer? _recheckTimer;
    /// <summary>
    /// Lets Dispose remove the static NetworkChange handlers only when they were added.
    /// </summary>
    private bool _watchingNetwork;
    private bool _disposed;
    /// <summary>
    /// A TimeProvider timestamp rather than a wall-clock time, so ArmRecheck and the
    /// settled-binding log measure elapsed time on the injected clock.
    /// </summary>
    private long _startedAt;

    /// <summary>
    /// Fires synchronously on an evaluation thread when the verdict changes.
    /// Subscribers must not block.
    /// </summary>
    public event Action<LicenseSnapshot>? Changed;

    /// <summary>Latest verdict; never null. Thread-safe.</summary>
    public LicenseSnapshot Current
    {
        // The snapshot is immutable, so handing out the reference under the lock is enough for
        // readers on other threads.
        get { lock (_lock) return _current; }
    }

    /// <summary>
    /// Stays in place until the first evaluation runs. That happens at the start of
    /// StartEvaluating.
    /// </summary>
    private LicenseSnapshot _current = LicenseSnapshot.Unlicensed("not_yet_evaluated");

    /// <summary>
    /// A machine-wide folder under CommonApplicationData, shared by both licence files and the
    /// legacy check-in location.
    /// </summary>
    public static string MachineDataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Lanverel");

    public static string LicensePath => Path.Combine(MachineDataDir, LicenseFileName);
    public static string ClutchLicensePath => Path.Combine(MachineDataDir, ClutchLicenseFileName);

    /// <summary>
    /// Where the kept check-in now lives: in the service's own folder under the data
    /// directory. The earlier location (<see cref="LegacyCheckInPath"/>) is passed on
    /// to the kept check-in as well.
    /// </summary>
    public static string CheckInPath => Path.Combine(MachineDataDir, ServiceFolderName, CheckInFileName);

    /// <summary>Where the check-in was kept before, beside the licences.</summary>
    internal static string LegacyCheckInPath => Path.Combine(MachineDataDir, CheckInFileName);

    /// <summary>True when a Reason means this machine's file carries no licence at all.</summary>
    internal static bool LicenceGone(string? reason) =>
        reason == "no_license_file" || reason == "not_control" || reason == "expired";

    /// <summary>True when a Reason was decided by the machine binding and could change.</summary>
    internal static bool BindingMaySettle(string? reason) =>
        reason == "machine_mismatch" || reason == "fingerprint_unavailable";

    /// <summary>
    /// Whether either ladder is still standing on the machine binding, which is the one thing
    /// that may change without the service restarting.
    /// </summary>
    internal static bool AwaitsMachine(LicenseSnapshot snapshot) =>
        BindingMaySettle(snapshot.Reason) || BindingMaySettle(snapshot.Clutch.Reason);

    /// <summary>
    /// Whether a network change is worth one immediate evaluation. A ladder the service has
    /// already accepted gains nothing from one: the hourly re-verify, a licence-file change
    /// and a relayed verdict each say everything a network change could.
    /// </summary>
    internal static bool NetworkMayRestore(LicenseSnapshot snapshot) =>
        AwaitsMachine(snapshot) && !snapshot.ControlLicensed && !snapshot.ClutchLicensed;

    /// <summary>
    /// Production path: the system clock, the native fingerprint lookup and the real file reader.
    /// </summary>
    public LicenseGate(ILogger logger)
        : this(logger, TimeProvider.System, null, null)
    {
    }

    /// <summary>Inject the clock and the two inputs for deterministic tests.</summary>
    internal LicenseGate(
        ILogger logger,
        TimeProvider clock,
        Func<PresentedFingerprint>? machine,
        Func<PresentedFingerprint, LicenseSnapshot>? readLicences)
    {
        _logger = logger;
        _clock = clock;
        // Each call to _machine builds a fresh delegate. Every lookup goes through FingerprintFor,
        // which yields null whenever the native library fails its preflight.
        _machine = machine ?? (() => new PresentedFingerprint(bound => FingerprintFor(bound, logger)));
        _readLicences = readLicences ?? ReadLicenceFiles;
        // The kept check-in is given both its current path and the legacy path.
        _kept = new KeptCheckIn(CheckInPath, LegacyCheckInPath, logger, null);
    }

    /// <summary>
    /// The same instance that ApplyVerdict records into and LastCheckIn reads from.
    /// </summary>
    internal KeptCheckIn KeptCheckIn => _kept;

    public void Start()
    {
        // Evaluation comes first, so Current holds a real verdict before any watcher or network
        // event can trigger another one.
        StartEvaluating();
        lock (_lock)
        {
            // Set before WatchFiles runs, so a FolderSecured call that races with start-up still
            // re-creates the watcher.
            _watchingFiles = true;
        }
        WatchFiles();
        WatchNetwork();
    }

    internal void StartEvaluating()
    {
        // A layout fault does not stop start-up. LibraryPreflight reports it again on every read,
        // so each ladder simply evaluates as unlicensed.
        var fault = NativeLicense.LayoutFault;
        if (fault is not null)
        {
            _logger.LogError(
                "licence library layout check failed at start-up: {Fault}; every key reads as unlicensed until the matching build is installed",
                fault);
        }
        // Recorded before the first evaluation, so the recheck schedule and the settled-binding
        // log both count from this moment.
        _startedAt = _clock.GetTimestamp();
        Reevaluate("startup");
        var snapshot = Current;
        // Rechecks are armed only when a machine-binding reason (machine_mismatch or
        // fingerprint_unavailable) decided either ladder. Other refusals wait for the hourly timer
        // or a file change.
        if (AwaitsMachine(snapshot))
        {
            _logger.LogWarning(
                "licence refused at start-up on the machine binding (control: {Reason}, clutch: {ClutchReason}); checked again as the network comes up and for {Minutes} minutes after start",
                snapshot.Reason ?? "-", snapshot.Clutch.Reason ?? "-",
                AfterStartRechecks[^1].TotalMinutes);
            lock (_lock)
            {
                // Taken under _lock because _recheckTimer is guarded state that Recheck and
                // Dispose also touch.
                ArmRecheck(0);
            }
        }
        // Runs whatever the current verdict is. Dispose stops it last.
        _revalidateTimer = _clock.CreateTimer(
            _ => Reevaluate("periodic"), null, RevalidateInterval, RevalidateInterval);
    }

    /// <summary>Arm the after-start recheck for the step at <paramref name="step"/>, relative to start.</summary>
    private void ArmRecheck(int step)
    {
        // Subtracting the time already elapsed keeps the schedule anchored to start. Example: step
        // 3 is due at 2 minutes; if it is armed 70 seconds after start, it fires in 50 seconds.
        var due = AfterStartRechecks[step] - _clock.GetElapsedTime(_startedAt);
        if (due < TimeSpan.Zero)
        {
            // When an evaluation ran past the next offset, the step fires at once rather than
            // being skipped.
            due = TimeSpan.Zero;
        }
        // One-shot timer: an infinite period means the next step is only ever armed by Recheck
        // itself.
        _recheckTimer = _clock.CreateTimer(_ => Recheck(step), null, due, Timeout.InfiniteTimeSpan);
    }

    private void Recheck(int step)
    {
        // Evaluates only while a binding refusal remains. Another trigger may already have settled
        // it.
        if (AwaitsMachine(Current))
        {
            Reevaluate("after_start");
        }
        LicenseSnapshot stillRefused;
        lock (_lock)
        {
            // The timer that just fired is disposed before a new one can be armed in its place.
            _recheckTimer?.Dispose();
            _recheckTimer = null;
            // The chain stops for good once the gate is disposed or no binding refusal remains.
            if (_disposed || !AwaitsMachine(_current))
            {
                return;
            }
            if (step + 1 < AfterStartRechecks.Length)
            {
                ArmRecheck(step + 1);
                return;
            }
            // Captured under the lock so the final log line describes the state that ended the
            // chain.
            stillRefused = _current;
        }
        _logger.LogInformation(
            "licence still refused on the machine binding {Minutes} minutes after start (control: {Reason}, clutch: {ClutchReason}); the hourly re-verify and network changes still check",
            AfterStartRechecks[^1].TotalMinutes,
            stillRefused.Reason ?? "-", stillRefused.Clutch.Reason ?? "-");
    }

    private void WatchNetwork()
    {
        lock (_lock)
        {
            // Set before subscribing, so Dispose attempts the unsubscribe even if one of the
            // subscriptions throws.
            _watchingNetwork = true;
        }
        try
        {
            // These are static events: they keep a reference to this gate until Dispose removes
            // the handlers.
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "network change notifications unavailable; the licence is re-checked on a schedule only");
        }
    }

    /// <summary>
    /// Address and availability changes are handled identically.
    /// </summary>
    private void OnNetworkAddressChanged(object? sender, EventArgs e) => NetworkChanged();

    private void OnNetworkAvailabilityChanged(object? sender,
        System.Net.NetworkInformation.NetworkAvailabilityEventArgs e) => NetworkChanged();

    /// <summary>
    /// A network change. One evaluation, a few seconds after the last, and only while a
    /// machine binding is still refused: the periodic re-verify, a licence-file change and a
    /// relayed verdict already say everything this could.
    /// </summary>
    internal void NetworkChanged()
    {
        lock (_lock)
        {
            // Ignores changes unless a binding refusal is present and neither ladder is licensed.
            // An accepted ladder never triggers a network evaluation.
            if (_disposed || !NetworkMayRestore(_current))
            {
                return;
            }
            // The condition is passed again as onlyIf, so it is re-tested when the timer fires,
            // under _evaluateLock, against whatever is current by then.
            _networkTimer ??= _clock.CreateTimer(
                _ => Reevaluate("network_change", NetworkMayRestore), null,
                Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            // Every change pushes the due time two seconds past itself. Example: changes at 0, 1.5
            // and 3 seconds lead to one evaluation at 5 seconds.
            _networkTimer.Change(NetworkDebounce, Timeout.InfiniteTimeSpan);
        }
    }

    private void WatchFiles()
    {
        try
        {
            // Makes sure the folder exists, because FileSystemWatcher cannot be created on a
            // missing directory on a fresh machine.
            Directory.CreateDirectory(MachineDataDir);
            var watcher = new FileSystemWatcher(MachineDataDir, "*.aklc")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            };
            watcher.Created += OnFileEvent;
            watcher.Changed += OnFileEvent;
            watcher.Deleted += OnFileEvent;
            watcher.Renamed += OnFileEvent;
            lock (_lock)
            {
                // Dispose may have run while the watcher was being built. The new watcher is then
                // dropped rather than stored.
                if (_disposed)
                {
                    watcher.Dispose();
                    return;
                }
                _watcher = watcher;
            }
            // Enabled last, so no event can reach OnFileEvent while _watcher is still unassigned.
            watcher.EnableRaisingEvents = true;
        }
        catch (Exception ex)
        {
            // With no watcher, a changed licence is noticed only by the hourly re-verify or
            // another trigger.
            _logger.LogWarning(ex, "licence file watcher unavailable; relying on periodic re-verify");
        }
    }

    /// <summary>
    /// Called after <c>DataDirectorySecurity</c> has re-asserted the folder's access. The
    /// watcher is torn down and re-created, so events from that step are not observed,
    /// and the licences are re-read once, so a licence file that arrived meanwhile is
    /// applied at once.
    /// </summary>
    internal void FolderSecured()
    {
        bool rewatch;
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }
            // Re-watches only when Start had enabled file watching.
            rewatch = _watchingFiles;
            // Disposed under the lock, so OnFileEvent and Dispose never see a half-replaced
            // watcher.
            _watcher?.Dispose();
            _watcher = null;
        }

        if (rewatch)
        {
            WatchFiles();
        }
        // Runs even when no watcher was re-created, so a licence written while the folder was
        // being secured still takes effect at once.
        Reevaluate("folder_secured");
    }

    private void OnFileEvent(object sender, FileSystemEventArgs e)
    {
        // The event's file name is not inspected, so a change to either licence file re-reads
        // both.
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }
            // Trailing debounce. Example: events at 0, 0.4 and 0.9 seconds lead to one evaluation
            // at about 1.9 seconds.
            _debounceTimer?.Dispose();
            _debounceTimer = _clock.CreateTimer(_ => Reevaluate("file_change"), null, Debounce, Timeout.InfiniteTimeSpan);
        }
    }

    private void Reevaluate(string trigger, Func<LicenseSnapshot, bool>? onlyIf = null)
    {
        lock (_evaluateLock)
        {
            // The condition is tested inside _evaluateLock, so an evaluation queued behind one
            // that already settled the binding is skipped.
            if (onlyIf is not null && !onlyIf(Current))
            {
                return;
            }
            // File reads and native calls run outside _lock, so readers of Current are not blocked
            // by slow verification.
            var next = _readLicences(_machine());
            LicenseSnapshot? previous = null;
            lock (_lock)
            {
                // An evaluation that yields an equal snapshot changes nothing: there is no log
                // line and Changed is not raised.
                if (_current != next)
                {
                    previous = _current;
                    _current = next;
                }
            }
            if (previous is null)
            {
                return;
            }
            _logger.LogInformation(
                "licence state changed ({Trigger}): control={Control} inGrace={InGrace} seats={Seats} reason={Reason} clutch={Clutch} clutchSeats={ClutchSeats} clutchReason={ClutchReason}",
                trigger, next.ControlLicensed, next.InGrace, next.SeatCount, next.Reason ?? "-",
                next.ClutchLicensed, next.Clutch.SeatCount, next.Clutch.Reason ?? "-");
            // Logged only on the transition out of a binding refusal, with the seconds since start
            // and the trigger that caused it.
            if (AwaitsMachine(previous) && !AwaitsMachine(next))
            {
                _logger.LogInformation(
                    "licence no longer refused on the machine binding, {Seconds:F0} s after the service started ({Trigger}): control={Control} clutch={Clutch}",
                    _clock.GetElapsedTime(_startedAt).TotalSeconds, trigger,
                    next.ControlLicensed, next.ClutchLicensed);
            }
            // Raised outside _lock but inside _evaluateLock, so subscribers see changes in order.
            // A subscriber that blocks delays every later evaluation.
            Changed?.Invoke(next);
        }
    }

    private LicenseSnapshot ReadLicenceFiles(PresentedFingerprint machine)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // The Control file is verified first. Its reason and licence id form the top level of the
        // snapshot.
        var verdict = VerifyFile(LicensePath, now);
        var presented = PresentedFor(verdict, machine);
        var snapshot = ToMonitor(verdict, presented);

        // A licence Control rests on ends once the offline allowance has passed since the
        // last check-in, or, when none is kept, since the licence file was written.
        if (snapshot.ControlLicensed)
        {
            var licenceId = snapshot.LicenseId;
            if (licenceId is not null)
            {
                // The anchor is the last kept check-in for this licence and binding. When none is
                // kept, it is the licence file's last write time.
                var ended = OfflineRefusal(
                    now, LastCheckIn(licenceId, presented),
                    EnvelopeWrittenUnix(LicensePath));
                if (ended is not null)
                {
                    // The licence id and Binding are kept on the refused snapshot so that
                    // TargetPath can still match a check-in for it.
                    snapshot = new LicenseSnapshot(
                        false, false, licenceId, ended)
                    { Binding = snapshot.Binding };
                }
            }
        }

        // The Clutch file is verified on its own and is not subject to the offline allowance.
        var clutchVerdict = VerifyFile(ClutchLicensePath, now);
        var fullSnapshot = snapshot with { Clutch = ToClutch(clutchVerdict, PresentedFor(clutchVerdict, machine)) };
        // Only Control's reason is tested here. Clutch's state never clears the kept check-in.
        if (LicenceGone(fullSnapshot.Reason))
        {
            // No licence left: a kept check-in must not restart the allowance of a licence
            // that arrives later.
            _kept.Forget();
        }
        return fullSnapshot;
    }

    /// <summary>
    /// The fingerprint this machine presents for the binding a verdict names; null when the
    /// verdict was refused before verification or names no binding.
    /// </summary>
    internal static string? PresentedFor(NativeVerdict v, PresentedFingerprint machine)
    {
        // Skips the native fingerprint lookup when the file was missing or unreadable, or the
        // licence names no binding.
        if (v.PreflightReason is null && v.MachineBound && v.BoundFingerprint is { } bound)
        {
            return machine(bound);
        }
        return null;
    }

    /// <summary>
    /// Learn a verdict relayed by a client. Every check the native library drew on is
    /// re-done here - file, signature, machine, time - against the licence the service
    /// holds itself, never against a path the caller named.
    ///
    /// A verdict that changes nothing is recorded without re-evaluating, and one naming a
    /// seat is not applied to the claim of a caller in another account.
    /// </summary>
    public VerdictOutcome ApplyVerdict(byte[] bytes, VerdictRelayer relayer)
    {
        // VerifyVerdictBytes yields a verdict or a reason; a refusal is the whole answer.
        var (verdict, reason) = VerifyVerdictBytes(bytes, _logger);
        // A refusal without its own reason is reported as malformed.
        if (verdict is not RelayedVerdict v)
        {
            return new VerdictOutcome(false, reason ?? "malformed");
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Asks what this machine presents for the binding the verdict names. VerdictRefusal then
        // requires the two to match exactly.
        var localFingerprint = _machine()(v.Fingerprint);

        string? path;
        var resume = false;

        // Checked, written and recorded as one step: two clients relaying at once must not
        // both pass the replay check.
        lock (_verdictLock)
        {
            // The last applied server time for this licence id, held in memory. It is absent the
            // first time a licence id is seen.
            long? lastApplied = _lastVerdictTime.TryGetValue(v.LicenseId, out var applied) ? applied : null;
            if (VerdictRefusal(v, localFingerprint, now, lastApplied) is { } try1)
            {
                return Refused(try1, v);
            }

            // Read under _verdictLock, so the target choice and the resume decision below rest on
            // the same snapshot.
            var snap = Current;
            path = TargetPath(v, snap);
            if (path is null)
            {
                return Refused("not_this_licence", v);
            }
            long fileWritten;
            try
            {
                // A licence file that is a reparse point is not trusted: it may point outside
                // the folder the service secures.
                if (DataDirectoryRedirected(path))
                {
                    return Refused("path_redirected", v);
                }
                // The write time anchors the older_than_activation check that follows.
                fileWritten = new DateTimeOffset(File.GetLastWriteTimeUtc(path)).ToUnixTimeSeconds();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "licence file unreadable while applying a verdict ({Path})", path);
                return Refused("license_file_unreadable", v);
            }
            // Refuses a verdict issued before the licence file was last written, allowing for the
            // skew. Example: server time 1,000 and file written at 1,700 gives 1,600 < 1,700, so
            // it is refused.
            if (OlderThanFile(v, fileWritten))
            {
                return Refused("older_than_activation", v);
            }
            // The file's owner comes from the file actually targeted, never from the caller. Only
            // seat withdrawals face this check.
            if (SeatWithdrawalRefusal(v, relayer.Sid, relayer.IsAdministrator, HistoryOwnership.OwnerSidOf(path)) is { } try3)
            {
                return Refused(try3, v);
            }

            // Recorded only after every check passes. A later verdict with the same or an earlier
            // server time is then refused as replayed.
            _lastVerdictTime[v.LicenseId] = v.ServerTime;

            if (!v.Withdraws)
            {
                // A full affirmation is a check-in: kept for Control's licence only, and it
                // restarts the offline allowance without changing any file or ACL.
                if (path == LicensePath)
                {
                    // Only Control's affirmation is kept. A Clutch affirmation is accepted but
                    // restarts nothing.
                    _kept.Record(bytes);
                    // An evaluation is needed only when Control was refused for its spent
                    // allowance. Otherwise the snapshot would not change.
                    resume = snap.Reason == OfflineAllowanceEnded;
                }
                if (!resume)
                {
                    return new VerdictOutcome(true, "in_force");
                }
            }
            else
            {
                // A withdrawal removes the licence file, but only from a folder secured at this start.
                if (DataDirectorySecurity.RefusedRootOf(path) is not null)
                {
                    _logger.LogError(
                        "withdrawn licence {Path} is not removed: its folder could not be secured at this start", path);
                    return new VerdictOutcome(false, "remove_failed");
                }
                try
                {
                    // The watcher sees this deletion too. The direct evaluation below applies it
                    // without waiting for the debounce.
                    File.Delete(path);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "could not remove withdrawn licence {Path}", path);
                    return new VerdictOutcome(false, "remove_failed");
                }
            }
        }

        // One line per accepted verdict: licence id, server time, path and outcome, never
        // the payload.
        if (resume)
        {
            // Runs after _verdictLock is released, so evaluation never nests inside the verdict
            // lock.
            _logger.LogInformation(
                "licence {LicenseId} checked in (server time {ServerTime}); Control resumes after the offline allowance",
                v.LicenseId, v.ServerTime);
            Reevaluate("check_in");
            return new VerdictOutcome(true, "in_force");
        }
        _logger.LogWarning(
            "licence {LicenseId} withdrawn by a server verdict dated {ServerTime}; {Path} removed",
            v.LicenseId, v.ServerTime, path);
        // Reached only for a successful withdrawal. Every other path has already returned.
        Reevaluate("verdict");
        return new VerdictOutcome(true, "withdrawn");
    }

    /// <summary>
    /// Ordinal comparison, matching the ordinal licence-id comparisons elsewhere.
    /// </summary>
    private readonly Dictionary<string, long> _lastVerdictTime = new(StringComparer.Ordinal);
    /// <summary>
    /// Serialises the check, write and record steps of ApplyVerdict across concurrent relays.
    /// </summary>
    private readonly object _verdictLock = new();

    private VerdictOutcome Refused(string reason, RelayedVerdict v)
    {
        // Logs the licence id, server time and whether the verdict withdraws, never the payload
        // bytes.
        _logger.LogWarning("relayed licence verdict not applied ({Reason}): licence={LicenseId} serverTime={ServerTime} withdraws={Withdraws}",
            reason, v.LicenseId, v.ServerTime, v.Withdraws);
        return new VerdictOutcome(false, reason);
    }

    /// <summary>True when the licence file itself is a reparse point.</summary>
    private bool DataDirectoryRedirected(string path) =>
        File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    /// <summary>
    /// Example: withdraws=1, seatAccepted=0, status=0 gives true. The same values with status 2
    /// give false, as does any nonzero seatAccepted.
    /// </summary>
    internal static bool IsSeatWithdrawal(byte withdraws, byte seatAccepted, byte status) =>
        withdraws != 0 && seatAccepted == 0 && status is not (2 or 3);

    /// <summary>Pure decision behind <see cref="ApplyVerdict"/>, kept separate so it can be tested.</summary>
    internal static string? VerdictRefusal(RelayedVerdict v, string? localFingerprint, long nowUnix, long? lastApplied)
    {
        // Checked first: without a local fingerprint, no match can be judged.
        if (localFingerprint is null)
        {
            return "fingerprint_unavailable";
        }
        if (!string.Equals(v.Fingerprint, localFingerprint, StringComparison.Ordinal))
        {
            return "other_machine";
        }
        // The window is symmetric. Example: with now at 1,000,000, a server time of 1,259,201 is
        // from_the_future and one of 740,799 is stale, while exactly 259,200 seconds either way
        // passes.
        if (v.ServerTime > nowUnix + VerdictMaxAgeSeconds)
        {
            return "from_the_future";
        }
        if (nowUnix - v.ServerTime > VerdictMaxAgeSeconds)
        {
            return "stale";
        }
        // An equal server time counts as replayed, so the same verdict relayed twice is applied
        // only once.
        if (lastApplied is { } last && v.ServerTime <= last)
        {
            return "replayed";
        }
        return null;
    }

    /// <summary>
    /// Which licence a verdict concerns, decided from the service's own state and nothing the
    /// caller supplied: Control's while Control is licensed or refused only for its spent
    /// offline allowance, else Clutch's while Clutch is licensed. Either way the licence id
    /// and binding must match the verdict's.
    /// </summary>
    internal static string? TargetPath(RelayedVerdict v, LicenseSnapshot snap)
    {
        // A Control licence refused only for its spent allowance may still be checked in.
        var controlOpen = snap.ControlLicensed || snap.Reason == OfflineAllowanceEnded;
        // Control is tried first. Both its licence id and its binding must equal the verdict's,
        // compared ordinally.
        if (controlOpen
            && string.Equals(snap.LicenseId, v.LicenseId, StringComparison.Ordinal)
            && string.Equals(snap.Binding, v.Fingerprint, StringComparison.Ordinal))
        {
            return LicensePath;
        }
        // Clutch is considered only while licensed. It has no allowance-ended state that would
        // keep it open.
        if (snap.Clutch.Licensed
            && string.Equals(snap.Clutch.LicenseId, v.LicenseId, StringComparison.Ordinal)
            && string.Equals(snap.Clutch.Binding, v.Fingerprint, StringComparison.Ordinal))
        {
            return ClutchLicensePath;
        }
        return null;
    }

    /// <summary>
    /// The refusal for a seat-withdrawing verdict; null when <paramref name="v"/> withdraws no
    /// seat. Whether <paramref name="callerSid"/> may withdraw a seat from the licence file's
    /// owner is decided by <see cref="HistoryOwnership.Refusal"/>.
    /// </summary>
    internal static string? SeatWithdrawalRefusal(RelayedVerdict v, string callerSid, bool callerIsAdministrator, string? ownerSid)
    {
        if (!v.SeatWithdrawal)
        {
            return null;
        }
        // Any refusal reason from HistoryOwnership is collapsed into the single NotLicenceOwner
        // reason.
        return HistoryOwnership.Refusal(callerSid, callerIsAdministrator, ownerSid) is not null ? NotLicenceOwner : null;
    }

    internal const string NotLicenceOwner = "not_licence_owner";

    /// <summary>
    /// A verdict is older than its own file when the file was written more than the allowed
    /// skew after the verdict's server time.
    /// </summary>
    internal static bool OlderThanFile(RelayedVerdict v, long fileWrittenUnix) =>
        v.ServerTime + VerdictSkewSeconds < fileWrittenUnix;

    /// <summary>
    /// Whether Control's offline allowance has run out, measured from the last check-in or,
    /// when none is kept, from when the licence file was written.
    /// </summary>
    internal static string? OfflineRefusal(long nowUnix, long? lastCheckInUnix, long? envelopeWrittenUnix)
    {
        // A kept check-in takes precedence over the file time, even if it is older. When neither
        // anchor is known, no allowance is enforced.
        if ((lastCheckInUnix ?? envelopeWrittenUnix) is not { } anchor)
        {
            return null;
        }
        // Strictly greater than. Example: with an anchor of 0, a now of 31,708,800 is still in
        // force and 31,708,801 is ended.
        return nowUnix - anchor > OfflineAllowanceSeconds ? OfflineAllowanceEnded : null;
    }

    /// <summary>
    /// The time of the last check-in kept for this machine and licence, which is what
    /// the refusal is reckoned from.
    /// Only a check-in can be kept, so this is "the last check-in": a withdrawal is no check-in
    /// and restarts nothing. The record names the machine it was given for and a licence the
    /// service holds, or it is ignored.
    /// </summary>
    private long? LastCheckIn(string licenceId, string? localFingerprint)
    {
        // The kept bytes are verified again through the native library on every evaluation. A
        // record that fails verification is simply ignored.
        if (_kept.Read() is not { } kept)
        {
            return null;
        }
        // A kept withdrawal is treated as no check-in at all.
        if (VerifyVerdictBytes(kept.Bytes, _logger).Item1 is not { Withdraws: false } verdict)
        {
            return null;
        }
        if (!string.Equals(verdict.LicenseId, licenceId, StringComparison.Ordinal))
        {
            return null;
        }
        if (localFingerprint is null
            || !string.Equals(verdict.Fingerprint, localFingerprint, StringComparison.Ordinal))
        {
            return null;
        }
        // Example: server time 5,000 kept at 4,800 anchors at 4,800. Server time 5,000 with no
        // kept time anchors at 5,000.
        return CheckInAnchor(verdict.ServerTime, kept.KeptUnix);
    }

    /// <summary>
    /// When the kept check-in is anchored: the earlier of its server time and when it was kept
    /// here, so a server time ahead of the local record cannot push the allowance forward.
    /// </summary>
    internal static long CheckInAnchor(long serverTimeUnix, long? keptWrittenUnix) =>
        keptWrittenUnix is { } kept && kept < serverTimeUnix ? kept : serverTimeUnix;

    /// <summary>The licence envelope's write time.</summary>
    private static long? EnvelopeWrittenUnix(string path)
    {
        try
        {
            // Returns null when the file is missing. The allowance then has no file-time fallback.
            return File.Exists(path) ? new DateTimeOffset(File.GetLastWriteTimeUtc(path)).ToUnixTimeSeconds() : null;
        }
        catch
        {
            // Any failure reading the time is treated as unknown rather than thrown.
            return null;
        }
    }

    private NativeVerdict VerifyFile(string path, long nowUnix)
    {
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (FileNotFoundException)
        {
            // A missing file or folder yields no_license_file. LicenceGone treats that as gone, so
            // the kept check-in is cleared.
            return NativeVerdict.Preflight("no_license_file");
        }
        catch (DirectoryNotFoundException)
        {
            return NativeVerdict.Preflight("no_license_file");
        }
        catch (Exception ex)
        {
            // Any other read failure is logged and reported as license_file_unreadable.
            // LicenceGone does not count that as gone.
            _logger.LogWarning(ex, "licence file unreadable ({Path})", path);
            return NativeVerdict.Preflight("license_file_unreadable");
        }

        return VerifyBytes(bytes, nowUnix, _logger);
    }

    /// <summary>
    /// Pure machine-binding decision, kept static for tests. A licence with no binding
    /// is a refusal, same as a different binding.
    /// </summary>
    internal static string? BindingRefusal(NativeVerdict v, string? localFingerprint)
    {
        // The order matters: an unbound licence is refused before the local fingerprint is
        // consulted, so a missing fingerprint cannot mask it.
        if (!v.MachineBound || v.BoundFingerprint is null)
        {
            return "not_machine_bound";
        }
        if (localFingerprint is null)
        {
            return "fingerprint_unavailable";
        }
        if (!string.Equals(v.BoundFingerprint, localFingerprint, StringComparison.Ordinal))
        {
            return "machine_mismatch";
        }
        return null;
    }

    /// <summary>Cross-check the typed verdict fields and map to the wire snapshot. Pure for tests.</summary>
    internal static LicenseSnapshot ToMonitor(NativeVerdict v, string? localFingerprint)
    {
        if (v.PreflightReason is { } pre)
        {
            return LicenseSnapshot.Unlicensed(pre);
        }
        switch (v.Status)
        {
            // Statuses 0 and 1 are the only ones accepted. Status 1 marks the snapshot InGrace.
            case 0:
            case 1:
                {
                    // Checks run in a fixed order: Control claim, then seat count, then binding.
                    // The first failure becomes the reason.
                    if (!v.Control)
                    {
                        return LicenseSnapshot.Unlicensed("not_control");
                    }
                    // A verified licence with zero seats is still refused, as malformed.
                    if (v.SeatCount == 0)
                    {
                        return LicenseSnapshot.Unlicensed("malformed");
                    }
                    if (BindingRefusal(v, localFingerprint) is { } bindingRefusal)
                    {
                        return LicenseSnapshot.Unlicensed(bindingRefusal);
                    }
                    // Binding carries the verified bound fingerprint, which TargetPath later
                    // matches against relayed verdicts.
                    return new LicenseSnapshot(true, InGrace: v.Status == 1, v.LicenseId, null)
                    {
                        SeatCount = v.SeatCount,
                        Binding = v.BoundFingerprint,
                    };
                }
            default:
                // Every other status becomes a reason through StatusReason.
                return LicenseSnapshot.Unlicensed(StatusReason(v.Status));
        }
    }

    /// <summary>
    /// Clutch's entitlement from the same verification: its own Clutch claim, no Control
    /// claim, no grace lifecycle. Pure for tests.
    /// </summary>
    internal static ClutchEntitlement ToClutch(NativeVerdict v, string? localFingerprint)
    {
        if (v.PreflightReason is { } pre)
        {
            return ClutchEntitlement.None(pre);
        }
        switch (v.Status)
        {
            case 0:
            case 1:
                {
                    if (!v.Clutch)
                    {
                        return ClutchEntitlement.None("not_clutch");
                    }
                    if (v.SeatCount == 0)
                    {
                        return ClutchEntitlement.None("malformed");
                    }
                    // long.MinValue is treated as an unset coverage date, so the entitlement is
                    // refused as malformed.
                    if (v.ClutchCoveredThrough == long.MinValue)
                    {
                        return ClutchEntitlement.None("malformed");
                    }
                    if (BindingRefusal(v, localFingerprint) is { } bindingRefusal)
                    {
                        return ClutchEntitlement.None(bindingRefusal);
                    }
                    return new ClutchEntitlement(true, v.ClutchCoveredThrough, v.LicenseId, v.SeatCount, null)
                    {
                        Binding = v.BoundFingerprint,
                    };
                }
            default:
                return ClutchEntitlement.None(StatusReason(v.Status));
        }
    }

    /// <summary>
    /// Any status not listed here, including positive values, maps to malformed.
    /// </summary>
    private static string StatusReason(int status) => status switch
    {
        -4 => "expired",
        -3 => "bad_signature",
        -5 => "not_yet_valid",
        -2 => "unsupported_version",
        _ => "malformed",
    };

    /// <summary>
    /// Whether a library reporting this ABI is the one this shell was built against.
    /// </summary>
    internal static string? AbiRefusal(uint abi) =>
        abi == ExpectedAbiVersion ? null : "native_abi_mismatch";

    /// <summary>
    /// Probe the native ABI and collect a preflight verdict without touching struct layout.
    /// Returns null when the library checks out; otherwise the refusal reason to report.
    /// </summary>
    private static string? LibraryPreflight(ILogger logger)
    {
        // Checked before any native call, so a mismatched struct layout never reaches the library.
        if (NativeLicense.LayoutFault is not null)
        {
            return "native_struct_size";
        }

        uint abi;
        try
        {
            // The first call into the library is what loads it, so load failures surface through
            // the catches below.
            abi = NativeLicense.lanverel_license_abi_version();
        }
        catch (DllNotFoundException)
        {
            logger.LogError("lanverel_license_native.dll not found beside the service exe; treating as unlicensed");
            return "native_library_unavailable";
        }
        catch (EntryPointNotFoundException)
        {
            logger.LogError("lanverel_license_native.dll has no ABI probe; treating as unlicensed");
            return "native_library_unavailable";
        }
        catch (BadImageFormatException ex)
        {
            logger.LogError(ex, "lanverel_license_native.dll could not be loaded; treating as unlicensed");
            return "native_library_unavailable";
        }

        // The ABI is probed on every preflight, so a library replaced while the service runs is
        // still caught.
        if (AbiRefusal(abi) is { } abiRefusal)
        {
            logger.LogError("lanverel_license_native ABI {Abi} != expected {Expected}; treating as unlicensed",
                abi, ExpectedAbiVersion);
            return abiRefusal;
        }

        return null;
    }

    /// <summary>Borrowing wrapper around <c>lanverel_machine_fingerprint_for</c>.</summary>
    internal static unsafe string? FingerprintFor(string bound, ILogger logger)
    {
        // Returns null on any preflight refusal, which the callers report as
        // fingerprint_unavailable.
        if (LibraryPreflight(logger) is not null)
        {
            return null;
        }

        byte[] boundRaw;
        try
        {
            // The bound fingerprint must be hex for exactly 32 bytes. Anything else yields null
            // rather than an exception.
            boundRaw = Convert.FromHexString(bound);
        }
        catch (FormatException)
        {
            return null;
        }
        if (boundRaw.Length != 32)
        {
            return null;
        }

        try
        {
            var presenting = new byte[32];
            int rc;
            // Both buffers are pinned only for the duration of the native call.
            fixed (byte* boundPtr = boundRaw)
            fixed (byte* presentPtr = presenting)
            {
                rc = NativeLicense.lanverel_machine_fingerprint_for(boundPtr, presentPtr);
            }
            if (rc != 0)
            {
                // Any nonzero return from the library means no fingerprint is presented.
                return null;
            }
            // Lowercase hex, the same form VerifyBytes and VerifyVerdictBytes produce, so the
            // ordinal comparisons line up.
            return Convert.ToHexString(presenting).ToLowerInvariant();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "machine fingerprint unavailable from the licence library");
            return null;
        }
    }

    /// <summary>
    /// Verify a relayed licence verdict envelope. Returns the verdict, or the reason it was
    /// refused - never a soft read, because nothing may change on a verdict that failed a
    /// check. The caller compares the machine fingerprint to its own.
    /// </summary>
    internal static unsafe (RelayedVerdict? Verdict, string? Reason) VerifyVerdictBytes(byte[] bytes, ILogger logger)
    {
        if (LibraryPreflight(logger) is { } preflight)
        {
            return (null, preflight);
        }
        // Rejected before pinning, because fixed on an empty array yields a null pointer.
        if (bytes.Length == 0)
        {
            return (null, "malformed");
        }

        int rc;
        NativeLicense.AkVerdictInfo info = default;
        string licenceId;
        string fingerprint;
        try
        {
            fixed (byte* p = bytes)
            {
                // The library fills info through the pointer. Its return code is only inspected
                // after the fields are copied.
                rc = NativeLicense.lanverel_verdict_verify(p, (nuint)bytes.Length, &info);
            }
            // The fields are captured before `info` leaves this frame.
            var idSlice = new ReadOnlySpan<byte>(info.LicenseId, 37);
            // The id field is read up to its first NUL byte. When no NUL byte is present, all 37
            // bytes are used.
            var nul = idSlice.IndexOf((byte)0);
            licenceId = nul < 0 ? Encoding.ASCII.GetString(idSlice) : Encoding.ASCII.GetString(idSlice[..nul]);
            // Lowercased so it compares ordinally with the output of FingerprintFor.
            fingerprint = Convert.ToHexString(new ReadOnlySpan<byte>(info.Fingerprint, 32)).ToLowerInvariant();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "licence verdict could not be verified by the licence library");
            return (null, "native_library_unavailable");
        }

        // A nonzero return code discards the fields copied above.
        if (rc != 0)
        {
            return (null, StatusReason(rc));
        }

        // The caller receives only these five values. The native struct does not leave this
        // method.
        return (new RelayedVerdict(
            Withdraws: info.Withdraws != 0,
            ServerTime: info.ServerTime,
            LicenseId: licenceId,
            Fingerprint: fingerprint,
            SeatWithdrawal: IsSeatWithdrawal(info.Withdraws, info.SeatAccepted, info.Status)), null);
    }

    /// <summary>Load-safe parse of one .aklc: dynamic-load preflight then verify. Returns a typed verdict.</summary>
    internal static unsafe NativeVerdict VerifyBytes(byte[] bytes, long nowUnix, ILogger logger)
    {
        if (LibraryPreflight(logger) is { } preflight)
        {
            return NativeVerdict.Preflight(preflight);
        }

        NativeLicense.AkLicenseInfo info = default;
        int rc;
        fixed (byte* p = bytes)
        {
            // The return code becomes the verdict's Status. ToMonitor and ToClutch decide from it
            // which fields count.
            rc = NativeLicense.lanverel_license_verify(p, (nuint)bytes.Length, nowUnix, &info);
        }

        // The fields are copied even when verification failed. They matter only when the status is
        // 0 or 1.
        var idSlice = new ReadOnlySpan<byte>(info.LicenseId, 37);
        var nul = idSlice.IndexOf((byte)0);
        var licenseId = nul < 0 ? Encoding.ASCII.GetString(idSlice) : Encoding.ASCII.GetString(idSlice[..nul]);
        var boundHex = Convert.ToHexString(new ReadOnlySpan<byte>(info.MachineFingerprint, 32)).ToLowerInvariant();
        return new NativeVerdict(
            rc,
            Control: info.Control != 0,
            InGrace: info.InGrace != 0,
            Clutch: info.Clutch != 0,
            ClutchCoveredThrough: info.ClutchCoveredThrough,
            SeatCount: info.SeatCount,
            LicenseId: licenseId)
        {
            MachineBound = info.MachineBound != 0,
            BoundFingerprint = info.MachineBound != 0 ? boundHex : null,
        };
    }

    public void Dispose()
    {
        bool unregisterNetwork;
        lock (_lock)
        {
            // Set first, so file events, network changes and rechecks that arrive afterwards stop
            // at their disposed checks.
            _disposed = true;
            unregisterNetwork = _watchingNetwork;
            _debounceTimer?.Dispose();
            _networkTimer?.Dispose();
            _recheckTimer?.Dispose();
        }
        if (unregisterNetwork)
        {
            // Handlers are removed outside the lock, because NetworkChange takes its own locks.
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        }
        FileSystemWatcher? watcher;
        lock (_lock)
        {
            // The watcher is read under the lock but disposed outside it, keeping the lock held
            // only briefly.
            watcher = _watcher;
        }
        watcher?.Dispose();
        // The periodic timer is stopped last.
        _revalidateTimer?.Dispose();
    }
}
