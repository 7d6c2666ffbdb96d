using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Fps.Capture;

/// <summary>
/// The live present-capture source, over LanverelPresent.dll. The
/// service owns the trace session.
/// </summary>
internal sealed class NativePresentSource : IPresentSource
{
    public const string SessionName = "Lanverel-Present";

    private const int DrainCapacity = 4096;    // ~68 s of 60 fps, ~11 s at 360 Hz
    private const int ErrorAccessDenied = 5;
    private const int ErrorAlreadyExists = 183;

    private readonly Microsoft.Extensions.Logging.ILogger? _logger;
    private readonly uint _flags;
    private IntPtr _session;
    private bool _threadCpuUnsupported;
    private readonly Native.ApFrame[] _buffer = new Native.ApFrame[DrainCapacity];

    // last Win32 error from Start, so the caller can say WHY (5 = the host
    // process lacks admin: only an elevated service can start a kernel trace)
    public int LastError { get; private set; }

    /// <summary>
    /// Stays capture_off until Start succeeds, and returns to it on Stop.
    /// </summary>
    public string? Unavailable { get; private set; } = "capture_off";

    /// <summary>The one place that decides which trace features to turn on.</summary>
    public NativePresentSource(Microsoft.Extensions.Logging.ILogger? logger = null,
        bool trackGpu = true, bool trackFrameType = true)
    {
        _logger = logger;
        // The orphan flag is always set, so ap_start stops a same-named session that a crashed run
        // left behind.
        _flags = Native.AP_STOP_ORPHAN
               | (trackGpu ? Native.AP_TRACK_GPU : 0u)
               | (trackFrameType ? Native.AP_TRACK_FRAME_TYPE : 0u);
    }

    /// <summary>Whether the loaded DLL is the one this service was built against.</summary>
    public static bool IsAvailable(Microsoft.Extensions.Logging.ILogger? logger = null)
    {
        try
        {
            var v = Native.ap_abi_version();
            if (v != Native.AbiVersion)
            {
                logger?.LogWarning(
                    "LanverelPresent.dll speaks ABI {Abi}, expected {Expected}; capture off",
                    v, Native.AbiVersion);
                return false;
            }
            return true;
        }
        catch (DllNotFoundException)
        {
            // the normal state on a dev/test host: the DLL ships with the
            // installed service
            logger?.LogInformation("LanverelPresent.dll not beside the service; capture off");
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            logger?.LogWarning("LanverelPresent.dll lacks ap_abi_version; capture off");
            return false;
        }
    }

    public bool Start()
    {
        // Already started: a repeat call is a no-op.
        if (_session != IntPtr.Zero) return true;

        var total = Stopwatch.StartNew();
        if (!IsAvailable(_logger))
        {
            Unavailable = "capture_off";
            return false;
        }
        // Time of the ABI probe; on the first call into the DLL this includes loading it.
        var load = total.ElapsedMilliseconds;
        var rc = Native.ap_start(SessionName, _flags, out var session);
        var start = total.ElapsedMilliseconds - load;
        // Set on success too, where it is 0.
        LastError = rc;
        if (rc == 0)
        {
            // Only a successful start keeps the handle; every other method checks it for zero.
            _session = session;
            Unavailable = null;
            // ap_start also sweeps a crashed predecessor; the DLL reports
            // how long each step took so a slow start shows up in the log
            Native.ap_start_timing(out var sweep, out var trace);
            _logger?.LogInformation(
                "Present capture session started; DLL load {LoadMs} ms, "
                + "ap_start {StartMs} ms (orphan stop {OrphanMs} ms, trace session {SessionMs} ms)",
                load, start, sweep, trace);
            return true;
        }
        // access denied means the service lacks the rights for a trace
        // session; already-exists means the session is held elsewhere
        var reason = rc switch
        {
            ErrorAccessDenied => "access_denied",
            ErrorAlreadyExists => "session_conflict",
            _ => "capture_off",
        };
        Unavailable = reason;
        _logger?.LogWarning(
            "Present capture session did not start (Win32 {Code}); {Reason}",
            rc, reason);
        return false;
    }

    public void Stop()
    {
        if (_session == IntPtr.Zero) return;
        Native.ap_stop(_session);
        _session = IntPtr.Zero;
        Unavailable = "capture_off";
        _logger?.LogInformation("Present capture session stopped");
    }

    public int Drain(List<PresentEvent> into)
    {
        // Nothing is drained before Start or after Stop.
        if (_session == IntPtr.Zero) return 0;
        var total = 0;
        // keep draining until a call comes back short of the array, so a
        // burst larger than the buffer is not left behind
        int n;
        do
        {
            n = Native.ap_drain(_session, _buffer, _buffer.Length);
            // A negative result is the negated Win32 code; frames from earlier passes stay in into
            // and in the total.
            if (n < 0)
            {
                _logger?.LogWarning("Present drain failed (Win32 {Code})", -n);
                break;
            }
            for (var i = 0; i < n; i++)
            {
                // ref readonly avoids copying the 56-byte record.
                ref readonly var f = ref _buffer[i];
                // Present modes above 4 become ComposedCopyCpuGpu and frame types above 3 become
                // Unspecified.
                into.Add(new PresentEvent(
                    (int)f.ProcessId,
                    (long)f.PresentQpc,
                    (long)f.DisplayQpc,
                    f.GpuBusyMs,
                    (PresentMode)Math.Min(f.PresentMode, 4u),
                    (FrameType)Math.Min(f.FrameType, 3u),
                    f.Dropped != 0));
            }
            total += n;
        } while (n >= _buffer.Length);
        return total;
    }

    internal sealed record SourceStatus(
        bool Running,
        uint EventsLost,
        uint BuffersLost,
        uint PresentsOverflowed,
        double BufferFillPct,
        long QpcFrequency,
        bool QueryOk);

    public SourceStatus? Status()
    {
        if (_session == IntPtr.Zero) return null;
        // The status fields are used even when the call fails; QueryOk records whether rc was 0.
        var rc = Native.ap_get_status(_session, out var s);
        return new SourceStatus(
            s.Running != 0, s.EventsLost, s.BuffersLost, s.PresentsOverflowed,
            s.BufferFillPct, (long)s.QpcFrequency, rc == 0);
    }

    /// <summary>
    /// CPU the capture thread has spent in THIS process so far. Null where
    /// the loaded DLL predates the export or the query fails.
    /// </summary>
    public TimeSpan? ConsumerCpu()
    {
        // After the export is once found missing, it is never probed again.
        if (_session == IntPtr.Zero || _threadCpuUnsupported) return null;
        try
        {
            var rc = Native.ap_thread_cpu_100ns(_session, out var hundredNs);
            // TimeSpan ticks are 100 ns, so the count converts without scaling.
            return rc == 0 ? TimeSpan.FromTicks((long)hundredNs) : null;
        }
        catch (EntryPointNotFoundException)
        {
            // older DLL: stop asking and report no measurement
            _threadCpuUnsupported = true;
            _logger?.LogInformation("LanverelPresent.dll predates ap_thread_cpu_100ns; "
                + "the capture cost counts the managed side only");
            return null;
        }
    }

    /// <summary>
    /// Dispose only stops the session, so disposing twice or after Stop is a no-op.
    /// </summary>
    public void Dispose() => Stop();

    private static class Native
    {
        private const string Dll = "LanverelPresent";
        // must equal the ABI version the native DLL reports
        public const int AbiVersion = 1;

        /// <summary>
        /// Bit values must match the native flags; they are ORed into one word for ap_start.
        /// </summary>
        public const uint AP_TRACK_GPU = 1u;
        public const uint AP_TRACK_FRAME_TYPE = 2u;
        public const uint AP_STOP_ORPHAN = 4u;

        /// <summary>
        /// Field order and sizes must match the native record: ap_drain fills an array of these, 56
        /// bytes each with no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct ApFrame
        {
            public uint ProcessId;
            public uint FrameType;
            public ulong PresentQpc;
            public ulong DisplayQpc;
            public double GpuBusyMs;
            public uint PresentMode;
            public uint Dropped;
            public ulong Swapchain;
            public uint FrameId;
            public uint Reserved;
        }

        /// <summary>
        /// Must match the native status struct, 32 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct ApStatus
        {
            public uint Running;
            public uint EventsLost;
            public uint BuffersLost;
            public uint PresentsOverflowed;
            public double BufferFillPct;
            public ulong QpcFrequency;
        }

        /// <summary>
        /// Unicode, so the session name crosses as UTF-16.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern int ap_start(string sessionName, uint flags, out IntPtr session);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern int ap_drain(IntPtr session, [Out] ApFrame[] frames, int capacity);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern int ap_get_status(IntPtr session, out ApStatus status);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern void ap_stop(IntPtr session);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern int ap_stop_orphaned(string sessionName);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern void ap_start_timing(out uint orphanStopMs, out uint sessionStartMs);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern int ap_thread_cpu_100ns(IntPtr session, out ulong hundredNs);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern int ap_abi_version();
    }
}
