/*
 * Samples an embedded controller's RAM on a clock that the caller drives by calling Tick and
 * sleeping for the milliseconds it returns. Tick runs the due whole-space dump and change check,
 * then advances the one active recording. Every bus pass goes through ReadRangesLocked, DumpLocked
 * or CompareOneCallLocked. Each of these takes the IEcRamBlocks bus and always releases it, and
 * most passes tally a flag. All state sits behind one lock and lives in bounded lists. Snapshot
 * turns that state into BoardChip wire records while still holding the lock.
 */
using System.Globalization;
using LibreHardwareMonitor.Hardware;

namespace Lanverel.SensorService.Lhm;

// The data side of the EC RAM probe: a whole-space dump every 5 minutes, a
// change log over the candidate ranges every 10 s, and the user's recordings
// with a 100 ms control/status poll, a 1 Hz curve poll, a dump every 10 s and
// user marks, each mark followed by a 3 s burst at 20 ms. Clocked by the
// caller through Tick: no timers, no threads. All bytes come through the
// IEcRamBlocks seam.
internal sealed class EcRamCapture
{
    /// <summary>
    /// Outcome labels for a bus pass. One flag summarises a whole pass, so a pass with several
    /// failures reports only its worst.
    /// </summary>
    public static class Flags
    {
        public const string Read = "read", Busy = "busy",
                            Skipped = "skipped", Refused = "refused";
        // A higher rank is worse; Worse keeps the worse of two flags.
        public static int Rank(string flag) => flag switch
        {
            Read => 0, Busy => 1, Skipped => 2, _ => 3,
        };
        /// <summary>
        /// Ties keep a. For example, Worse("busy", "refused") compares rank 1 with rank 3 and
        /// returns "refused", while Worse("skipped", "busy") returns "skipped". Any unknown string
        /// ranks 3, like Refused.
        /// </summary>
        public static string Worse(string a, string b) => Rank(a) < Rank(b) ? b : a;
    }

    /// <summary>
    /// Values stored in Recording.StopReason. StopRecording defaults to Stopped, and Tick uses
    /// TimeLimit.
    /// </summary>
    public static class StopReasons
    {
        public const string Stopped = "stopped",
                            TimeLimit = "time_limit",
                            ServiceStopping = "service_stopping";
    }
    /// <summary>
    /// The first three bound the background rings and the recording list through Keep, which drops
    /// the oldest entry. MaxRecordingMinutes is the upper bound of the clamp in StartRecording.
    /// </summary>
    public const int DumpsKept = 12, ChangesKept = 200,
                     RecordingsKept = 3, MaxRecordingMinutes = 10;

    internal static readonly TimeSpan DumpEvery = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan ChangeEvery = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan ControlEvery = TimeSpan.FromMilliseconds(100);
    internal static readonly TimeSpan CurveEvery = TimeSpan.FromSeconds(1);
    internal static readonly TimeSpan RecordingDumpEvery = TimeSpan.FromSeconds(10);
    /// <summary>
    /// With a 3 s burst at 20 ms, one mark yields at most about 150 burst samples, and fewer if
    /// Tick is called late.
    /// </summary>
    internal static readonly TimeSpan BurstEvery = TimeSpan.FromMilliseconds(20);
    internal static readonly TimeSpan BurstFor = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Every range a recording can sample, each name once. Sample ToWire looks range start
    /// addresses up here by name, so each name in ControlStatus or Curves must appear.
    /// </summary>
    private static readonly EcRamRange[] AllRanges = EcRamRanges.ControlStatus
        .Concat(EcRamRanges.Curves).Concat(EcRamRanges.Burst).DistinctBy(r => r.Name).ToArray();

    /// <summary>
    /// Guards every field below. Each public entry point takes it, and the *Locked methods assume
    /// it is already held.
    /// </summary>
    private readonly object _lock = new();
    private readonly IEcRamBlocks _blocks;
    /// <summary>
    /// Raw performance-counter reads; _qpcPerSecond converts them to time. All due times are kept
    /// in these raw counts, and _utcNow is used only for display timestamps.
    /// </summary>
    private readonly Func<long> _qpc;
    private readonly long _qpcPerSecond;
    private readonly Func<DateTime> _utcNow;
    private readonly LinkedList<Dump> _dumps = new();
    private readonly LinkedList<Change> _changes = new();
    private readonly LinkedList<Recording> _recordings = new();
    /// <summary>
    /// Last complete read of each change-log range by name. It is the diff baseline, and Snapshot
    /// also reads the "firmware" entry from it.
    /// </summary>
    private readonly Dictionary<string, byte[]> _known = new(StringComparer.Ordinal);
    /// <summary>
    /// Running count of passes per outcome flag. It is never reset, and Snapshot copies it into the
    /// stats.
    /// </summary>
    private readonly Dictionary<string, long> _samplesByFlag = new(StringComparer.Ordinal);
    /// <summary>
    /// Absolute counter values at which the background dump and change check fall due.
    /// </summary>
    private long _nextDump, _nextChange;
    private int _nextRecordingId = 1;
    private BoardChipSelfCheck? _selfCheck;

    public EcRamCapture(IEcRamBlocks blocks, Func<long> qpc, long qpcPerSecond, Func<DateTime> utcNow)
    {
        _blocks = blocks; _qpc = qpc; _qpcPerSecond = qpcPerSecond; _utcNow = utcNow;
        // Both are due at construction, so the first Tick dumps and takes the change-log baseline
        // at once.
        _nextDump = _nextChange = qpc();
    }

    /// <summary>
    /// Converts a duration into counter counts. At 10,000,000 counts per second, 100 ms gives
    /// 1,000,000.
    /// </summary>
    private long Ticks(TimeSpan span) => (long)(span.TotalSeconds * _qpcPerSecond);
    /// <summary>
    /// Takes an absolute counter value, so the microseconds count from the counter's origin, not
    /// from any start of capture.
    /// </summary>
    private long Micros(long qpc) => (long)(qpc * (1_000_000.0 / _qpcPerSecond));
    private long Millis(long qpcSpan) => (long)(qpcSpan * (1000.0 / _qpcPerSecond));

    // --- background cadences -----------------------------------------------

    /// <summary>
    /// Run whatever background work is due and return how long the caller
    /// may sleep before the next item is due. The wait covers a running
    /// recording's next item and is held between 1 ms and 1 s.
    /// </summary>
    public int Tick()
    {
        lock (_lock)
        {
            // Skipped slots are not replayed. Each next due time is set from now, so a late Tick
            // runs the work once and moves on.
            long now = _qpc();
            if (now >= _nextDump)
            {
                Keep(_dumps, DumpLocked(null), DumpsKept);
                _nextDump = now + Ticks(DumpEvery);
            }
            if (now >= _nextChange)
            {
                CheckChangesLocked();
                _nextChange = now + Ticks(ChangeEvery);
            }
            // Taken before the recording step. A recording stopped here adds no due time, and the
            // wait falls back to the background cadence.
            long next = Math.Min(_nextDump, _nextChange);

            var rec = Active;
            if (rec is not null)
            {
                // Read again because the dump and change passes above can take noticeable time on
                // the bus.
                now = _qpc();
                if (now >= rec.LimitQpc)
                    StopLocked(rec, StopReasons.TimeLimit);
                else
                {
                    RecordingTickLocked(rec, now);
                    next = Math.Min(next, rec.NextDue);
                }
            }
            // Measured against a fresh counter read. If the next item is already overdue the value
            // goes negative and is clamped up to 1 ms. A gap of 5 minutes is clamped down to 1000
            // ms.
            long wait = Millis(next - _qpc());
            return (int)Math.Clamp(wait, 1, 1000);
        }
    }

    private void RecordingTickLocked(Recording rec, long now)
    {
        // Only the latest pending mark is seen here. If two marks arrive between Ticks, only the
        // later one gets the tagged dump and burst, though both stay in Marks.
        if (rec.PendingMark is { } mark)
        {
            rec.PendingMark = null;
            rec.MarkForSample(mark);
            rec.Dumps.Add(DumpLocked(mark));
            // A new mark replaces any running burst. The earlier Burst keeps its samples in Bursts
            // but stops growing.
            rec.Burst = new Burst(mark);
            rec.Bursts.Add(rec.Burst);
            rec.BurstUntil = now + Ticks(BurstFor);
            // Due immediately, so the first burst sample is taken in this same call.
            rec.NextBurst = now;
        }

        if (rec.Burst is { } active)
        {
            // Once the 3 s window has passed, the burst is dropped, and NextDue then ignores
            // NextBurst.
            if (now >= rec.BurstUntil)
                rec.Burst = null;
            else if (now >= rec.NextBurst)
            {
                var (flag, read) = ReadRangesLocked(EcRamRanges.Burst);
                // Returns the first byte of a range, or null when that range did not read
                // completely in this pass.
                byte? Get(string n) => read.TryGetValue(n, out var b) ? b[0] : null;
                active.Samples.Add(new BurstSample(_qpc(), _utcNow(), flag,
                    Get("control_a01"), Get("handshake")));
                // Like the other cadences, the next slot is set from this call's now, not from the
                // previous slot.
                rec.NextBurst = now + Ticks(BurstEvery);
            }
        }
        if (now >= rec.NextControl)
        {
            // The mark set by MarkForSample is consumed by the next control sample only, so
            // exactly one sample carries each handled mark.
            rec.Samples.Add(SampleLocked(EcRamRanges.ControlStatus, rec.LastControl, rec.TakeMarkForSample()));
            rec.NextControl = now + Ticks(ControlEvery);
        }
        if (now >= rec.NextCurve)
        {
            // Curve samples never carry a mark.
            rec.Curves.Add(SampleLocked(EcRamRanges.Curves, rec.LastCurve, null));
            rec.NextCurve = now + Ticks(CurveEvery);
        }
        if (now >= rec.NextDump)
        {
            rec.Dumps.Add(DumpLocked(null));
            rec.NextDump = now + Ticks(RecordingDumpEvery);
        }
    }

    // --- bus access --------------------------------------------------------

    // One read per piece through the block seam, all under one bus hold.
    // A range is dropped at its first piece that does not read: "busy" (lost
    // every round) or "refused" (a block handler vetoed the address); the
    // worst outcome becomes the pass's flag.
    private (string Flag, Dictionary<string, byte[]> Read) ReadRangesLocked(
        IReadOnlyList<EcRamRange> ranges)
    {
        var read = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        // A pass that cannot get the bus returns an empty dictionary. It still counts as a
        // "skipped" pass.
        if (!_blocks.TryTakeBus()) { Count(Flags.Skipped); return (Flags.Skipped, read); }
        var flag = Flags.Read;
        // One scratch buffer is reused for every piece. Each piece is copied out at its into
        // offset before the next read overwrites it.
        var temp = new byte[256];
        try
        {
            foreach (var range in ranges)
            {
                // A failed range ends only its own loop, so later ranges in the list are still
                // read in the same pass.
                var bytes = new byte[range.Length];
                bool complete = true;
                foreach (var (block, offset, count, into) in range.Pieces())
                {
                    var outcome = _blocks.Read(block, offset, count, temp);
                    if (outcome != EcRamPassOutcome.Read)
                    {
                        flag = Flags.Worse(flag,
                            outcome == EcRamPassOutcome.Busy ? Flags.Busy : Flags.Refused);
                        complete = false;
                        break;
                    }
                    Array.Copy(temp, 0, bytes, into, count);
                }
                // A half-read range is never reported: a partial value looks
                // plausible.
                if (complete)
                {
                    EcRamHex.Mask(range.First, bytes);
                    read[range.Name] = bytes;
                }
            }
        }
        finally { _blocks.ReleaseBus(); }
        // Counted once per pass with the worst flag, not once per range.
        Count(flag);
        return (flag, read);
    }

    // One pass over the whole space, 16 pages of 256 bytes. A page that does
    // not read completely stays null.
    private Dump DumpLocked(int? mark)
    {
        long qpc = _qpc(); DateTime wall = _utcNow();
        var pages = new byte[16][];
        var flag = Flags.Read;
        var temp = new byte[256];
        // Page n covers addresses n*256 to n*256+255. For example, block 6 is masked and rendered
        // from address 0x600.
        for (int block = 0; block < 16; block++)
        {
            // The bus is taken per page, so other users of it get a turn in
            // between.
            if (!_blocks.TryTakeBus()) { flag = Flags.Worse(flag, Flags.Skipped); continue; }
            try
            {
                var page = new byte[256];
                bool complete = true;
                foreach (var (offset, count) in EcRamRanges.DumpPieces(block))
                {
                    var outcome = _blocks.Read((byte)block, offset, count, temp);
                    if (outcome != EcRamPassOutcome.Read)
                    {
                        flag = Flags.Worse(flag,
                            outcome == EcRamPassOutcome.Busy ? Flags.Busy : Flags.Refused);
                        complete = false;
                        break;
                    }
                    Array.Copy(temp, 0, page, offset, count);
                }
                if (complete) { EcRamHex.Mask(block << 8, page); pages[block] = page; }
            }
            finally { _blocks.ReleaseBus(); }
        }
        // A dump counts as one pass in the flag tally, whatever number of pages failed.
        Count(flag);
        return new Dump(qpc, wall, mark, flag, pages);
    }

    // Compare the 10 s change-log candidates against the last reads. "known"
    // starts at the first complete read of each range — the baseline
    // everything is diffed against.
    private void CheckChangesLocked()
    {
        long qpc = _qpc(); DateTime wall = _utcNow();
        var (_, read) = ReadRangesLocked(EcRamRanges.ChangeLog);
        var bytes = new List<(int Address, byte Was, byte Is)>();
        foreach (var range in EcRamRanges.ChangeLog)
        {
            // A range that did not read leaves its baseline untouched, so the next complete read
            // is diffed against the older value.
            if (!read.TryGetValue(range.Name, out var now)) continue;
            // There are no entries on the first complete read, because it only sets the baseline.
            if (_known.TryGetValue(range.Name, out var before))
                for (int i = 0; i < now.Length; i++)
                {
                    if (before[i] == now[i]) continue;
                    bytes.Add((range.First + i, before[i], now[i]));
                }
            // Replaced even when unchanged, so the next check compares against this read.
            _known[range.Name] = now;
        }
        // Passes with no differing byte leave no entry, so the ring of 200 holds only real
        // changes.
        if (bytes.Count > 0) Keep(_changes, new(qpc, wall, bytes), ChangesKept);
    }

    private Sample SampleLocked(
        IReadOnlyList<EcRamRange> ranges, Dictionary<string, byte[]> last, int? mark)
    {
        long qpc = _qpc(); DateTime wall = _utcNow();
        var (flag, read) = ReadRangesLocked(ranges);
        var changed = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var (name, bytes) in read)
            if (!last.TryGetValue(name, out var was) || !was.AsSpan().SequenceEqual(bytes))
            {
                changed[name] = bytes;
                last[name] = bytes;
            }
        return new Sample(qpc, wall, mark, flag, changed);
    }

    private void Count(string flag)
        => _samplesByFlag[flag] = _samplesByFlag.TryGetValue(flag, out var n) ? n + 1 : 1;

    /// <summary>
    /// Bounded FIFO. The item is appended and the oldest items are removed until at most max
    /// remain.
    /// </summary>
    private static void Keep<T>(LinkedList<T> ring, T item, int max)
    {
        ring.AddLast(item);
        while (ring.Count > max) ring.RemoveFirst();
    }

    // --- self-check --------------------------------------------------------

    internal delegate bool TryReadPort(ushort port, out byte value);

    /// <summary>
    /// Reads the three ports past the base port, checks every self-check
    /// range on its own and compares a one-call read against a chunked read.
    /// </summary>
    public BoardChipSelfCheck RunSelfCheck(
        ushort basePort, TryReadPort readPort, Func<long> busyReadsWithData)
    {
        lock (_lock)
        {
            var ports = new List<BoardChipPortCheck>();
            var names = new[] { "page", "index", "data" };
            for (int i = 0; i < 3; i++)
            {
                // The three ports sit at base+4, base+5 and base+6, paired by index with "page",
                // "index" and "data".
                var port = (ushort)(basePort + 4 + i);
                bool ok = readPort(port, out byte value);
                // Each entry holds the port as 0xNNNN, its name, whether the read failed, and the
                // byte in hex or null on failure.
                ports.Add(new(
                    "0x" + port.ToString("X4", CultureInfo.InvariantCulture),
                    names[i],
                    !ok,
                    ok ? value.ToString("X2", CultureInfo.InvariantCulture) : null));
            }
            var ranges = new List<BoardChipRangeCheck>();
            foreach (var range in EcRamRanges.SelfCheck)
            {
                // Each range is read in its own pass, so each gets its own flag and adds one count
                // to the flag tally.
                var flag = ReadRangesLocked([range]).Flag;
                ranges.Add(new(range.Name, EcRamHex.Address(range.First), range.Length, flag));
            }
            var oneCall = CompareOneCallLocked(EcRamRanges.OneCallCheck);
            // Stored so that later Snapshots include the most recent self-check.
            _selfCheck = new(
                Iso(_utcNow()), ports, ranges, busyReadsWithData(), oneCall);
            return _selfCheck;
        }
    }

    private BoardChipOneCallCheck CompareOneCallLocked(EcRamRange range)
    {
        string address = EcRamHex.Address(range.First);
        // Unlike ReadRangesLocked, this check does not add to the flag tally.
        if (!_blocks.TryTakeBus())
            return new(address, range.Length, Flags.Skipped, null);
        try
        {
            // Splits a flat address into a page and a byte offset. For example, 0x0634 gives block
            // 6 and offset 0x34.
            var block = (byte)(range.First >> 8);
            var offset = (byte)(range.First & 0xFF);
            var one = new byte[range.Length];
            var chunked = new byte[range.Length];
            var outcome = _blocks.ReadOneCall(block, offset, range.Length, one);
            // The chunked read runs only after the one-call read succeeded, and both run under the
            // same bus hold.
            if (outcome == EcRamPassOutcome.Read)
                outcome = _blocks.Read(block, offset, range.Length, chunked);
            switch (outcome)
            {
                case EcRamPassOutcome.Busy:
                    return new(address, range.Length, Flags.Busy, null);
                case EcRamPassOutcome.Read:
                    // The count of byte positions where the two reads disagree. Zero means they
                    // match.
                    int diff = 0;
                    for (int i = 0; i < range.Length; i++)
                        if (one[i] != chunked[i]) diff++;
                    return new(address, range.Length, Flags.Read, diff);
                // Any outcome other than Busy or Read is reported as refused.
                default:
                    return new(address, range.Length, Flags.Refused, null);
            }
        }
        finally { _blocks.ReleaseBus(); }
    }

    // --- recordings --------------------------------------------------------

    private Recording? Active
        => _recordings.Last?.Value is { StopQpc: null } r ? r : null;

    public BoardChipRecordingStatus? StartRecording(int minutes)
    {
        lock (_lock)
        {
            // At most one recording runs at a time. A second start returns null and leaves the
            // running one alone.
            if (Active is not null) return null;
            // For example, 0 becomes 1 and 30 becomes 10.
            minutes = Math.Clamp(minutes, 1, MaxRecordingMinutes);
            long now = _qpc();
            var rec = new Recording(_nextRecordingId++, now, _utcNow(), now + Ticks(TimeSpan.FromMinutes(minutes)));
            // A new recording is only added while none is active. The oldest recording, which has
            // already stopped, is the one dropped once there are more than 3.
            Keep(_recordings, rec, RecordingsKept);
            return StatusLocked();
        }
    }

    /// <summary>The 1-based mark number just dropped, or null with nothing being recorded.</summary>
    public int? Mark()
    {
        lock (_lock)
        {
            if (Active is not { } rec) return null;
            // Marks are numbered 1, 2, 3 and so on within each recording.
            int n = rec.Marks.Count + 1;
            rec.Marks.Add(new(n, _qpc(), _utcNow()));
            // Tick acts on this later with the tagged dump, the burst and the sample mark.
            rec.PendingMark = n;
            return n;
        }
    }

    public bool StopRecording(string reason = StopReasons.Stopped)
    {
        lock (_lock)
        {
            if (Active is not { } rec) return false;
            StopLocked(rec, reason);
            return true;
        }
    }

    private void StopLocked(Recording rec, string reason)
    {
        // Setting StopQpc is what ends the recording, since Active looks only at a null StopQpc.
        // Clearing Burst stops any burst in progress.
        rec.StopQpc = _qpc(); rec.StopWall = _utcNow(); rec.StopReason = reason; rec.Burst = null;
    }

    public BoardChipRecordingStatus Status() { lock (_lock) return StatusLocked(); }

    private BoardChipRecordingStatus StatusLocked()
    {
        // Elapsed time and limit are in milliseconds from the start counter. The count of kept
        // recordings is reported in both states.
        if (Active is { } rec)
            return new BoardChipRecordingStatus("recording", rec.Id,
                Millis(_qpc() - rec.StartQpc), Millis(rec.LimitQpc - rec.StartQpc),
                rec.Marks.Count, _recordings.Count, null);
        return new BoardChipRecordingStatus("idle", null, null, null, 0, _recordings.Count, null);
    }

    // --- wire snapshot -----------------------------------------------------

    internal sealed record CaptureView(
        IReadOnlyList<BoardChipDump> Dumps, IReadOnlyList<BoardChipChange> Changes,
        IReadOnlyList<BoardChipRecording> Recordings, BoardChipSelfCheck? SelfCheck,
        string? Firmware, BoardChipCaptureStats Stats);

    public CaptureView Snapshot()
    {
        lock (_lock)
        {
            // Every collection is materialised into arrays here, so the view shares no list with
            // later Ticks.
            return new(
                _dumps.Select(ToWire).ToArray(),
                _changes.Select(c => new BoardChipChange(Iso(c.Wall), Micros(c.Qpc),
                    c.Bytes.Select(b => $"{EcRamHex.Address(b.Address)}:{b.Was:X2}>{b.Is:X2}").ToArray())).ToArray(),
                _recordings.Select(ToWire).ToArray(),
                _selfCheck,
                _known.TryGetValue("firmware", out var fw) ? EcRamHex.Of(0x600, fw) : null,
                // Copied: the object leaves the lock and is serialized off-thread
                new(_dumps.Count, _changes.Count, _recordings.Count,
                    new Dictionary<string, long>(_samplesByFlag, StringComparer.Ordinal)));
        }
    }

    // Every dump page as one hex string, null for a page that did not read.
    private BoardChipDump ToWire(Dump d) => new(
        Iso(d.Wall), Micros(d.Qpc), d.Mark, d.Flag,
        d.Pages.Select((p, i) => p is null ? null : EcRamHex.Of(i << 8, p)).ToArray());

    /// <summary>
    /// A running recording reports its duration up to the current counter read. The range list
    /// repeats the same de-duplicated set as AllRanges.
    /// </summary>
    private BoardChipRecording ToWire(Recording r) => new(
        r.Id, Iso(r.StartWall), r.StopWall is { } sw ? Iso(sw) : null, r.StopReason,
        Millis((r.StopQpc ?? _qpc()) - r.StartQpc),
        r.Marks.Select(m => new BoardChipMark(m.N, Iso(m.Wall), Micros(m.Qpc))).ToArray(),
        EcRamRanges.ControlStatus.Concat(EcRamRanges.Curves).Concat(EcRamRanges.Burst).DistinctBy(x => x.Name)
            .Select(x => new BoardChipRangeInfo(x.Name, EcRamHex.Address(x.First), x.Length)).ToArray(),
        r.Samples.Select(ToWire).ToArray(),
        r.Curves.Select(ToWire).ToArray(),
        r.Dumps.Select(ToWire).ToArray(),
        r.Bursts.Select(b => new BoardChipBurst(b.Mark,
            b.Samples.Select(s => new BoardChipBurstSample(
                Micros(s.Qpc), Iso(s.Wall), s.Flag,
                s.A01?.ToString("X2", CultureInfo.InvariantCulture),
                s.Cf8?.ToString("X2", CultureInfo.InvariantCulture))).ToArray())).ToArray());

    /// <summary>
    /// A sample with no changed range serialises its ranges as null rather than as an empty map.
    /// </summary>
    private BoardChipSample ToWire(Sample s) => new(
        Micros(s.Qpc), Iso(s.Wall), s.Mark, s.Flag,
        s.Ranges.Count == 0 ? null : s.Ranges.ToDictionary(
            kv => kv.Key, kv => EcRamHex.Of(
                Array.Find(AllRanges, r => r.Name == kv.Key)!.First, kv.Value), StringComparer.Ordinal));

    /// <summary>
    /// Formats the value as given with a literal Z and millisecond precision. It does no
    /// conversion, so callers must pass UTC times.
    /// </summary>
    internal static string Iso(DateTime utc)
        => utc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    // --- capture records ---------------------------------------------------

    private sealed record Dump(long Qpc, DateTime Wall, int? Mark, string Flag, byte[]?[] Pages);
    private sealed record Change(long Qpc, DateTime Wall, IReadOnlyList<(int Address, byte Was, byte Is)> Bytes);
    private sealed record Sample(long Qpc, DateTime Wall, int? Mark, string Flag, Dictionary<string, byte[]> Ranges);
    private sealed record MarkEntry(int N, long Qpc, DateTime Wall);

    private sealed record BurstSample(
        long Qpc, DateTime Wall, string Flag, byte? A01, byte? Cf8);

    /// <summary>
    /// The samples taken after one mark. Mark is the number that started it.
    /// </summary>
    private sealed class Burst(int mark)
    {
        public int Mark { get; } = mark;
        public List<BurstSample> Samples { get; } = [];
    }

    private sealed class Recording
    {
        /// <summary>
        /// A one-shot slot. MarkForSample sets it, and TakeMarkForSample returns and clears it.
        /// </summary>
        private int? _markForSample;

        public Recording(int id, long startQpc, DateTime startWall, long limitQpc)
        {
            Id = id; StartQpc = startQpc; StartWall = startWall; LimitQpc = limitQpc;
            // All three cadences are due at the start, so the first Tick after StartRecording
            // takes a control sample, a curve sample and a dump.
            NextCurve = NextDump = NextControl = startQpc;
        }

        public int Id { get; }
        public long StartQpc { get; }
        public DateTime StartWall { get; }
        public long LimitQpc { get; }
        public long? StopQpc { get; set; }
        public DateTime? StopWall { get; set; }
        public string? StopReason { get; set; }

        public List<MarkEntry> Marks { get; } = [];
        public List<Sample> Samples { get; } = [];
        public List<Sample> Curves { get; } = [];
        public List<Dump> Dumps { get; } = [];
        public Dictionary<string, byte[]> LastControl { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, byte[]> LastCurve { get; } = new(StringComparer.Ordinal);

        public long NextControl { get; set; }
        public long NextCurve { get; set; }
        public long NextDump { get; set; }
        public List<Burst> Bursts { get; } = [];
        public long NextBurst { get; set; }
        public long BurstUntil { get; set; }
        public Burst? Burst { get; set; }
        /// <summary>
        /// The mark number waiting for Tick. Mark sets it, and RecordingTickLocked clears it after
        /// the tagged dump and burst.
        /// </summary>
        public int? PendingMark { get; set; }
        public int? TakeMarkForSample()
        {
            int? m = _markForSample;
            _markForSample = null;
            return m;
        }
        public void MarkForSample(int n) => _markForSample = n;

        /// <summary>
        /// The earliest counter value at which RecordingTickLocked has work. NextBurst counts only
        /// while a burst is running.
        /// </summary>
        public long NextDue
            => Burst is null
                ? Math.Min(NextControl, Math.Min(NextCurve, NextDump))
                : Math.Min(Math.Min(NextControl, NextBurst), Math.Min(NextCurve, NextDump));
    }
}
