/*
 * Stores unix-second metric samples and recorded sessions in one SQLite database inside a hardened
 * history directory, and applies age-based retention to the samples. Open must succeed first:
 * members that touch the database check the shared connection under one lock and return an empty
 * or default result while it is null, except StartSession, which throws. Append writes one tick of
 * samples, QueryRange and QuerySessionSeries read them back and thin large results by a fixed
 * stride, and Compact deletes by the keep TTL and thins older tiers, keeping its progress in the
 * meta table. A session is written as StartSession, then AppendSessionChunk calls, then
 * EndSession, and RetainSessions trims only ended sessions. Close, Dispose and DeleteAllData drop
 * the connection and clear the SQLite pools so the database file is released.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Lanverel.SensorService.Security;

namespace Lanverel.SensorService.History;

// The sample store: one normalized `samples` table with a WITHOUT ROWID
// clustered key on (metric, ts), plus a `meta` key/value table and the
// session tables. One connection; every access goes through the same lock.
internal sealed class HistoryStore : IDisposable
{
    /// <summary>
    /// Open and DeleteAllData both build the directory path from this name under a caller-supplied
    /// base directory.
    /// </summary>
    public const string DirectoryName = "history";
    public const string DatabaseFileName = "control-history.db";

    // Tiers applied by Compact: keep the full cadence for the last hour, one
    // point per 30 s up to a day, one per 300 s up to the week, 900 s beyond.
    private const long TierFullS = 3600;
    /// <summary>
    /// Compact measures each window back from nowUnix. Example: with now = 1,000,000 the 30 s tier
    /// covers [913,600, 996,400) and the 300 s tier covers [395,200, 913,600).
    /// </summary>
    private const long TierDayS = 86_400;
    private const long TierDayGapS = 30;
    private const long TierWeekS = 604_800;
    private const long TierWeekGapS = 300;
    private const long TierMonthGapS = 900;

    private readonly ILogger _logger;
    /// <summary>
    /// Null while the store is closed, and also after an Open that refused the directory. Each
    /// database member tests it inside the lock.
    /// </summary>
    private SqliteConnection? _conn;
    /// <summary>
    /// Set together with _conn and cleared by CloseLocked, so DirectoryPath and DatabaseBytes
    /// report null while the store is closed.
    /// </summary>
    private string? _dir;
    /// <summary>
    /// Guards _conn and _dir. Methods ending in Locked assume the caller already holds it.
    /// </summary>
    private readonly object _lock = new();

    public HistoryStore(ILogger logger)
    {
        _logger = logger;
    }

    public bool IsOpen
    {
        get { lock (_lock) return _conn != null; }
    }

    // Why the last Open left the store closed (null = opened): "directory_not_secured"
    // when the directory could not be hardened, or "open_failed:<ExceptionType>".
    public string? LastOpenFailure { get; private set; }

    // Open (creating if needed) <baseDir>\history\control-history.db. A
    // directory that cannot be hardened leaves the store closed.
    public void Open(string baseDir)
    {
        lock (_lock)
        {
            // A second Open on an already open store does nothing and leaves LastOpenFailure
            // unchanged.
            if (_conn != null) return;
            try
            {
                OpenLocked(baseDir);
                // OpenLocked returns normally without a connection only when hardening refused the
                // directory, so a null here always means that case.
                LastOpenFailure = _conn == null ? "directory_not_secured" : null;
            }
            catch (Exception ex)
            {
                LastOpenFailure = "open_failed:" + ex.GetType().Name;
                // The reason is recorded and the exception still reaches the caller. The store
                // stays closed because _conn is assigned only as the last step of OpenLocked.
                throw;
            }
        }
    }

    private void OpenLocked(string baseDir)
    {
        var dir = Path.Combine(baseDir, DirectoryName);
        if (!DataDirectorySecurity.Harden(dir, DataDirectorySecurity.UserAccess.None, _logger))
            return;                              // left closed: never through an unsecured directory

        var path = Path.Combine(dir, DatabaseFileName);
        // ReadWriteCreate lets SQLite create the database file on the first open.
        var csb = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
        };
        var conn = new SqliteConnection(csb.ToString());
        try
        {
        conn.Open();
        using (var cmd = conn.CreateCommand())
        {
            // Every statement is idempotent (IF NOT EXISTS, INSERT OR IGNORE), so the whole script
            // runs on every open. WAL mode leaves side files beside the database, which
            // DatabaseBytes counts. The clustered (metric, ts) key serves QueryRange as one
            // ordered range scan.
            cmd.CommandText = """
                PRAGMA journal_mode=WAL;
                PRAGMA synchronous=NORMAL;
                CREATE TABLE IF NOT EXISTS samples (
                    metric TEXT NOT NULL,
                    ts     INTEGER NOT NULL,
                    value  REAL NOT NULL,
                    PRIMARY KEY (metric, ts)
                ) WITHOUT ROWID;
                CREATE TABLE IF NOT EXISTS meta (
                    key   TEXT PRIMARY KEY,
                    value TEXT NOT NULL
                );
                INSERT OR IGNORE INTO meta (key, value) VALUES ('schema_version', '1');
                -- Sessions (D28): whole-resolution tracks, kept whole, retained by
                -- count and size rather than thinned by age. Points live in
                -- chunks: parallel little-endian arrays of int32 millisecond
                -- offsets from the chunk's start and float32 values, so a
                -- three-hour session at both lanes is tens of megabytes, not
                -- millions of rows.
                CREATE TABLE IF NOT EXISTS sessions (
                    id               INTEGER PRIMARY KEY AUTOINCREMENT,
                    started_unix_ms  INTEGER NOT NULL,
                    ended_unix_ms    INTEGER,
                    anchor_unix_ms   INTEGER NOT NULL,
                    anchor_qpc_ticks INTEGER NOT NULL,
                    qpc_frequency_hz INTEGER NOT NULL,
                    trigger          TEXT NOT NULL,
                    label            TEXT
                );
                CREATE TABLE IF NOT EXISTS session_chunks (
                    session_id INTEGER NOT NULL,
                    metric     TEXT NOT NULL,
                    lane       TEXT NOT NULL,
                    start_ms   INTEGER NOT NULL,
                    count      INTEGER NOT NULL,
                    ts_delta   BLOB NOT NULL,
                    vals       BLOB NOT NULL,
                    PRIMARY KEY (session_id, metric, lane, start_ms)
                ) WITHOUT ROWID;
                """;
            cmd.ExecuteNonQuery();
        }
        }
        catch
        {
            // A failure in opening or in the schema script disposes the connection and clears its
            // pool entry, so no pooled handle keeps the file open. _conn is then never assigned.
            conn.Dispose();
            SqliteConnection.ClearPool(conn);
            throw;
        }
        // Assigned only after the schema ran, so IsOpen never reports a half-initialized store.
        _conn = conn;
        _dir = dir;
    }

    // One tick: every finite value in one transaction, stamped with the same
    // unix second. The first tick ever written also sets 'recorded_since'.
    public void Append(long tsUnix, IReadOnlyList<(string Metric, double Value)> samples)
    {
        lock (_lock)
        {
            // While closed, or for an empty list, nothing is written at all, including
            // recorded_since.
            if (_conn == null || samples.Count == 0) return;
            // The whole tick commits once. If any insert throws, the using disposes the
            // uncommitted transaction and the entire tick is rolled back.
            using var tx = _conn.BeginTransaction();
            using (var cmd = _conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // INSERT OR REPLACE means a second Append for the same second overwrites that
                // metric's value instead of failing on the (metric, ts) key.
                cmd.CommandText = "INSERT OR REPLACE INTO samples (metric, ts, value) VALUES ($m, $t, $v)";
                var pM = cmd.CreateParameter(); pM.ParameterName = "$m"; cmd.Parameters.Add(pM);
                var pT = cmd.CreateParameter(); pT.ParameterName = "$t"; cmd.Parameters.Add(pT);
                var pV = cmd.CreateParameter(); pV.ParameterName = "$v"; cmd.Parameters.Add(pV);
                foreach (var (metric, value) in samples)
                {
                    // Non-finite values are dropped silently. A tick containing only NaNs still
                    // commits and can still set recorded_since.
                    if (double.IsNaN(value) || double.IsInfinity(value)) continue;
                    pM.Value = metric;
                    pT.Value = tsUnix;
                    pV.Value = value;
                    cmd.ExecuteNonQuery();
                }
            }
            using (var cmd = _conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // INSERT OR IGNORE keeps the earliest stamp, because later ticks hit the existing
                // key and change nothing. ClearSamples removes the key, so the next Append stamps
                // it again. The value is stored as text and parsed back by
                // ReadRecordedSinceLocked.
                cmd.CommandText = "INSERT OR IGNORE INTO meta (key, value) VALUES ('recorded_since', $t)";
                cmd.Parameters.AddWithValue("$t", tsUnix.ToString());
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    // Stored points in [fromUnix, toUnix], ascending. When more than
    // maxPoints would be returned, an evenly-spaced subset (stride from
    // Ceiling, last point always kept) goes out with decimated=true.
    public HistoryRangeData QueryRange(string metric, long fromUnix, long toUnix, int maxPoints)
    {
        lock (_lock)
        {
            // A closed store answers with empty arrays and a null recorded-since instead of
            // throwing.
            if (_conn == null)
                return new HistoryRangeData(Array.Empty<long>(), Array.Empty<double>(), null, false);

            var ts = new List<long>();
            var vals = new List<double>();
            using (var cmd = _conn.CreateCommand())
            {
                // Both bounds are inclusive. If fromUnix is greater than toUnix, no rows come
                // back.
                cmd.CommandText = """
                    SELECT ts, value FROM samples
                    WHERE metric = $m AND ts >= $from AND ts <= $to
                    ORDER BY ts ASC
                    """;
                cmd.Parameters.AddWithValue("$m", metric);
                cmd.Parameters.AddWithValue("$from", fromUnix);
                cmd.Parameters.AddWithValue("$to", toUnix);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    ts.Add(reader.GetInt64(0));
                    vals.Add(reader.GetDouble(1));
                }
            }

            var decimated = false;
            // A maxPoints of zero or less turns decimation off and returns every row.
            if (maxPoints > 0 && ts.Count > maxPoints)
            {
                decimated = true;
                // Example: 1,000 rows with maxPoints 300 give stride ceil(3.33) = 4. The loop
                // picks indices 0, 4, …, 996 (250 points), and the last row, index 999, is then
                // appended for 251 in all.
                var stride = (int)Math.Ceiling(ts.Count / (double)maxPoints);
                var outTs = new List<long>(maxPoints);
                var outVals = new List<double>(maxPoints);
                for (var i = 0; i < ts.Count; i += stride)
                {
                    outTs.Add(ts[i]);
                    outVals.Add(vals[i]);
                }
                // The loop always takes index 0, so outTs is not empty here. Comparing timestamps
                // is enough because ts is unique per metric.
                if (outTs[^1] != ts[^1])
                {
                    outTs.Add(ts[^1]);
                    outVals.Add(vals[^1]);
                }
                ts = outTs;
                vals = outVals;
            }

            // recorded_since is read under the same lock as the samples, so the two describe the
            // same state of the database.
            return new HistoryRangeData(ts.ToArray(), vals.ToArray(), ReadRecordedSinceLocked(), decimated);
        }
    }

    // When recording started, as stored by the first Append.
    public long? RecordedSince
    {
        // Null while closed, and also when no tick has been stored since the last ClearSamples.
        get { lock (_lock) return _conn == null ? null : ReadRecordedSinceLocked(); }
    }

    private long? ReadRecordedSinceLocked()
    {
        using var cmd = _conn!.CreateCommand();
        cmd.CommandText = "SELECT value FROM meta WHERE key = 'recorded_since'";
        // A missing row gives null from ExecuteScalar. TryParse fails on that null, and the
        // property reports null.
        var raw = cmd.ExecuteScalar() as string;
        return long.TryParse(raw, out var v) ? v : null;
    }

    public long SampleCount
    {
        get
        {
            lock (_lock)
            {
                if (_conn == null) return 0;
                using var cmd = _conn.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM samples";
                // SQLite returns COUNT(*) as a 64-bit integer, which the cast unboxes.
                return (long)(cmd.ExecuteScalar() ?? 0L);
            }
        }
    }

    // Total size of the files in the history directory (database + WAL).
    public long? DatabaseBytes
    {
        get
        {
            lock (_lock)
            {
                // Tests _dir rather than _conn. Both are set and cleared together.
                if (_dir == null) return null;
                try
                {
                    long total = 0;
                    // Every file in the directory is summed, which includes the WAL side files.
                    // Any I/O error, such as a file vanishing during enumeration, yields null
                    // rather than a partial total.
                    foreach (var f in Directory.EnumerateFiles(_dir))
                        total += new FileInfo(f).Length;
                    return total;
                }
                catch
                {
                    return null;
                }
            }
        }
    }

    // "keep": stored value normalized, absent or invalid = "all".
    public string GetKeep()
    {
        lock (_lock)
        {
            if (_conn == null) return "all";
            return GetKeepLocked();
        }
    }

    private string GetKeepLocked()
    {
        using var cmd = _conn!.CreateCommand();
        cmd.CommandText = "SELECT value FROM meta WHERE key = 'keep'";
        var raw = cmd.ExecuteScalar() as string;
        // A missing row or any value HistoryKeep.IsValid rejects reads as "all". Compact uses this
        // same normalized value.
        return HistoryKeep.IsValid(raw) ? raw! : "all";
    }

    public void SetKeep(string keep)
    {
        // Validation runs before the lock and before the open check, so an invalid value throws
        // even on a closed store. A valid value on a closed store is silently dropped.
        if (!HistoryKeep.IsValid(keep)) throw new ArgumentException($"unknown keep value {keep}", nameof(keep));
        lock (_lock)
        {
            if (_conn == null) return;
            using var cmd = _conn.CreateCommand();
            // The upsert replaces any existing setting. A shorter window removes samples only at
            // the next Compact, not here.
            cmd.CommandText = "INSERT INTO meta (key, value) VALUES ('keep', $v) ON CONFLICT(key) DO UPDATE SET value = $v";
            cmd.Parameters.AddWithValue("$v", keep);
            cmd.ExecuteNonQuery();
        }
    }

    // "paused": stored as "1", absent = false.
    public bool GetPaused()
    {
        lock (_lock)
        {
            if (_conn == null) return false;
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "SELECT value FROM meta WHERE key = 'paused'";
            // Any stored value other than "1", including the "0" that SetPaused writes, reads as
            // not paused.
            return cmd.ExecuteScalar() as string == "1";
        }
    }

    public void SetPaused(bool paused)
    {
        lock (_lock)
        {
            if (_conn == null) return;
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "INSERT INTO meta (key, value) VALUES ('paused', $v) ON CONFLICT(key) DO UPDATE SET value = $v";
            cmd.Parameters.AddWithValue("$v", paused ? "1" : "0");
            cmd.ExecuteNonQuery();
        }
    }

    // Wipe samples and sessions; settings (keep, paused) are left untouched.
    public void ClearSamples()
    {
        lock (_lock)
        {
            if (_conn == null) return;
            using var cmd = _conn.CreateCommand();
            // Chunks are deleted before their sessions. Removing recorded_since and thinned_until
            // lets the next Append restamp the start and makes the next Compact thin the month
            // tier from the beginning again. There is no explicit transaction, so each statement
            // commits on its own.
            cmd.CommandText = """
                DELETE FROM samples;
                DELETE FROM session_chunks;
                DELETE FROM sessions;
                DELETE FROM meta WHERE key IN ('recorded_since', 'thinned_until');
                """;
            cmd.ExecuteNonQuery();
        }
    }

    // ----- Sessions ---------------------------------------------------------

    // Open a session row and return its id. anchorUnixMs / anchorQpcTicks is the
    // session's clock anchor; qpcFrequencyHz is stored alongside so readers can
    // convert performance-counter ticks.
    public long StartSession(long startedUnixMs, long anchorUnixMs, long anchorQpcTicks,
        long qpcFrequencyHz, string trigger, string? label)
    {
        lock (_lock)
        {
            // This is the only member that throws on a closed store, because there would be no id
            // to return.
            if (_conn == null) throw new InvalidOperationException("history store is not open");
            using var cmd = _conn.CreateCommand();
            // last_insert_rowid runs on the same connection right after the insert, still under
            // the lock, so it yields this row's AUTOINCREMENT id.
            cmd.CommandText = """
                INSERT INTO sessions (started_unix_ms, anchor_unix_ms, anchor_qpc_ticks, qpc_frequency_hz, trigger, label)
                VALUES ($s, $a, $q, $f, $t, $l);
                SELECT last_insert_rowid();
                """;
            cmd.Parameters.AddWithValue("$s", startedUnixMs);
            cmd.Parameters.AddWithValue("$a", anchorUnixMs);
            cmd.Parameters.AddWithValue("$q", anchorQpcTicks);
            cmd.Parameters.AddWithValue("$f", qpcFrequencyHz);
            cmd.Parameters.AddWithValue("$t", trigger);
            // A null label is stored as SQL NULL, which ListSessions reads back as null.
            cmd.Parameters.AddWithValue("$l", (object?)label ?? DBNull.Value);
            return (long)(cmd.ExecuteScalar() ?? 0L);
        }
    }

    public void EndSession(long id, long endedUnixMs)
    {
        lock (_lock)
        {
            if (_conn == null) return;
            using var cmd = _conn.CreateCommand();
            // The IS NULL guard makes the first end time final. Repeated calls, or an unknown id,
            // update nothing.
            cmd.CommandText = "UPDATE sessions SET ended_unix_ms = $e WHERE id = $id AND ended_unix_ms IS NULL";
            cmd.Parameters.AddWithValue("$e", endedUnixMs);
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
    }

    // Write one chunk of (offset_ms, value) points for a metric/lane. deltasMs[i]
    // is the i-th point's millisecond offset from startMs.
    public void AppendSessionChunk(long sessionId, string metric, string lane, long startMs,
        ReadOnlySpan<int> deltasMs, ReadOnlySpan<float> values)
    {
        // An empty chunk, or spans of different lengths, is ignored silently before the lock is
        // taken.
        if (deltasMs.Length == 0 || deltasMs.Length != values.Length) return;
        lock (_lock)
        {
            if (_conn == null) return;
            using var cmd = _conn.CreateCommand();
            // INSERT OR REPLACE on the (session_id, metric, lane, start_ms) key means writing a
            // chunk with the same start again replaces that chunk whole.
            cmd.CommandText = """
                INSERT OR REPLACE INTO session_chunks (session_id, metric, lane, start_ms, count, ts_delta, vals)
                VALUES ($s, $m, $l, $start, $n, $ts, $v)
                """;
            cmd.Parameters.AddWithValue("$s", sessionId);
            cmd.Parameters.AddWithValue("$m", metric);
            cmd.Parameters.AddWithValue("$l", lane);
            cmd.Parameters.AddWithValue("$start", startMs);
            cmd.Parameters.AddWithValue("$n", deltasMs.Length);
            // AsBytes copies the spans in the process's own byte order, 4 bytes per point for each
            // BLOB. Example: 1,000 points make two 4,000-byte BLOBs.
            cmd.Parameters.AddWithValue("$ts", System.Runtime.InteropServices.MemoryMarshal.AsBytes(deltasMs).ToArray());
            cmd.Parameters.AddWithValue("$v", System.Runtime.InteropServices.MemoryMarshal.AsBytes(values).ToArray());
            cmd.ExecuteNonQuery();
        }
    }

    // Recorded sessions, newest first, each with its stored-sample total.
    public List<SessionInfo> ListSessions(int max)
    {
        lock (_lock)
        {
            var list = new List<SessionInfo>();
            if (_conn == null) return list;
            using var cmd = _conn.CreateCommand();
            // The correlated subquery totals count over each session's chunks and gives 0 for a
            // session with none. Open sessions are listed too, with a null end time.
            cmd.CommandText = """
                SELECT s.id, s.started_unix_ms, s.ended_unix_ms, s.anchor_unix_ms, s.anchor_qpc_ticks,
                       s.qpc_frequency_hz, s.trigger, s.label,
                       (SELECT COALESCE(SUM(c.count), 0) FROM session_chunks c WHERE c.session_id = s.id)
                FROM sessions s
                ORDER BY s.started_unix_ms DESC
                LIMIT $max
                """;
            // A max below 1 is raised to 1, so at least one session is returned when any exists.
            cmd.Parameters.AddWithValue("$max", Math.Max(1, max));
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                list.Add(new SessionInfo(
                    reader.GetInt64(0),
                    reader.GetInt64(1),
                    reader.IsDBNull(2) ? null : reader.GetInt64(2),
                    reader.GetInt64(3),
                    reader.GetInt64(4),
                    reader.GetInt64(5),
                    reader.GetString(6),
                    reader.IsDBNull(7) ? null : reader.GetString(7),
                    reader.GetInt64(8)));
            }
            return list;
        }
    }

    // Points for (metric, lane) of a session with absolute unix-ms timestamps in
    // [fromMs, toMs], ascending; an evenly-spaced subset past maxPoints (last
    // kept) with decimated=true. Absolute timestamps let any two sessions share a
    // chart X axis.
    public SessionSeriesData QuerySessionSeries(long sessionId, string metric, string lane,
        long? fromMs, long? toMs, int maxPoints)
    {
        lock (_lock)
        {
            if (_conn == null)
                return new SessionSeriesData(Array.Empty<long>(), Array.Empty<double>(), false);
            var ts = new List<long>();
            var vals = new List<double>();
            using (var cmd = _conn.CreateCommand())
            {
                // Only the upper bound goes into SQL. A chunk that starts before fromMs may still
                // hold points inside the range, so the lower bound is applied to each point below.
                cmd.CommandText = """
                    SELECT start_ms, count, ts_delta, vals FROM session_chunks
                    WHERE session_id = $s AND metric = $m AND lane = $l AND start_ms <= $to
                    ORDER BY start_ms ASC
                    """;
                cmd.Parameters.AddWithValue("$s", sessionId);
                cmd.Parameters.AddWithValue("$m", metric);
                cmd.Parameters.AddWithValue("$l", lane);
                // A missing toMs becomes long.MaxValue, so every chunk passes the start_ms filter.
                cmd.Parameters.AddWithValue("$to", toMs ?? long.MaxValue);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var chunkStart = reader.GetInt64(0);
                    var n = reader.GetInt32(1);
                    var tsBlob = reader.GetFieldValue<byte[]>(2);
                    var valBlob = reader.GetFieldValue<byte[]>(3);
                    // Cast reads the BLOB bytes as int and float in host byte order, the reverse
                    // of the AsBytes copy in AppendSessionChunk.
                    var deltas = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, int>(tsBlob);
                    var valsSpan = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(valBlob);
                    // The stored count is used only as far as both BLOBs actually reach, so a
                    // short BLOB limits how many points this chunk yields.
                    var count = Math.Min(n, Math.Min(deltas.Length, valsSpan.Length));
                    for (var i = 0; i < count; i++)
                    {
                        // Example: a chunk starting at 5,000 ms with delta 250 yields the absolute
                        // time 5,250 ms.
                        var t = chunkStart + deltas[i];
                        if (fromMs != null && t < fromMs) continue;
                        if (toMs != null && t > toMs) continue;
                        // Points come out in chunk order, then delta order. They are ascending as
                        // long as chunks do not overlap and the deltas rise within each chunk.
                        ts.Add(t);
                        vals.Add(valsSpan[i]);
                    }
                }
            }
            var decimated = false;
            if (maxPoints > 0 && ts.Count > maxPoints)
            {
                decimated = true;
                // Same stride rule as QueryRange. The +1 in the capacity leaves room for the
                // appended last point.
                var stride = (int)Math.Ceiling(ts.Count / (double)maxPoints);
                var outTs = new List<long>(maxPoints + 1);
                var outVals = new List<double>(maxPoints + 1);
                for (var i = 0; i < ts.Count; i += stride)
                {
                    outTs.Add(ts[i]);
                    outVals.Add(vals[i]);
                }
                if (outTs[^1] != ts[^1])
                {
                    outTs.Add(ts[^1]);
                    outVals.Add(vals[^1]);
                }
                ts = outTs;
                vals = outVals;
            }
            return new SessionSeriesData(ts.ToArray(), vals.ToArray(), decimated);
        }
    }

    // Per-lane summary for a session: metric count, sample rows and stored
    // bytes (chunk BLOB lengths).
    public List<(string Lane, int Metrics, long Samples, long Bytes)> SessionLaneStats(long sessionId)
    {
        var list = new List<(string Lane, int Metrics, long Samples, long Bytes)>();
        lock (_lock)
        {
            if (_conn == null) return list;
            using var cmd = _conn.CreateCommand();
            // Bytes counts BLOB payload only, not row or index overhead in the file. Lanes come
            // back in ascending name order.
            cmd.CommandText = """
                SELECT lane, COUNT(DISTINCT metric), COALESCE(SUM(count), 0), COALESCE(SUM(LENGTH(ts_delta) + LENGTH(vals)), 0)
                FROM session_chunks WHERE session_id = $s GROUP BY lane ORDER BY lane
                """;
            cmd.Parameters.AddWithValue("$s", sessionId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                list.Add((reader.GetString(0), reader.GetInt32(1), reader.GetInt64(2), reader.GetInt64(3)));
        }
        return list;
    }

    // Absolute path of the history directory once opened (null before that).
    public string? DirectoryPath
    {
        get { lock (_lock) return _dir; }
    }

    // Metric/lane inventory of one recorded session (lane/metric order), empty
    // when none is recorded or the store is closed.
    public List<(string Metric, string Lane)> ListSessionMetrics(long sessionId)
    {
        lock (_lock)
        {
            var list = new List<(string Metric, string Lane)>();
            if (_conn == null) return list;
            using var cmd = _conn.CreateCommand();
            // DISTINCT collapses the many chunks of one metric and lane into a single entry.
            cmd.CommandText = "SELECT DISTINCT metric, lane FROM session_chunks WHERE session_id = $s ORDER BY lane, metric";
            cmd.Parameters.AddWithValue("$s", sessionId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                list.Add((reader.GetString(0), reader.GetString(1)));
            return list;
        }
    }

    // Walk the ENDED sessions newest first and drop every one past the first
    // maxSessions, or once the running total of stored bytes exceeds maxBytes.
    // An open session (ended_unix_ms IS NULL) is never a retention victim.
    // Returns the number deleted.
    public int RetainSessions(int maxSessions, long maxBytes)
    {
        lock (_lock)
        {
            if (_conn == null) return 0;
            var ended = new List<(long Id, long Bytes)>();
            using (var cmd = _conn.CreateCommand())
            {
                // Open sessions are excluded here, so they count toward neither maxSessions nor
                // the byte total.
                cmd.CommandText = """
                    SELECT s.id,
                           (SELECT COALESCE(SUM(LENGTH(c.ts_delta) + LENGTH(c.vals)), 0) FROM session_chunks c WHERE c.session_id = s.id)
                    FROM sessions s
                    WHERE s.ended_unix_ms IS NOT NULL
                    ORDER BY s.started_unix_ms DESC
                    """;
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    ended.Add((reader.GetInt64(0), reader.GetInt64(1)));
            }
            var drop = new List<long>();
            long running = 0;
            for (var i = 0; i < ended.Count; i++)
            {
                running += ended[i].Bytes;
                // Example: maxSessions 2, maxBytes 100, sizes newest first 40, 50, 30. The first
                // two are kept (running 40, then 90) and the third is dropped (index 2, running
                // 120). Because running only grows, every session older than the first over-budget
                // one is dropped as well.
                if (i >= maxSessions || running > maxBytes)
                    drop.Add(ended[i].Id);
            }
            // When nothing needs dropping, the method returns before a transaction is opened.
            if (drop.Count == 0) return 0;
            var tx = _conn.BeginTransaction();
            try
            {
                foreach (var id in drop)
                {
                    using var cmd = _conn.CreateCommand();
                    cmd.Transaction = tx;
                    // All deletions share one transaction. If any command throws, the finally
                    // disposes it uncommitted and every session stays in place.
                    cmd.CommandText = "DELETE FROM session_chunks WHERE session_id = $id; DELETE FROM sessions WHERE id = $id;";
                    cmd.Parameters.AddWithValue("$id", id);
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
                return drop.Count;
            }
            finally
            {
                tx.Dispose();
            }
        }
    }

    /// <summary>
    /// Deletes every session and every chunk, open or ended, in one transaction, and returns the
    /// number of session rows removed. Samples and meta are left as they are.
    /// </summary>
    public int DeleteLegacySessions()
    {
        lock (_lock)
        {
            if (_conn == null) return 0;
            var tx = _conn.BeginTransaction();
            try
            {
                using var chunks = _conn.CreateCommand();
                chunks.Transaction = tx;
                chunks.CommandText = "DELETE FROM session_chunks";
                chunks.ExecuteNonQuery();

                using var sessions = _conn.CreateCommand();
                sessions.Transaction = tx;
                sessions.CommandText = "DELETE FROM sessions";
                // Only this statement's row count is returned, so chunk rows are not part of the
                // result.
                var deleted = sessions.ExecuteNonQuery();

                tx.Commit();
                return deleted;
            }
            finally
            {
                tx.Dispose();
            }
        }
    }

    // Apply retention: drop samples older than the "keep" TTL (none for
    // "all"), then thin the hour-to-day window to one point per 30 s and the
    // day-to-week window to one per 300 s. Everything older than a week is
    // thinned to one per 900 s incrementally: each pass covers only the span
    // that left the week since the previous pass, tracked as 'thinned_until'.
    public void Compact(long nowUnix)
    {
        lock (_lock)
        {
            if (_conn == null) return;
            // A null from HistoryKeep.Seconds fails the long pattern and skips the TTL delete.
            var keep = HistoryKeep.Seconds(GetKeepLocked());
            if (keep is long ttl)
            {
                using var cmd = _conn.CreateCommand();
                cmd.CommandText = "DELETE FROM samples WHERE ts < $cutoff";
                // Example: now 10,000,000 with a TTL of 604,800 deletes every sample before
                // 9,395,200. This runs before thinning, so the thinning passes never scan rows
                // about to be deleted.
                cmd.Parameters.AddWithValue("$cutoff", nowUnix - ttl);
                cmd.ExecuteNonQuery();
            }
            // These two windows are rescanned in full on every call. Points already spaced by at
            // least the gap survive a repeat pass, while points sliding from the 30 s window into
            // the 300 s window get thinned further.
            ThinTierLocked(nowUnix - TierDayS, nowUnix - TierFullS, TierDayGapS);
            ThinTierLocked(nowUnix - TierWeekS, nowUnix - TierDayS, TierWeekGapS);
            var monthUntil = nowUnix - TierWeekS;
            var previousMonthUntil = GetThinnedUntilLocked();
            // On the first run, or after ClearSamples removed thinned_until, the month tier starts
            // at long.MinValue and covers all history older than a week.
            var monthFrom = previousMonthUntil ?? long.MinValue;
            // A call in the same second as the last pass, or with an earlier nowUnix, finds
            // nothing new and skips the month pass.
            if (monthFrom < monthUntil)
            {
                // Seeding from the latest earlier sample keeps the 900 s spacing correct across
                // the boundary left by the previous pass.
                ThinTierLocked(monthFrom, monthUntil, TierMonthGapS, seedFromBefore: true);
                // The mark advances only after the thinning transaction committed. If thinning
                // throws, the mark stays put and the same span is tried again on the next call.
                SetThinnedUntilLocked(monthUntil);
            }
        }
    }

    private long? GetThinnedUntilLocked()
    {
        using var cmd = _conn!.CreateCommand();
        cmd.CommandText = "SELECT value FROM meta WHERE key = 'thinned_until'";
        return long.TryParse(cmd.ExecuteScalar() as string, out var v) ? v : null;
    }

    private void SetThinnedUntilLocked(long tsUnix)
    {
        using var cmd = _conn!.CreateCommand();
        cmd.CommandText = "INSERT INTO meta (key, value) VALUES ('thinned_until', $v) ON CONFLICT(key) DO UPDATE SET value = $v";
        cmd.Parameters.AddWithValue("$v", tsUnix.ToString());
        cmd.ExecuteNonQuery();
    }

    // Per metric, within [fromUnix, toUnix), keep a point only if it is at
    // least minGapS after the last kept one; delete the rest. seedFromBefore
    // takes the latest sample before fromUnix as the last kept point, so the
    // window's first rows are measured against what already precedes them.
    private void ThinTierLocked(long fromUnix, long toUnix, long minGapS, bool seedFromBefore = false)
    {
        // All timestamps in the window are collected per metric first. The reader is disposed
        // before the delete transaction begins.
        var byMetric = new Dictionary<string, List<long>>();
        using (var cmd = _conn!.CreateCommand())
        {
            // fromUnix is inclusive and toUnix exclusive, so adjacent tiers that share a boundary
            // never both process the same row.
            cmd.CommandText = "SELECT metric, ts FROM samples WHERE ts >= $from AND ts < $to ORDER BY metric, ts";
            cmd.Parameters.AddWithValue("$from", fromUnix);
            cmd.Parameters.AddWithValue("$to", toUnix);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var m = reader.GetString(0);
                if (!byMetric.TryGetValue(m, out var list)) byMetric[m] = list = new List<long>();
                list.Add(reader.GetInt64(1));
            }
        }
        // All deletions for this window commit together. If one fails, the finally disposes the
        // transaction and none of them take effect.
        var tx = _conn.BeginTransaction();
        try
        {
            using var del = _conn.CreateCommand();
            del.Transaction = tx;
            del.CommandText = "DELETE FROM samples WHERE metric = $m AND ts = $t";
            var pM = del.CreateParameter(); pM.ParameterName = "$m"; del.Parameters.Add(pM);
            var pT = del.CreateParameter(); pT.ParameterName = "$t"; del.Parameters.Add(pT);
            using var seedCmd = _conn.CreateCommand();
            seedCmd.Transaction = tx;
            seedCmd.CommandText = "SELECT MAX(ts) FROM samples WHERE metric = $m AND ts < $from";
            var pSeedM = seedCmd.CreateParameter(); pSeedM.ParameterName = "$m"; seedCmd.Parameters.Add(pSeedM);
            seedCmd.Parameters.AddWithValue("$from", fromUnix);
            foreach (var (metric, times) in byMetric)
            {
                long last = long.MinValue;
                if (seedFromBefore)
                {
                    pSeedM.Value = metric;
                    // MAX over no rows returns NULL, which fails the long pattern and leaves last
                    // unset, so the metric's first point in the window is kept.
                    if (seedCmd.ExecuteScalar() is long prev) last = prev;
                }
                foreach (var t in times)
                {
                    // Example with minGapS 30 and times 0, 10, 29, 30, 45, 61: 0 is kept, 10 and
                    // 29 are deleted, 30 is kept, 45 is deleted, and 61 is kept. Each gap is
                    // measured from the last kept point, not from the previous row.
                    if (last == long.MinValue || t - last >= minGapS)
                    {
                        last = t;
                        continue;
                    }
                    pM.Value = metric;
                    pT.Value = t;
                    del.ExecuteNonQuery();
                }
            }
            tx.Commit();
        }
        finally
        {
            tx.Dispose();
        }
    }

    // Close the store and remove the history directory (the open one, or the
    // one under baseDir), unless that directory is redirected.
    public void DeleteAllData(string? baseDir = null)
    {
        lock (_lock)
        {
            // The directory is resolved before CloseLocked clears _dir. baseDir is used only when
            // the store was not open.
            var dir = _dir ?? (baseDir == null ? null : Path.Combine(baseDir, DirectoryName));
            // Closing first, with its pool clear, releases the database and WAL files so the
            // directory can be deleted.
            CloseLocked();
            if (dir == null) return;
            try
            {
                // A redirected directory is left on disk, but the store is closed either way.
                if (DataDirectorySecurity.IsRedirected(dir, _logger)) return;
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                _logger.LogInformation("history directory removed ({Dir})", dir);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed. The store stays closed until Open is called
                // again.
                _logger.LogWarning(ex, "history directory removal failed ({Dir})", dir);
            }
        }
    }

    /// <summary>
    /// Same effect as Dispose. Either may be called repeatedly, and a later Open can reopen the
    /// store.
    /// </summary>
    public void Close()
    {
        lock (_lock) CloseLocked();
    }

    public void Dispose()
    {
        lock (_lock) CloseLocked();
    }

    private void CloseLocked()
    {
        if (_conn != null)
        {
            // Errors from Close are ignored so that Dispose, the null assignment and the pool
            // clear below still run.
            try { _conn.Close(); } catch { }
            _conn.Dispose();
            _conn = null;
        }

        // Microsoft.Data.Sqlite pools connections by connection string, so
        // Close() alone returns the connection to the pool and the database
        // file stays open; clearing the pools releases it.
        SqliteConnection.ClearAllPools();
        // _dir is cleared even when no connection was open, so DirectoryPath and DatabaseBytes
        // report null afterwards.
        _dir = null;
    }
}
