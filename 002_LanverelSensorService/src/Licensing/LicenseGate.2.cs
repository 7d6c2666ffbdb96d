using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Lanverel.SensorService.Security;

namespace Lanverel.SensorService.Licensing;

/// <summary>
/// The service-side licence: verifies the signed licence files in
/// C:\ProgramData\Lanverel through the linked licence library, holds the result (the Control
/// entitlement and, separately, the Clutch one), and re-verifies when a file changes, the network
/// changes or an hour passes. One instance serves every client and the tray menu; clients only read
/// <see cref="Current"/>.
/// </summary>
internal sealed class LicenseGate : IDisposable
{
    internal const uint ExpectedAbiVersion = 3;
    internal const int ExpectedStructSize = 104;
    internal const int ExpectedVerdictStructSize = 88;

    /// <summary>How long a relayed verdict stays accepted after the server signed it: 72 hours.</summary>
    internal const long VerdictMaxAgeSeconds = 72 * 3600;

    /// <summary>Slack allowed between a verdict's signing time and the licence file's write time.</summary>
    internal const long VerdictSkewSeconds = 600;

    /// <summary>
    /// How long the kept machine survives without a signed word from the licence server: 367
    /// days, measured from the last check-in (or the licence file's write time before any).
    /// </summary>
    internal const long OfflineAllowanceSeconds = 367L * 24L * 3600L;

    /// <summary>Reason text once the offline allowance has run out.</summary>
    internal const string OfflineAllowanceEnded = "offline_allowance_ended";

    private const string LicenseFileName = "license.aklc";
    private const string ClutchLicenseFileName = "clutch.aklc";
    private const string CheckInFileName = "license.akvd";

    private const int LicenseIdBytes = 37;
    private const int FingerprintBytes = 32;

    private readonly object _lock = new();
    private readonly object _evaluateLock = new();
    private readonly ILogger _logger;
    private readonly TimeProvider _clock;
    private readonly Func<string> _fingerprint;
    private readonly Func<string, LicenseSnapshot> _readLicences;
    private FileSystemWatcher? _watcher;
    private ITimer? _debounceTimer, _revalidateTimer, _networkTimer, _recheckTimer;
    private bool _watchingNetwork, _disposed;
    private long _startedAt;
    // Newest signing time of a verdict applied per licence.
    private readonly Dictionary<string, long> _lastVerdictTime = new(StringComparer.Ordinal);
    private readonly object _verdictLock = new();

    public event Action<LicenseSnapshot>? Changed;

    /// <summary>The currently held licence state; never null.</summary>
    public LicenseSnapshot Current
    {
        get
        {
            lock (_lock)
                return _current;
        }
    }

    private LicenseSnapshot _current = LicenseSnapshot.Unlicensed("not_yet_evaluated");

    public static string MachineDataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanverel");

    /// <summary>Full path of the Control licence file.</summary>
    public static string LicensePath => Path.Combine(MachineDataDir, LicenseFileName);

    /// <summary>Full path of the Clutch licence file, installed separately.</summary>
    public static string ClutchLicensePath => Path.Combine(MachineDataDir, ClutchLicenseFileName);

    /// <summary>
    /// The kept server verdict: the last one this machine received for its Control licence, its
    /// proof of a living exchange with the license server. Beside the licence files so the
    /// installer's reset removes it with them.
    /// </summary>
    public static string CheckInPath => Path.Combine(MachineDataDir, CheckInFileName);

    /// <summary>
    /// Constructs the real gate, bound to the linked licence library and the machine-data files.
    /// </summary>
    public LicenseGate(ILogger logger)
        : this(logger, TimeProvider.System, null, null) { }

    /// <summary>Seam constructor: injectable clock, machine fingerprint and file reader for tests.</summary>
    internal LicenseGate(ILogger logger, TimeProvider clock, Func<string?>? fingerprint,
        Func<string, LicenseSnapshot>? readLicences)
    {
        _logger = logger;
        _clock = clock;
        _fingerprint = fingerprint ?? (() => LocalFingerprint(logger));
        _readLicences = readLicences ?? ReadLicenceFiles;
    }

    /// <summary>Reads the licence files once, then watches for changes and re-verifies periodically.</summary>
    public void Start()
    {
        // Evaluating before the watchers are set up means Current already holds a real state when
        // the first file or network event arrives.
        StartEvaluating();
        WatchFiles();
        WatchNetwork();
    }

    /// <summary>The evaluation half of <see cref="Start"/>, without the file watcher.</summary>
    internal void StartEvaluating()
    {
        // Only logged here; evaluation goes on, and LibraryPreflight turns each later library call
        // into a "native_struct_size" refusal.
        var fault = NativeLicense.LayoutFault;
        if (fault is not null)
            _logger.LogError("licence library layout check failed at start-up: {Fault}; every key " +
                             "reads as unlicensed until the matching build is installed", fault);
        // Taken before the first evaluation, so every after-start recheck is timed from this
        // instant rather than from when it was armed.
        _startedAt = _clock.GetTimestamp();
        Reevaluate("startup");

        // The service may start before the network is up, so a refusal on the machine binding is
        // checked again on a schedule measured from the service's own start.
        var startup = Current;
        if (AwaitsMachine(startup))
        {
            _logger.LogWarning(
                "licence refused at start-up on the machine binding (control: {Reason}, clutch: {ClutchReason}); checked again as the network comes up and for {Minutes} minutes after start",
                startup.Reason ?? "-", startup.Clutch.Reason ?? "-",
                AfterStartRechecks[^1].TotalMinutes);
            // Taken under _lock because Recheck and Dispose replace or dispose _recheckTimer under
            // the same lock.
            lock (_lock)
                ArmRecheck(0);
        }

        _revalidateTimer = _clock.CreateTimer(
            _ => Reevaluate("periodic"),
            null, RevalidateInterval, RevalidateInterval);
    }

    /// <summary>Schedules recheck number <paramref name="step"/>, due at its declared instant.</summary>
    private void ArmRecheck(int step)
    {
        // Example: step 2 is due at 60 s; 45 s after start it fires in 15 s, and 90 s after start
        // it fires at once.
        var due = AfterStartRechecks[step] - _clock.GetElapsedTime(_startedAt);
        if (due < TimeSpan.Zero)
            due = TimeSpan.Zero;
        _recheckTimer = _clock.CreateTimer(_ => Recheck(step), null, due, Timeout.InfiniteTimeSpan);
    }

    private void Recheck(int step)
    {
        // Called before taking _lock, because Reevaluate takes _evaluateLock and then _lock;
        // calling it under _lock would reverse that order.
        if (AwaitsMachine(Current))
            Reevaluate("after_start");
        LicenseSnapshot settled;
        lock (_lock)
        {
            // Only one recheck timer exists at a time; the one that just fired is dropped before
            // the next step is armed.
            _recheckTimer?.Dispose();
            _recheckTimer = null;
            // The schedule stops once neither entitlement awaits the machine, and no further step
            // is armed after Dispose.
            if (_disposed || !AwaitsMachine(_current))
                return;
            if (step + 1 < AfterStartRechecks.Length)
            {
                ArmRecheck(step + 1);
                return;
            }
            // Last step reached: logged once, and no further after-start recheck is armed.
            settled = _current;
        }
        _logger.LogInformation(
            "licence still refused on the machine binding {Minutes} minutes after start (control: {Reason}, clutch: {ClutchReason}); the hourly re-verify and network changes still check",
            AfterStartRechecks[^1].TotalMinutes, settled.Reason ?? "-", settled.Clutch.Reason ?? "-");
    }

    private void WatchNetwork()
    {
        // Recorded under _lock so Dispose knows whether to unsubscribe.
        lock (_lock)
            _watchingNetwork = true;
        try
        {
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        }
        catch (Exception ex)
        {
            // Best effort, like the file watcher: the hourly re-verify still gets it right.
            _logger.LogWarning(ex, "network change notifications unavailable; the licence is re-checked on a schedule only");
        }
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e) => NetworkChanged();

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) => NetworkChanged();

    /// <summary>
    /// A network change while the gate still awaits a machine schedules a debounced
    /// re-verify, since the machine fingerprint may differ once the network is up.
    /// </summary>
    internal void NetworkChanged()
    {
        lock (_lock)
        {
            // Network changes are ignored once either entitlement is held or no binding refusal is
            // pending.
            if (_disposed || !NetworkMayRestore(_current))
                return;
            // One timer is created on first use and restarted by every change, so a burst of
            // changes yields a single re-verify 2 s after the last one.
            _networkTimer ??= _clock.CreateTimer(
                _ => Reevaluate("network_change", NetworkMayRestore),
                null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            _networkTimer.Change(NetworkDebounce, Timeout.InfiniteTimeSpan);
        }
    }

    private void WatchFiles()
    {
        try
        {
            // Creating the directory first lets the watcher be set up on a machine with no licence
            // installed yet.
            Directory.CreateDirectory(MachineDataDir);
            // Only *.aklc files are watched, so writing or deleting the check-in file and its
            // temporary files never starts an evaluation.
            _watcher = new FileSystemWatcher(MachineDataDir, "*.aklc")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            };
            _watcher.Created += OnFileEvent;
            _watcher.Changed += OnFileEvent;
            _watcher.Deleted += OnFileEvent;
            _watcher.Renamed += OnFileEvent;
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception ex)
        {
            // Best effort: if the watcher cannot be set up the periodic re-verify still picks up changes.
            _logger.LogWarning(ex, "licence file watcher unavailable; relying on periodic re-verify");
        }
    }

    private void OnFileEvent(object sender, FileSystemEventArgs e)
    {
        lock (_lock)
        {
            if (_disposed)
                return;
            // Each event replaces the pending timer, so a burst of writes yields one evaluation 1
            // s after the last event.
            _debounceTimer?.Dispose();
            _debounceTimer = _clock.CreateTimer(_ => Reevaluate("file_change"), null, Debounce, Timeout.InfiniteTimeSpan);
        }
    }

    private void Reevaluate(string trigger, Func<LicenseSnapshot, bool>? onlyIf = null)
    {
        lock (_evaluateLock)
        {
            // Tested inside _evaluateLock, so the condition sees the state left by any evaluation
            // that ran just before.
            if (onlyIf is not null && !onlyIf(Current))
                return;
            // The fingerprint and the file reads run outside _lock, so readers of Current never
            // wait on disk or the native library.
            var local = _fingerprint();
            var snapshot = _readLicences(local);
            LicenseSnapshot? changed = null;
            lock (_lock)
            {
                // Only a differing state is published; periodic re-verifies that find the same
                // state log nothing and raise no event.
                if (_current != snapshot)
                {
                    changed = _current;
                    _current = snapshot;
                }
            }

            if (changed is null)
                return;
            _logger.LogInformation(
                "licence state changed ({Trigger}): control={Control} inGrace={InGrace} seats={Seats} reason={Reason} clutch={Clutch} clutchSeats={ClutchSeats} clutchReason={ClutchReason}",
                trigger, snapshot.ControlLicensed, snapshot.InGrace, snapshot.SeatCount, snapshot.Reason ?? "-",
                snapshot.ClutchLicensed, snapshot.Clutch.SeatCount, snapshot.Clutch.Reason ?? "-");
            // The refusal named a binding the machine can settle and the next evaluation decided
            // the key now belongs; log how long after start that took.
            if (AwaitsMachine(changed) && !AwaitsMachine(snapshot))
                _logger.LogInformation(
                    "licence no longer refused on the machine binding, {Seconds:F0} s after the service started ({Trigger}): control={Control} clutch={Clutch}",
                    _clock.GetElapsedTime(_startedAt).TotalSeconds, trigger,
                    snapshot.ControlLicensed, snapshot.ClutchLicensed);
            // Raised outside _lock so handlers can read Current, but inside _evaluateLock, so
            // events arrive in evaluation order.
            Changed?.Invoke(snapshot);
        }
    }

    /// <summary>
    /// Reads and verifies the installed files as one current state: the Control licence (with
    /// its offline allowance applied) and the Clutch licence, independently. A missing or
    /// unreadable file is simply no entitlement.
    /// </summary>
    private LicenseSnapshot ReadLicenceFiles(string local)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var control = ToMonitor(VerifyFile(LicensePath, now), local);
        // The refusal keeps the licence id, so TargetPath can still match a later check-in verdict
        // for this licence.
        if (control.ControlLicensed && control.LicenseId is { } licenceId &&
            OfflineRefusal(now, LastCheckIn(licenceId, local), EnvelopeWrittenUnix(LicensePath)) is { } overdue)
            control = new LicenseSnapshot(false, false, licenceId, overdue);
        // Clutch is verified independently; the offline allowance is applied to Control only.
        var clutch = ToClutch(VerifyFile(ClutchLicensePath, now), local);
        var snap = control with { Clutch = clutch };
        // Once the Control licence is gone, the kept check-in that dated this machine's offline
        // allowance must not outlive it.
        if (LicenceGone(snap.Reason))
            ForgetCheckIn();
        return snap;
    }

    /// <summary>
    /// Applies a server-signed verdict an individual licence relayed to this service. The service
    /// verifies the bytes itself before believing a word, because what it does with them is to
    /// delete the licence or to keep it being served. The verdict must name this machine, must be
    /// fresh, and must be newer than the last one applied for this licence.
    /// </summary>
    public VerdictOutcome ApplyVerdict(byte[] bytes, VerdictRelayer relayer)
    {
        // Verified before any lock is taken or any file is touched.
        var (verdict, reason) = VerifyVerdictBytes(bytes, _logger);
        if (verdict is not { } v)
            return new VerdictOutcome(false, reason ?? "malformed");
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var local = _fingerprint();

        string removed;
        var checkedIn = false;
        lock (_verdictLock)
        {
            _lastVerdictTime.TryGetValue(v.LicenseId, out var lastApplied);
            // ContainsKey tells a licence never seen apart from one whose last verdict was signed
            // at time 0.
            if (VerdictRefusal(v, local, now, _lastVerdictTime.ContainsKey(v.LicenseId) ? lastApplied : null) is
                { } refusal)
                return Refused(refusal, v);

            // Only a licence this machine holds is touched: its Control licence (also once the
            // offline allowance has ended) or its Clutch licence.
            var snapBefore = Current;
            // Decided from the state before this verdict; only a file held for the verdict's
            // licence id is ever touched.
            if (TargetPath(v, snapBefore) is not { } path)
                return Refused("not_this_licence", v);
            long fileTime;
            try
            {
                // A licence file that is a junction or symlink would retarget the path the
                // service reads as "its" file.
                if (DataDirectoryRedirected(path))
                    return Refused("path_redirected", v);
                fileTime = new DateTimeOffset(File.GetLastWriteTimeUtc(path)).ToUnixTimeSeconds();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "licence file unreadable while applying a verdict ({Path})", path);
                return Refused("license_file_unreadable", v);
            }
            // Example: a verdict signed at 1,000 against a file written at 2,000 is refused, since
            // 1,000 + 600 = 1,600 < 2,000.
            if (OlderThanFile(v, fileTime))
                return Refused("older_than_activation", v);
            if (SeatWithdrawalRefusal(v, relayer.Sid, relayer.IsAdministrator,
                    Security.HistoryOwnership.OwnerSidOf(path)) is { } seatRefusal)
                return Refused(seatRefusal, v);
            // Set only after every refusal has passed, so a refused verdict never raises the bar
            // for later ones.
            _lastVerdictTime[v.LicenseId] = v.ServerTime;
            if (!v.Withdraws)
            {
                // Only a verdict for the Control licence is kept as its check-in.
                if (path == LicensePath)
                {
                    RecordCheckIn(bytes);
                    // Only a machine held back by the offline allowance needs a re-evaluation; for
                    // any other Control check-in nothing visible changes.
                    checkedIn = snapBefore.Reason == OfflineAllowanceEnded;
                }
                if (!checkedIn)
                    return new VerdictOutcome(true, "in_force");
                // Falls through to the lock-free Reevaluate below: the file stays in place and
                // Control comes back through the check-in path.
                removed = path;
            }
            else
            {
                try
                {
                    // Deletion also fires the file watcher; the explicit Reevaluate below updates
                    // the state even when no watcher is running.
                    File.Delete(path);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "could not remove withdrawn licence {Path}", path);
                    return new VerdictOutcome(false, "remove_failed");
                }
                removed = path;
            }
        }

        // Outside the verdict lock: the Changed callback paints clients, which read
        // Current and nothing else.
        if (checkedIn)
        {
            _logger.LogInformation("licence {LicenseId} checked in (server time {ServerTime}); Control resumes after the offline allowance", v.LicenseId, v.ServerTime);
            // Reevaluate runs after the verdict lock is released, so the verdict lock is never
            // held while _evaluateLock is taken.
            Reevaluate("check_in");
            return new VerdictOutcome(true, "in_force");
        }
        _logger.LogWarning(
            "licence {LicenseId} withdrawn by a server verdict dated {ServerTime}; {Path} removed",
            v.LicenseId, v.ServerTime, removed);
        Reevaluate("verdict");
        return new VerdictOutcome(true, "withdrawn");
    }

    private VerdictOutcome Refused(string reason, RelayedVerdict v)
    {
        _logger.LogWarning(
            "relayed licence verdict not applied ({Reason}): licence={LicenseId} serverTime={ServerTime} withdraws={Withdraws}",
            reason, v.LicenseId, v.ServerTime, v.Withdraws);
        return new VerdictOutcome(false, reason);
    }

    /// <summary>
    /// True when <paramref name="path"/> exists and is any kind of reparse point (a junction,
    /// symlink or mount point).
    /// </summary>
    private bool DataDirectoryRedirected(string path)
    {
        // A missing file counts as not redirected; reading it then reports the file as missing.
        if (!File.Exists(path))
            return false;
        return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
    }

    /// <summary>
    /// Why a relayed verdict must not be applied at all, or null when it may be. The fingerprint
    /// must be this machine's own, the signing time may lie neither too far in the future nor
    /// more than <see cref="VerdictMaxAgeSeconds"/> in the past, and it must be newer than the
    /// last verdict applied for the licence.
    /// </summary>
    internal static string? VerdictRefusal(RelayedVerdict v, string? localFingerprint, long nowUnix, long? lastApplied)
    {
        // The tests run in this order, so a verdict for another machine is refused as such
        // whatever its age.
        if (localFingerprint is null)
            return "fingerprint_unavailable";
        if (!string.Equals(v.Fingerprint, localFingerprint, StringComparison.Ordinal))
            return "other_machine";
        if (v.ServerTime > nowUnix + VerdictMaxAgeSeconds)
            return "from_the_future";
        // 72 hours is 259,200 s; a verdict signed exactly that long ago still passes.
        if (nowUnix - v.ServerTime > VerdictMaxAgeSeconds)
            return "stale";
        // An equal signing time also counts as a replay, so the same verdict is never applied
        // twice.
        if (lastApplied is { } la && v.ServerTime <= la)
            return "replayed";
        return null;
    }

    /// <summary>
    /// Which licence file a valid verdict may concern: the Control or Clutch file currently
    /// installed for the same licence id, or null when this machine holds neither. A verdict
    /// changes nothing but its own licence's file.
    /// </summary>
    internal static string? TargetPath(RelayedVerdict v, LicenseSnapshot snap)
    {
        // The offline-ended state is accepted here, so a check-in verdict can reach the Control
        // file that is no longer served.
        if ((snap.ControlLicensed || snap.Reason == OfflineAllowanceEnded) &&
            string.Equals(snap.LicenseId, v.LicenseId, StringComparison.Ordinal))
            return LicensePath;
        // If both files carry the same licence id, the Control file is the one chosen.
        if (snap.Clutch.Licensed && string.Equals(snap.Clutch.LicenseId, v.LicenseId, StringComparison.Ordinal))
            return ClutchLicensePath;
        return null;
    }

    /// <summary>
    /// Why a relayed seat withdrawal may not be applied, or null when it may be. The ownership
    /// test against the licence file's owner is the broker's. A verdict that is no seat
    /// withdrawal is never refused here.
    /// </summary>
    internal static string? SeatWithdrawalRefusal(RelayedVerdict v, string? callerSid, bool callerIsAdministrator,
        string ownerSid)
    {
        // Revocations, expiries and other verdicts apply whoever relayed them; only a seat
        // withdrawal needs the owner.
        if (!v.SeatWithdrawal)
            return null;
        // Whatever reason HistoryOwnership gives is reported as the one reason NotLicenceOwner.
        return Security.HistoryOwnership.Refusal(callerSid, callerIsAdministrator, ownerSid) is not null
            ? NotLicenceOwner
            : null;
    }

    /// <summary>Reason text for a seat withdrawal asked for by someone who does not own the licence file.</summary>
    internal const string NotLicenceOwner = "not_licence_owner";

    /// <summary>
    /// True when a verdict withdraws the licence from this machine without the seat being
    /// accepted, while the licence itself is neither revoked nor expired: a seat withdrawal.
    /// </summary>
    internal static bool IsSeatWithdrawal(byte withdraws, byte seatAccepted, byte status) =>
        withdraws != 0 && seatAccepted == 0 &&
        status is not ((byte)VerdictStatus.Revoked or (byte)VerdictStatus.Expired);

    /// <summary>
    /// True when the verdict names an older server instant than the file on disk was written, so
    /// it is a replay of the bytes the file itself already holds.
    /// </summary>
    internal static bool OlderThanFile(RelayedVerdict v, long fileWrittenUnix)
        => v.ServerTime + VerdictSkewSeconds < fileWrittenUnix;

    /// <summary>
    /// True once the kept machine has gone the whole offline allowance without the licence server
    /// having signed it anything. The anchor is the last kept check-in; before any verdict had
    /// kept one, the envelope's own write time anchors instead. A machine whose anchor is
    /// unreadable is never treated as overdue.
    /// </summary>
    internal static string? OfflineRefusal(long nowUnix, long? lastCheckInUnix, long? envelopeWrittenUnix)
    {
        // A kept check-in takes precedence over the envelope's write time; with neither readable
        // the machine is never overdue.
        if ((lastCheckInUnix ?? envelopeWrittenUnix) is not { } anchor)
            return null;
        // Strictly greater: 367 days is 31,708,800 s, and a machine exactly that long offline is
        // still served.
        return nowUnix - anchor > OfflineAllowanceSeconds ? OfflineAllowanceEnded : null;
    }

    /// <summary>
    /// When the kept check-in for <paramref name="licenseId"/> was made (see
    /// <see cref="CheckInAnchor"/>). Null when nothing valid is kept for this licence and this
    /// machine.
    /// </summary>
    private long? LastCheckIn(string licenseId, string? localFingerprint)
    {
        byte[] bytes;
        long writtenUnix;
        try
        {
            // A redirected check-in path reads as no check-in, so the envelope's write time
            // anchors instead.
            if (!File.Exists(CheckInPath) || DataDirectoryRedirected(CheckInPath))
                return null;
            bytes = File.ReadAllBytes(CheckInPath);
            writtenUnix = new DateTimeOffset(File.GetLastWriteTimeUtc(CheckInPath)).ToUnixTimeSeconds();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "kept check-in unreadable ({Path})", CheckInPath);
            return null;
        }

        // The refusal reason is dropped: any unusable check-in simply means there is no check-in.
        var v = VerifyVerdictBytes(bytes, _logger).Item1;
        // Freshness is not rechecked here: OfflineRefusal measures the check-in's age against the
        // allowance directly.
        if (v is not { } kept || kept.Withdraws)
            return null;
        // A check-in kept for another licence id never extends this licence's allowance.
        if (!string.Equals(kept.LicenseId, licenseId, StringComparison.Ordinal))
            return null;
        if (localFingerprint is null || !string.Equals(kept.Fingerprint, localFingerprint, StringComparison.Ordinal))
            return null;
        // Example: signed at 1,000,000 and written at 999,000 anchors at 999,000; written at
        // 1,005,000 still anchors at 1,000,000.
        return CheckInAnchor(kept.ServerTime, writtenUnix);
    }

    /// <summary>
    /// The anchor a kept check-in counts from: the older of its signed server instant and its
    /// file's write time, so touching the file cannot stretch the allowance.
    /// </summary>
    internal static long CheckInAnchor(long serverTimeUnix, long? keptWrittenUnix)
        => keptWrittenUnix is { } written && written < serverTimeUnix ? written : serverTimeUnix;

    /// <summary>The envelope's last write time, the offline anchor before any check-in.</summary>
    private static long? EnvelopeWrittenUnix(string path)
    {
        try
        {
            return File.Exists(path) ? new DateTimeOffset(File.GetLastWriteTimeUtc(path)).ToUnixTimeSeconds() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps the check-in verdict beside the licence, written to a temporary file first and then
    /// moved into place. Best effort like every write in this directory.
    /// </summary>
    private void RecordCheckIn(byte[] bytes)
    {
        // The temporary file sits in the same directory, so the move stays on one volume, and its
        // suffix keeps it outside the watcher's *.aklc filter.
        var tempPath = Path.Combine(MachineDataDir, Path.GetRandomFileName() + ".akvd.tmp");
        try
        {
            // CreateNew throws rather than reuse an existing file of the same name.
            using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                stream.Write(bytes, 0, bytes.Length);
            // Overwrite is on, so the new check-in replaces the previous one in a single step.
            File.Move(tempPath, CheckInPath, true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "could not keep the check-in verdict ({Path})", CheckInPath);
            try
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            catch
            {
                // Best effort.
            }
        }
    }

    /// <summary>
    /// Drops the kept check-in once the Control licence has left this machine. A redirected
    /// check-in path leaves the file untouched, for the same reason a redirected licence path is
    /// never deleted.
    /// </summary>
    private void ForgetCheckIn()
    {
        try
        {
            if (!File.Exists(CheckInPath) || DataDirectoryRedirected(CheckInPath))
                return;
            File.Delete(CheckInPath);
            _logger.LogInformation("kept check-in removed: the Control licence has left this machine");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "could not remove the kept check-in ({Path})", CheckInPath);
        }
    }

    /// <summary>Reasons under which the Control licence no longer serves this machine.</summary>
    private static readonly HashSet<string> LicenceGoneReasons =
        new(StringComparer.Ordinal) { "no_license_file", "not_control", "expired" };

    /// <summary>
    /// A null reason (a licence in force) is never treated as gone, and neither are binding
    /// refusals or offline_allowance_ended, so the check-in survives those states.
    /// </summary>
    internal static bool LicenceGone(string? reason) => reason is not null && LicenceGoneReasons.Contains(reason);

    /// <summary>
    /// True for the binding refusals a change of the machine's live identity may settle: the
    /// fingerprint did not match, or could not be computed.
    /// </summary>
    internal static bool BindingMaySettle(string? reason)
        => reason is "machine_mismatch" or "fingerprint_unavailable";

    /// <summary>
    /// True when either entitlement is refused on a binding the machine may still settle.
    /// </summary>
    internal static bool AwaitsMachine(LicenseSnapshot snapshot)
        => BindingMaySettle(snapshot.Reason) || BindingMaySettle(snapshot.Clutch.Reason);

    /// <summary>
    /// True while a network change could still settle the refusal: the machine binding is
    /// awaited and neither entitlement is held.
    /// </summary>
    internal static bool NetworkMayRestore(LicenseSnapshot snapshot)
        => AwaitsMachine(snapshot) && !snapshot.ControlLicensed && !snapshot.ClutchLicensed;

    private NativeVerdict VerifyFile(string path, long nowUnix)
    {
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (FileNotFoundException)
        {
            // A missing file maps to "no_license_file", a gone reason that also drops the kept
            // check-in; other read failures give "license_file_unreadable", which does not.
            return NativeVerdict.Preflight("no_license_file");
        }
        catch (DirectoryNotFoundException)
        {
            return NativeVerdict.Preflight("no_license_file");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "licence file unreadable ({Path})", path);
            return NativeVerdict.Preflight("license_file_unreadable");
        }

        return VerifyBytes(bytes, nowUnix, _logger);
    }

    /// <summary>
    /// A verdict's machine binding against the local machine: <see langword="null"/> when the
    /// licence still holds here, otherwise the refusal's reason text. The file must be signed
    /// for this machine (see <see cref="NativeVerdict.MachineBound"/> and
    /// <see cref="NativeVerdict.BoundFingerprint"/>), and this machine must be able to prove it
    /// is that machine.
    /// </summary>
    internal static string? BindingRefusal(NativeVerdict v, string? localFingerprint)
    {
        // Tested first, so an unbound licence never reports "fingerprint_unavailable", which would
        // schedule after-start rechecks.
        if (!v.MachineBound || v.BoundFingerprint is null)
            return "not_machine_bound";
        if (localFingerprint is null)
            return "fingerprint_unavailable";
        // Both sides are built as lowercase hex in this class, so an ordinal compare suffices.
        return string.Equals(v.BoundFingerprint, localFingerprint, StringComparison.Ordinal)
            ? null
            : "machine_mismatch";
    }

    /// <summary>
    /// Control entitlement from the native Control verdict: Control is true for a valid or
    /// in-grace licence, InGrace for the latter, and the reason is otherwise taken from the
    /// verdict or its preflight failure, the machine check last so a licence of no use at all
    /// never cites a binding.
    /// </summary>
    internal static LicenseSnapshot ToMonitor(NativeVerdict v, string? localFingerprint)
        => v.PreflightReason is { } preflight
            ? LicenseSnapshot.Unlicensed(preflight)
            : v.Status switch
            {
                (int)LicenceStatus.Valid
                or (int)LicenceStatus.Grace when !v.Control => LicenseSnapshot.Unlicensed("not_control"),
                // A valid licence that seats no one is malformed, never something to serve a client.
                (int)LicenceStatus.Valid
                or (int)LicenceStatus.Grace when v.SeatCount == 0 => LicenseSnapshot.Unlicensed("malformed"),
                (int)LicenceStatus.Valid or (int)LicenceStatus.Grace =>
                    BindingRefusal(v, localFingerprint) is { } refusal
                        ? LicenseSnapshot.Unlicensed(refusal)
                        : new LicenseSnapshot(true, v.Status == (int)LicenceStatus.Grace, v.LicenseId, null)
                            { SeatCount = v.SeatCount },
                _ => LicenseSnapshot.Unlicensed(StatusReason(v.Status)),
            };

    /// <summary>
    /// Clutch entitlement from the native Clutch verdict: held for a valid or in-grace licence
    /// that grants Clutch, seats someone, says through when it is covered and is bound to this
    /// machine.
    /// </summary>
    internal static ClutchEntitlement ToClutch(NativeVerdict v, string? localFingerprint)
        => v.PreflightReason is { } preflight
            ? ClutchEntitlement.None(preflight)
            : v.Status switch
            {
                (int)LicenceStatus.Valid
                or (int)LicenceStatus.Grace when !v.Clutch => ClutchEntitlement.None("not_clutch"),
                (int)LicenceStatus.Valid or (int)LicenceStatus.Grace when v.SeatCount == 0 =>
                    ClutchEntitlement.None("malformed"),
                // A Clutch grant must say through when it is covered.
                (int)LicenceStatus.Valid or (int)LicenceStatus.Grace when v.ClutchCoveredThrough == long.MinValue
                    => ClutchEntitlement.None("malformed"),
                (int)LicenceStatus.Valid or (int)LicenceStatus.Grace =>
                    BindingRefusal(v, localFingerprint) is { } refusal
                        ? ClutchEntitlement.None(refusal)
                        : new ClutchEntitlement(true, v.ClutchCoveredThrough, v.LicenseId, v.SeatCount, null),
                _ => ClutchEntitlement.None(StatusReason(v.Status)),
            };

    /// <summary>
    /// Any code outside this table, including unknown positive codes, reads as "malformed".
    /// </summary>
    private static string StatusReason(int status) => status switch
    {
        (int)LicenceStatus.Expired => "expired",
        (int)LicenceStatus.BadSignature => "bad_signature",
        (int)LicenceStatus.NotYetValid => "not_yet_valid",
        (int)LicenceStatus.Unsupported => "unsupported_version",
        _ => "malformed",
    };

    internal static string? AbiRefusal(uint abi) => abi != ExpectedAbiVersion ? "native_abi_mismatch" : null;

    /// <summary>
    /// The native library's layout and ABI, checked before every call into it: null when the
    /// loaded library matches the layout and ABI version this binary was built against,
    /// otherwise the refusal's reason text.
    /// </summary>
    private static string? LibraryPreflight(ILogger logger)
    {
        // The layout is tested before any call, so a library whose structs differ in size is never
        // called at all.
        if (NativeLicense.LayoutFault is not null)
            return "native_struct_size";
        uint abi;
        try
        {
            // The ABI probe is the first call into the library, so a missing or unloadable library
            // surfaces here and is caught.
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

        if (AbiRefusal(abi) is { } mismatch)
        {
            logger.LogError("lanverel_license_native ABI {Abi} != expected {Expected}; treating as unlicensed",
                abi, ExpectedAbiVersion);
            return mismatch;
        }
        return null;
    }

    /// <summary>
    /// Lowercase hex fingerprint of this machine from the licence library, or null when unavailable
    /// or when the ABI preflight failed.
    /// </summary>
    internal static unsafe string? LocalFingerprint(ILogger logger)
    {
        // A failed preflight is reported by callers as "fingerprint_unavailable", a binding
        // refusal that keeps rechecks running.
        if (LibraryPreflight(logger) is not null)
            return null;
        try
        {
            // 32 bytes give a 64-character hex string.
            var buffer = new byte[FingerprintBytes];
            int rc;
            fixed (byte* ptr = buffer)
                rc = NativeLicense.lanverel_machine_fingerprint(ptr);
            // A non-zero result from the library also means no fingerprint, never a partial one.
            if (rc != 0)
                return null;
            return Convert.ToHexString(buffer).ToLowerInvariant();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "machine fingerprint unavailable from the licence library");
            return null;
        }
    }

    /// <summary>
    /// Verifies relayed verdict bytes with the licence library. Null verdict plus a reason
    /// when the ABI is wrong or the bytes do not verify.
    /// </summary>
    internal static unsafe (RelayedVerdict?, string?) VerifyVerdictBytes(byte[] bytes, ILogger logger)
    {
        if (LibraryPreflight(logger) is { } pre)
            return (null, pre);
        // A fixed statement on an empty array yields a null pointer; empty input is refused before
        // it reaches the library.
        if (bytes.Length == 0)
            return (null, "malformed");

        NativeLicense.AkVerdictInfo info = default;
        int rc;
        string licenseId, fingerprint;
        try
        {
            fixed (byte* ptr = bytes)
                rc = NativeLicense.lanverel_verdict_verify(ptr, (nuint)bytes.Length, &info);
            // The id and fingerprint are read even when verification failed; they are discarded
            // below if rc is non-zero.
            var idSpan = new ReadOnlySpan<byte>(info.LicenseId, LicenseIdBytes);
            var idLen = idSpan.IndexOf((byte)0);
            // ASCII up to the first zero byte, or all 37 bytes when there is none.
            licenseId = Encoding.ASCII.GetString(idLen < 0 ? idSpan : idSpan[..idLen]);
            fingerprint = Convert.ToHexString(new ReadOnlySpan<byte>(info.Fingerprint, FingerprintBytes))
                .ToLowerInvariant();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "licence verdict could not be verified by the licence library");
            return (null, "native_library_unavailable");
        }

        // Verdict result codes share the licence files' reason table.
        if (rc != 0)
            return (null, StatusReason(rc));
        return (new RelayedVerdict(info.Withdraws != 0, info.ServerTime, licenseId, fingerprint,
            IsSeatWithdrawal(info.Withdraws, info.SeatAccepted, info.Status)), null);
    }

    /// <summary>Verifies licence file bytes after the ABI preflight.</summary>
    internal static unsafe NativeVerdict VerifyBytes(byte[] bytes, long nowUnix, ILogger logger)
    {
        if (LibraryPreflight(logger) is { } pre)
            return NativeVerdict.Preflight(pre);

        NativeLicense.AkLicenseInfo info = default;
        int rc;
        fixed (byte* ptr = bytes)
            rc = NativeLicense.lanverel_license_verify(ptr, (nuint)bytes.Length, nowUnix, &info);
        var idSpan = new ReadOnlySpan<byte>(info.LicenseId, LicenseIdBytes);
        var idLen = idSpan.IndexOf((byte)0);
        var licenseId = Encoding.ASCII.GetString(idLen < 0 ? idSpan : idSpan[..idLen]);
        var fingerprint = Convert.ToHexString(new ReadOnlySpan<byte>(info.MachineFingerprint, FingerprintBytes))
            .ToLowerInvariant();
        // The library's result code is kept as the status, and ToMonitor and ToClutch decide from
        // it; the bound fingerprint is set only for a machine-bound licence.
        return new NativeVerdict(
            rc,
            info.Control != 0,
            info.InGrace != 0,
            info.Clutch != 0,
            info.ClutchCoveredThrough,
            info.SeatCount,
            licenseId)
        {
            MachineBound = info.MachineBound != 0,
            BoundFingerprint = info.MachineBound != 0 ? fingerprint : null,
        };
    }

    public void Dispose()
    {
        bool unsubscribeNetwork;
        lock (_lock)
        {
            // Set under _lock before the timers are disposed, so a callback arriving later sees it
            // and arms no new timer.
            _disposed = true;
            unsubscribeNetwork = _watchingNetwork;
            _debounceTimer?.Dispose();
            _networkTimer?.Dispose();
            _recheckTimer?.Dispose();
        }

        // Unsubscribed outside _lock, and only when WatchNetwork subscribed.
        if (unsubscribeNetwork)
        {
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        }

        // An evaluation already running may still finish after this point.
        _watcher?.Dispose();
        _revalidateTimer?.Dispose();
    }

    /// <summary>
    /// The hourly re-verify is the fallback when the file watcher or network notifications could
    /// not be set up.
    /// </summary>
    internal static readonly TimeSpan RevalidateInterval = TimeSpan.FromHours(1);
    private static readonly TimeSpan Debounce = TimeSpan.FromSeconds(1);

    /// <summary>How long a network change burst is waited out before re-verifying.</summary>
    internal static readonly TimeSpan NetworkDebounce = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Re-checks while the machine binding is still refused after start-up, as elapsed time
    /// from the service's own start: 10 and 30 seconds, then 1, 2, 5 and 10 minutes.
    /// </summary>
    internal static readonly TimeSpan[] AfterStartRechecks =
    [
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(10),
    ];

    /// <summary>Result codes of the licence library's verify calls.</summary>
    private enum LicenceStatus
    {
        /// <summary>
        /// These values must match the library's verify result codes; StatusReason maps them to
        /// reason text.
        /// </summary>
        Valid = 0,
        Grace = 1,
        Unsupported = -2,
        BadSignature = -3,
        Expired = -4,
        NotYetValid = -5,
    }

    /// <summary>Verdict statuses under which a withdrawal concerns the whole licence, not one seat.</summary>
    private enum VerdictStatus : byte
    {
        /// <summary>
        /// Values as the library reports them in a verdict's status byte.
        /// </summary>
        Revoked = 2,
        Expired = 3,
    }
}
