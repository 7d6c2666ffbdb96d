/*
 * Sends hardware register access to a kernel driver's control device through buffered
 * DeviceIoControl calls. The access covers port bytes, MSR and SMN dwords, windows of EC RAM, ACPI
 * EC registers and an exclusive EC RAM control session. One lazily opened shared handle serves
 * most calls, and every IOCTL here is issued while holding _sync. That lock also guards the EC RAM
 * state: the wanted flag, the per-handle capability probe and the handle the read window was
 * enabled on. EC RAM reads need the probe and the enable step to succeed first. Control sessions
 * instead open their own handle and keep it until released.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using LibreHardwareMonitor.Interop;

namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// IPortIo backend that sends port I/O, MSR and SMN reads, EC RAM reads and ACPI EC reads to the EC driver's
/// control device as buffered IOCTLs.
/// </summary>
internal static class PortIoBackend
{
    // A failed CreateFile leaves _device null; further open attempts wait this long, so a late-loading driver is still found.
    private const string DevicePath = "\\\\.\\LanverelMsr";
    /// <summary>
    /// Backoff window after a failed open, compared against Environment.TickCount64. A failure at
    /// tick 10000 makes calls up to tick 11999 return null without touching CreateFile, and the
    /// first call at 12000 or later tries again.
    /// </summary>
    private const int RetryProbeAfterMs = 2000;
    // FILE_DEVICE_UNKNOWN.
    private const uint FileDeviceUnknown = 0x00000022;
    // GENERIC_READ | GENERIC_WRITE.
    private const uint GenericReadWrite = 0xC0000000;
    /// <summary>
    /// Shared handle used by every call except the control session; set only by Device(), which
    /// replaces it only when it is null or invalid.
    /// </summary>
    private static SafeFileHandle? _device;
    /// <summary>
    /// Read attempt counter. ReadPortByte bumps it before the IOCTL, while TryReadPortByte bumps it
    /// only after a successful read.
    /// </summary>
    internal static long ReadCount;
    internal static long WriteCount;
    internal static long MsrReadCount;
    internal static long SmnReadCount;
    /// <summary>
    /// Bumped by failed WritePortByte IOCTLs and by CountRefusal, always together with the
    /// per-thread t_writeRefusals.
    /// </summary>
    internal static long WriteRefusedCount;

    /// <summary>
    /// These four codes are built by the Kernel32 helper; the EC RAM and capability codes below use
    /// the local CtlCode with the same device type, so 0x801 here and CtlCode(0x801,
    /// FileReadAccess) in TryReadPortByte name the same driver function.
    /// </summary>
    private static readonly Kernel32.IOControlCode IoctlReadPort = new(FileDeviceUnknown, 0x801, Kernel32.IOControlCode.Access.Read);
    private static readonly Kernel32.IOControlCode IoctlWritePort = new(FileDeviceUnknown, 0x802, Kernel32.IOControlCode.Access.Write);
    private static readonly Kernel32.IOControlCode IoctlReadMsr = new(FileDeviceUnknown, 0x800, Kernel32.IOControlCode.Access.Read);
    private static readonly Kernel32.IOControlCode IoctlReadSmn = new(FileDeviceUnknown, 0x803, Kernel32.IOControlCode.Access.Read);
    private static readonly object _sync = new();
    /// <summary>
    /// -1 means no failed open is pending; any other value is the tick of the last failed
    /// CreateFile.
    /// </summary>
    private static long _lastFailedProbeTicks = -1;
    /// <summary>
    /// CtlCode(0x804, 1) = 0x220000 | (1 &lt;&lt; 14) | (0x804 &lt;&lt; 2) = 0x220000 | 0x4000 |
    /// 0x2010 = 0x226010.
    /// </summary>
    private static readonly uint IoctlCapabilitiesCode = CtlCode(0x804, 1);
    private const uint FileReadAccess = 1;
    private const uint FileWriteAccess = 2;
    /// <summary>
    /// Bit in the capability dword (reply offset 4) that ProbeCapableLocked tests to decide EC RAM
    /// reads are supported.
    /// </summary>
    private const uint CapEcRamRead = 0x8;
    private static readonly uint IoctlEcRamEnableCode = CtlCode(0x805, FileWriteAccess);
    private static readonly uint IoctlEcRamReadCode = CtlCode(0x806, FileWriteAccess);
    private const uint EcRamEnableVersion = 1;
    private const uint EcRamFlagRead = 0x1;
    private const int CapabilitiesSize = 12;
    private const int EcRamEnableRequestSize = 8;
    private const int EcRamInfoSize = 36;
    private const int EcRamReadRequestSize = 6;
    private const int EcRamReadResultHeader = 16;
    /// <summary>
    /// 16-byte header (transfer status dword, wait-microseconds dword, then padding) followed by up
    /// to 256 data bytes, so one read call covers at most 256 bytes.
    /// </summary>
    private const int EcRamReadResultSize = EcRamReadResultHeader + 256;
    // Win32 error codes surfaced at the plugin seam for the known retry classes.
    private const int ErrorInvalidFunction = 1;
    private const int ErrorNotReady = 21;
    private const int ErrorInvalidHandle = 6;
    private const int ErrorInvalidData = 13;
    private const int ErrorBusy = 170;
    /// <summary>
    /// Set by SetEcRamWanted even while no device is open, so the wish applies once a device
    /// appears; reads return Refused while it is false.
    /// </summary>
    private static bool _ecRamWanted;
    /// <summary>
    /// Handle on which the read window was last enabled; compared by reference, so a reopened
    /// device counts as not enabled and gets a new enable request.
    /// </summary>
    private static SafeFileHandle? _ecRamEnabledOn;
    /// <summary>Handle the capability flags were probed on; a reopened device is probed again.</summary>
    private static SafeFileHandle? _capProbedOn;
    /// <summary>
    /// Raw capability dword from the most recent probe; 0 when the probe failed or returned fewer
    /// than 8 bytes.
    /// </summary>
    private static uint _capFlags;
    private static bool _ecRamCapable;

    /// <summary>
    /// Reply of the last enable request that returned a full 36-byte info block; a failed request
    /// leaves the previous value in place.
    /// </summary>
    private static EcRamDriverInfo? _ecRamLastInfo;
    /// <summary>
    /// Busy EC RAM reads whose result still carried non-zero data bytes. Counted per read, not per attempt.
    /// </summary>
    internal static long EcRamBusyWithData;

    /// <summary>
    /// Capability bit for exclusive control sessions, tested by EcRamControlAvailable and
    /// TakeEcRamControl.
    /// </summary>
    private const uint CapEcRamControl = 0x10;
    private const uint EcRamFlagControl = 0x2;
    private const byte EcRamSchemeExact = 1;
    private static readonly uint IoctlEcRamTransactCode = CtlCode(0x807, FileWriteAccess);
    private static readonly uint IoctlEcRamStatusCode = CtlCode(0x808, FileReadAccess);
    private const int EcRamTransactRequestSize = 776;
    private const int EcRamTransactResultSize = 528;
    private const int EcRamStatusSize = 104;
    /// <summary>
    /// Transact and status buffers are reused across calls to avoid per-call allocation, so every
    /// use of them must stay inside the _sync lock.
    /// </summary>
    private static readonly byte[] s_transactRequest = new byte[EcRamTransactRequestSize];
    private static readonly byte[] s_transactResult = new byte[EcRamTransactResultSize];
    private static readonly byte[] s_statusBuffer = new byte[EcRamStatusSize];
    /// <summary>
    /// Dedicated handle for the exclusive control session, separate from _device; disposing it in
    /// ReleaseEcRamControl ends the session.
    /// </summary>
    private static SafeFileHandle? s_controlHandle;
    /// <summary>
    /// Port pair the session was taken for. A repeated TakeEcRamControl with the same pair returns
    /// Taken, and one with another pair returns HeldElsewhere.
    /// </summary>
    private static byte s_controlPair;
    internal static long EcRamTransactsOk;
    internal static long EcRamTransactsRefused;
    internal static long EcRamHeldElsewhere;
    internal static long EcRamKeepAliveFailures;

    /// <summary>
    /// Byte-array overload so the EC RAM and ACPI EC paths can lay out requests and parse replies
    /// by offset; SetLastError lets callers read the Win32 error through Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool DeviceIoControlBytes(SafeFileHandle device, uint ioControlCode, byte[]? inBuffer,
        uint inBufferSize, byte[] outBuffer, uint outBufferSize, out uint bytesReturned, IntPtr overlapped);

    /// <summary>
    /// Returns the open driver device, opening it on first use. After a failed open, further attempts wait
    /// <see cref="RetryProbeAfterMs"/> milliseconds.
    /// </summary>
    private static SafeFileHandle? Device()
    {
        // CreateFile happens under the same lock as the IOCTLs, so two first callers cannot both
        // open the device; the share mode None would make a second open fail anyway.
        lock (_sync)
        {
            if (_device != null && !_device.IsInvalid)
                return _device;

            long now = Environment.TickCount64;
            // Inside the backoff window after a failure, return at once rather than retry
            // CreateFile on every sensor poll.
            if (_lastFailedProbeTicks >= 0 && now - _lastFailedProbeTicks < RetryProbeAfterMs)
                return null;

            SafeFileHandle handle = new(Kernel32.CreateFile(DevicePath,
                GenericReadWrite, FileShare.None, IntPtr.Zero,
                FileMode.Open, FileAttributes.Normal, IntPtr.Zero), true);

            if (handle.IsInvalid)
            {
                // Dispose the invalid handle so the failed open does not leave a SafeFileHandle
                // waiting for finalization.
                handle.Dispose();
                _device = null;
                _lastFailedProbeTicks = Environment.TickCount64;
                return null;
            }

            // A successful open clears the backoff, so a later failure starts a fresh window.
            _lastFailedProbeTicks = -1;
            _device = handle;
            return _device;
        }
    }

    /// <summary>True once the driver device can be opened. Probing retries on a slow backoff, no call is cached.</summary>
    public static bool IsAvailable => Device() != null;

    /// <summary>
    /// A missing device and a failed IOCTL both yield 0, so callers cannot tell these from a port
    /// that reads 0; TryReadPortByte reports failure separately.
    /// </summary>
    public static byte ReadPortByte(uint port)
    {
        SafeFileHandle? device = Device();
        if (device == null)
            return 0;

        Interlocked.Increment(ref ReadCount);

        // The cast keeps only the low 16 bits of the port, so 0x10062 addresses port 0x0062.
        PortReadRequest request = new PortReadRequest { Port = (ushort)port, Size = 1 };
        object result = 0u;

        bool ok;
        lock (_sync)
        {
            ok = Kernel32.DeviceIoControl(device, IoctlReadPort, request,
                (uint)Marshal.SizeOf<PortReadRequest>(), result, 4, out _, IntPtr.Zero);
        }

        // Only the low byte of the 4-byte output is the port value.
        return ok ? (byte)((uint)result & 0xFF) : (byte)0;
    }

    public static void WritePortByte(uint port, byte value)
    {
        SafeFileHandle? device = Device();
        if (device == null)
            return;

        // Counted before the IOCTL, so WriteCount includes refused writes.
        Interlocked.Increment(ref WriteCount);

        PortWriteRequest request = new PortWriteRequest
        {
            Port = (ushort)port,
            Size = 1,
            Value = value
        };

        bool ok;
        lock (_sync)
        {
            ok = Kernel32.DeviceIoControl(device, IoctlWritePort, request,
                (uint)Marshal.SizeOf<PortWriteRequest>(), null, 0, out _, IntPtr.Zero);
        }

        if (!ok)
        {
            Interlocked.Increment(ref WriteRefusedCount);
            // The per-thread count lets a caller compare values before and after a sequence of
            // writes on its own thread without seeing refusals from other threads.
            t_writeRefusals++;
        }
    }

    /// <summary>
    /// Write IOCTLs the driver refused on this thread.
    /// </summary>
    [ThreadStatic]
    private static int t_writeRefusals;

    /// <summary>Plugin-side view of <see cref="t_writeRefusals"/>.</summary>
    internal static int ThreadWriteRefusals => t_writeRefusals;

    /// <summary>
    /// The driver returns one 64-bit value that is split into the EDX:EAX halves. For example,
    /// 0x0000000100000002 gives eax = 2 and edx = 1; both stay 0 on failure.
    /// </summary>
    public static bool ReadMsr(uint index, uint processorIndex, out uint eax, out uint edx)
    {
        eax = 0;
        edx = 0;

        SafeFileHandle? device = Device();
        if (device == null)
            return false;

        Interlocked.Increment(ref MsrReadCount);

        MsrReadRequest request = new MsrReadRequest
        {
            Register = index,
            Processor = processorIndex
        };

        object result = 0ul;
        // Timestamp is taken before lock entry, so the budget records time spent waiting for _sync
        // as well as the IOCTL itself.
        long startedAt = Stopwatch.GetTimestamp();
        bool ok;
        lock (_sync)
        {
            ok = Kernel32.DeviceIoControl(device, IoctlReadMsr, request,
                (uint)Marshal.SizeOf<MsrReadRequest>(), result, 8, out _, IntPtr.Zero);
            // Lock wait plus the IOCTL; failed calls are recorded too.
            CorePinBudget.RecordDriverCall(CorePinBudget.ElapsedMs(startedAt));
        }

        if (!ok)
            return false;

        ulong value = (ulong)result;
        eax = (uint)(value & 0xFFFFFFFF);
        edx = (uint)((value >> 32) & 0xFFFFFFFF);
        return true;
    }

    /// <summary>Raw dword from SMN address space.</summary>
    public static bool ReadSmn(uint smnAddress, out uint value)
    {
        // Cleared up front so a missing device or a failed IOCTL yields false with value 0.
        value = 0;

        SafeFileHandle? device = Device();
        if (device == null)
            return false;

        Interlocked.Increment(ref SmnReadCount);

        SmnReadRequest request = new SmnReadRequest { SmnAddress = smnAddress };

        object result = 0u;

        bool ok;
        lock (_sync)
        {
            ok = Kernel32.DeviceIoControl(device, IoctlReadSmn, request,
                (uint)Marshal.SizeOf<SmnReadRequest>(), result, 4, out _, IntPtr.Zero);
        }

        if (!ok)
            return false;

        value = (uint)result;
        return true;
    }

    /// <summary>
    /// For refusals detected outside WritePortByte; it updates the same global and per-thread
    /// counters so both views stay consistent.
    /// </summary>
    internal static void CountRefusal()
    {
        Interlocked.Increment(ref WriteRefusedCount);
        t_writeRefusals++;
    }

    /// <summary>
    /// Same layout as the Windows CTL_CODE macro with device type 0x22 (0x22 &lt;&lt; 16 =
    /// 0x220000) and METHOD_BUFFERED (0). For example, CtlCode(0x806, 2) = 0x220000 | 0x8000 |
    /// 0x2018 = 0x22A018.
    /// </summary>
    private static uint CtlCode(uint function, uint access) =>
        0x220000 | (access << 14) | (function << 2);

    internal static bool EcRamWanted
    {
        get { lock (_sync) return _ecRamWanted; }
    }

    /// <summary>
    /// Records whether EC RAM reads are wanted. On an open device the read window is enabled when wanted, and disabled
    /// when it was enabled on that device and is no longer wanted.
    /// </summary>
    internal static void SetEcRamWanted(bool on)
    {
        // Device() is called before entering the lock; it takes _sync itself, and Monitor locks
        // are reentrant, so calling it inside would also work.
        SafeFileHandle? device = Device();
        lock (_sync)
        {
            _ecRamWanted = on;
            if (device == null)
                return;

            if (on)
            {
                // Enables only when the driver reports EC RAM capability; a failure here leaves
                // _ecRamEnabledOn unset, so the next read retries the enable.
                EnsureEcRamLocked(device);
            }
            else if (ReferenceEquals(_ecRamEnabledOn, device))
            {
                // Flags 0 turns the read window off; the result is ignored and the handle is
                // forgotten regardless, so a later wish re-enables it.
                SendEcRamEnableLocked(device, 0);
                _ecRamEnabledOn = null;
            }
        }
    }

    /// <summary>
    /// Sends the enable request with the wanted flags and returns the driver's reply. Null when there is no device or
    /// the driver lacks EC RAM reads.
    /// </summary>
    internal static EcRamDriverInfo? QueryEcRamInfo()
    {
        SafeFileHandle? device = Device();
        if (device == null)
            return null;

        lock (_sync)
        {
            // Returns null rather than stale info when the current handle lacks the capability.
            if (!ProbeCapableLocked(device))
            {
                return null;
            }

            // Sends the current wish (read flag or 0) and, on a full reply, records whether the
            // window is now enabled on this handle. If the send fails, the info returned below is
            // the one from the last successful request.
            if (SendEcRamEnableLocked(device, _ecRamWanted ? EcRamFlagRead : 0))
                _ecRamEnabledOn = _ecRamWanted ? device : null;

            return _ecRamLastInfo;
        }
    }

    /// <summary>
    /// Reads a window of EC RAM one byte per IOCTL.
    /// </summary>
    internal static EcRamPassOutcome ReadEcRam(byte pair, byte page, byte offset, 
        int length, byte[] into, int intoOffset, out uint waitUs)
        => ReadEcRamCalls(pair, page, offset, length, into, intoOffset, oneCall: false, out waitUs);

    /// <summary>
    /// Reads a window of EC RAM in a single IOCTL.
    /// </summary>
    internal static EcRamPassOutcome ReadEcRamOneCall(byte pair, byte page, byte offset, 
        int length, byte[] into, int intoOffset, out uint waitUs)
        => ReadEcRamCalls(pair, page, offset, length, into, intoOffset, oneCall: true, out waitUs);

    /// <summary>
    /// Checks run in a fixed order: no device gives NoDriver, missing capability gives DriverLacks,
    /// an unwanted or failed enable gives Refused. Only then are reads issued, all under one hold
    /// of _sync so no other IOCTL interleaves within a pass.
    /// </summary>
    private static EcRamPassOutcome ReadEcRamCalls(byte pair, byte page, byte offset, 
        int length, byte[] into, int intoOffset, bool oneCall, out uint waitUs)
    {
        SafeFileHandle? dev = null;
        waitUs = 0;
        dev = Device();
        if (dev == null)
            return EcRamPassOutcome.NoDriver;

        lock (_sync)
        {
            if (!ProbeCapableLocked(dev))
            {
                return EcRamPassOutcome.DriverLacks;
            }

            if (!_ecRamWanted)
            {
                return EcRamPassOutcome.Refused;
            }

            if (!EnsureEcRamLocked(dev))
            {
                return EcRamPassOutcome.Refused;
            }

            if (oneCall)
                return ReadEcRamCallLocked(dev, pair, page, offset, length, into, intoOffset, out waitUs);

            // Each per-byte call reads length 1 at the offset chosen by EcRamReader, reusing the
            // same handle, pair and page captured from this call.
            return EcRamReader.ReadByteByByte(
                (byte at, byte[] buffer, int bufferAt, out uint wait) =>
                    ReadEcRamCallLocked(dev, pair, page, at, 1, buffer, bufferAt, out wait),
                offset, length, into, intoOffset, out waitUs);
        }
    }

    /// <summary>
    /// Request layout: byte 0 pair, byte 1 page, byte 2 offset, byte 3 zero, bytes 4–5 the length
    /// in little-endian order. A 256-byte read, for example, encodes as 0x00, 0x01.
    /// </summary>
    private static EcRamPassOutcome ReadEcRamCallLocked(SafeFileHandle dev, byte pair, byte page,
        byte offset, int length, byte[] into, int intoOffset, out uint waitUs)
    {
        waitUs = 0;
        byte[] request = new byte[EcRamReadRequestSize];
        request[0] = pair;
        request[1] = page;
        request[2] = offset;
        request[4] = (byte)(length & 0xFF);
        request[5] = (byte)((length >> 8) & 0xFF);
        byte[] result = new byte[EcRamReadResultSize];
        bool ok = DeviceIoControlBytes(dev, IoctlEcRamReadCode, request,
            (uint)request.Length, result, (uint)result.Length, out uint transferred, IntPtr.Zero);
        if (!ok)
        {
            int error = Marshal.GetLastWin32Error();
            // ERROR_INVALID_FUNCTION (1) means the driver does not know the code, and
            // ERROR_NOT_READY (21) maps to NotIdentified; any other error is a plain refusal.
            return error switch
            {
                ErrorInvalidFunction => EcRamPassOutcome.DriverLacks,
                ErrorNotReady => EcRamPassOutcome.NotIdentified,
                _ => EcRamPassOutcome.Refused
            };
        }
        // The reply must cover the 16-byte header plus every requested byte; a 4-byte read needs
        // at least 20 bytes transferred.
        if (transferred < EcRamReadResultHeader + length)
            return EcRamPassOutcome.Refused;
        // A non-zero first dword marks the EC as busy. The wait time is still reported, but no
        // data is copied into the caller's buffer.
        uint transfer = BitConverter.ToUInt32(result, 0);
        waitUs = BitConverter.ToUInt32(result, 4);
        if (transfer != 0)
        {
            // Busy replies are scanned for non-zero data bytes only to feed the EcRamBusyWithData
            // statistic; the data itself is discarded.
            int count = 0;
            for (int i = EcRamReadResultHeader; i < EcRamReadResultHeader + length; i++)
            {
                if (result[i] != 0)
                    count++;
            }

            if (count > 0)
                Interlocked.Increment(ref EcRamBusyWithData);
            return EcRamPassOutcome.Busy;
        }
        // Data starts after the 16-byte header and lands at intoOffset, so into must hold at least
        // intoOffset + length bytes.
        Buffer.BlockCopy(result, EcRamReadResultHeader, into, intoOffset, length);
        return EcRamPassOutcome.Ok;
    }

    /// <summary>
    /// Byte at a port through the driver's 0x801 read; false on failure.
    /// </summary>
    internal static bool TryReadPortByte(ushort port, out byte value)
    {
        value = 0;
        SafeFileHandle? dev = Device();
        if (dev == null)
            return false;
        // Hand-built equivalent of the packed PortReadRequest: port low byte, port high byte, size
        // 1.
        byte[] request = { (byte)(port & 0xFF), (byte)(port >> 8), 1 };
        byte[] result = new byte[4];
        lock (_sync)
        {
            if (!DeviceIoControlBytes(dev, CtlCode(0x801, FileReadAccess), request, (uint)request.Length,
                result, (uint)result.Length, out uint transferred, IntPtr.Zero) || transferred < 1)
                return false;
        }
        // Unlike ReadPortByte, only successful reads are counted here.
        Interlocked.Increment(ref ReadCount);
        value = result[0];
        return true;
    }

    /// <summary>Reads the driver's capability flags once per handle; true when EC RAM reads are supported.</summary>
    private static bool ProbeCapableLocked(SafeFileHandle dev)
    {
        // Probe result is cached per handle by reference; a failed probe is cached too, so that
        // handle is not re-asked until the device is reopened.
        if (ReferenceEquals(_capProbedOn, dev))
            return _ecRamCapable;

        byte[] result = new byte[CapabilitiesSize];
        bool ok = DeviceIoControlBytes(dev, IoctlCapabilitiesCode, null, 0,
            result, (uint)result.Length, out uint transferred, IntPtr.Zero);
        // Capability reply is 12 bytes with the flag dword at offset 4; fewer than 8 bytes
        // transferred leaves the flags at 0, and every capability then reads as absent.
        _capFlags = ok && transferred >= 8 ? BitConverter.ToUInt32(result, 4) : 0;
        _ecRamCapable = (_capFlags & CapEcRamRead) != 0;
        _capProbedOn = dev;
        return _ecRamCapable;
    }

    /// <summary>
    /// Idempotent per handle: once enabled on dev, later calls skip both the probe and the IOCTL.
    /// Callers must hold _sync.
    /// </summary>
    private static bool EnsureEcRamLocked(SafeFileHandle dev)
    {
        if (ReferenceEquals(_ecRamEnabledOn, dev))
            return true;

        if (!ProbeCapableLocked(dev))
            return false;

        if (!SendEcRamEnableLocked(dev, EcRamFlagRead))
            return false;

        _ecRamEnabledOn = dev;
        return true;
    }

    /// <summary>
    /// Request is version dword then flags dword. A reply shorter than the full 36-byte info block
    /// counts as failure and leaves _ecRamLastInfo unchanged.
    /// </summary>
    private static bool SendEcRamEnableLocked(SafeFileHandle dev, uint flags)
    {
        byte[] request = new byte[EcRamEnableRequestSize];
        BitConverter.GetBytes(EcRamEnableVersion).CopyTo(request, 0);
        BitConverter.GetBytes(flags).CopyTo(request, 4);
        byte[] result = new byte[EcRamInfoSize];
        if (!DeviceIoControlBytes(dev, IoctlEcRamEnableCode, request,
            (uint)request.Length, result, (uint)result.Length, out uint transferred, IntPtr.Zero) ||
                transferred < EcRamInfoSize)
            return false;

        // Info layout by offset: dword at 4, single bytes at 8–11, ushorts at 12 and 14, then five
        // dwords from 16 to 32.
        _ecRamLastInfo = new EcRamDriverInfo(BitConverter.ToUInt32(result, 4), result[8], result[9], result[10], result[11],
            BitConverter.ToUInt16(result, CapabilitiesSize), BitConverter.ToUInt16(result, 14),
            BitConverter.ToUInt32(result, 16), BitConverter.ToUInt32(result, 20),
            BitConverter.ToUInt32(result, 24), BitConverter.ToUInt32(result, 28),
            BitConverter.ToUInt32(result, 32));
        return true;
    }

    /// <summary>True when the driver supports exclusive EC RAM control sessions.</summary>
    internal static bool EcRamControlAvailable
    {
        get
        {
            SafeFileHandle? device = Device();
            if (device == null)
                return false;
            lock (_sync)
            {
                // Probe result itself is ignored; only the control bit of the cached flags matters
                // here.
                ProbeCapableLocked(device);
                return (_capFlags & CapEcRamControl) != 0;
            }
        }
    }

    internal static bool EcRamControlHeld
    {
        get
        {
            lock (_sync)
            {
                SafeFileHandle? handle = s_controlHandle;
                return handle != null && !handle.IsInvalid;
            }
        }
    }

    /// <summary>
    /// Opens a dedicated handle and enables exclusive control of the given port pair on it.
    /// </summary>
    internal static EcRamControlOutcome TakeEcRamControl(byte pair)
    {
        // The whole take runs under _sync, so the held check, the open and the assignment of
        // s_controlHandle cannot race with Release or another Take.
        lock (_sync)
        {
            SafeFileHandle? held = s_controlHandle;
            if (held != null && !held.IsInvalid)
                return pair == s_controlPair ? EcRamControlOutcome.Taken : EcRamControlOutcome.HeldElsewhere;

            SafeFileHandle? device = Device();
            if (device == null)
                return EcRamControlOutcome.NoDriver;

            // Capability is probed on the shared handle, but the session is opened on a fresh
            // handle so its lifetime is independent of _device.
            ProbeCapableLocked(device);
            if ((_capFlags & CapEcRamControl) == 0)
                return EcRamControlOutcome.DriverLacks;

            SafeFileHandle handle = new(Kernel32.CreateFile(DevicePath,
                GenericReadWrite, FileShare.None, IntPtr.Zero,
                FileMode.Open, FileAttributes.Normal, IntPtr.Zero), true);
            if (handle.IsInvalid)
            {
                handle.Dispose();
                return EcRamControlOutcome.NoDriver;
            }

            byte[] request = new byte[EcRamEnableRequestSize];
            BitConverter.GetBytes(EcRamEnableVersion).CopyTo(request, 0);
            // Requests both the read and the control flags on the new handle.
            BitConverter.GetBytes(EcRamFlagRead | EcRamFlagControl).CopyTo(request, 4);
            byte[] result = new byte[EcRamInfoSize];
            if (!DeviceIoControlBytes(handle, IoctlEcRamEnableCode, request,
                (uint)request.Length, result, (uint)result.Length, out uint transferred, IntPtr.Zero))
            {
                // Error is read before Dispose so the handle close cannot overwrite the last Win32
                // error; ERROR_BUSY (170) additionally counts as held elsewhere.
                int error = Marshal.GetLastWin32Error();
                handle.Dispose();
                if (error == ErrorBusy)
                    Interlocked.Increment(ref EcRamHeldElsewhere);
                return EcRamWire.MapEnableError(error);
            }

            // The driver must confirm the control flag, echo the same pair at byte 8 and report
            // the exact scheme (1) at byte 9; any mismatch closes the handle and refuses.
            if (transferred < EcRamInfoSize || (BitConverter.ToUInt32(result, 4) & EcRamFlagControl) == 0 ||
                result[8] != pair || result[9] != EcRamSchemeExact)
            {
                handle.Dispose();
                return EcRamControlOutcome.Refused;
            }

            s_controlHandle = handle;
            s_controlPair = pair;
            return EcRamControlOutcome.Taken;
        }
    }

    /// <summary>
    /// Safe to call when nothing is held. s_controlPair is left as is and is overwritten by the
    /// next successful take.
    /// </summary>
    internal static void ReleaseEcRamControl()
    {
        lock (_sync)
        {
            s_controlHandle?.Dispose();
            s_controlHandle = null;
        }
    }

    /// <summary>
    /// Runs only on the control-session handle; without one it fails with ERROR_INVALID_HANDLE (6).
    /// Each failure path counts as refused and reports steps.Length to Failed.
    /// </summary>
    internal static EcRamTransactResult EcRamTransact(ReadOnlySpan<EcRamStep> steps)
    {
        lock (_sync)
        {
            SafeFileHandle? handle = s_controlHandle;
            if (handle == null || handle.IsInvalid)
            {
                Interlocked.Increment(ref EcRamTransactsRefused);
                return EcRamTransactResult.Failed(ErrorInvalidHandle, steps.Length);
            }

            EcRamWire.WriteTransactRequest(steps, s_transactRequest);
            // Clearing the shared result buffer keeps bytes from an earlier transaction out of
            // FromWire if the driver writes less.
            Array.Clear(s_transactResult);
            if (!DeviceIoControlBytes(handle, IoctlEcRamTransactCode, s_transactRequest, (uint)s_transactRequest.Length,
                s_transactResult, (uint)s_transactResult.Length, out uint transferred, IntPtr.Zero))
            {
                int error = Marshal.GetLastWin32Error();
                Interlocked.Increment(ref EcRamTransactsRefused);
                return EcRamTransactResult.Failed(error, steps.Length);
            }

            // Anything short of the full 528-byte result is reported as ERROR_INVALID_DATA (13)
            // rather than parsed.
            if (transferred < EcRamTransactResultSize)
            {
                Interlocked.Increment(ref EcRamTransactsRefused);
                return EcRamTransactResult.Failed(ErrorInvalidData, steps.Length);
            }

            EcRamTransactResult outcome = EcRamTransactResult.FromWire(s_transactResult, steps.Length);
            if (outcome.Succeeded)
                Interlocked.Increment(ref EcRamTransactsOk);
            else
                Interlocked.Increment(ref EcRamTransactsRefused);
            return outcome;
        }
    }

    /// <summary>
    /// Status query on the control handle serves as the keep-alive. It returns false without
    /// counting when no session is held, and counts a failure when the IOCTL fails or the status
    /// block cannot be parsed.
    /// </summary>
    internal static bool EcRamKeepAlive(out uint leaseExpiries)
    {
        leaseExpiries = 0;
        lock (_sync)
        {
            SafeFileHandle? handle = s_controlHandle;
            if (handle == null || handle.IsInvalid)
                return false;

            if (DeviceIoControlBytes(handle, IoctlEcRamStatusCode, null, 0, s_statusBuffer,
                (uint)s_statusBuffer.Length, out uint transferred, IntPtr.Zero))
            {
                EcRamStatus? status = EcRamWire.ReadStatus(s_statusBuffer, (int)transferred);
                if (status != null)
                {
                    leaseExpiries = status.LeaseExpiries;
                    return true;
                }
            }

            Interlocked.Increment(ref EcRamKeepAliveFailures);
            return false;
        }
    }

    /// <summary>
    /// Uses the shared device handle and a fresh buffer, not the control handle or s_statusBuffer,
    /// so it works without a session.
    /// </summary>
    internal static EcRamStatus? QueryEcRamStatus()
    {
        SafeFileHandle? device = Device();
        if (device == null)
            return null;

        byte[] result = new byte[EcRamStatusSize];
        lock (_sync)
        {
            return DeviceIoControlBytes(device, IoctlEcRamStatusCode, null, 0, result,
                (uint)result.Length, out uint transferred, IntPtr.Zero)
                ? EcRamWire.ReadStatus(result, (int)transferred)
                : null;
        }
    }

    /// <summary>
    /// ACPI EC probe state: 0 not yet probed, 1 available, -1 unavailable. Unlike the capability
    /// probe, it is not tied to a handle and persists for the process lifetime.
    /// </summary>
    private static int _acpiEcState;

    /// <summary>
    /// True once the control device answers an ACPI EC read probe; the probe result is cached.
    /// </summary>
    public static bool AcpiEcAvailable
    {
        get
        {
            SafeFileHandle? device = Device();
            if (device == null)
                return false;
            lock (_sync)
            {
                // Probe runs once, on first use by either this property or AcpiEcRead.
                if (_acpiEcState == 0)
                    _acpiEcState = TryAcpiEcProbeLocked(device) ? 1 : -1;
                return _acpiEcState == 1;
            }
        }
    }

    private static readonly uint IoctlAcpiEcReadCode = CtlCode(0x809, FileWriteAccess);
    /// <summary>
    /// Request is 2 header bytes plus 64 two-byte register numbers (130 bytes); the reply is an
    /// outcome byte, a count byte and up to 64 data bytes (66 bytes).
    /// </summary>
    private const int AcpiEcMaxRegs = 64;
    private const int AcpiEcReqSize = 130;
    private const int AcpiEcRespSize = 66;
    private const byte AcpiEcOutcomeOk = 0;
    private const byte AcpiEcOutcomeTimeout = 1;
    private const byte AcpiEcOutcomeNoEc = 2;
    private const byte AcpiEcOutcomeBusy = 3;

    /// <summary>
    /// Probes with a one-register request whose register bytes stay zero. Any IOCTL success with at
    /// least 2 bytes back counts as available; the outcome byte is not checked.
    /// </summary>
    private static bool TryAcpiEcProbeLocked(SafeFileHandle dev)
    {
        byte[] request = new byte[AcpiEcReqSize];
        request[0] = 1;
        request[1] = 1;
        byte[] result = new byte[AcpiEcRespSize];
        bool ok = DeviceIoControlBytes(dev, IoctlAcpiEcReadCode, request,
            (uint)request.Length, result, (uint)result.Length, out uint transferred, IntPtr.Zero);
        return ok && transferred >= 2;
    }

    /// <summary>
    /// Reads up to <see cref="AcpiEcMaxRegs"/> ACPI EC registers in one request.
    /// </summary>
    public static AcpiEcReadOutcome AcpiEcRead(ushort[] registers, byte[] data)
    {
        // Count limits are checked before the lock: zero or more than 64 registers is refused
        // without an IOCTL.
        SafeFileHandle? dev = Device();
        if (dev == null)
            return AcpiEcReadOutcome.Unavailable;
        int count = registers.Length;
        if (count == 0 || count > AcpiEcMaxRegs)
            return AcpiEcReadOutcome.Refused;
        lock (_sync)
        {
            if (_acpiEcState == 0)
                _acpiEcState = TryAcpiEcProbeLocked(dev) ? 1 : -1;
            if (_acpiEcState != 1)
                return AcpiEcReadOutcome.Unavailable;

            byte[] request = new byte[AcpiEcReqSize];
            request[0] = 1;
            request[1] = (byte)count;
            for (int i = 0; i < count; i++)
            {
                // Register numbers go in little-endian pairs from offset 2; register 0x0123
                // becomes 0x23 at 2 and 0x01 at 3.
                request[2 + i * 2] = (byte)(registers[i] & 0xFF);
                request[3 + i * 2] = (byte)((registers[i] >> 8) & 0xFF);
            }
            byte[] result = new byte[AcpiEcRespSize];
            if (!DeviceIoControlBytes(dev, IoctlAcpiEcReadCode, request,
                (uint)request.Length, result, (uint)result.Length, out _, IntPtr.Zero))
            {
                return AcpiEcReadOutcome.Refused;
            }
            switch (result[0])
            {
                case AcpiEcOutcomeBusy: return AcpiEcReadOutcome.Busy;
                case AcpiEcOutcomeTimeout: return AcpiEcReadOutcome.Timeout;
                case AcpiEcOutcomeNoEc: return AcpiEcReadOutcome.NoEc;
                case AcpiEcOutcomeOk:
                    // An OK reply that returns fewer bytes than requested is treated as a timeout,
                    // and data is left untouched.
                    if (result[1] < count)
                        return AcpiEcReadOutcome.Timeout;
                    // data must hold at least registers.Length bytes; values are copied in request
                    // order starting at reply offset 2.
                    for (int i = 0; i < count; i++)
                        data[i] = result[2 + i];
                    return AcpiEcReadOutcome.Ok;
                default:
                    return AcpiEcReadOutcome.Refused;
            }
        }
    }

    /// <summary>
    /// Pack = 1 makes the struct 3 bytes (ushort port, byte size), the size passed to the driver.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct PortReadRequest
    {
        public ushort Port;
        public byte Size;
    }

    /// <summary>
    /// 7 bytes packed; the byte value is widened into the uint field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct PortWriteRequest
    {
        public ushort Port;
        public byte Size;
        public uint Value;
    }

    /// <summary>
    /// 8 bytes: register index then processor index.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct MsrReadRequest
    {
        public uint Register;
        public uint Processor;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct SmnReadRequest
    {
        public uint SmnAddress;
    }
}

/// <summary>
/// Adapts the static control-session functions to IEcRamControlPort; the private constructor leaves
/// Instance as the only object.
/// </summary>
internal sealed class EcRamDriverPort : IEcRamControlPort
{
    private EcRamDriverPort() { }

    public bool Available => PortIoBackend.EcRamControlAvailable;
    public bool Held => PortIoBackend.EcRamControlHeld;
    public EcRamControlOutcome Take(byte pair) => PortIoBackend.TakeEcRamControl(pair);
    public void Release() => PortIoBackend.ReleaseEcRamControl();
    public EcRamTransactResult Transact(ReadOnlySpan<EcRamStep> steps) => PortIoBackend.EcRamTransact(steps);
    public bool KeepAlive(out uint leaseExpiries) => PortIoBackend.EcRamKeepAlive(out leaseExpiries);
    /// <summary>
    /// Reports the same capability check as Available.
    /// </summary>
    public bool RequestAvailable => PortIoBackend.EcRamControlAvailable;
    /// <summary>
    /// Reads two mode bytes for the pair through EcRamReader, one for each start constant; either
    /// element may be null.
    /// </summary>
    public (byte? modeA00, byte? enable80F) ReadEnableBytes(byte pair) =>
        (EcRamReader.ReadModeByte(pair, EcRamReader.ModeA00First), EcRamReader.ReadModeByte(pair, EcRamReader.Enable80FFirst));

    public static readonly EcRamDriverPort Instance = new();
}

/// <summary>
/// Refused-write count on the calling thread, counted in PortIoBackend.WritePortByte.
/// </summary>
public static class PortRefusals
{
    /// <summary>Write IOCTLs the driver refused on the calling thread. See the backend's ThreadWriteRefusals.</summary>
    public static int OnThisThread => PortIoBackend.ThreadWriteRefusals;
}
