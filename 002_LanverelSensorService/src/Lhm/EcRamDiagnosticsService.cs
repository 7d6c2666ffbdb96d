using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using LibreHardwareMonitor.Hardware;

namespace Lanverel.SensorService.Lhm;

/// <summary>The whole board-chip register map for the owner tool. The diagnostics are serialized and handed
/// out in chunks, and a recording can be started, marked and stopped. A background capture reads the chip on
/// a thread of its own.</summary>
sealed class EcRamDiagnosticsService : BackgroundService
{
    /// <summary>One chunk of the serialized diagnostics, before base64.</summary>
    internal const int ChunkBytes = 36 * 1024;

    /// <summary>The named mutex LibreHardwareMonitor takes around its ISA bus access; every pass here takes
    /// it too.</summary>
    private const string IsaBusMutexName = @"Global\Access_ISABUS.HTP.Method";

    internal static class Unavailable
    {
        public const string NotInThisBuild = "not_in_this_build";
        public const string NoDriver = "no_driver";
        public const string DriverLacksRead = "driver_lacks_read";
        public const string NoChip = "no_chip";
        public const string Starting = "starting";
    }

    internal static class RecordingCodes
    {
        public const string AlreadyRecording = "already_recording";
        public const string NotRecording = "not_recording";
        public const string BadAction = "bad_action";
    }
    private static readonly TimeSpan SnapshotKept = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan IdentifyEvery = TimeSpan.FromSeconds(5);

    /// <summary>Process names of the board vendor's own tools, reported in the header when running.</summary>
    internal static readonly string[] MsiPrograms =
    {
        "MSI_Central_Service",
        "MSI.CentralServer",
        "MSI_Companion_Service",
        "DCv2",
    };

    private readonly ILogger<EcRamDiagnosticsService> _logger;
    private readonly bool _familyOn;
    private readonly Func<bool> _driverPresent;

    /// <summary>Set once the capture runs; null until then.</summary>
    private volatile EcRamCapture? _capture;

    /// <summary>Why there is nothing to read, or null when there is.</summary>
    private volatile string? _unavailable;

    /// <summary>The snapshot being handed out, chunk by chunk.</summary>
    private (string Id, byte[] Bytes, long AtMilliseconds)? _snapshot;
    private readonly object _snapshotLock = new();

    public EcRamDiagnosticsService(ILogger<EcRamDiagnosticsService> logger)
        : this(logger, EcRamFamily.DiagnosticsOn,
            () => Lanverel.SensorService.Fans.Control.DriverCapabilities.Probe().Present) { }

    internal EcRamDiagnosticsService(ILogger<EcRamDiagnosticsService> logger,
        bool familyOn, Func<bool> driverPresent)
    {
        _logger = logger;
        _familyOn = familyOn;
        _driverPresent = driverPresent;
        // Until Run finds a chip, callers see starting. With the family off they see
        // not_in_this_build for good.
        _unavailable = familyOn ? Unavailable.Starting : Unavailable.NotInThisBuild;
    }

    /// <summary>
    /// Returns the task the host awaits on stop. It completes once the capture thread leaves Run,
    /// however it leaves.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken ct)
    {
        if (!_familyOn) return Task.CompletedTask;

        var done = new TaskCompletionSource();

        // It works the driver, so it gets a thread of its own.
        var thread = new Thread(() =>
        {
            // Exceptions are logged rather than rethrown. A failing capture only ends the
            // diagnostics and never faults the task the host awaits.
            try
            {
                Run(ct);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "EC-RAM diagnostic capture stopped");
            }
            finally
            {
                done.TrySetResult();
            }
        })
        {
            // Background, so a thread stuck in a driver call cannot keep the process alive at
            // exit.
            IsBackground = true,
            Name = "ec-ram-diagnostics",
        };
        thread.Start();

        return done.Task;
    }

    /// <summary>Keep looking until there is something to read, then read until asked to stop.</summary>
    private void Run(CancellationToken ct)
    {
        EcRamDriverInfo? info;

        // Polls every five seconds until Classify returns null. WaitOne returns true on
        // cancellation, which ends the loop.
        do
        {
            info = EcRamReader.QueryInfo();
            _unavailable = Classify(info, _driverPresent);
        } while (_unavailable is not null && !ct.WaitHandle.WaitOne(IdentifyEvery));

        if (ct.IsCancellationRequested || info is null)
        {
            return;
        }

        using var blocks = new DriverBlocks(info.Pair);

        var capture = new EcRamCapture(
            blocks,
            Stopwatch.GetTimestamp,
            Stopwatch.Frequency,
            () => DateTime.UtcNow);

        // The self-check runs before _capture is published. Until then callers get "unavailable"
        // with starting, since _unavailable is already null.
        var selfCheck = capture.RunSelfCheck(
            info.Base,
            EcRamReader.TryReadPort,
            () => EcRamReader.BusyReadsWithData);

        _capture = capture;

        _logger.LogInformation(
            "EC-RAM diagnostic capture running: chip {ChipId:X2}{Rev:X2} at {Base:X4}; " +
            "ports closed {Closed}/3; ranges read {Read}/{Ranges}",
            info.ChipIdHi, info.ChipRev, info.Base,
            selfCheck.Ports.Count(p => p.Closed),
            selfCheck.Ranges.Count(r => r.Outcome == "read"),
            selfCheck.Ranges.Count);

        while (!ct.IsCancellationRequested)
        {
            var wait = capture.Tick();
            ct.WaitHandle.WaitOne(wait);
        }

        capture.StopRecording("service_stopping");
    }

    /// <summary>Why there is nothing to read, or null when there is.</summary>
    internal static string? Classify(EcRamDriverInfo? info,Func<bool> driverPresent)
    {
        // Null info means the driver gave no answer. If the driver is present it lacks the read
        // call; otherwise there is no driver. The presence probe runs only here.
        if (info is null) return driverPresent() ? Unavailable.DriverLacksRead : Unavailable.NoDriver;

        // Only pair 0 or 1 counts as a chip to read.
        if (info.Pair > 1) return Unavailable.NoChip;

        return null;
    }

    /// <summary>One chunk of the diagnostics. Chunk 0 without an id takes a new snapshot; later chunks name
    /// the snapshot they belong to, which is kept for a few minutes.</summary>
    public BoardChipChunk? Chunk(string? snapshotId, int chunk)
    {
        lock (_snapshotLock)
        {
            if (snapshotId is null)
            {
                // Without an id only chunk 0 is valid. It always takes a fresh snapshot that
                // replaces the held one, so a client still paging an older id gets null from then
                // on.
                if (chunk != 0) return null;

                var diagnostics = Diagnostics();
                if (diagnostics.Status != "ok")
                {
                    // A status other than ok goes back as it is and leaves the held snapshot
                    // untouched.
                    return new BoardChipChunk(diagnostics.Status, diagnostics.Reason, null, 0, 0, 0, null);
                }

                var bytes = JsonSerializer.SerializeToUtf8Bytes(diagnostics, WireProtocol.JsonOptions);
                // The id is the first 12 hex digits of a new GUID. TickCount64 is monotonic, so
                // the age check ignores wall-clock changes.
                _snapshot = (Guid.NewGuid().ToString("N").Substring(0, 12), bytes, Environment.TickCount64);
            }
            else if (_snapshot is not { } held
                     || held.Id != snapshotId
                     || Environment.TickCount64 - held.AtMilliseconds > SnapshotKept.TotalMilliseconds)
            {
                // Null for an unknown id or a replaced snapshot. Also null once five minutes have
                // passed since the snapshot was taken, however recently a chunk was served.
                return null;
            }

            var (id, data, _) = _snapshot.Value;
            return Piece(id, data, chunk);
        }
    }

    /// <summary>The given chunk of the bytes, base64, or null when the index is out of range.</summary>
    internal static BoardChipChunk? Piece(string id, byte[] bytes, int chunk)
    {
        // This is ceiling division with at least one chunk. With 80 000 bytes, (80 000 + 36 863) /
        // 36 864 = 3 chunks, and the last starts at 73 728 with 6 272 bytes. Empty bytes still
        // give one chunk of empty base64.
        var count = Math.Max(1, (bytes.Length + ChunkBytes - 1) / ChunkBytes);
        if (chunk < 0 || chunk >= count) return null;

        var offset = chunk * ChunkBytes;
        var length = Math.Min(ChunkBytes, bytes.Length - offset);
        return new BoardChipChunk("ok", null, id, chunk, count, bytes.Length,
            Convert.ToBase64String(bytes, offset, length));
    }

    /// <summary>Everything the capture holds, with its header.</summary>
    internal BoardChipDiagnostics Diagnostics()
    {
        var capture = _capture;
        if (capture is null)
        {
            // _unavailable is null between a chip being found and the capture being published, and
            // that gap reads as starting.
            return new BoardChipDiagnostics("unavailable", _unavailable ?? Unavailable.Starting,
                null, null, null, null);
        }

        var view = capture.Snapshot();
        var header = BuildHeader(
            DateTime.UtcNow,
            EcRamReader.Enabled,
            EcRamReader.QueryInfo(),
            EcRamReader.BusyReadsWithData,
            ChipReadability.EcRamChips(),
            view,
            RunningMsiPrograms());

        return new BoardChipDiagnostics("ok", null, header, view.Dumps, view.Changes, view.Recordings);
    }

    /// <summary>The guarded driver calls the capture makes. Every pass takes the ISA bus mutex that
    /// LibreHardwareMonitor also takes. When the mutex cannot be had at all, the path calls in unguarded.</summary>
    private sealed class DriverBlocks : IEcRamBlocks, IDisposable
    {
        /// <summary>Time a pass may wait for LHM to release the mutex.</summary>
        private static readonly TimeSpan BusWait = TimeSpan.FromMilliseconds(25);

        private readonly byte _pair;
        private readonly Mutex? _bus;

        public DriverBlocks(byte pair)
        {
            _pair = pair;
            _bus = OpenIsaBus();
        }

        public EcRamPassOutcome Read(byte page, byte offset, int length, byte[] into)
        {
            uint first;
            return EcRamReader.ReadBlock(_pair, page, offset, length, into, out first);
        }

        public EcRamPassOutcome ReadOneCall(byte page, byte offset, int length, byte[] into)
        {
            return EcRamReader.ReadBlockOneCall(_pair, page, offset, length, into,out var _);
        }

        /// <summary>
        /// With no mutex the pass goes ahead unguarded. False means LHM held the bus longer than 25
        /// ms.
        /// </summary>
        public bool TryTakeBus()
        {
            if (_bus is null) return true;
            try { return _bus.WaitOne(BusWait); }
            catch (AbandonedMutexException) { return true; }
        }

        /// <summary>
        /// Call only after TryTakeBus returned true, and on the same thread. A Mutex belongs to the
        /// thread that took it, and ReleaseMutex throws otherwise. With no mutex this does nothing.
        /// </summary>
        public void ReleaseBus() => _bus?.ReleaseMutex();

        public void Dispose() => _bus?.Dispose();

        /// <summary>The mutex this host shares with LHM across processes. Created or opened here. When
        /// another account's mutex can be neither created nor opened, there is none, and this path calls in
        /// unguarded.</summary>
        private static Mutex? OpenIsaBus()
        {
            // Not initially owned, so creating it here never locks LHM out. When another account
            // created it with rights this one lacks, creation throws and opening is tried.
            try { return new Mutex(initiallyOwned: false, IsaBusMutexName); }
            catch (UnauthorizedAccessException)
            {
                try { return Mutex.OpenExisting(IsaBusMutexName); }
                catch { return null; }
            }
        }
    }

    /// <summary>The snapshot's header: how the run served this chip. It records which family was on, the
    /// driver's report, the chips, the vendor tools running and the ranges watched.</summary>
    internal static BoardChipHeader BuildHeader(DateTime now, bool familyOn, EcRamDriverInfo? info,
        long busyReadsWithData, IReadOnlyList<ChipReadability.EcRamChipView> chips, EcRamCapture.CaptureView view,
        IReadOnlyList<string> msiPrograms)
        => new(
            CapturedAt: EcRamCapture.Iso(now),
            FamilyOn: familyOn,
            Driver: info is null ? null : new BoardChipDriver(
                FlagsAccepted: info.FlagsAccepted,
                Pair: info.Pair,
                Scheme: info.Scheme switch { 1 => "exact", 2 => "masked", _ => "none" },
                ChipId: info.ChipIdHi.ToString("X2"),
                ChipRev: info.ChipRev.ToString("X2"),
                Base: "0x" + info.Base.ToString("X4"),
                BaseConflicts: (int)info.BaseConflicts,
                ReadsOk: (long)info.ReadsOk,
                ReadsBusy: (long)info.ReadsBusy,
                ReadsRefused: (long)info.ReadsRefused,
                LostOwnership: (long)info.LostOwnership,
                LongestWaitUs: (long)info.LongestWaitUs),
            BusyReadsWithData: busyReadsWithData,
            Chips: chips.Select(ToWire).ToArray(),
            Firmware: view.Firmware,
            SelfCheck: view.SelfCheck,
            MsiPrograms: msiPrograms,
            ChangeLogRanges: EcRamRanges.ChangeLog.Select(r => new BoardChipRangeInfo(
                r.Name, EcRamHex.Address(r.First), r.Length)).ToArray(),
            Capture: view.Stats);

    /// <summary>Project one chip's capture onto the wire: hex strings, voltages, the live-tach lists.</summary>
    private static BoardChipChip ToWire(ChipReadability.EcRamChipView chip)
    {
        var pass = chip.Latest.Pass;
        return new BoardChipChip(
            Identifier: chip.Identifier,
            Name: chip.Name,
            LatestCause: chip.Latest.Cause,
            ChipReason: chip.Latest.ChipReason,
            PassesByCause: chip.PassesByCause,
            FanMap: pass?.FanMap.ToString(),
            ClassicTachsLive: pass is null ? null : LiveTachs(pass, 0x148, 0x14E),
            Series800TachsLive: pass is null ? null : LiveTachs(pass, 0x152, 0x15E),
            FaninCfg: pass?.Config is { } config ? EcRamHex.Of(0x1C0, config.AsSpan(64, 16)) : null,
            Voltages: pass?.Sensors is null ? null : Voltages(pass));
    }

    /// <summary>The addresses of the tachometer counts a pass read over `[first,last]` as 16-bit words,
    /// with the two values the driver never reports (0x0000, 0xFFFF) left out.</summary>
    private static string[] LiveTachs(EcRamPass pass, int first, int last)
    {
        var live = new List<string>();
        for (var at = first; at <= last; at += 2)
        {
            // The byte at the lower address is the high byte. A byte the pass did not read counts
            // as zero, so an unread word is dropped like a zero count. For example, 0x05 and 0xDC
            // give 0x05DC, which is kept.
            var value = ((pass.ByteAt((ushort)at) ?? 0) << 8) | (pass.ByteAt((ushort)(at + 1)) ?? 0);
            if (value is 0 or 0xFFFF) continue;
            live.Add(EcRamHex.Address(at));
        }

        return [.. live];
    }

    /// <summary>The voltages a pass decoded, in the order of the registers that carry them, with the
    /// sensor multiplier applied. The address is the one the pass read, or the built one where it read none.</summary>
    private static BoardChipVoltage[] Voltages(EcRamPass pass)
    {
        var map = EcRamReader.VoltageRegisterMap;
        var wire = new BoardChipVoltage[map.Count];

        for (var index = 0; index < map.Count; index++)
        {
            // Needs VoltageRegistersRead, VoltagesWithheld and Voltages to hold at least map.Count
            // entries each.
            var built = pass.VoltageRegistersRead[index];

            var word = built ?? map[index];
            var high = (byte)(pass.ByteAt((ushort)word) ?? 0);
            var low = (byte)(pass.ByteAt((ushort)(word + 1)) ?? 0);

            // Twelve bits, millivolts: (hi * 16 + lo / 16) mV.
            var fractionVolts = 0.001f * ((high << 4) | (low >> 4));

            // Example: high 0x4B and low 0x20 give (75 << 4) | 2 = 1202, so 1.202 V. At index 0
            // that is scaled by 12 to 14.424 V. Indexes without a case keep a scale of 1.
            var scale = index switch { 0 => 12f, 1 => 5f, 4 => 2f, _ => 1f };
            var volts = fractionVolts * scale;

            // Only indexes 11 to 13 carry CpuVolts, at twice the board value; all others send
            // null.
            var setpoint = index is >= 11 and <= 13;

            // Volts is the value the pass decoded, while BoardVolts is recomputed here from the
            // raw bytes; both go out.
            wire[index] = new BoardChipVoltage(
                Slot: index,
                Register: EcRamHex.Address(word),
                Raw: high.ToString("X2") + low.ToString("X2"),
                Withheld: ChipReadability.Token(pass.VoltagesWithheld[index]),
                Value: pass.Voltages[index],
                Candidate: volts,
                Doubled: setpoint ? volts * 2 : null);
        }

        return wire;
    }

    /// <summary>Which of the vendor's tools are running now.</summary>
    private static string[] RunningMsiPrograms()
    {
        var running = new List<string>();
        foreach (var name in MsiPrograms)
        {
            var processes = Process.GetProcessesByName(name);
            if (processes.Length != 0) running.Add(name);

            foreach (var process in processes)
            {
                process.Dispose();
            }
        }

        return running.ToArray();
    }

    public (BoardChipRecordingStatus Status, string? Error) Recording(string action, int minutes)
    {
        var capture = _capture;
        if (capture is null)
        {
            return (new BoardChipRecordingStatus(
                "unavailable",
                null,
                null,
                null,
                0,
                0,
                _unavailable ?? Unavailable.Starting),
                null);
        }

        BoardChipRecordingStatus? started;
        switch (action)
        {
            case "start":
                started = capture.StartRecording(minutes);
                // Null from StartRecording means a recording is already running, and the current
                // status goes back with the code.
                if (started is null) return (capture.Status(), RecordingCodes.AlreadyRecording);
                break;

            case "mark":
                var localHour = capture.Mark();
                return localHour is null
                    ? (capture.Status(), RecordingCodes.NotRecording)
                    : (capture.Status(), null);

            case "stop":
                var stopped = capture.StopRecording("stopped");
                return stopped ? (capture.Status(), null) : (capture.Status(), RecordingCodes.NotRecording);

            case "status":
                return (capture.Status(), null);

            default:
                return (capture.Status(), RecordingCodes.BadAction);
        }

        return (started, null);
    }
}
