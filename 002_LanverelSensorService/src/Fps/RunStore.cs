/*
 * Stores recorded frame-rate and hardware runs in a SQLite file. One writer connection is guarded
 * by _lock, and an optional read-only connection for series reads is guarded by _readLock. Open
 * secures the folders, refuses a file whose recorded run schema it cannot use, creates the tables
 * and closes runs an earlier exit left open. While the store is closed, every other public method
 * returns an empty, null or false result, except StartRun, which throws. Points arrive as chunks
 * whose counts and byte sizes are added to the session row. Reads downsample through
 * BucketThinner, and retention, deletion, compaction and ClearAll bound the file's size.
 */
using System.Data.Common;
using System.Globalization;
using System.Runtime.InteropServices;
using Lanverel.SensorService.Security;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Fps;

/// <summary>
/// Persistent storage of FPS runs.
/// </summary>
internal sealed class RunStore : IDisposable
{
    /// <summary>
    /// The main file. The WAL, shared-memory and journal files use this name plus a suffix, and
    /// ClearAll, ApproxFileBytes and GetStats build their paths from it.
    /// </summary>
    public const string DatabaseFileName = "fps-runs.db";

    /// <summary>
    /// A caller cannot get more points than this in one call, whatever it asks for.
    /// </summary>
    public const int MaxPointsPerCall = 20_000;

    /// <summary>
    /// The chunk bytes one series call reads before it stops and reports where
    /// to continue.
    /// </summary>
    public const long MaxScanBytesPerCall = 128L * 1024 * 1024;

    /// <summary>Free space at which the file is always compacted.</summary>
    internal const long CompactAtFreeBytes = 64L * 1024 * 1024;

    /// <summary>The run schema this build reads and writes. Also recorded in meta.</summary>
    private const int SchemaVersion = 2;

    private readonly ILogger _logger;
    /// <summary>
    /// The check run on the parent and on the data folder before the file is touched; false refuses
    /// the open. A caller can pass its own check.
    /// </summary>
    private readonly Func<string, bool> _secure;

    // lock order is _lock, then _readLock, with the second never held across the
    // first: CloseLocked takes both, so a read waiting on _lock while holding
    // _readLock would stall shutdown
    private readonly object _lock = new();
    /// <summary>
    /// Held for the whole of a read on _readConn, so reads on it run one at a time and CloseLocked
    /// cannot dispose it mid-read.
    /// </summary>
    private readonly object _readLock = new();

    /// <summary>The single writer. Every write takes <c>_lock</c>.</summary>
    private SqliteConnection? _conn;
    /// <summary>
    /// A second, read-only connection for the series reads, guarded by
    /// <c>_readLock</c>. It is null while the store is closed or when it could
    /// not be opened, and readers then fall back to <c>_conn</c>.
    /// </summary>
    private SqliteConnection? _readConn;
    /// <summary>
    /// Set only while _conn is open; CloseLocked copies it to _lastDir before clearing it.
    /// </summary>
    private string? _dir;
    /// <summary>The directory of the last opened store, kept through a close so
    /// <c>ClearAll</c> can still find its files.</summary>
    private string? _lastDir;
    /// <summary>Why the store could not be opened, for the health report (<c>null</c> while open).</summary>
    public string? LastOpenFailure { get; private set; }

    /// <summary>The data folder while the store is open (<c>null</c> while closed).</summary>
    public string? DirectoryPath
    {
        get { lock (_lock) { return _dir; } }
    }
    /// <summary>
    /// The refusal reason last logged, so repeated opens against the same newer or unreadable file
    /// log it once. A successful open resets it, so a later refusal is logged again.
    /// </summary>
    private string? _refusalLogged;

    public RunStore(ILogger logger, Func<string, bool>? secure = null)
    {
        _logger = logger;
        // With no check given, each folder is passed to DataDirectorySecurity.Harden with
        // UserAccess.None, and its result decides whether OpenLocked goes on.
        _secure = secure ?? (dir => DataDirectorySecurity.Harden(dir, DataDirectorySecurity.UserAccess.None, logger));
    }

    /// <summary>The failure as a short code without the path: the primary sqlite error code, or the exception type.</summary>
    internal static string OpenFailureReason(Exception ex) => ex switch
    {
        SqliteException se => $"open_failed:{nameof(SqliteException)}:{se.SqliteErrorCode & 0xFF}",
        var other => "open_failed:" + other.GetType().Name,
    };

    /// <summary>
    /// Read under _lock, so it sees the connection state set by Open or CloseLocked on another
    /// thread.
    /// </summary>
    public bool IsOpen { get { lock (_lock) { return _conn != null; } } }

    /// <summary>
    /// Returns <c>true</c> on success (or when the store is already open). On
    /// failure <see cref="LastOpenFailure"/> names why.
    /// </summary>
    public bool Open(string dir)
    {
        // _lock is held for the whole attempt, so writes and closes wait until the connection and
        // _dir are set together.
        lock (_lock)
        {
            // A second Open on an open store keeps the current folder: it returns true even when
            // dir differs from DirectoryPath.
            if (_conn != null) return true;
            try
            {
                // OpenLocked returns null both when it opened and when a folder check failed. The
                // two cases are told apart by whether _conn was set, and a failed check is
                // reported as directory_not_secured.
                var failed = ProcessAccount.Run(() => OpenLocked(dir));
                LastOpenFailure = _conn == null ? failed ?? "directory_not_secured" : null;
            }
            catch (Exception ex)
            {
                // Exceptions from securing, opening or creating the schema end here. The stored
                // reason carries no path; only the logged warning does.
                LastOpenFailure = OpenFailureReason(ex);
                _logger.LogWarning(ex, "FPS run store in {Dir} not opened", dir);
            }
            return _conn != null;
        }
    }

    /// <summary>
    /// Secures the parent and the data folder before the file is created or
    /// opened. Returns <c>null</c> when the store was opened or a folder could not
    /// be secured, otherwise why the file was refused.
    /// </summary>
    private string? OpenLocked(string dir)
    {
        // Trimming the trailing separator makes GetDirectoryName return the real parent: for
        // "data\fps\" it would otherwise return "data\fps" itself. A root folder has no parent, so
        // only the folder itself is checked.
        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(dir));
        if (parent != null && !_secure(parent)) return null;
        // The parent is secured before the data folder, and a refusal of either returns before any
        // file is created.
        if (!_secure(dir)) return null;

        // Pooling is off, so disposing the connection releases the file handle, which ClearAll
        // needs before it deletes the files.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(dir, DatabaseFileName),
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        };
        int reopened;
        SqliteConnection? readConn = null;
        var conn = new SqliteConnection(builder.ToString());
        try
        {
            conn.Open();

            // The stored schema is read before anything is written, so a file from a newer build
            // or with an unreadable version is left exactly as found.
            var found = RunSchema.Read(conn);
            if (found.Kind is RunSchemaKind.Newer or RunSchemaKind.Unreadable)
            {
                var reason = found.Kind == RunSchemaKind.Newer ? "newer_schema" : "unreadable_schema";
                conn.Dispose();
                if (_refusalLogged != reason)
                {
                    _refusalLogged = reason;
                    _logger.LogError(
                        "FPS run store in {Dir} not opened: its run schema is {Raw}, and this build reads up to {Current} ({Reason}); nothing was changed",
                        dir, found.Raw ?? "absent", SchemaVersion, reason);
                }
                // The reason becomes LastOpenFailure, and _conn stays null.
                return reason;
            }

            using (var schema = conn.CreateCommand())
            {
                // WAL journaling lets the read-only connection read while the writer writes. The
                // tables are created only when absent, and ON CONFLICT DO NOTHING records the
                // current version only in a file that has none yet.
                schema.CommandText =
                    "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;" +
                    """
                    CREATE TABLE IF NOT EXISTS meta (
                        key   TEXT PRIMARY KEY,
                        value TEXT NOT NULL
                    );
                    -- Runs: whole-resolution tracks, kept whole. Points live in chunks:
                    -- parallel little-endian arrays of int32 millisecond offsets from the
                    -- chunk's start and float32 values.
                    CREATE TABLE IF NOT EXISTS sessions (
                        id                   INTEGER PRIMARY KEY AUTOINCREMENT,
                        started_unix_ms      INTEGER NOT NULL,
                        ended_unix_ms        INTEGER,
                        anchor_unix_ms       INTEGER NOT NULL,
                        anchor_qpc_ticks     INTEGER NOT NULL,
                        qpc_frequency_hz     INTEGER NOT NULL,
                        trigger              TEXT NOT NULL,
                        label                TEXT,
                        game_exe             TEXT,
                        end_reason           TEXT,
                        hardware_rate        TEXT NOT NULL,
                        hardware_interval_ms INTEGER NOT NULL
                    );
                    CREATE INDEX IF NOT EXISTS sessions_by_game ON sessions (game_exe, started_unix_ms);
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
                    CREATE TABLE IF NOT EXISTS session_metrics (
                        session_id INTEGER NOT NULL,
                        metric     TEXT NOT NULL,
                        kind       TEXT NOT NULL,
                        unit       TEXT NOT NULL,
                        label      TEXT NOT NULL,
                        PRIMARY KEY (session_id, metric)
                    ) WITHOUT ROWID;
                    """ +
                    "INSERT INTO meta (key, value) VALUES ($k, $v)\nON CONFLICT(key) DO NOTHING;";
                schema.Parameters.AddWithValue("$k", "fps_run_schema");
                schema.Parameters.AddWithValue("$v", SchemaVersion.ToString(CultureInfo.InvariantCulture));
                schema.ExecuteNonQuery();
            }

            // Runs only after the base tables exist, on a file whose version RunSchema.Read
            // accepted.
            RunSchema.Upgrade(conn);

            // Done before the store is published, so no caller sees a run still open from an
            // earlier process.
            reopened = CloseRunsLeftOpen(conn);
        }
        catch
        {
            // Any failure after conn.Open disposes the writer, so a failed open leaves no handle
            // on the file; Open records the rethrown exception's reason.
            conn.Dispose();
            throw;
        }
        if (reopened > 0)
            _logger.LogInformation("{Count} FPS run(s) left open by an earlier exit closed at their last recorded point", reopened);

        // Opened after the writer has created the file and switched it to WAL, since read-only
        // mode cannot create the file.
        try // a reader-only open: a failure just routes reads through the writer's connection
        {
            readConn = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = Path.Combine(dir, DatabaseFileName),
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            }.ToString());
            readConn.Open();
        }
        catch (Exception ex)
        {
            readConn?.Dispose();
            readConn = null;
            _logger.LogWarning(ex, "FPS run store in {Dir}: no read connection; series reads share the writer's", dir);
        }
        // The fields are set only after everything else succeeded. _readConn is set under
        // _readLock because Read looks at it under that lock alone.
        _conn = conn;
        lock (_readLock) _readConn = readConn;
        _dir = dir;
        _refusalLogged = null;
        return null;
    }

    /// <summary>
    /// A run that never got its end written (an ungraceful exit) is closed here,
    /// at its last recorded point.
    /// </summary>
    private static int CloseRunsLeftOpen(SqliteConnection conn)
    {
        // Ids are collected and the reader is closed before any update runs, so no update runs
        // while this select still reads sessions.
        var open = new List<(long id, long started)>();
        using (var find = conn.CreateCommand())
        {
            find.CommandText = "SELECT id, started_unix_ms FROM sessions WHERE ended_unix_ms IS NULL";
            using var r = find.ExecuteReader();
            while (r.Read()) open.Add((r.GetInt64(0), r.GetInt64(1)));
        }
        if (open.Count == 0) return 0;

        // one transaction for all of them: an autocommit write is an fsync
        using var tx = conn.BeginTransaction();
        foreach (var (id, started) in open)
        {
            // A run with no chunks ends at its own start time.
            var lastMs = started;
            using (var chunks = conn.CreateCommand())
            {
                chunks.Transaction = tx;
                chunks.CommandText = "SELECT start_ms, count, ts_delta FROM session_chunks WHERE session_id = $id";
                chunks.Parameters.AddWithValue("$id", id);
                using var r = chunks.ExecuteReader();
                while (r.Read())
                {
                    var start = r.GetInt64(0);
                    var count = r.GetInt32(1);
                    // Offsets are read as int32 in machine byte order, as AppendChunk wrote them.
                    // Example: a chunk starting at 5000 with offsets 0, 16 and 40 moves lastMs to
                    // 5040, unless another chunk reaches further.
                    var deltas = MemoryMarshal.Cast<byte, int>(r.GetFieldValue<byte[]>(2));
                    // Only the first count offsets are read, and never past the blob: a blob
                    // shorter than count × 4 bytes is read to its end.
                    var last = (int)Math.Min(count, deltas.Length);
                    for (var i = 0; i < last; i++)
                        lastMs = Math.Max(lastMs, start + deltas[i]);
                }
            }
            using var close = conn.CreateCommand();
            close.Transaction = tx;
            // The ended_unix_ms IS NULL condition matches EndRun's. COALESCE keeps a reason
            // already stored and writes service_stopping otherwise.
            close.CommandText = "UPDATE sessions SET ended_unix_ms = $e, end_reason = COALESCE(end_reason, $r) WHERE id = $id AND ended_unix_ms IS NULL";
            close.Parameters.AddWithValue("$e", lastMs);
            close.Parameters.AddWithValue("$r", "service_stopping");
            close.Parameters.AddWithValue("$id", id);
            close.ExecuteNonQuery();
        }
        // All runs are closed in one commit, so a failure part-way closes none of them.
        tx.Commit();
        return open.Count;
    }

    // --- writes --------------------------------------------------------------

    /// <summary>Returns the new session id. Throws when the store is not open.</summary>
    public long StartRun(
        long startedUnixMs,
        long anchorUnixMs,
        long anchorQpcTicks,
        long qpcFrequencyHz,
        string trigger,
        string? label,
        string? gameExe,
        string hardwareRate,
        int hardwareIntervalMs,
        RunOwner? owner = null)
    {
        lock (_lock)
        {
            // The other writes do nothing on a closed store, but StartRun throws, since its caller
            // needs a real id.
            if (_conn == null) throw new InvalidOperationException("the run store is not open");

            using var cmd = _conn.CreateCommand();
            // point_count and chunk_bytes start at zero so AppendChunk can add differences. The
            // insert and last_insert_rowid run in one command on the writer under _lock, so the id
            // returned is this row's.
            cmd.CommandText = """
                INSERT INTO sessions (started_unix_ms, anchor_unix_ms, anchor_qpc_ticks, qpc_frequency_hz, trigger, label,
                                      game_exe, hardware_rate, hardware_interval_ms, owner_session, owner_sid,
                                      point_count, chunk_bytes)
                VALUES ($s, $a, $q, $f, $t, $l, $g, $hr, $hi, $os, $osid, 0, 0);
                SELECT last_insert_rowid();
                """;
            // A null owner stores NULL in both owner columns. ReadRuns then reports no owner, and
            // OwnerClause never matches such a run.
            cmd.Parameters.AddWithValue("$os", owner == null ? DBNull.Value : (long)owner.Session);
            cmd.Parameters.AddWithValue("$osid", (object?)owner?.Sid ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$s", startedUnixMs);
            cmd.Parameters.AddWithValue("$a", anchorUnixMs);
            cmd.Parameters.AddWithValue("$q", anchorQpcTicks);
            cmd.Parameters.AddWithValue("$f", qpcFrequencyHz);
            cmd.Parameters.AddWithValue("$t", trigger);
            cmd.Parameters.AddWithValue("$l", (object?)label ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$g", (object?)gameExe ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$hr", hardwareRate);
            cmd.Parameters.AddWithValue("$hi", hardwareIntervalMs);
            return (long)(cmd.ExecuteScalar() ?? 0L);
        }
    }

    /// <summary>Renames a run that is still open.</summary>
    public void SetLabel(long id, string? label)
    {
        lock (_lock)
        {
            if (_conn == null) return;
            using var cmd = _conn.CreateCommand();
            // Only a run whose end is not yet written is renamed. For a finished or unknown id the
            // update touches no row, and nothing is reported.
            cmd.CommandText = "UPDATE sessions SET label = $l WHERE id = $id AND ended_unix_ms IS NULL";
            cmd.Parameters.AddWithValue("$l", (object?)label ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Closing is idempotent: a second call does not move the end time.</summary>
    public void EndRun(long id, long endedUnixMs, string reason)
    {
        lock (_lock)
        {
            if (_conn == null) return;
            using var cmd = _conn.CreateCommand();
            // The first call's end time and reason stay; later calls match no row.
            cmd.CommandText = "UPDATE sessions SET ended_unix_ms = $e, end_reason = $r WHERE id = $id AND ended_unix_ms IS NULL";
            cmd.Parameters.AddWithValue("$e", endedUnixMs);
            cmd.Parameters.AddWithValue("$r", reason);
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Re-writes the whole chunk when (metric, lane, start_ms) already exists.
    /// </summary>
    public void AppendChunk(
        long runId,
        string metric,
        string lane,
        long startMs,
        ReadOnlySpan<int> deltasMs,
        ReadOnlySpan<float> values)
    {
        // An empty chunk, or one whose arrays differ in length, is dropped without a write or an
        // error.
        if (deltasMs.Length == 0 || deltasMs.Length != values.Length) return;
        lock (_lock)
        {
            if (_conn == null) return;
            // the run's counters move by the difference to the replaced chunk, so
            // the read of that chunk and the update commit together
            using var tx = _conn.BeginTransaction();
            // These stay zero when the chunk is new, so the counters grow by the whole chunk.
            // Example: replacing a 100-point, 800-byte chunk with 120 points adds 20 to
            // point_count and 160 to chunk_bytes.
            long priorCount = 0, priorBytes = 0;
            using (var prior = _conn.CreateCommand())
            {
                prior.Transaction = tx;
                prior.CommandText = "SELECT count, LENGTH(ts_delta) + LENGTH(vals) FROM session_chunks\n" +
                    "WHERE session_id = $s AND metric = $m AND lane = $l AND start_ms = $start";
                prior.Parameters.AddWithValue("$s", runId);
                prior.Parameters.AddWithValue("$m", metric);
                prior.Parameters.AddWithValue("$l", lane);
                prior.Parameters.AddWithValue("$start", startMs);
                using var r = prior.ExecuteReader();
                if (r.Read()) { priorCount = r.GetInt64(0); priorBytes = r.GetInt64(1); }
            }

            // Each point takes 8 bytes: a 4-byte int offset and a 4-byte float, both in machine
            // byte order.
            var tsBytes = MemoryMarshal.AsBytes(deltasMs).ToArray();
            var valBytes = MemoryMarshal.AsBytes(values).ToArray();

            using var cmd = _conn.CreateCommand();
            cmd.Transaction = tx;
            // INSERT OR REPLACE swaps a chunk with the same key whole. The prior read above is
            // what keeps the run's counters right across the swap.
            cmd.CommandText = """
                INSERT OR REPLACE INTO session_chunks (session_id, metric, lane, start_ms, count, ts_delta, vals, end_ms)
                VALUES ($s, $m, $l, $start, $n, $ts, $v, $end)
                """;
            // end_ms uses the largest offset, not the last, so a chunk with unordered offsets
            // still covers its whole span in QuerySeriesOn's overlap tests. Since maxDelta starts
            // at 0, negative offsets never put end_ms below start_ms.
            var maxDelta = 0;
            foreach (var x in deltasMs) if (x > maxDelta) maxDelta = x;
            cmd.Parameters.AddWithValue("$end", startMs + maxDelta);
            cmd.Parameters.AddWithValue("$s", runId);
            cmd.Parameters.AddWithValue("$m", metric);
            cmd.Parameters.AddWithValue("$l", lane);
            cmd.Parameters.AddWithValue("$start", startMs);
            cmd.Parameters.AddWithValue("$n", deltasMs.Length);
            cmd.Parameters.AddWithValue("$ts", tsBytes);
            cmd.Parameters.AddWithValue("$v", valBytes);
            cmd.ExecuteNonQuery();

            using (var bump = _conn.CreateCommand())
            {
                bump.Transaction = tx;
                // A runId with no session row changes no counter, but its chunk is still stored.
                bump.CommandText = "UPDATE sessions SET point_count = point_count + $dn, chunk_bytes = chunk_bytes + $db WHERE id = $s";
                bump.Parameters.AddWithValue("$dn", deltasMs.Length - priorCount);
                bump.Parameters.AddWithValue("$db", tsBytes.Length + valBytes.Length - priorBytes);
                bump.Parameters.AddWithValue("$s", runId);
                bump.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    /// <summary>Records the metrics a run has; ones already recorded are kept.</summary>
    public void AddMetrics(long runId, IReadOnlyCollection<RunMetric> metrics)
    {
        // An empty batch returns before taking the lock.
        if (metrics.Count == 0) return;
        lock (_lock)
        {
            if (_conn == null) return;
            using var tx = _conn.BeginTransaction();
            foreach (var m in metrics)
            {
                using var cmd = _conn.CreateCommand();
                cmd.Transaction = tx;
                // INSERT OR IGNORE keeps the kind, unit and label first recorded for a metric. The
                // whole batch commits once.
                cmd.CommandText = "INSERT OR IGNORE INTO session_metrics (session_id, metric, kind, unit, label) VALUES ($s, $m, $k, $u, $l)";
                cmd.Parameters.AddWithValue("$s", runId);
                cmd.Parameters.AddWithValue("$m", m.Id);
                cmd.Parameters.AddWithValue("$k", m.Kind);
                cmd.Parameters.AddWithValue("$u", m.Unit);
                cmd.Parameters.AddWithValue("$l", m.Label);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    /// <summary>
    /// Returns a run's recorded metric descriptions a page at a time, with their total. It returns
    /// null when the store is closed, the run is absent or the run belongs to another owner.
    /// </summary>
    public (RunInfo Run, List<RunMetric> Metrics, int Total)? GetHardware(
        long runId, string? afterMetric, int max, RunOwner? owner = null)
    {
        lock (_lock)
        {
            if (_conn == null) return null;
            // The owner check comes from ReadRuns, so another owner's run yields null before any
            // of its metrics are read.
            var run = ReadRuns(_conn, "WHERE s.id = $id", runId, 1, owner).FirstOrDefault();
            if (run == null) return null;

            var metrics = new List<RunMetric>();
            using (var cmd = _conn.CreateCommand())
            {
                // Keyset paging: pass the last metric of one page as afterMetric to get the next.
                // Example: with 250 metrics and max 100, three calls return 100, 100 and 50
                // metrics, each with a total of 250.
                cmd.CommandText = """
                    SELECT metric, kind, unit, label FROM session_metrics
                    WHERE session_id = $s AND metric > $after ORDER BY metric LIMIT $max
                    """;
                cmd.Parameters.AddWithValue("$s", runId);
                // A null afterMetric becomes the empty string, which every non-empty metric id
                // sorts after.
                cmd.Parameters.AddWithValue("$after", afterMetric ?? "");
                cmd.Parameters.AddWithValue("$max", Math.Max(1, max));
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    metrics.Add(new RunMetric(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3)));
            }

            int total;
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM session_metrics WHERE session_id = $s";
                cmd.Parameters.AddWithValue("$s", runId);
                // The total counts all of the run's metrics, not just this page, so a caller can
                // tell whether more pages remain.
                total = Convert.ToInt32(cmd.ExecuteScalar());
            }
            return (run, metrics, total);
        }
    }

    public List<RunInfo> ListRuns(int max, RunOwner? owner = null)
    {
        // Runs come newest first, at most max of them (at least one), filtered to the owner when
        // one is given.
        lock (_lock) { return _conn == null ? [] : ReadRuns(_conn, "", null, max, owner); }
    }

    public RunInfo? GetRun(long id, RunOwner? owner = null)
    {
        // Same owner filter as ListRuns, so another owner's run reads as absent.
        lock (_lock) { return _conn == null ? null : ReadRuns(_conn, "WHERE s.id = $id", id, 1, owner).FirstOrDefault(); }
    }

    /// <summary>
    /// The owner filter, with no leading <c>AND</c>: each query adds its own
    /// separator. A null owner adds nothing.
    /// </summary>
    private static string OwnerClause(SqliteCommand cmd, RunOwner? owner, string alias)
    {
        // The parameters are added to the given command, so the returned text is only valid in
        // that command. The session must match exactly; the sid matches ignoring case.
        if (owner == null) return "";
        cmd.Parameters.AddWithValue("$os", (long)owner.Session);
        cmd.Parameters.AddWithValue("$osid", owner.Sid);
        return $"{alias}owner_session = $os AND {alias}owner_sid = $osid COLLATE NOCASE";
    }

    private static List<RunInfo> ReadRuns(SqliteConnection conn, string where, long? id, int max, RunOwner? owner = null)
    {
        var list = new List<RunInfo>();
        using var cmd = conn.CreateCommand();
        var clause = OwnerClause(cmd, owner, "s.");
        // Example: with an owner, "WHERE s.id = $id" becomes "WHERE s.id = $id AND s.owner_session
        // = $os AND s.owner_sid = $osid COLLATE NOCASE", and an empty where becomes "WHERE " plus
        // the clause.
        if (clause.Length > 0) where = where.Length == 0 ? "WHERE " + clause : where + " AND " + clause;
        // When point_count is NULL, the count is summed from the run's chunks instead.
        cmd.CommandText = $"""
            SELECT s.id, s.started_unix_ms, s.ended_unix_ms, s.anchor_unix_ms, s.anchor_qpc_ticks,
                   s.qpc_frequency_hz, s.trigger, s.label, s.game_exe, s.end_reason, s.hardware_rate, s.hardware_interval_ms,
                   COALESCE(s.point_count, (SELECT COALESCE(SUM(c.count), 0) FROM session_chunks c WHERE c.session_id = s.id)),
                   s.owner_session, s.owner_sid
            FROM sessions s
            {where}
            ORDER BY s.started_unix_ms DESC, s.id DESC
            LIMIT $max
            """;
        // max below 1 is read as 1.
        cmd.Parameters.AddWithValue("$max", Math.Max(1, max));
        if (id.HasValue) cmd.Parameters.AddWithValue("$id", id.Value);
        using var r = cmd.ExecuteReader();
        // A run gets an owner only when both owner columns are set; the session column is read as
        // long and cast back to uint.
        while (r.Read())
            list.Add(new RunInfo(
                r.GetInt64(0), r.GetInt64(1), r.IsDBNull(2) ? null : r.GetInt64(2),
                r.GetInt64(3), r.GetInt64(4), r.GetInt64(5),
                r.GetString(6),
                r.IsDBNull(7) ? null : r.GetString(7),
                r.IsDBNull(8) ? null : r.GetString(8),
                r.IsDBNull(9) ? null : r.GetString(9),
                r.GetString(10), r.GetInt32(11), r.GetInt64(12),
                r.IsDBNull(13) || r.IsDBNull(14) ? null : new RunOwner((uint)r.GetInt64(13), r.GetString(14))));
        return list;
    }

    /// <summary>
    /// Runs a read on the dedicated read connection, so it does not wait behind
    /// the writer; when there is none, on the writer's connection under
    /// <c>_lock</c>, taken only after <c>_readLock</c> is released.
    /// </summary>
    private T Read<T>(Func<SqliteConnection, T> read, T closed)
    {
        lock (_readLock)
        {
            var rc = _readConn;
            // The read runs while _readLock is held, so reads on this connection run one at a time
            // and CloseLocked waits for them before disposing it.
            if (rc != null) return read(rc);
        }
        // Reached only after _readLock is released, which keeps the lock order. When the writer is
        // gone too, the closed value is returned.
        lock (_lock)
        {
            return _conn == null ? closed : read(_conn);
        }
    }

    // --- reads ---------------------------------------------------------------

    /// <summary>
    /// Minimum/maximum downsampling: each output bucket keeps its lowest and its
    /// highest value, so a drop inside a quiet bucket survives instead of being
    /// averaged away.
    /// </summary>
    public RunSeriesData QuerySeries(long runId, string metric, string lane, long? fromMs, long? toMs, int maxPoints, long maxScanBytes = MaxScanBytesPerCall)
    {
        // Example: a maxPoints of 0 or below means 20000, 50000 is cut to 20000, and 500 stays
        // 500.
        var cap = maxPoints <= 0 ? MaxPointsPerCall : Math.Min(maxPoints, MaxPointsPerCall);
        // Missing bounds become the widest range. A closed store yields an empty, unthinned,
        // complete result with nothing to continue.
        return Read(conn => QuerySeriesOn(conn, runId, metric, lane,
            fromMs ?? long.MinValue, toMs ?? long.MaxValue, cap, maxScanBytes),
            new RunSeriesData([], [], false, true, null));
    }

    private static RunSeriesData QuerySeriesOn(SqliteConnection conn, long runId, string metric, string lane,
        long from, long to, int maxPoints, long maxScanBytes)
    {
        long bucketLo, bucketHi;
        using (var pre = conn.CreateCommand())
        {
            // The bucket range is clamped to the span the matching chunks actually cover, so no
            // buckets are spent on empty time. Example: with no bounds and chunks covering 0 to
            // 59999 ms, the buckets span exactly that range.
            pre.CommandText = "SELECT MIN(start_ms), MAX(end_ms) FROM session_chunks\n" +
                "WHERE session_id = $s AND metric = $m AND lane = $l AND end_ms >= $from AND start_ms <= $to";
            pre.Parameters.AddWithValue("$s", runId);
            pre.Parameters.AddWithValue("$m", metric);
            pre.Parameters.AddWithValue("$l", lane);
            pre.Parameters.AddWithValue("$from", from);
            pre.Parameters.AddWithValue("$to", to);
            using var r = pre.ExecuteReader();
            // No matching chunk means an empty, complete result.
            if (!r.Read() || r.IsDBNull(0))
                return new RunSeriesData([], [], false, true, null);
            bucketLo = Math.Max(from, r.GetInt64(0));
            bucketHi = Math.Min(to, r.GetInt64(1));
        }
        var thinner = new BucketThinner(bucketLo, bucketHi, maxPoints);
        long scanned = 0;
        var complete = true;
        long? continueAt = null;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
                SELECT start_ms, count, ts_delta, vals FROM session_chunks
                WHERE session_id = $s AND metric = $m AND lane = $l AND end_ms >= $from AND start_ms <= $to
                ORDER BY start_ms ASC
                """;
            cmd.Parameters.AddWithValue("$s", runId);
            cmd.Parameters.AddWithValue("$m", metric);
            cmd.Parameters.AddWithValue("$l", lane);
            cmd.Parameters.AddWithValue("$from", from);
            cmd.Parameters.AddWithValue("$to", to);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var start = r.GetInt64(0);
                // The budget is tested before each chunk, so the chunk that crosses it is still
                // read whole, and the next one is the first left out. Example: with a 1000-byte
                // budget and 800-byte chunks, two chunks are read and the third's start becomes
                // continueAt.
                if (scanned >= maxScanBytes)
                {
                    // budget spent: the caller continues at this chunk
                    complete = false;
                    // The caller continues by passing continueAt as its next from.
                    continueAt = start;
                    break;
                }
                var count = r.GetInt32(1);
                var tsBytes = r.GetFieldValue<byte[]>(2);
                var valBytes = r.GetFieldValue<byte[]>(3);
                scanned += tsBytes.Length + valBytes.Length;
                var ts = MemoryMarshal.Cast<byte, int>(tsBytes);
                var vs = MemoryMarshal.Cast<byte, float>(valBytes);
                // Points beyond count or beyond the end of either blob are never read.
                var n = Math.Min(count, Math.Min(ts.Length, vs.Length));
                for (var i = 0; i < n; i++)
                {
                    var absolute = start + ts[i];
                    // Chunks are chosen by overlap, so points of an edge chunk that fall outside
                    // the window are skipped here.
                    if (absolute >= from && absolute <= to)
                        thinner.Add(absolute, vs[i]);
                }
            }
        }
        var (timesOut, valuesOut, thinned) = thinner.Result();
        // A partial read is always marked thinned, since it shows only part of the window.
        return new RunSeriesData(timesOut, valuesOut, thinned || !complete, complete, continueAt);
    }

    // --- summaries -----------------------------------------------------------

    /// <summary>
    /// Stores the summary of a finished run; a live run is left unchanged.
    /// </summary>
    public void StoreSummary(RunFrameSummary s)
    {
        lock (_lock)
        {
            if (_conn == null) return;
            using var cmd = _conn.CreateCommand();
            // Only a run with its end written is updated; for a live or unknown id no row changes.
            // summary_stored = 1 is the mark GetStoredSummary looks for.
            cmd.CommandText = """
                UPDATE sessions SET summary_frames = $f, summary_duration_s = $d, summary_median_ms = $med, summary_p99_ms = $p99,
                                    summary_low1_fps = $l1, summary_low01_fps = $l01, summary_reason = $r, summary_stored = 1
                WHERE id = $id AND ended_unix_ms IS NOT NULL
                """;
            cmd.Parameters.AddWithValue("$id", s.SessionId);
            cmd.Parameters.AddWithValue("$f", s.Frames);
            cmd.Parameters.AddWithValue("$d", s.DurationS);
            // Null statistics are stored as NULL and come back as null.
            cmd.Parameters.AddWithValue("$med", s.MedianMs ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$p99", s.P99Ms ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$l1", s.Low1PctFps ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$l01", s.Low01PctFps ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$r", s.Reason ?? (object)DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>What was stored for a run, or <c>null</c> when it was never summarised.</summary>
    public RunFrameSummary? GetStoredSummary(long id)
    {
        lock (_lock)
        {
            if (_conn == null) return null;
            using var cmd = _conn.CreateCommand();
            // Filtering on summary_stored tells a run never summarised (a null result) from one
            // whose statistics were all stored as null.
            cmd.CommandText = """
                SELECT summary_frames, summary_duration_s, summary_median_ms, summary_p99_ms, summary_low1_fps, summary_low01_fps, summary_reason
                FROM sessions WHERE id = $id AND summary_stored = 1
                """;
            cmd.Parameters.AddWithValue("$id", id);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            static double? D(SqliteDataReader rr, int i) => rr.IsDBNull(i) ? null : rr.GetDouble(i);
            return new RunFrameSummary(id, r.GetInt32(0), r.GetDouble(1),
                D(r, 2), D(r, 3), D(r, 4), D(r, 5), r.IsDBNull(6) ? null : r.GetString(6));
        }
    }

    /// <summary>
    /// Reads a run's whole frame-time series for analysis.
    /// </summary>
    /// <returns>The frame times, or <c>null</c> when there are more than <paramref name="maxFrames"/>.</returns>
    public float[]? ReadFrametimes(long runId, int maxFrames)
    {
        // A closed store yields an empty array, not null.
        return Read<float[]?>(conn =>
        {
            var total = new List<float>();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT count, vals FROM session_chunks WHERE session_id = $s AND metric = $m AND lane = $l";
            cmd.Parameters.AddWithValue("$s", runId);
            // Only this metric and lane are read, and only their values; the offsets are not
            // needed here.
            cmd.Parameters.AddWithValue("$m", "present.0.frame.frametime");
            cmd.Parameters.AddWithValue("$l", "frame");
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var vals = MemoryMarshal.Cast<byte, float>(r.GetFieldValue<byte[]>(1));
                var n = Math.Min(r.GetInt32(0), vals.Length);
                // The check comes before a chunk is copied, so the read stops as soon as the cap
                // would be passed and returns null rather than a cut series. Example: maxFrames
                // 1000 with two 600-point chunks returns null on the second chunk.
                if (total.Count + n > maxFrames) return null;
                for (var i = 0; i < n; i++) total.Add(vals[i]);
            }
            return total.ToArray();
        }, []);
    }

    /// <summary>For a monotonic series: one bucket yields up to two points, the lowest and the highest value, in time order; the last point is always kept.</summary>
    internal static (List<long> Times, List<double> Values) ThinKeepingExtremes(List<long> ts, List<double> values, int maxPoints)
    {
        // Example: 10 points with maxPoints 4 give 2 buckets and a step of 5. Indexes 0–4 and 5–9
        // each give up to two points, and the last point is added if no bucket already ended on
        // it.
        var buckets = Math.Max(1, maxPoints / 2);
        // Example: 10 points in 3 buckets give a step of 4 and buckets of 4, 4 and 2 points;
        // rounding down would give a step of 3 and four buckets.
        var step = (int)Math.Ceiling(ts.Count / (double)buckets); // ceil so there are at most `buckets` buckets
        // The capacity covers two points per bucket plus the appended last point.
        var outT = new List<long>(maxPoints + 1);
        var outV = new List<double>(maxPoints + 1);
        for (var i = 0; i < ts.Count; i += step)
        {
            var end = Math.Min(ts.Count, i + step);
            var min = i;
            var max = i;
            for (var j = i + 1; j < end; j++)
            {
                // Strict comparisons keep the earliest index when values tie.
                if (values[j] < values[min]) min = j;
                if (values[j] > values[max]) max = j;
            }
            // The two extremes are emitted in index order, so the output stays in time order. A
            // bucket whose extremes share one index gives a single point.
            var first = Math.Min(min, max);
            var second = Math.Max(min, max);
            outT.Add(ts[first]);
            outV.Add(values[first]);
            if (second != first)
            {
                outT.Add(ts[second]);
                outV.Add(values[second]);
            }
        }
        if (outT[^1] != ts[^1])
        {
            outT.Add(ts[^1]);
            outV.Add(values[^1]);
        }
        return (outT, outV);
    }

    /// <summary>Every metric this run has points for, ordered by lane, then metric.</summary>
    public List<(string Metric, string Lane)> ListRunMetrics(long runId)
    {
        lock (_lock)
        {
            var list = new List<(string, string)>();
            if (_conn == null) return list;
            using var cmd = _conn.CreateCommand();
            // The list comes from the stored chunks, so a metric described in session_metrics but
            // without points is left out.
            cmd.CommandText = "SELECT DISTINCT metric, lane FROM session_chunks WHERE session_id = $s ORDER BY lane, metric";
            cmd.Parameters.AddWithValue("$s", runId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add((r.GetString(0), r.GetString(1)));
            return list;
        }
    }

    // --- storage bounds ------------------------------------------------------

    /// <summary>
    /// Keeps at most <paramref name="perGame"/> finished runs per game, newest
    /// first, and additionally evicts unpinned runs oldest-first while the total
    /// stored point bytes exceed <paramref name="maxBytes"/>.
    /// The newest run of each game is pinned against the byte cap.
    /// </summary>
    public int RetainPerGame(int perGame, long maxBytes)
    {
        lock (_lock)
        {
            if (_conn == null) return 0;
            var finished = new List<(long Id, string Game, long Bytes)>();
            using (var cmd = _conn.CreateCommand())
            {
                // Only finished runs are listed, so a live run is never evicted and its bytes do
                // not count toward maxBytes. A NULL game is grouped under the empty name. The
                // order is newest first, as Retire expects.
                cmd.CommandText = """
                    SELECT s.id, COALESCE(s.game_exe, ''),
                           COALESCE(s.chunk_bytes, (SELECT COALESCE(SUM(LENGTH(c.ts_delta) + LENGTH(c.vals)), 0) FROM session_chunks c WHERE c.session_id = s.id))
                    FROM sessions s
                    WHERE s.ended_unix_ms IS NOT NULL
                    ORDER BY s.started_unix_ms DESC, s.id DESC
                    """;
                using var r = cmd.ExecuteReader();
                while (r.Read()) finished.Add((r.GetInt64(0), r.GetString(1), r.GetInt64(2)));
            }

            // Retire only decides which runs go; nothing is deleted when it returns an empty list.
            var remove = Retire(finished, perGame, maxBytes);
            if (remove.Count == 0) return 0;

            // All removals commit in one transaction, so a failure part-way keeps every run.
            using var tx = _conn.BeginTransaction();
            foreach (var id in remove) DeleteRunRowsLocked(tx, id);
            tx.Commit();
            return remove.Count;
        }
    }

    /// <summary>
    /// Input newest-first: each game keeps its first <paramref name="perGame"/>
    /// listed runs, the newest of them pinned, then unpinned runs are shed
    /// oldest-first until the bytes fit.
    /// </summary>
    internal static List<long> Retire(IReadOnlyList<(long Id, string Game, long Bytes)> newestFirst, int perGame, long maxBytes)
    {
        var remove = new List<long>();
        var kept = new List<(long Id, string Game, long Bytes, bool Pinned)>();
        // Game names compare ignoring case, so runs of one game listed in different letter cases
        // share a limit.
        var perGameCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var (id, game, bytes) in newestFirst)
        {
            // ownCount is this run's rank within its game, counting from the newest.
            var ownCount = perGameCount.TryGetValue(game, out var c) ? c + 1 : 1;
            perGameCount[game] = ownCount;
            // A perGame of 0 or less removes every listed run.
            if (ownCount > perGame) { remove.Add(id); continue; }
            kept.Add((id, game, bytes, ownCount == 1));
            total += bytes;
        }
        // Example: with perGame 2 and maxBytes 100, runs listed newest first as A1 40, B1 50, A2
        // 30, A3 20 and B2 10 lose A3 to the per-game limit. The kept total is 130, so the walk
        // from the oldest sheds B2 (120) and then A2 (90), while the pinned A1 and B1 stay.
        for (var i = kept.Count - 1; i >= 0 && total > maxBytes; i--)
        {
            // Pinned runs are never shed, so the total can stay above maxBytes when the newest
            // runs alone exceed it.
            if (kept[i].Pinned) continue;
            remove.Add(kept[i].Id);
            total -= kept[i].Bytes;
        }
        return remove;
    }

    private void DeleteRunRowsLocked(SqliteTransaction tx, long id)
    {
        // Callers hold _lock with the store open and pass their transaction, so the three deletes
        // commit with the rest of their batch.
        using var cmd = _conn!.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "DELETE FROM session_chunks WHERE session_id = $id;\nDELETE FROM session_metrics WHERE session_id = $id;\nDELETE FROM sessions WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Deletes one run. Refuses (returns <c>false</c>) a live run.</summary>
    public bool DeleteRun(long id, RunOwner? owner = null)
    {
        lock (_lock)
        {
            if (_conn == null) return false;
            using (var check = _conn.CreateCommand())
            {
                var clause = OwnerClause(check, owner, "");
                // One check covers existence, a written end and the owner. Any miss returns false
                // with nothing deleted, so another owner's run looks the same as an absent one.
                check.CommandText = "SELECT 1 FROM sessions WHERE id = $id AND ended_unix_ms IS NOT NULL"
                    + (clause.Length > 0 ? " AND " + clause : "");
                check.Parameters.AddWithValue("$id", id);
                if (check.ExecuteScalar() == null) return false;
            }

            using var tx = _conn.BeginTransaction();
            DeleteRunRowsLocked(tx, id);
            tx.Commit();
            return true;
        }
    }

    /// <summary>
    /// Deletes every run one owner has, and nothing else.
    /// </summary>
    public int DeleteRunsOf(RunOwner owner)
    {
        lock (_lock)
        {
            if (_conn == null) return 0;
            var ids = new List<long>();
            using (var find = _conn.CreateCommand())
            {
                // This query does not test the end time, so the owner's live runs are deleted too,
                // unlike in DeleteRun.
                find.CommandText = $"SELECT id FROM sessions WHERE {OwnerClause(find, owner, "")}";
                using var r = find.ExecuteReader();
                while (r.Read()) ids.Add(r.GetInt64(0));
            }
            if (ids.Count == 0) return 0;

            // one transaction: an autocommit write is an fsync per deleted run
            using var tx = _conn.BeginTransaction();
            foreach (var id in ids) DeleteRunRowsLocked(tx, id);
            tx.Commit();
            return ids.Count;
        }
    }

    /// <summary>
    /// Deletes and recreates the store file when it holds no run. False when
    /// it still holds a run, or the store is not open.
    /// </summary>
    public bool WipeIfEmpty()
    {
        lock (_lock)
        {
            if (_conn == null) return false;
            using (var probe = _conn.CreateCommand())
            {
                probe.CommandText = "SELECT EXISTS (SELECT 1 FROM sessions)";
                // Any run at all, live or finished, keeps the file.
                if (Convert.ToInt64(probe.ExecuteScalar()) != 0) return false;
            }
            // ClearAll takes _lock again, and the monitor is reentrant. The delete and the reopen
            // therefore happen while this call still holds the lock, and no run can be written
            // between the check and the wipe.
            ClearAll();
            return true;
        }
    }

    /// <summary>
    /// Approximate file size: the database pages plus the write-ahead log.
    /// </summary>
    public long ApproxFileBytes()
    {
        lock (_lock)
        {
            if (_conn == null) return 0;
            long pages;
            using (var cmd = _conn.CreateCommand())
            {
                // page_count × page_size is the main file's size as SQLite sees it, free pages
                // included. The shared-memory file is not counted.
                cmd.CommandText = "SELECT page_count * page_size FROM pragma_page_count(), pragma_page_size()";
                pages = Convert.ToInt64(cmd.ExecuteScalar());
            }
            if (_dir != null)
            {
                try
                {
                    var info = new FileInfo(Path.Combine(_dir, DatabaseFileName + "-wal"));
                    // The WAL is measured on disk because it is not part of the page count; a
                    // failed read only leaves it out.
                    if (info.Exists) pages += info.Length;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "FPS run store WAL size not read");
                }
            }
            return pages;
        }
    }

    /// <summary>
    /// Compacts the file once deleted runs have left enough free space behind.
    /// Cheap when there is nothing to reclaim: a pragma read.
    /// </summary>
    /// <returns><c>true</c> when the file was rewritten.</returns>
    public bool CompactIfWorthIt()
    {
        lock (_lock)
        {
            if (_conn == null) return false;
            long free, total;
            using (var cmd = _conn.CreateCommand())
            {
                // one pass instead of a query per pragma
                cmd.CommandText = """
                    SELECT f.freelist_count, c.page_count, s.page_size
                    FROM pragma_freelist_count() f, pragma_page_count() c, pragma_page_size() s
                    """;
                using var r = cmd.ExecuteReader();
                r.Read();
                var pageSize = r.GetInt64(2);
                free = r.GetInt64(0) * pageSize;
                total = r.GetInt64(1) * pageSize;
            }
            // The file is compacted when free space reaches 64 MiB or a quarter of the file.
            // Example: 30 MiB free of 100 MiB compacts, since 120 is not below 100; 10 MiB free of
            // 100 MiB does not. A page count of zero compacts only at the 64 MiB mark.
            if (free < CompactAtFreeBytes && (total == 0 || free * 4 < total)) return false;

            using (var cmd = _conn.CreateCommand())
            {
                // VACUUM rewrites the file without its free pages, and the TRUNCATE checkpoint
                // then empties the WAL, so its disk space is returned as well.
                cmd.CommandText = "VACUUM; PRAGMA wal_checkpoint(TRUNCATE);";
                cmd.ExecuteNonQuery();
            }
            return true;
        }
    }

    public int CountRuns()
    {
        lock (_lock)
        {
            if (_conn == null) return 0;
            using var cmd = _conn.CreateCommand();
            // Live and finished runs are counted alike.
            cmd.CommandText = "SELECT COUNT(*) FROM sessions";
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
    }

    /// <summary>Closes the file and deletes it; the next Open starts empty.</summary>
    public void ClearAll()
    {
        string? dir;
        lock (_lock)
        {
            // _lastDir lets a clear after Close still find the files.
            dir = _dir ?? _lastDir;
            // The connections are closed first; with pooling off, this releases the handles so the
            // files can be deleted.
            CloseLocked();
            // When no folder was ever opened, there is nothing to delete or reopen.
            if (dir == null) return;
            // the files are deleted under the same account that created them
            ProcessAccount.Run(() =>
            {
                // Each file is deleted on its own, so one failure is logged and the rest are still
                // tried.
                foreach (var suffix in new[] { "", "-wal", "-shm", "-journal" })
                {
                    var path = Path.Combine(dir, DatabaseFileName + suffix);
                    try { if (File.Exists(path)) File.Delete(path); }
                    catch (Exception ex) { _logger.LogWarning(ex, "FPS run store: {Path} not deleted", path); }
                }
            });
        }
        // reopen right away so the store is usable after a clear
        Open(dir);
    }

    public RunStoreStats GetStats()
    {
        lock (_lock)
        {
            if (_conn == null) return new(0, 0, 0, 0, null, null);
            int total, finished;
            long? oldest, newest;
            using (var cmd = _conn.CreateCommand())
            {
                // COUNT(ended_unix_ms) counts only rows with an end, so finished leaves out live
                // runs. MIN and MAX are NULL on an empty table and come back as null.
                cmd.CommandText = "SELECT COUNT(*), COUNT(ended_unix_ms), MIN(started_unix_ms), MAX(started_unix_ms) FROM sessions";
                using var r = cmd.ExecuteReader();
                r.Read();
                total = r.GetInt32(0);
                finished = r.GetInt32(1);
                oldest = r.IsDBNull(2) ? null : r.GetInt64(2);
                newest = r.IsDBNull(3) ? null : r.GetInt64(3);
            }
            long pointBytes;
            using (var cmd = _conn.CreateCommand())
            {
                // Same per-run fallback as RetainPerGame: chunk_bytes when it is set, otherwise
                // the summed sizes of the run's chunks.
                cmd.CommandText = """
                    SELECT COALESCE(SUM(COALESCE(s.chunk_bytes,
                        (SELECT COALESCE(SUM(LENGTH(c.ts_delta) + LENGTH(c.vals)), 0) FROM session_chunks c WHERE c.session_id = s.id))), 0)
                    FROM sessions s
                    """;
                pointBytes = Convert.ToInt64(cmd.ExecuteScalar());
            }
            long fileBytes = 0;
            if (_dir != null)
            {
                // Unlike ApproxFileBytes, this measures the files on disk, shared-memory file
                // included. A failed read leaves out only that one file.
                foreach (var suffix in new[] { "", "-wal", "-shm" })
                {
                    try
                    {
                        var info = new FileInfo(Path.Combine(_dir, DatabaseFileName + suffix));
                        if (info.Exists) fileBytes += info.Length;
                    }
                    catch (Exception ex) // size display is best-effort
                    {
                        _logger.LogDebug(ex, "FPS run store size read failed ({Suffix})", suffix);
                    }
                }
            }
            return new RunStoreStats(total, finished, pointBytes, fileBytes, oldest, newest);
        }
    }

    public int? GetRetention()
    {
        lock (_lock)
        {
            if (_conn == null) return null;
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "SELECT value FROM meta WHERE key = 'runs_per_game'";
            // An absent value or one that is not a whole number gives null.
            return int.TryParse(cmd.ExecuteScalar() as string, out var n) ? n : null;
        }
    }

    public void SetRetention(int perGame)
    {
        lock (_lock)
        {
            if (_conn == null) return;
            using var cmd = _conn.CreateCommand();
            // The value is upserted as invariant-culture text, which GetRetention parses back.
            cmd.CommandText = "INSERT INTO meta (key, value) VALUES ('runs_per_game', $v) ON CONFLICT(key) DO UPDATE SET value = $v";
            cmd.Parameters.AddWithValue("$v", perGame.ToString(CultureInfo.InvariantCulture));
            cmd.ExecuteNonQuery();
        }
    }

    public void Close()
    {
        // Close and Dispose both go through CloseLocked, so either may be called repeatedly, and a
        // closed store can be opened again.
        lock (_lock) { CloseLocked(); }
    }

    public void Dispose()
    {
        lock (_lock) { CloseLocked(); }
    }

    private void CloseLocked()
    {
        // The read connection goes first, under _readLock, so a read in progress finishes before
        // it is disposed. This is the one place both locks are held, in the stated order.
        lock (_readLock)
        {
            _readConn?.Dispose();
            _readConn = null;
        }
        if (_conn != null)
        {
            // A failing Close still reaches Dispose, and the field is cleared either way.
            try { _conn.Close(); } catch { /* close is best-effort */ }
            _conn.Dispose();
            _conn = null;
        }
        // Only a real folder overwrites _lastDir, so closing twice keeps it.
        if (_dir != null) _lastDir = _dir;
        _dir = null;
    }

    /// <summary>Accumulates points for downsampling without re-reading the chunks.</summary>
    internal sealed class BucketThinner
    {
        private readonly long _lo;
        private readonly long _width;
        private readonly int _max;
        private readonly int _buckets;
        private readonly long[] _minT;
        private readonly long[] _maxT;
        private readonly double[] _minV;
        private readonly double[] _maxV;
        private readonly bool[] _has;
        // kept verbatim while the whole series still fits the cap, so a short window
        // of a long run is exact instead of bucket extremes
        private List<(long T, double V)>? _raw;
        /// <summary>
        /// Counts every point added, including those no longer kept in _raw.
        /// </summary>
        private long _count;

        public BucketThinner(long lo, long hi, int maxPoints)
        {
            _lo = lo;
            // The range is inclusive at both ends. Example: lo 0, hi 59999 and maxPoints 1000 give
            // a width of 60000 and 500 buckets.
            _width = Math.Max(1, hi - lo + 1);
            // The cap is raised to at least two points, so there is always at least one bucket.
            _max = Math.Max(2, maxPoints);
            _buckets = Math.Max(1, _max / 2);
            _minT = new long[_buckets];
            _maxT = new long[_buckets];
            _minV = new double[_buckets];
            _maxV = new double[_buckets];
            _has = new bool[_buckets];
            _raw = [];
        }

        // seeded at the minimum, so the first point always registers as the tail
        private (long T, double V) _last = (long.MinValue, 0);

        public void Add(long t, double v)
        {
            _count++;
            // Using >= lets a later point with the same time replace the tail.
            if (t >= _last.T) _last = (t, v);
            if (_raw != null)
            {
                // The exact copy is dropped for good as soon as a point arrives past the cap.
                if (_raw.Count < _max) _raw.Add((t, v));
                else _raw = null;
            }
            // The bucket is the point's proportional position in the range, computed in double.
            // Example with the range above: t 30000 lands in bucket 30000 × 500 / 60000 = 250.
            // Clamping keeps points at the range edges, and any time outside it, inside the
            // arrays.
            var b = (int)Math.Clamp(((double)t - _lo) * _buckets / _width, 0, _buckets - 1);
            // The first point of a bucket sets both its extremes.
            if (!_has[b]) { _has[b] = true; _minT[b] = _maxT[b] = t; _minV[b] = _maxV[b] = v; return; }
            // on a tie the earlier extreme is kept, so a level run costs one
            // point per bucket rather than two
            if (v < _minV[b] || (v == _minV[b] && t < _minT[b])) { _minV[b] = v; _minT[b] = t; }
            if (v > _maxV[b] || (v == _maxV[b] && t < _maxT[b])) { _maxV[b] = v; _maxT[b] = t; }
        }

        /// <summary>The points kept: all of them in time order while they fit the cap, otherwise each bucket's extremes plus the last point.</summary>
        public (long[] Times, double[] Values, bool Down) Result()
        {
            // The exact copy is sorted by time, so the output is in time order whatever order the
            // points were added in.
            if (_raw != null && _count <= _max)
            {
                var ordered = _raw.OrderBy(p => p.T).ToArray();
                return (ordered.Select(p => p.T).ToArray(), ordered.Select(p => p.V).ToArray(), false);
            }
            var t = new List<long>(_max + 1);
            var v = new List<double>(_max + 1);
            for (var b = 0; b < _buckets; b++)
            {
                if (!_has[b]) continue;
                // the earlier of the two extremes goes first
                var (fT, fV, sT, sV) = _minT[b] <= _maxT[b]
                    ? (_minT[b], _minV[b], _maxT[b], _maxV[b])
                    : (_maxT[b], _maxV[b], _minT[b], _minV[b]);
                t.Add(fT);
                v.Add(fV);
                // The second extreme is emitted unless it is the same point as the first, so a
                // one-point or level bucket gives a single point.
                if (sT != fT || sV != fV) { t.Add(sT); v.Add(sV); }
            }
            // The latest point is appended when no bucket ended on it, so the series always
            // reaches the end of the data. The output holds at most two points per bucket plus
            // this one.
            if (t.Count == 0 || t[^1] != _last.T) { t.Add(_last.T); v.Add(_last.V); }
            return (t.ToArray(), v.ToArray(), true);
        }
    }
}
