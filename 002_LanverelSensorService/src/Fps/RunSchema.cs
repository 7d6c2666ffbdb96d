/*
 * Versions the run database through a marker row in meta, sorts that marker into a kind, and
 * upgrades older stores in place. Read checks which tables exist, fetches the marker and passes it
 * to Classify, which returns New, Known, Newer or Unreadable. Upgrade adds each absent column from
 * AddedColumns, backfills chunk ends and run totals, creates the owner and chunk-end indexes, and
 * writes the marker last. Every step skips work already done (column check, IS NULL filters, IF
 * NOT EXISTS), so a run that throws partway leaves the old marker and can simply run again on the
 * next open.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Lanverel.SensorService.Fps;

/// <summary>
/// The run database layout version and the columns that land with it.
/// Schema 2 adds the owner columns, session_chunks.end_ms, nullable
/// stored summary columns and the run totals in sessions.
/// </summary>
internal static class RunSchema
{
    /// <summary>
    /// Key of the marker row in meta; the version is stored as decimal text and read back through
    /// Classify.
    /// </summary>
    public const string MetaKey = "fps_run_schema";
    /// <summary>
    /// Markers from 1 up to this value classify as Known and higher ones as Newer; a brand-new
    /// database reports this value, and Upgrade writes it.
    /// </summary>
    public const int Current = 2;
    public const string ReasonNewer = "newer_schema";
    public const string ReasonUnreadable = "unreadable_schema";

    /// <summary>
    /// Upgrade walks this list in order and adds only the columns that are absent. None has NOT
    /// NULL or a default, so rows already present get NULL, which is exactly what the end_ms and
    /// point_count backfills look for.
    /// </summary>
    internal static readonly (string Table, string Column, string Type)[] AddedColumns =
    {
        ("sessions", "owner_session", "INTEGER"),
        ("sessions", "owner_sid", "TEXT"),
        ("session_chunks", "end_ms", "INTEGER"),
        ("sessions", "summary_frames", "INTEGER"),
        ("sessions", "summary_duration_s", "REAL"),
        ("sessions", "summary_median_ms", "REAL"),
        ("sessions", "summary_p99_ms", "REAL"),
        ("sessions", "summary_low1_fps", "REAL"),
        ("sessions", "summary_low01_fps", "REAL"),
        ("sessions", "summary_reason", "TEXT"),
        ("sessions", "summary_stored", "INTEGER"),
        ("sessions", "point_count", "INTEGER"),
        ("sessions", "chunk_bytes", "INTEGER"),
    };

    /// <summary>
    /// The same DDL a fresh database is built from. Plain IF NOT EXISTS
    /// only; never an ADD COLUMN here, because those must run in an
    /// upgrade open and never reach a first-created database.
    /// </summary>
    public const string Schema1Tables = """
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
        """;

    /// <summary>
    /// With no meta table: sessions present gives Unreadable 0, nothing present gives New at
    /// Current. With meta but no marker row, the same pair applies; otherwise the marker text goes
    /// to Classify.
    /// </summary>
    public static RunSchemaFound Read(SqliteConnection conn)
    {
        // Computed once because both fallbacks hinge on it: run data with no marker cannot be
        // placed at any version, so it is Unreadable rather than assumed to be schema 1.
        bool tablesPresent = TableExists(conn, "sessions");
        if (!TableExists(conn, "meta"))
        {
            return tablesPresent
                ? new RunSchemaFound(RunSchemaKind.Unreadable, 0, null)
                : new RunSchemaFound(RunSchemaKind.New, Current, null);
        }
        string? marker;
        using (SqliteCommand cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT value FROM meta WHERE key = $k";
            cmd.Parameters.AddWithValue("$k", MetaKey);
            // A missing row, or a value that is not text, ends up as null here.
            marker = cmd.ExecuteScalar() as string;
        }
        if (marker is null)
        {
            return tablesPresent
                ? new RunSchemaFound(RunSchemaKind.Unreadable, 0, null)
                : new RunSchemaFound(RunSchemaKind.New, Current, null);
        }
        return Classify(marker);
    }

    /// <summary>
    /// Examples: "2" gives Known 2, "1" gives Known 1, "3" gives Newer 3. "0", "-1", " 2", "2.0",
    /// "abc" and values too large for an int give Unreadable 0 with the raw text kept;
    /// NumberStyles.None rejects signs, spaces and separators.
    /// </summary>
    public static RunSchemaFound Classify(string raw)
    {
        if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out int v) || v < 1)
            return new RunSchemaFound(RunSchemaKind.Unreadable, 0, raw);
        if (v <= Current) return new RunSchemaFound(RunSchemaKind.Known, v, raw);
        return new RunSchemaFound(RunSchemaKind.Newer, v, raw);
    }

    /// <summary>
    /// The in-place step for an older store: add the missing columns,
    /// backfill chunk ends and run totals, create the owner and chunk-end
    /// indexes and stamp the current marker.
    /// </summary>
    public static void Upgrade(SqliteConnection conn)
    {
        foreach (var (table, column, type) in AddedColumns)
        {
            if (ColumnExists(conn, table, column)) continue;
            using SqliteCommand cmd = conn.CreateCommand();
            // DDL cannot take parameters, so the names are interpolated, and only from the fixed
            // AddedColumns list.
            cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {type}";
            cmd.ExecuteNonQuery();
        }
        // Both backfills must follow the column loop, because their queries read end_ms,
        // point_count and chunk_bytes, which a schema-1 table lacks.
        FillChunkEnds(conn);
        FillRunTotals(conn);
        // Indexes the widening needs must exist before the first
        // by-owner lookup; a database built fresh gets them from the
        // open path, an upgraded one gets them from here.
        using (SqliteCommand cmd = conn.CreateCommand())
        {
            // chunks_by_end covers end_ms, so it can only be created once that column exists.
            cmd.CommandText =
                "CREATE INDEX IF NOT EXISTS sessions_by_owner ON sessions (owner_sid, owner_session);\n" +
                "CREATE INDEX IF NOT EXISTS chunks_by_end ON session_chunks (session_id, metric, lane, end_ms);";
            cmd.ExecuteNonQuery();
        }
        using SqliteCommand marker = conn.CreateCommand();
        // Upsert: it replaces an older marker such as "1" or inserts the row when meta had none.
        // It runs last, so the marker reads Current only after every step before it has succeeded.
        marker.CommandText =
            "INSERT INTO meta (key, value) VALUES ($k, $v) " +
            "ON CONFLICT(key) DO UPDATE SET value = $v";
        marker.Parameters.AddWithValue("$k", MetaKey);
        marker.Parameters.AddWithValue("$v", Current.ToString(CultureInfo.InvariantCulture));
        marker.ExecuteNonQuery();
    }

    /// <summary>
    /// Backfills point_count and chunk_bytes from the chunk blobs of
    /// runs that predate them, so every read is an indexed lookup
    /// rather than a scan of every blob. Runs already carrying a
    /// value are untouched.
    /// </summary>
    internal static void FillRunTotals(SqliteConnection conn)
    {
        using SqliteCommand cmd = conn.CreateCommand();
        // Correlated sums per run, with COALESCE turning a chunkless run into 0 instead of NULL so
        // the WHERE does not pick it again. Example: two chunks with counts 100 and 50 and blobs
        // of 400+400 and 200+200 bytes give point_count 150 and chunk_bytes 1200. Both columns are
        // rewritten when either one is NULL.
        cmd.CommandText =
            "UPDATE sessions SET\n" +
            "    point_count = (SELECT COALESCE(SUM(c.count), 0) FROM session_chunks c WHERE c.session_id = sessions.id),\n" +
            "    chunk_bytes = (SELECT COALESCE(SUM(LENGTH(c.ts_delta) + LENGTH(c.vals)), 0) FROM session_chunks c WHERE c.session_id = sessions.id)\n" +
            "WHERE point_count IS NULL OR chunk_bytes IS NULL";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Computes end_ms for chunks that predate the column. ts_delta
    /// offsets are not guaranteed monotonic in write order, which is why
    /// this is a max, not the last offset.
    /// </summary>
    private static void FillChunkEnds(SqliteConnection conn)
    {
        // Ends are collected first and written only after the reader is disposed, so no update
        // runs while the scan over session_chunks is still open.
        var pending = new List<(long Session, string Metric, string Lane, long StartMs, long EndMs)>();
        using (SqliteCommand read = conn.CreateCommand())
        {
            read.CommandText = "SELECT session_id, metric, lane, start_ms, count, ts_delta FROM session_chunks WHERE end_ms IS NULL";
            using SqliteDataReader reader = read.ExecuteReader();
            while (reader.Read())
            {
                long start = reader.GetInt64(3);
                // Reads the blob as native-order int32 offsets; trailing bytes that do not fill a
                // whole int are dropped.
                Span<int> offsets = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, int>(
                    reader.GetFieldValue<byte[]>(5).AsSpan());
                // Clamped so a stored count larger than the blob cannot index past it; for
                // example, count 10 with a 32-byte blob reads 8 offsets.
                int count = Math.Min(reader.GetInt32(4), offsets.Length);
                // Starting at start means a chunk with no offsets, or only negative ones, ends at
                // start_ms. Example: start 1000 with offsets 0, 40, 16 gives end_ms 1040.
                long max = start;
                for (int i = 0; i < count; i++) max = Math.Max(max, start + offsets[i]);
                pending.Add((reader.GetInt64(0), reader.GetString(1), reader.GetString(2), start, max));
            }
        }
        // Nothing to backfill, so no transaction is opened.
        if (pending.Count == 0) return;
        using SqliteTransaction tx = conn.BeginTransaction();
        foreach (var (session, metric, lane, startMs, endMs) in pending)
        {
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // The four key columns match the chunk primary key, so each update touches exactly one
            // row.
            cmd.CommandText =
                "UPDATE session_chunks SET end_ms = $e " +
                "WHERE session_id = $s AND metric = $m AND lane = $l AND start_ms = $st";
            cmd.Parameters.AddWithValue("$e", endMs);
            cmd.Parameters.AddWithValue("$s", session);
            cmd.Parameters.AddWithValue("$m", metric);
            cmd.Parameters.AddWithValue("$l", lane);
            cmd.Parameters.AddWithValue("$st", startMs);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    private static bool ColumnExists(SqliteConnection conn, string table, string column)
    {
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM pragma_table_info($t) WHERE name = $c";
        cmd.Parameters.AddWithValue("$t", table);
        cmd.Parameters.AddWithValue("$c", column);
        return cmd.ExecuteScalar() is not null;
    }

    private static bool TableExists(SqliteConnection conn, string name)
    {
        using SqliteCommand cmd = conn.CreateCommand();
        // Restricted to type 'table', so an index or view with the same name does not count.
        cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $n";
        cmd.Parameters.AddWithValue("$n", name);
        return cmd.ExecuteScalar() is not null;
    }
}
