/*
 * Keeps each incident as a gzip-compressed JSON recording plus a small JSON meta file in one
 * folder, and writes every file under a temporary name before moving it into place. Open must
 * succeed first: it sets the folder and sweeps out temporary files and half-written incidents, and
 * until then every other public call returns a neutral value (null, -1, 0, false or an empty
 * list). Save writes the data before the meta, then deletes the oldest incidents by start time
 * until the byte and count caps both hold, and tallies those deletions in a dropped-count file
 * that the dashboard reads. A run marker is rewritten by BeginRun and Heartbeat and deleted by
 * EndRun, so the next start can learn when the previous run last checked in. Every public member
 * takes the one lock, and the private helpers ending in Locked assume it is already held.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanverel.SensorService.Security;
using Microsoft.Extensions.Logging.Abstractions;

namespace Lanverel.SensorService.Incidents;

/// <summary>
/// The on-disk incident vault (folder <c>incidents</c> next to the daily databases):
/// two files per occurrence, a small info file the dashboard lists without opening
/// anything heavy, and the one-minute second-by-second file. No database engine — the
/// vault is append-once, read-rarely, and nothing queries it.
///
/// Two hard rules. First, an atomic write (temporary file, then rename into place) —
/// and when anything is left behind, traces without the meta file are swept along with
/// them, so the dashboard has nothing to trip over. Second, the cap on size and count:
/// oldest goes first; an overflow counter tells the dashboard how many incidents have gone.
///
/// Everything under <see cref="_lock"/>.
/// </summary>
internal sealed class IncidentStore
{
    /// <summary>
    /// Combined with the history folder in Open; all incident files and the two bookkeeping files
    /// live directly in it.
    /// </summary>
    public const string DirectoryName = "incidents";
    /// <summary>
    /// An incident id is its file name minus the suffix, so "inc-12.meta.json" belongs to id
    /// "inc-12"; the sweep, ClearAll and MetasLocked recover ids by cutting this suffix off.
    /// </summary>
    private const string MetaSuffix = ".meta.json";
    private const string DataSuffix = ".json.gz";
    /// The beacon: <c>{startedMs, lastAliveMs}</c>. An open file means the service was
    /// running; the fresh time shows when it last checked in, so a crash leaves a gap
    /// the dashboard can mark as such.
    private const string MarkerFile = "running.json";
    /// The counter of anything that had to be deleted in silence: the cap's oldest and
    /// unreadable leftovers. Only a full clear removes it.
    private const string DroppedFile = "dropped.json";

    /// <summary>
    /// Supplies CapBytes and CapCount for the cap; falls back to IncidentOptions.Default when none
    /// is given.
    /// </summary>
    private readonly IncidentOptions _o;
    private readonly ILogger? _logger;
    /// <summary>
    /// Guards _dir, _runStartedMs and every file operation, so a save, sweep or delete never
    /// interleaves with a dashboard read.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Null means closed: every public method checks this first and returns its neutral value.
    /// </summary>
    private string? _dir;
    /// When the run the beacon belongs to began — so <see cref="Heartbeat"/> does not
    /// have to parse the file back.
    private long _runStartedMs;

    public IncidentStore(IncidentOptions? options = null, ILogger? logger = null)
    {
        _o = options ?? IncidentOptions.Default;
        _logger = logger;
    }

    public bool IsOpen { get { lock (_lock) return _dir is not null; } }
    public string? DirectoryPath { get { lock (_lock) return _dir; } }

    /// Opens the vault under the history folder, sweeping leftovers from an interrupted
    /// earlier run. Returns false when the folder is redirected or cannot be created.
    public bool Open(string historyDir)
    {
        lock (_lock)
        {
            var dir = Path.Combine(historyDir, DirectoryName);
            try
            {
                // An incidents folder that turns out to be a link or junction must
                // not be trusted for the first time at the first write.
                if (DataDirectorySecurity.IsRedirected(dir, _logger ?? NullLogger.Instance))
                    return false;

                Directory.CreateDirectory(dir);

                // Created means nothing: the directory may just have been taken over.
                // A reparse point is the one check that holds — a file written later
                // rides the link like any other.
                if (DataDirectorySecurity.IsRedirected(dir, _logger ?? NullLogger.Instance))
                    return false;

                // Set before the sweep because SweepLocked and the helpers it calls read _dir
                // without a null check.
                _dir = dir;
                SweepLocked();
                return true;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "incidents folder did not open ({Dir})", dir);
                // Leaves the store closed after any failure, including one thrown from the sweep.
                _dir = null;
                return false;
            }
        }
    }

    public void Close()
    {
        // Only forgets the folder; files and the run marker stay. An EndRun after Close finds _dir
        // null and leaves the marker in place.
        lock (_lock) _dir = null;
    }

    // --- interrupted writes ---

    private void SweepLocked()
    {
        // Safe to dereference: the only caller, Open, has just assigned _dir.
        var dir = _dir!;
        var removedOrphans = 0;
        try
        {
            // ToList takes a snapshot of the names before deleting from the folder. A .tmp file is
            // what WriteAtomic leaves when it stops before the rename.
            foreach (var tmp in Directory.EnumerateFiles(dir, "*.tmp").ToList())
                TryDelete(tmp);

            // A data file without its meta is half an incident: the list shows
            // nothing, the window nothing, and the series counts it along regardless.
            foreach (var data in Directory.EnumerateFiles(dir, "*" + DataSuffix).ToList())
            {
                var name = Path.GetFileName(data);
                // Range slicing strips the suffix. The SafeId check below means files not named by
                // the clock-and-counter scheme are never touched.
                var id = name[..^DataSuffix.Length];
                // Data orphans removed here are not added to removedOrphans; only the broken metas
                // below are counted.
                if (SafeId(id) && !File.Exists(Path.Combine(dir, id + MetaSuffix)))
                    TryDelete(data);
            }

            // And an unreadable meta is the same orphan, looked at the other way: the
            // window is gone, the list still has a row for it, and the read keeps
            // trying to open the file. A meta that does not read back as its own id
            // counts too — a copy pasted over another has the wrong name inside.
            foreach (var meta in Directory.EnumerateFiles(dir, "*" + MetaSuffix).ToList())
            {
                var name = Path.GetFileName(meta);
                var id = name[..^MetaSuffix.Length];
                if (!SafeId(id))
                    continue;

                bool broken;
                try
                {
                    var read = JsonSerializer.Deserialize<IncidentMeta>(File.ReadAllBytes(meta), IncidentJson.Options);
                    // Broken when the JSON holds null, names another id, or has no data file
                    // beside it; any one of these makes the incident unusable.
                    broken = read is null || read.Id != id
                        || !File.Exists(Path.Combine(dir, id + DataSuffix));
                }
                catch (JsonException)
                {
                    broken = true;
                }
                catch (IOException)
                {
                    continue; // in use by another process; the next start will have its say
                }
                catch (UnauthorizedAccessException)
                {
                    continue; // same
                }

                if (broken)
                {
                    // Removes both halves, so a meta left without its data takes nothing else with
                    // it.
                    DeleteLocked(id);
                    removedOrphans++;
                }
            }
        }
        catch (Exception ex)
        {
            // Whatever was removed before the failure is still counted below.
            _logger?.LogDebug(ex, "incidents: sweep on open did not finish");
        }

        if (removedOrphans == 0)
            return;

        // Someone put there by hand or left by a cut-off write: it is still an
        // incident that vanished without being counted, so it lands in the overflow
        // the dashboard reports — otherwise a reader would be told nothing went missing.
        var counts = DroppedLocked();
        // The with expression keeps Count and the timestamps and raises only Unreadable.
        counts = counts with { Unreadable = counts.Unreadable + removedOrphans };
        WriteDroppedLocked(counts);
        _logger?.LogInformation("incidents: removed {Count} incident(s) that could not be read", removedOrphans);
    }

    private void TryDelete(string path)
    {
        // Failures are only logged; the next sweep tries again.
        try { File.Delete(path); }
        catch (Exception ex) { _logger?.LogDebug(ex, "incidents: {Path} not removed", path); }
    }

    // --- run markers: who turns the service off, and who doesn't ---

    /// Opens a run: reads the marker left behind (the previous run's last heartbeat, or
    /// null when there was none) and writes a fresh one. The read and the write happen
    /// under one lock — separate calls would let another caller slip in between.
    public long? BeginRun(long nowMs)
    {
        lock (_lock)
        {
            if (_dir is null)
                return null;

            // Stays null only when no marker exists, which happens on the first start or after a
            // clean EndRun.
            long? previous = null;
            var path = Path.Combine(_dir, MarkerFile);
            try
            {
                // A readable marker that lacks lastAliveMs yields 0 through the ?? operator, so an
                // existing file never reports null.
                if (File.Exists(path))
                    previous = JsonNode.Parse(File.ReadAllText(path))?["lastAliveMs"]?.GetValue<long>() ?? 0;
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "incidents: run marker unreadable");
                // Unreadable marker, present file: close the run that used to live here.
                previous = 0;
            }

            // Starts the new run with started and last-alive both at now; WriteMarkerLocked also
            // records the start in _runStartedMs for later heartbeats.
            WriteMarkerLocked(nowMs, nowMs);
            return previous;
        }
    }

    /// A heartbeat; the start stays where the run began.
    public void Heartbeat(long nowMs)
    {
        // Reuses the start kept from the last BeginRun and moves only lastAliveMs forward.
        lock (_lock) WriteMarkerLocked(_runStartedMs, nowMs);
    }

    private void WriteMarkerLocked(long startedMs, long nowMs)
    {
        if (_dir is null)
            return;

        // Stored before the write is attempted, so it holds even when the file write below fails.
        _runStartedMs = startedMs;
        try
        {
            var obj = new JsonObject { ["startedMs"] = startedMs, ["lastAliveMs"] = nowMs };
            WriteAtomic(Path.Combine(_dir, MarkerFile), Encoding.UTF8.GetBytes(obj.ToJsonString()));
        }
        catch (Exception ex)
        {
            // A missed heartbeat must not stop the ticking: the next one catches up
            _logger?.LogDebug(ex, "incidents: run marker not written");
        }
    }

    /// The clean way out: the marker goes, so the gap counts as intended.
    public void EndRun()
    {
        lock (_lock)
        {
            if (_dir is null)
                return;

            // With the marker gone, the next BeginRun returns null and the gap reads as intended.
            try { File.Delete(Path.Combine(_dir, MarkerFile)); }
            catch (Exception ex) { _logger?.LogDebug(ex, "incidents: run marker not removed"); }
        }
    }

    // --- save, repeat, expire, cap ---

    public int Save(IncidentRecord record)
    {
        lock (_lock)
        {
            if (_dir is null)
                return -1;
            try
            {
                // The whole recording is built and compressed in memory before anything touches
                // the disk.
                var data = Compress(DataJson(record));
                var meta = record.Meta;
                meta.Bytes = data.Length + 2048; // provisional size, so the first serialisation has a value of similar width
                var metaBytes = JsonSerializer.SerializeToUtf8Bytes(meta, IncidentJson.Options);
                // Second pass with the real meta length. For example, 10,000 data bytes give a
                // provisional 12,048; if the meta serialises to 300 bytes, Bytes becomes 10,300.
                // That has the same digit count, so re-serialising keeps the meta at 300 bytes and
                // the total matches.
                meta.Bytes = data.Length + metaBytes.Length;
                metaBytes = JsonSerializer.SerializeToUtf8Bytes(meta, IncidentJson.Options);

                // Data goes first and meta second. A crash between them leaves data without meta,
                // which SweepLocked deletes, and an existing meta means its data was fully
                // written.
                WriteAtomic(Path.Combine(_dir, meta.Id + DataSuffix), data);
                WriteAtomic(Path.Combine(_dir, meta.Id + MetaSuffix), metaBytes);

                // Returns how many older incidents the cap removed; -1 is reserved for a save that
                // did not happen.
                return EnforceCapLocked(meta.Id);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "incident {Id} was not written", record.Meta.Id);
                return -1;
            }
        }
    }

    /// A repeat is counted on the saved file, so the repeat count stays true even after
    /// the incident has been written. Without a file, there is nothing to count on.
    public void AddRepeat(string id, string key)
    {
        lock (_lock)
        {
            if (_dir is null || !SafeId(id))
                return;
            var path = Path.Combine(_dir, id + MetaSuffix);
            try
            {
                if (!File.Exists(path))
                    return;
                var meta = JsonSerializer.Deserialize<IncidentMeta>(File.ReadAllBytes(path), IncidentJson.Options);
                if (meta is null)
                    return;
                // Takes the last trigger with this key, which is the most recent one if the key
                // occurs more than once.
                var trigger = meta.Triggers.LastOrDefault(x => x.Key == key);
                if (trigger is null)
                    return; // same slot, but not what the caller believes it to be
                trigger.Repeats++;
                // The rewrite goes through WriteAtomic, so a reader sees either the old count or
                // the new one.
                WriteAtomic(path, JsonSerializer.SerializeToUtf8Bytes(meta, IncidentJson.Options));
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "incidents: repeat not counted on {Id}", id);
            }
        }
    }

    /// Deletes every incident that ended before <paramref name="beforeMs"/> and returns
    /// how many went; 0 when there is nothing to delete.
    public int Expire(long beforeMs)
    {
        lock (_lock)
        {
            if (_dir is null)
                return 0;
            var dropped = 0;
            // MetasLocked returns a finished list, so deleting during the loop is fine. The
            // comparison is strict, so an incident ending exactly at beforeMs stays. Expired
            // incidents are not added to the dropped file.
            foreach (var meta in MetasLocked().Where(m => m.EndMs < beforeMs))
            {
                DeleteLocked(meta.Id);
                dropped++;
            }
            return dropped;
        }
    }

    /// Oldest first until the CAP and CAP-Count are met again — never the just-saved.
    private int EnforceCapLocked(string keepId)
    {
        // Sorted by start time, then by ordinal id, so the order of deletion is the same from call
        // to call even when start times are equal.
        var all = MetasLocked().OrderBy(m => m.StartMs).ThenBy(m => m.Id, StringComparer.Ordinal).ToList();
        var used = all.Sum(m => m.Bytes);
        var count = all.Count;
        var dropped = 0;
        long? lastStart = null;
        foreach (var meta in all)
        {
            // Stops as soon as both limits hold. For example, with five incidents, CapCount 3 and
            // bytes under the cap, the two oldest go and the loop breaks.
            if (used <= _o.CapBytes && count <= _o.CapCount)
                break;
            if (meta.Id == keepId)
                continue; // an incident bigger than the cap is kept, not a reason to lose everything else
            DeleteLocked(meta.Id);
            used -= meta.Bytes;
            count--;
            dropped++;
            // The list ascends by start, so this ends as the start of the newest incident that was
            // dropped.
            lastStart = meta.StartMs;
        }

        if (dropped > 0)
        {
            var c = DroppedLocked();
            // LastAtMs uses the wall clock at the moment of deletion, not an incident's own times.
            c = c with { Count = c.Count + dropped, LastAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), LastStartMs = lastStart };
            WriteDroppedLocked(c);
            // Integer division by 1,048,576 reports whole MiB, so a cap under one MiB logs as 0.
            _logger?.LogInformation("incident cap: removed {Dropped} oldest incidents to stay under {CapMb} MB and {CapCount} incidents",
                dropped, _o.CapBytes / 1048576, _o.CapCount);
        }

        return dropped;
    }

    private void DeleteLocked(string id)
    {
        // Each file is deleted in its own try, so a failure on the data file does not stop the
        // meta from going.
        foreach (var suffix in new[] { DataSuffix, MetaSuffix })
        {
            try { File.Delete(Path.Combine(_dir!, id + suffix)); }
            catch (Exception ex) { _logger?.LogDebug(ex, "incidents: {Id} not removed", id); }
        }
    }

    // --- the dashboard API: list, window, delete, overflow count ---

    public DroppedCounts Dropped()
    {
        lock (_lock) return _dir is null ? DroppedCounts.None : DroppedLocked();
    }

    private DroppedCounts DroppedLocked()
    {
        try
        {
            var path = Path.Combine(_dir!, DroppedFile);
            if (!File.Exists(path))
                return DroppedCounts.None;
            var node = JsonNode.Parse(File.ReadAllText(path));
            // Missing fields read as 0 or null. Any parse failure returns None, and the next write
            // replaces the file with counts built from that.
            return new DroppedCounts(
                node?["count"]?.GetValue<long>() ?? 0,
                node?["lastAtMs"]?.GetValue<long?>(),
                node?["lastStartMs"]?.GetValue<long?>(),
                node?["unreadable"]?.GetValue<long>() ?? 0);
        }
        catch { return DroppedCounts.None; }
    }

    private void WriteDroppedLocked(DroppedCounts d)
    {
        try
        {
            // Null timestamps are stored as JSON null and read back as null by DroppedLocked.
            var obj = new JsonObject
            {
                ["count"] = d.Count, ["lastAtMs"] = d.LastAtMs, ["lastStartMs"] = d.LastStartMs,
                ["unreadable"] = d.Unreadable
            };
            WriteAtomic(Path.Combine(_dir!, DroppedFile), Encoding.UTF8.GetBytes(obj.ToJsonString()));
        }
        catch (Exception ex) { _logger?.LogDebug(ex, "incidents: dropped count not written"); }
    }

    /// Removes every incident and the overflow count; the run marker stays.
    public int ClearAll()
    {
        lock (_lock)
        {
            if (_dir is null || !Directory.Exists(_dir))
                return 0;
            // Matched names only — nothing else in the folder is touched.
            var ids = Directory.EnumerateFiles(_dir, "*" + MetaSuffix).Select(p =>
                    { var n = Path.GetFileName(p); return n[..^MetaSuffix.Length]; })
                .Concat(Directory.EnumerateFiles(_dir, "*" + DataSuffix).Select(p =>
                    { var n = Path.GetFileName(p); return n[..^DataSuffix.Length]; }))
                .Where(SafeId).Distinct(StringComparer.Ordinal).ToList();
            // Ids come from both suffixes and are made distinct, so an incident with only one of
            // its files is still removed, and counted once.
            foreach (var id in ids)
                DeleteLocked(id);
            // The overflow count describes incidents that are gone too — all of them.
            TryDelete(Path.Combine(_dir, DroppedFile));
            // Counts incidents, not files.
            return ids.Count;
        }
    }

    public bool Delete(string id)
    {
        lock (_lock)
        {
            if (_dir is null || !SafeId(id))
                return false;
            // False when neither half exists, so an unknown id does not look like a deletion.
            if (!File.Exists(Path.Combine(_dir, id + MetaSuffix)) && !File.Exists(Path.Combine(_dir, id + DataSuffix)))
                return false;
            DeleteLocked(id);
            // Success is judged by the meta alone, since the list only ever shows incidents that
            // have one.
            return !File.Exists(Path.Combine(_dir, id + MetaSuffix));
        }
    }

    /// Newest first; never throws — a broken leftover of the vault must not take the
    /// dashboard with it, so it does not appear in the list.
    public List<IncidentMeta> List()
    {
        // Newest start first, with ties broken by id in descending order: the exact reverse of the
        // cap's order.
        lock (_lock)
            return _dir is null ? [] : MetasLocked().OrderByDescending(m => m.StartMs).ThenByDescending(m => m.Id, StringComparer.Ordinal).ToList();
    }

    public long UsedBytes()
    {
        // Sums the sizes recorded in the metas rather than measuring the files, so it matches what
        // the cap counts.
        lock (_lock) return _dir is null ? 0 : MetasLocked().Sum(m => m.Bytes);
    }

    private List<IncidentMeta> MetasLocked()
    {
        var result = new List<IncidentMeta>();
        if (_dir is null || !Directory.Exists(_dir))
            return result;
        // No snapshot is taken here because nothing is deleted during this loop.
        foreach (var path in Directory.EnumerateFiles(_dir, "*" + MetaSuffix))
        {
            try
            {
                var m = JsonSerializer.Deserialize<IncidentMeta>(File.ReadAllBytes(path), IncidentJson.Options);
                // Checks the id stored inside the file; a meta whose inner id fails SafeId is left
                // out.
                if (m is not null && SafeId(m.Id))
                    result.Add(m);
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "incidents: {Path} unreadable", path);
            }
        }
        return result;
    }

    /// The one-minute recording for the dashboard: the columns and frames arrays as
    /// stored in the file. Null when unknown or unreadable.
    public (JsonArray Columns, JsonArray Frames)? Window(string id)
        => Window(id, out _);

    /// As <see cref="Window(string)"/>, but tells the caller whether a file that was there
    /// turned out to be unreadable, which a plain null cannot tell apart from a missing one.
    public (JsonArray Columns, JsonArray Frames)? Window(string id, out bool unreadable)
    {
        // Set before the lock so every path out defines it; a missing file returns null with
        // unreadable still false.
        unreadable = false;
        lock (_lock)
        {
            if (_dir is null || !SafeId(id))
                return null;
            var path = Path.Combine(_dir, id + DataSuffix);
            if (!File.Exists(path))
                return null;
            try
            {
                using var file = File.OpenRead(path);
                using var gz = new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionMode.Decompress);
                // Valid JSON without both arrays falls through to the unreadable result.
                if (JsonNode.Parse(gz) is JsonObject o && o["columns"] is JsonArray cols && o["frames"] is JsonArray frames)
                    return (cols, frames);
            }
            catch (Exception ex) when (ex is InvalidDataException or JsonException or EndOfStreamException)
            {
                // Only corrupt gzip, bad JSON or a truncated stream are caught here; any other
                // exception reaches the caller.
                _logger?.LogDebug(ex, "incidents: {Id} window unreadable", id);
            }
            // Reached both after a caught exception and when the shape check fails.
            unreadable = true;
            return null;
        }
    }

    // --- helpers ---

    /// A file name from outside the service (the dashboard's path variable), kept away
    /// from anything but our own clock-and-counter scheme.
    internal static bool SafeId(string id)
        => id.Length is > 4 and < 64
           && id.StartsWith("inc-", StringComparison.Ordinal)
           && id.Skip(4).All(c => char.IsAsciiDigit(c) || c == '-');

    /// <summary>
    /// Builds the uncompressed document that Save compresses and that Window parses back by its
    /// columns and frames keys.
    /// </summary>
    internal static byte[] DataJson(IncidentRecord record)
    {
        var cols = new JsonArray(record.Columns.Select(c => (JsonNode)new JsonObject
        {
            ["id"] = c.Id, ["label"] = c.Label, ["unit"] = c.Unit, ["kind"] = c.Kind, ["device"] = c.Device
        }).ToArray());
        // Frames keep their given order; the dashboard reads them as the second-by-second series.
        var frames = new JsonArray(record.Frames.Select(f => (JsonNode)FrameJson(f)).ToArray());
        var root = new JsonObject { ["schema"] = 1, ["id"] = record.Meta.Id, ["columns"] = cols, ["frames"] = frames };
        return Encoding.UTF8.GetBytes(root.ToJsonString());
    }

    /// A frame as stored: <c>{"t":ms,"v":[…],"r":{"i":"S/1"}}</c>, with
    /// <c>null</c> for "absent or unreadable" and reasons only where there were some.
    internal static JsonObject FrameJson(IncidentFrame f)
    {
        // NaN and infinity cannot be written as JSON numbers, so they are stored as null, the same
        // as an absent value.
        var values = new JsonArray();
        foreach (var v in f.V)
            values.Add(float.IsFinite(v) ? JsonValue.Create(v) : null);
        var obj = new JsonObject { ["t"] = f.T, ["v"] = values };
        if (f.R is { Count: > 0 } r)
        {
            var reasons = new JsonObject();
            // Keys are sorted and written with the invariant culture, so the same reasons always
            // produce the same bytes.
            foreach (var (i, s) in r.OrderBy(p => p.Key))
                reasons[i.ToString(System.Globalization.CultureInfo.InvariantCulture)] = s;
            obj["r"] = reasons;
        }
        return obj;
    }

    /// <summary>
    /// Disposing the gzip stream flushes its trailer before ToArray is called; leaveOpen keeps the
    /// memory stream usable after that.
    /// </summary>
    private static byte[] Compress(byte[] raw)
    {
        using var ms = new MemoryStream();
        using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            gz.Write(raw);
        return ms.ToArray();
    }

    private static void WriteAtomic(string path, byte[] bytes)
    {
        // Always the same .tmp name beside the target, which is the pattern SweepLocked removes at
        // Open.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        // Overwriting in a single move means readers see either the old file or the new one, never
        // a partial write.
        File.Move(tmp, path, overwrite: true);
    }

    /// What was dropped without notice: the oldest for the cap, and the unreadable.
    internal readonly record struct DroppedCounts(long Count, long? LastAtMs, long? LastStartMs, long Unreadable)
    {
        /// <summary>
        /// Returned whenever the store is closed, the file is missing or it cannot be parsed.
        /// </summary>
        public static readonly DroppedCounts None = new(0, null, null, 0);
    }
}
