/*
 * Reports display adapter arrivals, removals and driver changes to three caller-supplied sinks.
 * Start registers one class-wide Configuration Manager subscription, opens and subscribes to each
 * adapter already present, and starts a timer that hands the registry driver signature to the
 * Signature sink. Class and per-handle notifications arrive on PnP threads. They report to the
 * sinks at once and queue Track or Untrack on the thread pool, and those two share _byPath and
 * _byId under _lock. Dispose stops the timer, drops the class subscription and releases every
 * tracked handle, and after it Track adds nothing.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using static Microsoft.Extensions.Logging.LoggerExtensions;

namespace Lanverel.SensorService.Stability;

/// <summary>
/// Watches the display adapters through Configuration Manager. Adapter interfaces arriving and
/// going away are heard through a class-wide subscription, and each present adapter is opened
/// and subscribed to by handle with CM_Register_Notification, so a query-remove, an abandoned
/// removal and a completed removal are each reported.
///
/// The handle is closed as soon as Windows asks to remove the adapter, so the watch never holds
/// a removal up. A driver change the notifications miss is caught by polling the driver
/// signature from the registry.
/// </summary>
internal sealed class DisplayAdapterWatcher : IDisposable
{
    /// <summary>
    /// Interface class used both for the class-wide subscription in Start and for enumeration in
    /// PresentInterfaces.
    /// </summary>
    internal static readonly Guid DisplayAdapterInterface = new("5B45201D-F2F2-4F3B-85BB-30FF1F953599");
    /// <summary>
    /// Period of the Timer that Start creates; its first tick fires immediately.
    /// </summary>
    public static readonly TimeSpan SignaturePollInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Registry key whose four-digit subkeys ReadDriverSignature reads.
    /// </summary>
    private const string DisplayClassKey =
        @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
    private const uint CR_SUCCESS = 0;
    private const uint CR_BUFFER_SMALL = 0x1A;
    private const uint ERROR_SUCCESS = 0;
    private const uint CM_GET_DEVICE_INTERFACE_LIST_PRESENT = 0;
    private const uint FILE_SHARE_READ = 0x0000_0001;
    private const uint FILE_SHARE_WRITE = 0x0000_0002;
    private const uint OPEN_EXISTING = 3;
    /// <summary>
    /// OnClassEvent needs more than this many bytes of event data before it reads a string here.
    /// </summary>
    private const int EventDataSymbolicLinkOffset = 24;

    /// <summary>
    /// CM_NOTIFY_FILTER: a fixed header followed by the union that names what is watched,
    /// padded to the size Windows expects.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 416)]
    private struct CmNotifyFilter
    {
        /// <summary>
        /// Set by NewFilter from Marshal.SizeOf, so it carries the full padded size rather than the
        /// header alone.
        /// </summary>
        [FieldOffset(0)] public uint Size;
        [FieldOffset(4)] public uint Flags;
        [FieldOffset(8)] public CmNotifyFilterType FilterType;
        [FieldOffset(12)] public uint Reserved;
        // FileHandle shares the Guid off CM_NOTIFY_FILTER_0: a Guid for a device interface, a
        // handle for a device handle.
        [FieldOffset(16)] public Guid ClassGuid;
        /// <summary>
        /// Carries the raw adapter handle when FilterType is DeviceHandle; OpenAndRegister fills
        /// it.
        /// </summary>
        [FieldOffset(16)] public nint Target;
    }

    private enum CmNotifyFilterType : uint
    {
        DeviceInterface = 0,
        DeviceHandle = 1,
    }

    /// <summary>
    /// OnClassEvent acts only on the two interface actions, and OnHandleEvent only on query-remove,
    /// its failure and the two removal actions; any other action falls through its switch
    /// untouched.
    /// </summary>
    private enum CmNotifyAction : uint
    {
        DeviceInterfaceArrival = 0,
        DeviceInterfaceRemoval = 1,
        DeviceQueryRemove = 2,
        DeviceQueryRemoveFailed = 3,
        DeviceRemovePending = 4,
        DeviceRemoveComplete = 5,
    }

    // WINAPI is stdcall on x86 and the regular Windows x64 calling convention elsewhere.
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate uint CmNotifyCallback(
        nint notify, nint context, CmNotifyAction action, nint eventData, uint eventDataSize);

    [DllImport("CfgMgr32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint CM_Register_Notification(
        ref CmNotifyFilter filter, nint context, CmNotifyCallback callback, out nint notifyContext);

    [DllImport("CfgMgr32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint CM_Unregister_Notification(nint notifyContext);

    [DllImport("CfgMgr32.dll", CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint CM_Get_Device_Interface_List_SizeW(
        out uint length, ref Guid interfaceClass, string? deviceId, uint flags);

    [DllImport("CfgMgr32.dll", CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint CM_Get_Device_Interface_ListW(
        ref Guid interfaceClass, string? deviceId, [Out] char[] buffer, uint length, uint flags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern SafeFileHandle CreateFileW(
        string fileName, uint desiredAccess, uint shareMode, nint securityAttributes,
        uint creationDisposition, uint flagsAndAttributes, nint templateFile);

    /// <summary>
    /// One opened adapter. Id is the context given to CM_Register_Notification, so a callback finds
    /// its entry through _byId. Handle is null and Notify is zero once released.
    /// </summary>
    private sealed class Tracked
    {
        public required string Path { get; init; }
        public required int Id { get; init; }
        public SafeFileHandle? Handle;
        public nint Notify;
    }

    private readonly Sinks _sinks;
    private readonly ILogger _log;
    /// <summary>
    /// Held in fields so the delegates stay reachable for as long as native code may call them; a
    /// delegate built inline at the call could be collected while still registered.
    /// </summary>
    private readonly CmNotifyCallback _classCallback;
    private readonly CmNotifyCallback _handleCallback;
    private readonly object _lock = new();
    private readonly Dictionary<string, Tracked> _byPath = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, Tracked> _byId = new();
    /// <summary>
    /// Paths already logged as failing to open or subscribe, so repeated attempts on one adapter
    /// log only once; it is never cleared.
    /// </summary>
    private readonly HashSet<string> _openFailuresLogged = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ids only grow, so a retracked path gets a new Id and a late callback carrying an old Id
    /// finds nothing in _byId.
    /// </summary>
    private int _nextId;
    private nint _classNotify;
    private Timer? _poll;
    /// <summary>
    /// 1 while PollSignature runs and 0 otherwise, set and cleared only with Interlocked.
    /// </summary>
    private int _polling;
    private bool _disposed;

    /// <summary>
    /// Changing receives the adapter path, a reason, and true only for a query-remove. Activity
    /// receives a note. Signature receives ReadDriverSignature's result, which may be null.
    /// </summary>
    public sealed record Sinks(Action<string, string, bool> Changing, Action<string> Activity,
        Action<string> Signature);

    public DisplayAdapterWatcher(Sinks sinks, ILogger log)
    {
        _sinks = sinks;
        _log = log;
        _classCallback = OnClassEvent;
        _handleCallback = OnHandleEvent;
    }

    public void Start()
    {
        // Off Windows nothing is registered and no poll timer starts.
        if (!OperatingSystem.IsWindows()) return;

        try
        {
            var class_ = NewFilter(CmNotifyFilterType.DeviceInterface);
            class_.ClassGuid = DisplayAdapterInterface;
            // Registered before enumerating, so an adapter arriving during enumeration is still
            // heard; Track ignores a path it already holds.
            var result = CM_Register_Notification(ref class_, 0, _classCallback, out _classNotify);
            if (result != CR_SUCCESS)
            {
                // Zero means there is no class subscription, so Dispose skips unregistering it.
                _classNotify = 0;
                _log.LogWarning($"[gpu-driver] could not watch the display adapters (CM_Register_Notification {result}); a driver change is seen only from its version");
            }

            foreach (var path in PresentInterfaces())
                Track(path);

            _log.LogInformation($"[gpu-driver] watching {_byPath.Count} display adapter(s) for a driver change");
        }
        catch (Exception ex)
        {
            // The error is logged and swallowed, and the poll timer below still starts.
            _log.LogWarning("[gpu-driver] display adapter watch did not start: " + ex.GetType().Name + ": " + ex.Message);
        }

        // The driver signature catches a change the notifications never see.
        _poll = new Timer(_ => PollSignature(), null, TimeSpan.Zero, SignaturePollInterval);
    }

    /// <summary>
    /// The adapters Windows can name right now, by the path CreateFile opens for them.
    /// </summary>
    public static IReadOnlyList<string> PresentInterfaces()
    {
        if (!OperatingSystem.IsWindows()) return [];

        var class_ = DisplayAdapterInterface;
        // Size and list are two calls, and the list can grow between them. Three CR_BUFFER_SMALL
        // answers in a row yield an empty list.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var size = CM_Get_Device_Interface_List_SizeW(out var length, ref class_, null, CM_GET_DEVICE_INTERFACE_LIST_PRESENT);
            // A failure or a zero length reads as no adapters present.
            if (size != CR_SUCCESS || length == 0) return [];

            var buffer = new char[length];
            var got = CM_Get_Device_Interface_ListW(ref class_, null, buffer, length, CM_GET_DEVICE_INTERFACE_LIST_PRESENT);
            if (got == CR_BUFFER_SMALL) continue; // Something arrived between the size and the list, ask again.
            if (got != CR_SUCCESS) return [];

            // A multi-string, each name ended by a NUL, closed by one more.
            return new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        }
        return [];
    }

    /// <summary>Whether the path is still one of the adapters Windows knows, ignoring case.</summary>
    public static bool IsPresent(string path) =>
        PresentInterfaces().Contains(path, StringComparer.OrdinalIgnoreCase);

    // ================================================================== WATCHING

    /// <summary>
    /// The identity of the present driver: for each display class adapter, the hardware ID it
    /// binds to, the driver version and the driver date.
    /// Null means the state could not be read, which reads as unknown rather than as a value.
    /// </summary>
    public static string? ReadDriverSignature()
    {
        if (!OperatingSystem.IsWindows()) return null;

        try
        {
            using var class_ = Registry.LocalMachine.OpenSubKey(DisplayClassKey);
            if (class_ is null) return null;

            var adapters = new List<string>();
            // Sorted ordinally so the same registry state always yields the same string.
            foreach (var name in class_.GetSubKeyNames().Order(StringComparer.Ordinal))
            {
                // Only subkeys named by exactly four ASCII digits, such as 0000, are read; any
                // other name is skipped.
                if (name.Length != 4 || !name.All(char.IsAsciiDigit)) continue;
                using var adapter = class_.OpenSubKey(name);
                if (adapter is null) continue;
                // An entry looks like 0000=id|version|date. A missing value becomes empty between
                // its bars.
                adapters.Add($"{name}={adapter.GetValue("MatchingDeviceId")}|{adapter.GetValue("DriverVersion")}|{adapter.GetValue("DriverDate")}");
            }
            // No qualifying subkeys gives an empty string, which is distinct from the null
            // returned for an unreadable key.
            return string.Join(";", adapters);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void PollSignature()
    {
        // A poll that starts while another is still running is skipped rather than queued.
        if (Interlocked.CompareExchange(ref _polling, 1, 0) != 0) return;
        // Runs on a thread-pool thread. A throwing sink is logged, the flag is cleared, and the
        // next tick runs as usual.
        try { _sinks.Signature(ReadDriverSignature()); }
        catch (Exception ex) { _log.LogInformation("[gpu-driver] driver version check failed: " + ex.GetType().Name); }
        finally { Interlocked.Exchange(ref _polling, 0); }
    }

    private void Track(string path)
    {
        lock (_lock)
        {
            // Nothing is opened after Dispose or for a path already tracked.
            if (_disposed || _byPath.ContainsKey(path)) return;
            // The Id is used up even when opening fails.
            var tracked = new Tracked { Path = path, Id = ++_nextId };
            // Opened and registered inside the lock, so two concurrent Track calls for one path
            // cannot both register.
            if (!OpenAndRegister(tracked)) return;
            // Only a fully registered adapter enters the maps. A failed one is tried again on its
            // next arrival event.
            _byPath[path] = tracked;
            _byId[tracked.Id] = tracked;
        }
    }

    /// <summary>
    /// Opens the adapter with no access at all and subscribes to its notifications by that
    /// handle, which stays open until Windows asks to remove the adapter or it is released.
    /// </summary>
    private bool OpenAndRegister(Tracked tracked)
    {
        // Desired access 0 with read and write sharing: the handle serves only to subscribe by,
        // not to use the device.
        var handle = CreateFileW(tracked.Path, 0, FILE_SHARE_READ | FILE_SHARE_WRITE, 0, OPEN_EXISTING, 0, 0);
        if (handle.IsInvalid)
        {
            var error = Marshal.GetLastWin32Error();
            handle.Dispose();
            if (_openFailuresLogged.Add(tracked.Path))
                _log.LogInformation($"[gpu-driver] could not open display adapter {tracked.Path} (error {error}); its driver change is seen when it has gone");
            return false;
        }

        var filter = NewFilter(CmNotifyFilterType.DeviceHandle);
        // Only the raw value goes into the filter. The SafeFileHandle stays owned by tracked, so
        // Release or the query-remove branch closes it.
        filter.Target = handle.DangerousGetHandle();
        // tracked.Id is passed as the context, which OnHandleEvent receives back.
        var result = CM_Register_Notification(ref filter, tracked.Id, _handleCallback, out var notify);
        if (result != CR_SUCCESS)
        {
            // Closed here because no entry will own it.
            handle.Dispose();
            if (_openFailuresLogged.Add(tracked.Path))
                _log.LogInformation($"[gpu-driver] could not watch display adapter {tracked.Path} (CM_Register_Notification {result})");
            return false;
        }

        tracked.Handle = handle;
        tracked.Notify = notify;
        return true;
    }

    /// <summary>
    /// Drops an adapter that is no longer there. The notifications call in here on a thread of
    /// their own, so the callback itself never blocks.
    /// </summary>
    private void Untrack(string path)
    {
        Tracked? tracked;
        lock (_lock)
        {
            // Removed under the lock, then released outside it, so native unregistering never runs
            // while _lock is held.
            if (!_byPath.Remove(path, out tracked)) return;
            _byId.Remove(tracked.Id);
        }
        Release(tracked);
    }

    private static void Release(Tracked tracked)
    {
        // Unregistered before the watched handle is closed. Zeroing both makes a second Release a
        // no-op.
        if (tracked.Notify != 0)
        {
            CM_Unregister_Notification(tracked.Notify);
            tracked.Notify = 0;
        }
        tracked.Handle?.Dispose();
        tracked.Handle = null;
    }

    /// <summary>
    /// Runs on a PnP thread. Nothing in it may block on another driver, so it answers at once
    /// and leaves the rest of the work to the thread pool.
    /// </summary>
    private uint OnHandleEvent(nint notify, nint context, CmNotifyAction action, nint eventData, uint eventDataSize)
    {
        try
        {
            Tracked? tracked;
            // The context is the Id given at registration. An entry already untracked, or cleared
            // by Dispose, is ignored.
            lock (_lock) _byId.TryGetValue((int)context, out tracked);
            if (tracked is null) return CR_SUCCESS;

            switch (action)
            {
                case CmNotifyAction.DeviceQueryRemove:
                    // The handle is closed so the removal is not held up by this watch.
                    _sinks.Changing(tracked.Path, "Windows is removing the adapter (query-remove)", true);
                    // Under _lock so this cannot race another path that clears the same handle.
                    // Notify stays registered until Untrack releases the entry.
                    lock (_lock)
                    {
                        tracked.Handle?.Dispose();
                        tracked.Handle = null;
                    }
                    break;
                case CmNotifyAction.DeviceQueryRemoveFailed:
                    _sinks.Activity("an adapter removal was called off");
                    // The old entry, whose handle was closed at query-remove, is dropped, and the
                    // path is tracked again with a fresh handle and a new Id.
                    ThreadPool.QueueUserWorkItem(_ => { Untrack(tracked.Path); Track(tracked.Path); });
                    break;
                case CmNotifyAction.DeviceRemovePending:
                case CmNotifyAction.DeviceRemoveComplete:
                    _sinks.Changing(tracked.Path, "the adapter was removed", false);
                    // Off this thread, because releasing the handle from inside its own
                    // callback is not something CfgMgr promises to allow.
                    ThreadPool.QueueUserWorkItem(_ => Untrack(tracked.Path));
                    break;
            }
        }
        catch (Exception ex)
        {
            _log.LogInformation("[gpu-driver] adapter notification failed: " + ex.GetType().Name + ": " + ex.Message);
        }
        // Success is returned on every path, including after an exception, so this watch does not
        // refuse a query-remove.
        return CR_SUCCESS;
    }

    /// <summary>
    /// Display adapter interfaces coming and going, which is how an adapter that was not
    /// present at start is picked up once it arrives.
    /// </summary>
    private uint OnClassEvent(nint notify, nint context, CmNotifyAction action, nint eventData, uint eventDataSize)
    {
        try
        {
            // CM_NOTIFY_EVENT_DATA.u.DeviceInterface.SymbolicLink, a string at offset 24.
            if (eventData == 0 || eventDataSize <= EventDataSymbolicLinkOffset) return CR_SUCCESS;
            // Read as a NUL-terminated UTF-16 string.
            var path = Marshal.PtrToStringUni(eventData + EventDataSymbolicLinkOffset);
            if (string.IsNullOrEmpty(path)) return CR_SUCCESS;

            switch (action)
            {
                case CmNotifyAction.DeviceInterfaceArrival:
                    _sinks.Activity("a display adapter arrived");
                    // Track ignores a path already present, so an arrival for an adapter
                    // enumerated at Start does nothing more.
                    ThreadPool.QueueUserWorkItem(_ => Track(path));
                    break;
                case CmNotifyAction.DeviceInterfaceRemoval:
                    _sinks.Changing(path, "a display adapter went away", false);
                    ThreadPool.QueueUserWorkItem(_ => Untrack(path));
                    break;
            }
        }
        catch (Exception ex)
        {
            _log.LogInformation("[gpu-driver] adapter class notification failed: " + ex.GetType().Name + ": " + ex.Message);
        }
        return CR_SUCCESS;
    }

    public void Dispose()
    {
        List<Tracked> tracked;
        lock (_lock)
        {
            // Only the first call does anything; later calls return at once.
            if (_disposed) return;
            _disposed = true;
            // Copied and cleared under the lock and released after it, so callbacks arriving
            // meanwhile find no entry.
            tracked = [.. _byPath.Values];
            _byPath.Clear();
            _byId.Clear();
        }
        // Stopped first so no new poll starts; a poll already running may still finish.
        _poll?.Dispose();
        if (_classNotify != 0)
        {
            CM_Unregister_Notification(_classNotify);
            _classNotify = 0;
        }
        foreach (var adapter in tracked) Release(adapter);
    }

    /// <summary>
    /// Flags and Reserved stay zero, and the caller fills the union field.
    /// </summary>
    private static CmNotifyFilter NewFilter(CmNotifyFilterType type) => new()
    {
        Size = (uint)Marshal.SizeOf<CmNotifyFilter>(),
        FilterType = type,
    };
}
