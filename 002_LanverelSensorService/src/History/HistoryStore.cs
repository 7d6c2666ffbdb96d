/*
 * Keeps one SQLite connection to a local history file and runs every read and write on it under a
 * single lock, so callers on any thread see whole batches. Open hardens the folder, creates the
 * schema and closes stretches a previous run left open; until it succeeds, writers do nothing and
 * readers return empty answers. Writers store one-second samples, gap and sleep stretches,
 * identity reads and session chunks. Compact later deletes rows past the retention scope and thins
 * older samples tier by tier. QueryRange and QuerySessionSeries read a series back and thin it to
 * a point budget, with gap marks alongside. Clear, delete and close all release pooled file
 * handles so the file can be compacted or removed.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Lanverel.SensorService.Security;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.History;

/// <summary>
/// Durable copy of the recorded samples, in control-history.db under the
/// service's data directory. Also holds the graphics-card sleep stretches,
/// fan reading gaps, the identity change journal and recording sessions.
/// Opening the file and compacting it after a clear run under the process
/// account (ProcessAccount.Run).
/// </summary>
internal sealed class HistoryStore : IDisposable
{
    /// <summary>
    /// Open, FailurePath and DeleteAllData all combine these names under the caller's base
    /// directory, so the three always point at the same folder and file.
    /// </summary>
    public const string DirectoryName = "history";
    public const string DatabaseFileName = "control-history.db";

    // The tier boundaries: the last hour at full resolution, the rest of
    // the last day at one sample every 30 seconds, and the rest of the
    // last week at one every five minutes. A sample inside a thinned span
    // is kept only if it is at least the tier's gap after the last kept
    // sample of its metric.
    private const long TierFullS = 3600;
    private const long TierDayS = 86400;
    private const long TierDayGapS = 30;
    /// <summary>
    /// Worked example: with now = 1,000,000 the 30-second tier covers [913600, 996400) and the
    /// five-minute tier covers [395200, 913600). The two windows meet without overlapping because
    /// ThinTierLocked's upper bound is exclusive.
    /// </summary>
    private const long TierWeekS = 604800;
    private const long TierWeekGapS = 300;

    // Older than a week: one sample every 15 minutes, from the point the
    // last pass reached (meta thinned_until) up to the week boundary.
    private const long TierMonthGapS = 900;

    private readonly ILogger _logger;
    /// <summary>
    /// Null while the store is closed or never opened. Every public member checks it under _lock
    /// first, which is what turns writers into no-ops and readers into empty answers before Open.
    /// </summary>
    private SqliteConnection? _conn;
    /// <summary>
    /// Set only together with _conn and cleared in CloseLocked, so DatabaseBytes and DirectoryPath
    /// report nothing once the store closes.
    /// </summary>
    private string? _dir;
    /// <summary>
    /// The one lock that guards the connection and both fields. The private *Locked helpers assume
    /// the caller already holds it and never take it themselves.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// How many record spacings either side of a span RecordGapIndices reads
    /// to judge the usual spacing around it.
    /// </summary>
    private const int GapNeighbourSteps = 8;
    /// <summary>
    /// Divisor of a query's point budget giving the most gap marks one
    /// answer carries.
    /// </summary>
    private const int MaxGapsShare = 8;
    /// <summary>
    /// A span longer than this many times the usual spacing around it is
    /// read as missing records.
    /// </summary>
    private const double GapUsualSteps = 3.0;
    /// <summary>
    /// The shortest span RecordGapIndices reports: a hiccup of a few missed
    /// writes must not read as records missing.
    /// </summary>
    private const long GapFloorS = 15;

    /// <summary>
    /// Most distinct recorded fans one request returns (RecordedFans).
    /// </summary>
    public const int RecordedFansMax = 128;
    /// <summary>
    /// Most journal rows one listing carries (ReadChanges); the newest are
    /// kept.
    /// </summary>
    public const int ChangesMax = 300;

    /// <summary>
    /// The compaction run after a clear: VACUUM plus a log truncation.
    /// Replaceable so a failing compaction can be simulated.
    /// </summary>
    internal Action<SqliteConnection> CompactAfterClear { get; set; } = conn =>
    {
        // Runs on the live connection while ClearSamples still holds the lock. VACUUM rewrites the
        // file without the freed pages, and the TRUNCATE checkpoint empties the write-ahead log,
        // so the space a clear frees is handed back to the disk. VACUUM cannot run inside an open
        // transaction, so ClearRows issues its deletes without one.
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "VACUUM; PRAGMA wal_checkpoint(TRUNCATE);";
        cmd.ExecuteNonQuery();
    };

    /// <summary>
    /// The same logger is passed to the directory-hardening calls, so their messages land beside
    /// the store's own.
    /// </summary>
    public HistoryStore(ILogger logger) => _logger = logger;

    /// <summary>True while the store holds an open connection.</summary>
    public bool IsOpen { get { lock (_lock) return _conn is not null; } }

    /// <summary>
    /// Why the last Open did not end with the store usable (null while it
    /// is): "open_failed:&lt;ExceptionType&gt;" or "directory_not_secured"
    /// when the directory could not be hardened.
    /// </summary>
    public string? LastOpenFailure { get; private set; }

    /// <summary>
    /// The open failure as text: the exception's type plus, for a SQLite
    /// error, its primary result code.
    /// </summary>
    internal static string OpenFailureReason(Exception ex) =>
        ex is SqliteException sqle
            ? $"open_failed:{nameof(SqliteException)}:{sqle.SqliteErrorCode & 0xFF}"
            : "open_failed:" + ex.GetType().Name;

    /// <summary>
    /// The path a failure reason concerns: the directory when it could not
    /// be secured, otherwise the database file.
    /// </summary>
    internal static string FailurePath(string baseDir, string reason) =>
        reason == "directory_not_secured"
            ? Path.Combine(baseDir, DirectoryName)
            : Path.Combine(baseDir, DirectoryName, DatabaseFileName);

    /// <summary>
    /// Opens the SQLite file at <c>{baseDir}\history\control-history.db</c>,
    /// creating the directory and the schema if missing. The directory is
    /// hardened first, under the process account's token; when that fails
    /// the store stays closed.
    /// </summary>
    public void Open(string baseDir)
    {
        // Everything Open does runs under the lock, including hardening and schema creation. A
        // concurrent Append therefore waits, then sees either no connection or a fully prepared
        // one.
        lock (_lock)
        {
            // A second Open on an open store returns here and leaves LastOpenFailure as the
            // earlier Open set it.
            if (_conn is not null) return;
            try
            {
                OpenLocked(baseDir);
                // OpenLocked returns normally without a connection only on the hardening-failure
                // path, so an unset _conn here means the directory was not secured. A success
                // clears any earlier failure.
                LastOpenFailure = _conn is null ? "directory_not_secured" : null;
            }
            catch (Exception ex)
            {
                // The reason is recorded before rethrowing, so a caller that catches the exception
                // can still read why. For example, a SQLite error with extended code 778 is stored
                // with 778 & 0xFF = 10.
                LastOpenFailure = OpenFailureReason(ex);
                throw;
            }
        }
    }

    private void OpenLocked(string baseDir)
    {
        // Creating the folder, changing its access and creating the file all run under the process
        // account. The file is therefore created by that account inside the already restricted
        // folder.
        ProcessAccount.Run(() =>
        {
            var dir = Path.Combine(baseDir, DirectoryName);
            // UserAccess.None asks Harden for a folder without user access. A false return leaves
            // the store closed rather than writing into a folder with inherited permissions.
            if (!DataDirectorySecurity.Harden(dir, DataDirectorySecurity.UserAccess.None, _logger))
            {
                // Secure-first: without the directory's lockdown the file
                // would keep inherited access, so _conn stays unset and the
                // store stays off.
                return;
            }
            var dbPath = Path.Combine(dir, DatabaseFileName);
            // ReadWriteCreate makes SQLite create the file when it does not exist. The string sets
            // no pooling option, so pooling follows the library default, which is why the failure
            // path and CloseLocked clear the pools.
            var conn = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = dbPath,
                Mode = SqliteOpenMode.ReadWriteCreate,
            }.ToString());
            try
            {
                // OpenSchema opens the connection and runs the whole schema script. A failure
                // here, such as an unreadable or locked file, leaves _conn unset and propagates to
                // Open, which records the reason.
                OpenSchema(conn);
            }
            catch
            {
                // _conn is not set on this path, so the connection and the
                // pool's hold on the file are released here.
                conn.Dispose();
                SqliteConnection.ClearAllPools();
                throw;
            }
            // _conn and _dir are assigned only after the schema is in place, so no other member
            // ever sees a half-prepared connection.
            _conn = conn;
            _dir = dir;
            // Each cleanup runs in its own try. A failure in one is logged by exception type only,
            // and it neither skips the other nor keeps the store from opening.
            try { CloseDanglingGpuAsleepLocked(); }
            catch (Exception ex)
            {
                _logger.LogInformation("[history] closing an open graphics-card sleep stretch failed: " + ex.GetType().Name);
            }
            try { CloseDanglingReadingGapsLocked(); }
            catch (Exception ex)
            {
                _logger.LogInformation("[history] closing an open fan gap failed: " + ex.GetType().Name);
            }
        });
    }

    // WAL with synchronous=NORMAL, then the schema.
    private static void OpenSchema(SqliteConnection conn)
    {
        // journal_mode=WAL is stored in the file itself, so later connections keep it. The IF NOT
        // EXISTS clauses let the script run on every Open over an existing file without touching
        // its rows.
        conn.Open();
        using (var cmd = conn.CreateCommand())
        {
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
                -- The stretches the graphics card slept on battery, so the
                -- GPU charts can say why they have no points there
                -- (docs/laptop-dgpu-sleep.md §9). to_ts is null while it
                -- still sleeps.
                CREATE TABLE IF NOT EXISTS gpu_asleep (
                    from_ts INTEGER PRIMARY KEY,
                    to_ts   INTEGER
                );
                -- The stretches a recorded fan was not read, with the
                -- reading's reason, so its chart can say why it has no
                -- points there (1.1.45). to_ts is null while it is still
                -- not read. Added beside the tables above: a record made
                -- before it simply has no rows here.
                CREATE TABLE IF NOT EXISTS reading_gaps (
                    metric  TEXT NOT NULL,
                    from_ts INTEGER NOT NULL,
                    to_ts   INTEGER,
                    reason  TEXT NOT NULL,
                    PRIMARY KEY (metric, from_ts)
                ) WITHOUT ROWID;
                -- The change journal (History/ChangeJournal.cs): one row
                -- for each graphics driver, Windows or BIOS identity that
                -- differed from the one kept, with both (JSON fields;
                -- from_json null for one that appeared, to_json null for
                -- one that went), when it was first seen and the last
                -- moment the old one is known to have been in force.
                -- Added beside the tables above: a record made before it
                -- simply has no rows here.
                CREATE TABLE IF NOT EXISTS changes (
                    id        INTEGER PRIMARY KEY AUTOINCREMENT,
                    kind      TEXT NOT NULL,
                    subject   TEXT NOT NULL,
                    from_json TEXT,
                    to_json   TEXT,
                    after_ts  INTEGER,
                    seen_ts   INTEGER NOT NULL,
                    how       TEXT NOT NULL
                );
                -- The identities the journal last read, the set the next
                -- read is compared with.
                CREATE TABLE IF NOT EXISTS identities (
                    kind    TEXT NOT NULL,
                    subject TEXT NOT NULL,
                    fields  TEXT NOT NULL,
                    PRIMARY KEY (kind, subject)
                ) WITHOUT ROWID;
                -- Each kind's last read: when it last read well, when it
                -- was last tried, and why that try failed (null when it
                -- did not).
                CREATE TABLE IF NOT EXISTS identity_reads (
                    kind       TEXT PRIMARY KEY,
                    good_ts    INTEGER,
                    checked_ts INTEGER NOT NULL,
                    unread     TEXT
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
            // A single ExecuteNonQuery runs every statement of the script in order. The INSERT OR
            // IGNORE leaves an existing schema_version row as it was.
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Writes one batch of samples stamped at the same Unix-epoch second.
    /// Non-finite values (unavailable readings are NaN) are skipped, which
    /// leaves a gap rather than a row QueryRange would have to filter.
    /// A no-op when the store did not open.
    /// </summary>
    public void Append(long tsUnix, IReadOnlyList<(string Metric, double Value)> samples)
    {
        lock (_lock)
        {
            // An empty batch returns before any transaction begins, so it writes neither samples
            // nor the recorded_since stamp.
            if (_conn is null || samples.Count == 0) return;
            // One transaction per batch makes a second's samples appear together rather than one
            // row at a time. If an insert throws, disposing the uncommitted transaction rolls the
            // whole batch back, recorded_since included.
            using var tx = _conn.BeginTransaction();
            using (var cmd = _conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // The key is (metric, ts), so a metric listed twice in one batch, or a batch
                // repeated for the same second, keeps only the last value written.
                cmd.CommandText = "INSERT OR REPLACE INTO samples (metric, ts, value) VALUES ($m, $t, $v)";
                // The three parameters are created once and rebound for each sample, so one
                // command serves the whole batch.
                var pM = cmd.CreateParameter();
                pM.ParameterName = "$m";
                cmd.Parameters.Add(pM);
                var pT = cmd.CreateParameter();
                pT.ParameterName = "$t";
                cmd.Parameters.Add(pT);
                var pV = cmd.CreateParameter();
                pV.ParameterName = "$v";
                cmd.Parameters.Add(pV);
                foreach (var (metric, value) in samples)
                {
                    // NaN and both infinities are skipped. A metric that has only such values in a
                    // second gets no row at all, and RecordGapIndices may later read the hole as
                    // missing records.
                    if (double.IsNaN(value) || double.IsInfinity(value)) continue;
                    pM.Value = metric;
                    pT.Value = tsUnix;
                    pV.Value = value;
                    cmd.ExecuteNonQuery();
                }
            }
            using (var cmd = _conn.CreateCommand())
            {
                // Set once: the first batch stamps when recording started.
                cmd.Transaction = tx;
                // INSERT OR IGNORE keeps the first stamp ever written. ClearRows deletes this key,
                // so the first batch after a clear stamps it again.
                cmd.CommandText = "INSERT OR IGNORE INTO meta (key, value) VALUES ('recorded_since', $t)";
                cmd.Parameters.AddWithValue("$t", tsUnix.ToString());
                cmd.ExecuteNonQuery();
            }
            // Committed only after both commands succeed, so the start stamp never exists without
            // the batch that set it.
            tx.Commit();
        }
    }

    /// <summary>
    /// Samples of one metric inside the inclusive Unix-epoch-second range,
    /// oldest first, thinned to about <paramref name="maxPoints"/> of them
    /// (0 = all), with the spans where records are missing, the graphics
    /// card's sleep stretches and the metric's reading gaps.
    /// </summary>
    public HistoryRangeData QueryRange(string metric, long fromUnix, long toUnix, int maxPoints)
    {
        lock (_lock)
        {
            // A closed store answers an empty, unthinned series with no start stamp rather than
            // throwing.
            if (_conn is null)
                return new HistoryRangeData(Array.Empty<long>(), Array.Empty<double>(), null, false);
            var ts = new List<long>();
            var vals = new List<double>();
            using (var cmd = _conn.CreateCommand())
            {
                // The range is inclusive at both ends. The (metric, ts) primary key serves both
                // the filter and the ordering, so rows arrive already in time order for the gap
                // scan.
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
            // Spans with missing records, judged on the stored timestamps
            // before thinning; when there are more than the budget allows,
            // the widest are kept, in time order.
            var gapIdx = RecordGapIndices(ts);
            // Worked example: maxPoints 300 allows 300 / 8 = 37 gap marks. A budget under 8 gives
            // 0, so Take(0) drops every mark and the answer carries no gaps.
            if (maxPoints > 0 && gapIdx.Count > maxPoints / MaxGapsShare)
                gapIdx = gapIdx.OrderByDescending(i => ts[i] - ts[i - 1]).Take(maxPoints / MaxGapsShare).OrderBy(i => i).ToList();
            // Each mark is the pair [previous record, record] around a hole. With no marks this is
            // null rather than an empty array.
            long[][]? gaps = gapIdx.Count == 0 ? null : gapIdx.Select(i => (long[])[ts[i - 1], ts[i]]).ToArray();
            // Whole-set thinning: every stride-th point plus the newest, so a
            // downsampled chart never loses the present.
            var thinned = false;
            // maxPoints 0, or a budget at least as large as the row count, returns every row
            // unthinned with thinned false.
            if (maxPoints > 0 && ts.Count > maxPoints)
            {
                // Worked example: 1000 rows with maxPoints 300 give stride ceil(3.33) = 4. That
                // keeps indices 0, 4, ..., 996 (250 rows), plus index 999, plus both ends of each
                // kept gap mark.
                var stride = (int)Math.Ceiling((double)ts.Count / maxPoints);
                // Both ends of every gap stay too, so a thinned chart still
                // shows where each hole begins and ends.
                var keep = new bool[ts.Count];
                for (var i = 0; i < ts.Count; i += stride) keep[i] = true;
                // Adds the newest record even when the stride steps past it.
                keep[^1] = true;
                // Every index in gapIdx is at least 1, so gi - 1 is always valid. gapIdx is
                // already capped, so only the kept marks add extra points.
                foreach (var gi in gapIdx)
                {
                    keep[gi - 1] = true;
                    keep[gi] = true;
                }
                // Sized for the most the loop can keep: up to maxPoints stride points, the newest
                // record, and two per gap mark.
                var keptTs = new List<long>(maxPoints + 2 * gapIdx.Count + 1);
                var keptVals = new List<double>(keptTs.Capacity);
                for (var i = 0; i < ts.Count; i++)
                {
                    if (keep[i]) { keptTs.Add(ts[i]); keptVals.Add(vals[i]); }
                }
                ts = keptTs;
                vals = keptVals;
                thinned = true;
            }
            // recorded_since is read under the same lock, so it matches the rows just returned.
            // Reading gaps are capped with the same maxPoints as the records.
            return new HistoryRangeData(ts.ToArray(), vals.ToArray(), ReadRecordedSinceLocked(), thinned)
            {
                // GPU metrics only: a system-temperature query should not
                // answer yes to "was the GPU asleep there".
                Asleep = metric.StartsWith("gpu-", StringComparison.Ordinal)
                    ? GpuAsleepLocked(fromUnix, toUnix)
                    : null,
                Unavailable = CapReadingGaps(ReadingGapsLocked(metric, fromUnix, toUnix), fromUnix, toUnix, maxPoints),
                Gaps = gaps,
            };
        }
    }

    /// <summary>
    /// The indices of the records whose span to the previous one is longer
    /// than the floor and more than GapUsualSteps times the median spacing
    /// of the neighbouring spans.
    /// </summary>
    internal static List<int> RecordGapIndices(IReadOnlyList<long> ts)
    {
        // Each index points at the later record of a hole, so it is always at least 1.
        var indices = new List<int>();
        var neighbourhood = new List<long>(16);
        for (var i = 1; i < ts.Count; i++)
        {
            // A span of 15 seconds or less is never reported, however regular its neighbours are.
            var span = ts[i] - ts[i - 1];
            if (span <= GapFloorS) continue;
            neighbourhood.Clear();
            // Worked example: for ts 0,5,10,15,20,60,65,70 and i = 5 (span 40), j runs from 1 to 7
            // skipping 5, giving six spans of 5. The median is 5 and 40 > 3 × 5, so index 5 is
            // reported. Skipping j == i keeps the span under test out of its own median.
            for (var j = Math.Max(1, i - GapNeighbourSteps); j <= Math.Min(ts.Count - 1, i + GapNeighbourSteps); j++)
                if (j != i) neighbourhood.Add(ts[j] - ts[j - 1]);
            // With only two records there is no neighbouring span, so their span is never
            // reported, however long it is.
            if (neighbourhood.Count == 0) continue;
            neighbourhood.Sort();
            var middle = neighbourhood.Count / 2;
            // An even count averages the two middle spans in double, so spans of 5 and 6 give 5.5
            // rather than 5.
            var usual = neighbourhood.Count % 2 == 1
                ? neighbourhood[middle]
                : (neighbourhood[middle - 1] + neighbourhood[middle]) / 2.0;
            // Neighbouring holes count in the median too, so several long spans close together can
            // raise each other's baseline and go unreported.
            if (span > GapUsualSteps * usual) indices.Add(i);
        }
        return indices;
    }

    /// <summary>
    /// Every recorded fan series (metric board.N.fan.*.rpm or
    /// laptop.N.fan.*.rpm) with at least one sample in [fromUnix, toUnix],
    /// the full stored key, ordered by metric and capped at
    /// <see cref="RecordedFansMax"/>.
    /// </summary>
    public List<string> RecordedFans(long fromUnix, long toUnix)
    {
        lock (_lock)
        {
            var fans = new List<string>();
            // An inverted range returns an empty list without querying.
            if (_conn is null || toUnix < fromUnix) return fans;
            using var cmd = _conn.CreateCommand();
            // Walks the distinct metric names one after the other, then keeps
            // the fan names with a sample in the range.
            cmd.CommandText = """
                WITH RECURSIVE m(metric) AS (
                    SELECT MIN(metric) FROM samples
                    UNION ALL
                    SELECT (SELECT MIN(metric) FROM samples WHERE metric > m.metric)
                    FROM m WHERE m.metric IS NOT NULL
                )
                SELECT metric FROM m
                WHERE metric IS NOT NULL
                  AND (metric GLOB 'board.[0-9]*.fan.*.rpm' OR metric GLOB 'laptop.[0-9]*.fan.*.rpm')
                  AND EXISTS (SELECT 1 FROM samples s
                              WHERE s.metric = m.metric AND s.ts >= $from AND s.ts <= $to)
                ORDER BY metric
                LIMIT $max
                """;
            // The GLOB patterns require only the first character after "board." or "laptop." to be
            // a digit; the '*' after it matches anything, dots included. Each step of the
            // recursive walk asks for the next larger metric name, so work grows with the number
            // of distinct metrics rather than with rows.
            cmd.Parameters.AddWithValue("$from", fromUnix);
            cmd.Parameters.AddWithValue("$to", toUnix);
            // LIMIT applies after ORDER BY, so over the cap the first 128 names in sort order are
            // returned.
            cmd.Parameters.AddWithValue("$max", RecordedFansMax);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                fans.Add(reader.GetString(0));
            return fans;
        }
    }

    /// <summary>
    /// Opens or closes an asleep stretch (the graphics card went to sleep
    /// at <paramref name="tsUnix"/> or woke up).
    /// </summary>
    public void MarkGpuAsleep(long tsUnix, bool asleep)
    {
        lock (_lock)
        {
            // An edge that arrives while the store is closed is dropped without trace.
            if (_conn is null) return;
            // A sleep edge while a stretch is open inserts nothing, so a repeated edge keeps the
            // first start, and INSERT OR IGNORE also drops a second stretch starting in the same
            // second. A wake never closes a stretch before its start: a start at 100 with a wake
            // stamped 90 closes as 100 to 100. A wake with nothing open changes no row.
            using var cmd = _conn.CreateCommand();
            // Only one stretch may be open at a time.
            cmd.CommandText = asleep
                ? "INSERT OR IGNORE INTO gpu_asleep (from_ts, to_ts) SELECT $t, NULL WHERE NOT EXISTS (SELECT 1 FROM gpu_asleep WHERE to_ts IS NULL)"
                : "UPDATE gpu_asleep SET to_ts = MAX(from_ts, $t) WHERE to_ts IS NULL";
            cmd.Parameters.AddWithValue("$t", tsUnix);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// A stretch still marked open at Open time: the previous service
    /// instance stopped without its wake edge. Close it at the newest
    /// record, or at its own start when there is none.
    /// </summary>
    private void CloseDanglingGpuAsleepLocked()
    {
        // Called only from OpenLocked right after _conn is set, which is why _conn! holds. Worked
        // example: a stretch from 500 with newest sample 800 closes at 800. With no sample at or
        // after 500, COALESCE falls back to 500, a zero-length stretch.
        using var cmd = _conn!.CreateCommand();
        cmd.CommandText = """
            UPDATE gpu_asleep
            SET to_ts = COALESCE((SELECT MAX(ts) FROM samples WHERE ts >= gpu_asleep.from_ts), from_ts)
            WHERE to_ts IS NULL
            """;
        cmd.ExecuteNonQuery();
    }

    private long?[][] GpuAsleepLocked(long fromUnix, long toUnix)
    {
        // A stretch is returned when it starts at or before the range end and is still open or
        // ends at or after the range start, so one covering the whole range counts. An open
        // stretch comes back with a null end.
        var spans = new List<long?[]>();
        using var cmd = _conn!.CreateCommand();
        cmd.CommandText = """
            SELECT from_ts, to_ts FROM gpu_asleep
            WHERE from_ts <= $to AND (to_ts IS NULL OR to_ts >= $from)
            ORDER BY from_ts ASC
            """;
        cmd.Parameters.AddWithValue("$from", fromUnix);
        cmd.Parameters.AddWithValue("$to", toUnix);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            spans.Add([reader.GetInt64(0), reader.IsDBNull(1) ? null : (long?)reader.GetInt64(1)]);
        return spans.ToArray();
    }

    /// <summary>
    /// Marks the recorded fans read or not at this record instant (1.1.45):
    /// "read" closes open gaps, "gaps" opens them - one per fan, with the
    /// reason - and closes open ones whose reason changed. One transaction,
    /// like Append. A no-op when the store did not open or both sets are
    /// empty.
    /// </summary>
    public void MarkReadingGaps(long tsUnix, IReadOnlyCollection<string> read,
        IReadOnlyDictionary<string, string> gaps)
    {
        lock (_lock)
        {
            // A call with both sets empty returns before any transaction begins.
            if (_conn is null || (read.Count == 0 && gaps.Count == 0)) return;
            using var tx = _conn.BeginTransaction();
            // Reads are applied before gaps in the same transaction. A metric present in both sets
            // therefore ends with a gap opened at this instant.
            using (var cmd = _conn.CreateCommand())
            {
                // Only one gap per metric may be open at a time, so readings
                // resuming close the open stretch.
                cmd.Transaction = tx;
                // Worked example: a gap open from 200 and a read stamped 150 closes at 200, never
                // before its start.
                cmd.CommandText = "UPDATE reading_gaps SET to_ts = MAX(from_ts, $t) WHERE metric = $m AND to_ts IS NULL";
                var pM = cmd.CreateParameter();
                pM.ParameterName = "$m";
                cmd.Parameters.Add(pM);
                // $t is bound once for every metric; only $m changes per row.
                cmd.Parameters.AddWithValue("$t", tsUnix);
                foreach (var metric in read)
                {
                    pM.Value = metric;
                    cmd.ExecuteNonQuery();
                }
            }
            using (var cmd = _conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // A metric whose open gap has the same reason is left unchanged, so a fan that
                // stays unread keeps one stretch from its first miss. With a different reason, the
                // update closes the old stretch at $t and the insert opens a new one from $t.
                // INSERT OR IGNORE also drops the insert when a row for that metric already starts
                // at this exact second.
                cmd.CommandText = """
                    UPDATE reading_gaps SET to_ts = MAX(from_ts, $t)
                    WHERE metric = $m AND to_ts IS NULL AND reason <> $r;
                    INSERT OR IGNORE INTO reading_gaps (metric, from_ts, to_ts, reason)
                    SELECT $m, $t, NULL, $r
                    WHERE NOT EXISTS (SELECT 1 FROM reading_gaps WHERE metric = $m AND to_ts IS NULL);
                    """;
                var pM = cmd.CreateParameter();
                pM.ParameterName = "$m";
                cmd.Parameters.Add(pM);
                var pR = cmd.CreateParameter();
                pR.ParameterName = "$r";
                cmd.Parameters.Add(pR);
                cmd.Parameters.AddWithValue("$t", tsUnix);
                foreach (var (metric, reason) in gaps)
                {
                    pM.Value = metric;
                    pR.Value = reason;
                    cmd.ExecuteNonQuery();
                }
            }
            // Queries see none of this call's changes until both loops have run.
            tx.Commit();
        }
    }

    /// <summary>
    /// A stretch still open at Open time closes at the newest record, or
    /// at its own opening when there is none.
    /// </summary>
    private void CloseDanglingReadingGapsLocked()
    {
        // The end comes from the newest sample in the whole samples table. MAX with from_ts keeps
        // it no earlier than the start: a gap from 900 with newest sample 850 closes at 900.
        using var cmd = _conn!.CreateCommand();
        cmd.CommandText = """
            UPDATE reading_gaps
            SET to_ts = MAX(from_ts, COALESCE((SELECT MAX(ts) FROM samples), from_ts))
            WHERE to_ts IS NULL
            """;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The gap stretches of one metric that overlap [fromUnix, toUnix],
    /// oldest first - null for none (1.1.45).
    /// </summary>
    private ReadingGap[]? ReadingGapsLocked(string metric, long fromUnix, long toUnix)
    {
        // Uses the same overlap rule as GpuAsleepLocked. No rows gives null, which CapReadingGaps
        // passes through unchanged.
        var gaps = new List<ReadingGap>();
        using var cmd = _conn!.CreateCommand();
        cmd.CommandText = """
            SELECT from_ts, to_ts, reason FROM reading_gaps
            WHERE metric = $m AND from_ts <= $to AND (to_ts IS NULL OR to_ts >= $from)
            ORDER BY from_ts ASC
            """;
        cmd.Parameters.AddWithValue("$m", metric);
        cmd.Parameters.AddWithValue("$from", fromUnix);
        cmd.Parameters.AddWithValue("$to", toUnix);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            gaps.Add(new ReadingGap(reader.GetInt64(0),
                reader.IsDBNull(1) ? null : reader.GetInt64(1), reader.GetString(2)));
        return gaps.Count == 0 ? null : gaps.ToArray();
    }

    /// <summary>
    /// Caps the reading gaps a range answer carries at one per
    /// MaxGapsShare points (at least one). Over the cap, neighbouring gaps
    /// with the same reason that lie at most one thinned point spacing apart
    /// are merged; if still over, the widest are kept, restored to oldest
    /// first. Null in, null out.
    /// </summary>
    internal static ReadingGap[]? CapReadingGaps(ReadingGap[]? gaps, long fromUnix, long toUnix, int maxPoints)
    {
        // maxPoints 0 means an unthinned answer, so every gap passes uncapped.
        if (gaps is null || maxPoints <= 0) return gaps;
        // Worked example: maxPoints 80 gives a budget of 10 and, for an 8000-second range,
        // minSpanS 100. Two "x" gaps [100,150] and [220,300] are 70 apart and merge into
        // [100,300]. Unlike QueryRange's record marks, the budget never drops below 1.
        var budget = Math.Max(1, maxPoints / MaxGapsShare);
        if (gaps.Length <= budget) return gaps;
        // minSpanS is the width of one thinned point, at least one second, so a short range still
        // merges gaps that touch.
        var minSpanS = Math.Max(1, (toUnix - fromUnix) / maxPoints);
        var run = new List<ReadingGap>(Math.Min(gaps.Length, budget * 2));
        // Gaps arrive oldest first, so only neighbours in time are compared. An open mark (null
        // To) never absorbs a later gap, and merging an open gap into a closed one leaves the
        // result open.
        foreach (var g in gaps)
        {
            // Merge with the last mark when it is closed, has the same
            // reason and ends at most a thinned point spacing before this
            // one begins.
            if (run.Count > 0 && run[^1].To is { } runTo
                && run[^1].Reason == g.Reason && g.From - runTo <= minSpanS)
                run[^1] = run[^1] with { To = g.To is { } to ? Math.Max(runTo, to) : null };
            else
                run.Add(g);
        }
        // When ranking, an open gap is measured up to toUnix. LINQ ordering is stable, so among
        // equal widths the older gap is taken first.
        return run.Count <= budget
            ? run.ToArray()
            // The widest ones, restored to oldest-first.
            : run.Select((g, i) => (g, i))
                .OrderByDescending(x => (x.g.To ?? toUnix) - x.g.From)
                .Take(budget)
                .OrderBy(x => x.i)
                .Select(x => x.g)
                .ToArray();
    }

    /// <summary>
    /// Records one good identity read of a kind (History/ChangeJournal.cs):
    /// the changes against the stored identities (only once the kind has
    /// read well before), the refreshed identities and the read, all in one
    /// transaction. Returns how many changes the call recorded.
    /// </summary>
    public int ApplyIdentityRead(string kind, long nowUnix, string how,
        IReadOnlyList<ChangeIdentity> read, long? lastSeenOld)
    {
        lock (_lock)
        {
            if (_conn is null) return 0;
            // Every read and write below shares this transaction, so the diff is computed against
            // the identities as they stood when it began. A failure leaves the previous set and
            // its read stamps untouched.
            using var tx = _conn.BeginTransaction();

            long? goodOld;
            using (var cmd = _conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT good_ts FROM identity_reads WHERE kind = $k";
                cmd.Parameters.AddWithValue("$k", kind);
                // Only an integer good_ts yields a value. A missing row and a kind that never read
                // well both give null.
                goodOld = cmd.ExecuteScalar() is long g ? g : null;
            }

            // The stored set is read before the delete below replaces it. In the other order, the
            // diff would compare the new set with itself and record nothing.
            var previous = new List<ChangeIdentity>();
            using (var cmd = _conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT subject, fields FROM identities WHERE kind = $k ORDER BY subject";
                cmd.Parameters.AddWithValue("$k", kind);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    previous.Add(new ChangeIdentity(kind, reader.GetString(0), ChangeIdentity.ParseFields(reader.GetString(1))));
            }

            var recorded = 0;
            // The first good read of a kind records no changes; its identities only become the
            // baseline the next read is compared with.
            if (goodOld is { } had)
            {
                // The last moment the old identity is known to have been in
                // force: the later of the last good read and the last sight
                // of it, but no later than now.
                var after = Math.Max(had, lastSeenOld ?? had);
                after = Math.Min(nowUnix, after);
                using var cmd = _conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = """
                    INSERT INTO changes (kind, subject, from_json, to_json, after_ts, seen_ts, how)
                    VALUES ($k, $s, $f, $t, $a, $n, $h)
                    """;
                // Subject and the two JSON fields are rebound for each change; kind, after, now
                // and how are the same for every row of this read.
                var pS = cmd.Parameters.Add("$s", SqliteType.Text);
                var pF = cmd.Parameters.Add("$f", SqliteType.Text);
                var pT = cmd.Parameters.Add("$t", SqliteType.Text);
                cmd.Parameters.AddWithValue("$k", kind);
                cmd.Parameters.AddWithValue("$a", after);
                cmd.Parameters.AddWithValue("$n", nowUnix);
                cmd.Parameters.AddWithValue("$h", how);
                // ChangeIdentities.Diff decides which subjects count as changed. Each change it
                // yields is one journal row and adds one to the returned count.
                foreach (var change in ChangeIdentities.Diff(kind, previous, read))
                {
                    pS.Value = change.Subject;
                    // A side that is absent stores SQL NULL, which ReadChanges reads back as null
                    // fields.
                    pF.Value = (object?)change.From?.FieldsJson() ?? DBNull.Value;
                    pT.Value = (object?)change.To?.FieldsJson() ?? DBNull.Value;
                    cmd.ExecuteNonQuery();
                    recorded++;
                }
            }

            using (var cmd = _conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // The kind's stored set is replaced wholesale, so a subject missing from read
                // drops out here. Entries of read with another Kind are skipped by the filter
                // below.
                cmd.CommandText = "DELETE FROM identities WHERE kind = $k";
                cmd.Parameters.AddWithValue("$k", kind);
                cmd.ExecuteNonQuery();

                // Reusing cmd keeps $k bound to kind. INSERT OR REPLACE lets a subject listed
                // twice in read keep its last fields.
                cmd.CommandText = "INSERT OR REPLACE INTO identities (kind, subject, fields) VALUES ($k, $s, $f)";
                var pS = cmd.Parameters.Add("$s", SqliteType.Text);
                var pF = cmd.Parameters.Add("$f", SqliteType.Text);
                foreach (var identity in read.Where(i => i.Kind == kind))
                {
                    pS.Value = identity.Subject;
                    pF.Value = identity.FieldsJson();
                    cmd.ExecuteNonQuery();
                }
            }
            using (var cmd = _conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // A good read clears any earlier unread reason. changes_since is written only by
                // the first good read of any kind, and later only ClearRows moves it.
                cmd.CommandText = """
                    INSERT INTO identity_reads (kind, good_ts, checked_ts, unread) VALUES ($k, $t, $t, NULL)
                    ON CONFLICT(kind) DO UPDATE SET good_ts = $t, checked_ts = $t, unread = NULL;
                    INSERT OR IGNORE INTO meta (key, value) VALUES ('changes_since', $since);
                    """;
                cmd.Parameters.AddWithValue("$k", kind);
                cmd.Parameters.AddWithValue("$t", nowUnix);
                // Written as invariant-culture text because meta values are TEXT and ReadChanges
                // parses them back with long.TryParse.
                cmd.Parameters.AddWithValue("$since", nowUnix.ToString(CultureInfo.InvariantCulture));
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
            return recorded;
        }
    }

    /// <summary>
    /// A read tried and failed: the kind's last try and why. Stored
    /// identities stay as they are, so the next good read writes what
    /// changed over the gap.
    /// </summary>
    public void NoteIdentityUnread(string kind, long nowUnix, string reason)
    {
        lock (_lock)
        {
            if (_conn is null) return;
            using var cmd = _conn.CreateCommand();
            // A kind whose first try fails gets a row with good_ts NULL. Later failures leave
            // good_ts at the last good read, so ApplyIdentityRead still diffs the next good read
            // against the stored set.
            cmd.CommandText = """
                INSERT INTO identity_reads (kind, good_ts, checked_ts, unread) VALUES ($k, NULL, $t, $r)
                ON CONFLICT(kind) DO UPDATE SET checked_ts = $t, unread = $r
                """;
            cmd.Parameters.AddWithValue("$k", kind);
            cmd.Parameters.AddWithValue("$t", nowUnix);
            cmd.Parameters.AddWithValue("$r", reason);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The journal as it stands: the newest changes (at most
    /// <see cref="ChangesMax"/>, with a flag when more exist), oldest first,
    /// the kinds' reads, and the journal's start. Empty when the store is
    /// not open.
    /// </summary>
    public ChangeJournalData ReadChanges()
    {
        lock (_lock)
        {
            if (_conn is null) return ChangeJournalData.Empty;

            var changes = new List<ChangeRow>();
            using (var cmd = _conn.CreateCommand())
            {
                // Newest first by seen_ts, then by id for rows of one read, so the LIMIT keeps the
                // newest rows.
                cmd.CommandText = """
                    SELECT id, kind, subject, from_json, to_json, after_ts, seen_ts, how FROM changes
                    ORDER BY seen_ts DESC, id DESC
                    LIMIT $max
                    """;
                // One row beyond the cap is fetched only to tell whether more exist.
                cmd.Parameters.AddWithValue("$max", ChangesMax + 1);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    changes.Add(new ChangeRow(
                        reader.GetInt64(0), reader.GetString(1), reader.GetString(2),
                        reader.IsDBNull(3) ? null : ChangeIdentity.ParseFields(reader.GetString(3)),
                        reader.IsDBNull(4) ? null : ChangeIdentity.ParseFields(reader.GetString(4)),
                        reader.IsDBNull(5) ? null : reader.GetInt64(5),
                        reader.GetInt64(6), reader.GetString(7)));
                }
            }
            // Worked example: 301 rows back means truncated. The oldest, which is last, is removed
            // to leave 300, then the list is reversed to oldest first.
            var truncated = changes.Count > ChangesMax;
            if (truncated) changes.RemoveAt(changes.Count - 1);
            changes.Reverse();

            var reads = new List<IdentityReadState>();
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = "SELECT kind, good_ts, checked_ts, unread FROM identity_reads ORDER BY kind";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    reads.Add(new IdentityReadState(reader.GetString(0),
                        reader.IsDBNull(1) ? null : reader.GetInt64(1), reader.GetInt64(2),
                        reader.IsDBNull(3) ? null : reader.GetString(3)));
            }

            long? since;
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = "SELECT value FROM meta WHERE key = 'changes_since'";
                // A missing key or an unparsable value gives a null start.
                since = long.TryParse(cmd.ExecuteScalar() as string, out var s) ? s : null;
            }

            return new ChangeJournalData(changes.ToArray(), reads.ToArray(), since, truncated);
        }
    }

    /// <summary>The Unix-epoch-second when recording first started, if any row exists.</summary>
    public long? RecordedSince { get { lock (_lock) return _conn is null ? null : ReadRecordedSinceLocked(); } }

    private long? ReadRecordedSinceLocked()
    {
        using var cmd = _conn!.CreateCommand();
        cmd.CommandText = "SELECT value FROM meta WHERE key = 'recorded_since'";
        // meta values are TEXT, so the scalar is a string; a missing key or anything unparsable
        // gives null.
        return long.TryParse(cmd.ExecuteScalar() as string, out var ts) ? ts : null;
    }

    /// <summary>Total rows across all metrics. Zero when the store is not open.</summary>
    public long SampleCount
    {
        get
        {
            lock (_lock)
            {
                if (_conn is null) return 0;
                using var cmd = _conn.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM samples";
                // COUNT(*) always returns one row, and the library hands the integer back as a
                // long.
                return (long)(cmd.ExecuteScalar() ?? 0L);
            }
        }
    }

    /// <summary>
    /// Combined size of the files in the store's directory.
    /// Null when the store did not open.
    /// </summary>
    public long? DatabaseBytes
    {
        get
        {
            lock (_lock)
            {
                // _dir is set only together with _conn, so a closed store reports null.
                if (_dir is null) return null;
                try
                {
                    long total = 0;
                    // Only files directly in the folder are counted. In WAL mode that includes the
                    // -wal and -shm files beside the database, so the total can exceed the
                    // database file alone.
                    foreach (var file in Directory.EnumerateFiles(_dir))
                        total += new FileInfo(file).Length;
                    return total;
                }
                catch
                {
                    // Best-effort: a file raced or locked away yields no size
                    // rather than an exception.
                    return null;
                }
            }
        }
    }

    /// <summary>The retention scope (HistoryKeep); "all" when none is stored or the store is not open.</summary>
    public string GetKeep()
    {
        lock (_lock)
            return _conn is null ? "all" : GetKeepLocked();
    }

    private string GetKeepLocked()
    {
        using var cmd = _conn!.CreateCommand();
        cmd.CommandText = "SELECT value FROM meta WHERE key = 'keep'";
        // A missing row, a non-text value or a value HistoryKeep.IsValid rejects all read as
        // "all".
        return cmd.ExecuteScalar() is string v && HistoryKeep.IsValid(v) ? v : "all";
    }

    /// <summary>Stores a retention scope; <exception cref="ArgumentException">unknown value</exception>.</summary>
    public void SetKeep(string keep)
    {
        // Validation comes before the lock and the closed check, so an unknown value throws even
        // on a closed store, while a valid value on a closed store is silently not kept.
        if (!HistoryKeep.IsValid(keep))
            throw new ArgumentException("unknown keep value " + keep, nameof(keep));
        lock (_lock)
        {
            if (_conn is null) return;
            using var cmd = _conn.CreateCommand();
            // Upserts on meta's primary key, replacing any earlier scope.
            cmd.CommandText = "INSERT INTO meta (key, value) VALUES ('keep', $v) ON CONFLICT(key) DO UPDATE SET value = $v";
            cmd.Parameters.AddWithValue("$v", keep);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>True while recording is paused.</summary>
    public bool GetPaused()
    {
        lock (_lock)
        {
            if (_conn is null) return false;
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "SELECT value FROM meta WHERE key = 'paused'";
            // Only the exact text "1" counts as paused; a missing row or any other value reads as
            // not paused.
            return cmd.ExecuteScalar() is string v && v == "1";
        }
    }

    public void SetPaused(bool paused)
    {
        lock (_lock)
        {
            if (_conn is null) return;
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "INSERT INTO meta (key, value) VALUES ('paused', $v) ON CONFLICT(key) DO UPDATE SET value = $v";
            // Written as "1" or "0" to match GetPaused. On a closed store the flag is not kept.
            cmd.Parameters.AddWithValue("$v", paused ? "1" : "0");
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Empties the database (samples, sessions, gap rows and the change
    /// journal) while keeping the schema, then compacts the file. Returns
    /// false when the rows were cleared but the compaction failed; true
    /// otherwise, including when the store is not open.
    /// </summary>
    public bool ClearSamples()
    {
        lock (_lock)
        {
            // A closed store has nothing to clear and reports success.
            if (_conn is null) return true;
            // The deletes are already committed before compaction is tried, so a false return
            // still means the rows are gone.
            ClearRows(_conn);
            // The lambda captures this local; the lock is still held, so _conn cannot change while
            // the compaction runs.
            var conn = _conn;
            // The compaction runs under the process account, like Open.
            try
            {
                ProcessAccount.Run(() => CompactAfterClear(conn));
                return true;
            }
            catch (Exception ex)
            {
                // A compaction failure is logged with its exception and reported through the
                // return value rather than rethrown.
                _logger.LogWarning(ex, "history cleared, but the file was not compacted; its size stays until the next clear");
                return false;
            }
        }
    }

    /// <summary>
    /// The rows every clear removes, sessions included; the journal's start
    /// moves to now.
    /// </summary>
    private static void ClearRows(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // Each statement runs on its own, without a shared transaction. identities, identity_reads
        // and the keep and paused settings survive, so the next identity read still diffs against
        // the stored set. Dropping thinned_until makes the next Compact thin the 15-minute tier
        // from the start again, and dropping recorded_since lets the next Append stamp it anew.
        cmd.CommandText = """
            DELETE FROM samples;
            DELETE FROM gpu_asleep;
            DELETE FROM reading_gaps;
            DELETE FROM session_chunks;
            DELETE FROM sessions;
            DELETE FROM changes;
            DELETE FROM meta WHERE key IN ('recorded_since', 'thinned_until');
            UPDATE meta SET value = $now WHERE key = 'changes_since';
            """;
        // The UPDATE changes changes_since only where the key already exists. A store that never
        // journalled gets it from its first good identity read.
        cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Creates a session row and returns its id. The anchor maps
    /// performance-counter ticks to Unix milliseconds, together with the
    /// counter's frequency.
    /// </summary>
    public long StartSession(long startedUnixMs, long anchorUnixMs, long anchorQpcTicks,
        long qpcFrequencyHz, string trigger, string? label)
    {
        lock (_lock)
        {
            // Unlike the other writers, this throws on a closed store, since there is no id to
            // return.
            if (_conn is null)
                throw new InvalidOperationException("history store is not open");
            using var cmd = _conn.CreateCommand();
            // last_insert_rowid runs in the same command and under the lock, so it returns this
            // insert's id.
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
            // A null label is stored as SQL NULL and read back as null by ListSessions.
            cmd.Parameters.AddWithValue("$l", (object?)label ?? DBNull.Value);
            return (long)(cmd.ExecuteScalar() ?? 0L);
        }
    }

    /// <summary>
    /// Marks a session ended. Only a session that is still open is updated,
    /// so a second call keeps the first end time.
    /// </summary>
    public void EndSession(long id, long endedUnixMs)
    {
        lock (_lock)
        {
            if (_conn is null) return;
            using var cmd = _conn.CreateCommand();
            // An unknown id, or a session that has already ended, updates nothing and raises no
            // error.
            cmd.CommandText = "UPDATE sessions SET ended_unix_ms = $e WHERE id = $id AND ended_unix_ms IS NULL";
            cmd.Parameters.AddWithValue("$e", endedUnixMs);
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Appends one chunk of one metric on one lane: deltas are the
    /// int32 millisecond offsets from <paramref name="startMs"/>, values the
    /// matching float32s. Same key replaces, so a re-run of a failed flush
    /// is idempotent.
    /// </summary>
    public void AppendSessionChunk(long sessionId, string metric, string lane, long startMs,
        ReadOnlySpan<int> deltasMs, ReadOnlySpan<float> values)
    {
        // An empty chunk, or arrays of different lengths, is dropped before the lock and writes
        // nothing.
        if (deltasMs.Length == 0 || deltasMs.Length != values.Length) return;
        lock (_lock)
        {
            if (_conn is null) return;
            // The key includes start_ms, so chunks of one series and lane with different starts
            // sit side by side, while a second write with the same start replaces the first.
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = """
                INSERT OR REPLACE INTO session_chunks (session_id, metric, lane, start_ms, count, ts_delta, vals)
                VALUES ($s, $m, $l, $start, $n, $ts, $v)
                """;
            cmd.Parameters.AddWithValue("$s", sessionId);
            cmd.Parameters.AddWithValue("$m", metric);
            cmd.Parameters.AddWithValue("$l", lane);
            cmd.Parameters.AddWithValue("$start", startMs);
            cmd.Parameters.AddWithValue("$n", deltasMs.Length);
            // MemoryMarshal.AsBytes views the int and float spans as their raw bytes in machine
            // byte order, and ToArray copies them into the blobs. Worked example: three points
            // store 12 bytes in each blob and count 3.
            cmd.Parameters.AddWithValue("$ts", MemoryMarshal.AsBytes(deltasMs).ToArray());
            cmd.Parameters.AddWithValue("$v", MemoryMarshal.AsBytes(values).ToArray());
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Sessions newest first, at most <paramref name="max"/> (at least
    /// one), each with its total point count.
    /// </summary>
    public List<SessionInfo> ListSessions(int max)
    {
        lock (_lock)
        {
            var list = new List<SessionInfo>();
            if (_conn is null) return list;
            using var cmd = _conn.CreateCommand();
            // Each session's point count sums its chunk counts; a session with no chunks reports 0
            // through COALESCE. Order is by start time, not by id.
            cmd.CommandText = """
                SELECT s.id, s.started_unix_ms, s.ended_unix_ms, s.anchor_unix_ms, s.anchor_qpc_ticks,
                       s.qpc_frequency_hz, s.trigger, s.label,
                       (SELECT COALESCE(SUM(c.count), 0) FROM session_chunks c WHERE c.session_id = s.id)
                FROM sessions s
                ORDER BY s.started_unix_ms DESC
                LIMIT $max
                """;
            // A max below 1 is raised to 1, so at least one session is listed when any exist.
            cmd.Parameters.AddWithValue("$max", Math.Max(1, max));
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                list.Add(new SessionInfo(
                    Id: reader.GetInt64(0),
                    StartedUnixMs: reader.GetInt64(1),
                    EndedUnixMs: reader.IsDBNull(2) ? null : reader.GetInt64(2),
                    AnchorUnixMs: reader.GetInt64(3),
                    AnchorQpcTicks: reader.GetInt64(4),
                    QpcFrequencyHz: reader.GetInt64(5),
                    Trigger: reader.GetString(6),
                    Label: reader.IsDBNull(7) ? null : reader.GetString(7),
                    PointCount: reader.GetInt64(8)));
            return list;
        }
    }

    /// <summary>
    /// Points of one metric within one session's one lane,
    /// oldest first, optionally limited to [fromMs, toMs], with the same
    /// stride downsampling as <see cref="QueryRange"/>.
    /// </summary>
    public SessionSeriesData QuerySessionSeries(long sessionId, string metric, string lane,
        long? fromMs, long? toMs, int maxPoints)
    {
        lock (_lock)
        {
            if (_conn is null)
                return new SessionSeriesData(Array.Empty<long>(), Array.Empty<double>(), false);
            var ts = new List<long>();
            var vals = new List<double>();
            // Chunks starting after the upper bound are skipped in the query;
            // the points themselves are filtered against both bounds below.
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = """
                    SELECT start_ms, count, ts_delta, vals FROM session_chunks
                    WHERE session_id = $s AND metric = $m AND lane = $l AND start_ms <= $to
                    ORDER BY start_ms ASC
                    """;
                cmd.Parameters.AddWithValue("$s", sessionId);
                cmd.Parameters.AddWithValue("$m", metric);
                cmd.Parameters.AddWithValue("$l", lane);
                // Without an upper bound, long.MaxValue lets every chunk through. The SQL has no
                // lower bound because a chunk that starts before fromMs can still hold points
                // after it.
                cmd.Parameters.AddWithValue("$to", toMs ?? long.MaxValue);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var start = reader.GetInt64(0);
                    var count = reader.GetInt32(1);
                    var tsBytes = reader.GetFieldValue<byte[]>(2);
                    var valBytes = reader.GetFieldValue<byte[]>(3);
                    var deltas = MemoryMarshal.Cast<byte, int>(tsBytes);
                    var floats = MemoryMarshal.Cast<byte, float>(valBytes);
                    // n is the smallest of the stored count and the whole elements each blob
                    // holds, so a short blob ends the loop instead of reading past it. Cast leaves
                    // out trailing bytes that do not make a whole element.
                    var n = Math.Min(count, Math.Min(deltas.Length, floats.Length));
                    for (var i = 0; i < n; i++)
                    {
                        // Worked example: a chunk starting at 10,000 with delta 250 gives a point
                        // at 10,250 ms.
                        var t = start + deltas[i];
                        if (fromMs is { } from && t < from) continue;
                        if (toMs is { } to && t > to) continue;
                        ts.Add(t);
                        // The value widens from float32 to double for the answer.
                        vals.Add(floats[i]);
                    }
                }
            }
            // The same whole-set thinning QueryRange uses, so a downsampled
            // session chart still reaches the end of the recording.
            var downsampled = false;
            if (maxPoints > 0 && ts.Count > maxPoints)
            {
                // Worked example: 11 points with maxPoints 4 give stride 3, keeping indices 0, 3,
                // 6, 9, then the newest, index 10, is added, 5 points in all. With 10 points,
                // index 9 is already the last and nothing is added.
                var stride = (int)Math.Ceiling((double)ts.Count / maxPoints);
                var keptTs = new List<long>(maxPoints + 1);
                var keptVals = new List<double>(maxPoints + 1);
                for (var i = 0; i < ts.Count; i += stride)
                {
                    keptTs.Add(ts[i]);
                    keptVals.Add(vals[i]);
                }
                // Timestamps are compared, not indices, so an earlier kept point with the same
                // time as the last one also counts as reaching the end.
                if (keptTs[^1] != ts[^1])
                {
                    keptTs.Add(ts[^1]);
                    keptVals.Add(vals[^1]);
                }
                ts = keptTs;
                vals = keptVals;
                downsampled = true;
            }
            return new SessionSeriesData(ts.ToArray(), vals.ToArray(), downsampled);
        }
    }

    /// <summary>
    /// Per-lane stats of one session: (lane, distinct metric
    /// names, total points, total stored bytes), lanes that recorded anything
    /// only, ordered by lane.
    /// </summary>
    public List<(string Lane, int Metrics, long Points, long Bytes)> SessionLaneStats(long sessionId)
    {
        // The list is created before the lock and returned after it is released; a closed store
        // returns it empty.
        var list = new List<(string, int, long, long)>();
        lock (_lock)
        {
            if (_conn is null) return list;
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = """
                SELECT lane, COUNT(DISTINCT metric), COALESCE(SUM(count), 0), COALESCE(SUM(LENGTH(ts_delta) + LENGTH(vals)), 0)
                FROM session_chunks WHERE session_id = $s GROUP BY lane ORDER BY lane
                """;
            // Bytes counts blob lengths only, not row overhead. GROUP BY means a lane with no
            // chunks in this session never appears.
            cmd.Parameters.AddWithValue("$s", sessionId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                list.Add((reader.GetString(0), reader.GetInt32(1), reader.GetInt64(2), reader.GetInt64(3)));
        }
        return list;
    }

    /// <summary>
    /// The directory the store file lives in (null when the store is not
    /// open).
    /// </summary>
    public string? DirectoryPath { get { lock (_lock) return _dir; } }

    /// <summary>
    /// Distinct recorded series of one session: the (metric, lane)
    /// pairs of its chunks, ordered by lane, then metric.
    /// </summary>
    public List<(string Metric, string Lane)> ListSessionMetrics(long sessionId)
    {
        lock (_lock)
        {
            var list = new List<(string, string)>();
            if (_conn is null) return list;
            using var cmd = _conn.CreateCommand();
            // DISTINCT collapses all chunks of a series into one (metric, lane) pair.
            cmd.CommandText = "SELECT DISTINCT metric, lane FROM session_chunks WHERE session_id = $s ORDER BY lane, metric";
            cmd.Parameters.AddWithValue("$s", sessionId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                list.Add((reader.GetString(0), reader.GetString(1)));
            return list;
        }
    }

    /// <summary>
    /// Auto-retention: deletes the closed sessions beyond the newest
    /// <paramref name="maxSessions"/>, and every closed session from the
    /// point where the running total of stored bytes, newest first, passes
    /// <paramref name="maxBytes"/>. A session still open is never touched.
    /// Returns how many sessions were deleted.
    /// </summary>
    public int RetainSessions(int maxSessions, long maxBytes)
    {
        lock (_lock)
        {
            if (_conn is null) return 0;
            var order = new List<(long Id, long Bytes)>();
            // Only ended sessions are ranked, newest start first, each with the size of its blobs.
            // An open session takes no part in either count, so it is never dropped and uses none
            // of the budget.
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = """
                    SELECT s.id,
                           (SELECT COALESCE(SUM(LENGTH(c.ts_delta) + LENGTH(c.vals)), 0) FROM session_chunks c WHERE c.session_id = s.id)
                    FROM sessions s
                    WHERE s.ended_unix_ms IS NOT NULL
                    ORDER BY s.started_unix_ms DESC
                    """;
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    order.Add((reader.GetInt64(0), reader.GetInt64(1)));
            }
            var drop = new List<long>();
            long total = 0;
            // Worked example: maxSessions 2 and maxBytes 100 with sizes 40, 50, 30, newest first,
            // give totals 40, 90, 120, so the third is dropped. Sizes are never negative, so the
            // running total never falls; once it passes maxBytes, every older session goes too.
            for (var i = 0; i < order.Count; i++)
            {
                total += order[i].Bytes;
                // maxSessions 0 drops every ended session, whatever its size.
                if (i >= maxSessions || total > maxBytes)
                    drop.Add(order[i].Id);
            }
            if (drop.Count == 0) return 0;
            // All deletions commit together, so a failure leaves every session in place. Each
            // session's chunks go before its row.
            using var tx = _conn.BeginTransaction();
            foreach (var id in drop)
            {
                using var cmd = _conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM session_chunks WHERE session_id = $id; DELETE FROM sessions WHERE id = $id;";
                cmd.Parameters.AddWithValue("$id", id);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
            return drop.Count;
        }
    }

    /// <summary>
    /// Deletes every session and its chunks, in one transaction; returns
    /// how many sessions were removed.
    /// </summary>
    public int DeleteLegacySessions()
    {
        lock (_lock)
        {
            if (_conn is null) return 0;
            using var tx = _conn.BeginTransaction();
            // Chunks go first. The returned count comes from the sessions delete alone, and it
            // includes sessions still open.
            using var cmd = _conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM session_chunks";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "DELETE FROM sessions";
            var deleted = cmd.ExecuteNonQuery();
            tx.Commit();
            return deleted;
        }
    }

    /// <summary>
    /// Applies the retention scope and thins old samples to lower
    /// resolution: rows older than the scope go, then the tiers described on
    /// the tier constants are thinned. The 15-minute tier is thinned from
    /// the mark meta thinned_until records (kept across restarts) up to the
    /// week boundary, seeded with each metric's last sample before the mark,
    /// and the mark then moves to that boundary.
    /// </summary>
    public void Compact(long nowUnix)
    {
        lock (_lock)
        {
            if (_conn is null) return;
            // Retention by age: delete everything older than the scope.
            var keepSeconds = HistoryKeep.Seconds(GetKeepLocked());
            if (keepSeconds is { } retentionSeconds)
            {
                using var retain = _conn.CreateCommand();
                retain.CommandText = """
                    DELETE FROM samples WHERE ts < $cutoff; DELETE FROM gpu_asleep WHERE to_ts < $cutoff; DELETE FROM reading_gaps WHERE to_ts < $cutoff; DELETE FROM changes WHERE seen_ts < $cutoff
                    """;
                // Worked example: now 1,000,000 with a 604800-second scope gives cutoff 395200. A
                // stretch still open has a null to_ts, which fails the comparison, so it is never
                // deleted here.
                retain.Parameters.AddWithValue("$cutoff", nowUnix - retentionSeconds);
                retain.ExecuteNonQuery();
            }
            // Retention runs first, so thinning never works on rows that are about to be deleted.
            // Each tier reads only its own window, so the two calls do not touch the same rows.
            ThinTierLocked(nowUnix - TierDayS, nowUnix - TierFullS, TierDayGapS);
            ThinTierLocked(nowUnix - TierWeekS, nowUnix - TierDayS, TierWeekGapS);
            var thinTo = nowUnix - TierWeekS;
            // With no mark stored, the first pass starts at long.MinValue and thins everything
            // older than a week.
            var from = GetThinnedUntilLocked() ?? long.MinValue;
            // A mark at or beyond the week boundary, as when the clock went back, skips the pass
            // and leaves the mark unchanged.
            if (from < thinTo)
            {
                ThinTierLocked(from, thinTo, TierMonthGapS, seedFromBefore: true);
                // The mark moves only after ThinTierLocked has committed. A throw before this
                // point leaves the old mark, so the next Compact repeats the span.
                SetThinnedUntilLocked(thinTo);
            }
        }
    }

    private long? GetThinnedUntilLocked()
    {
        using var cmd = _conn!.CreateCommand();
        cmd.CommandText = "SELECT value FROM meta WHERE key = 'thinned_until'";
        // Stored as text; a missing or unparsable value gives null, which Compact treats as no
        // pass made yet.
        return long.TryParse(cmd.ExecuteScalar() as string, out var ts) ? ts : null;
    }

    private void SetThinnedUntilLocked(long tsUnix)
    {
        using var cmd = _conn!.CreateCommand();
        cmd.CommandText = "INSERT INTO meta (key, value) VALUES ('thinned_until', $v) ON CONFLICT(key) DO UPDATE SET value = $v";
        // Upserts the mark, so each Compact overwrites the previous boundary.
        cmd.Parameters.AddWithValue("$v", tsUnix.ToString());
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// One tier's pass of the thinning rule described on Compact: per
    /// metric, a sample in [fromUnix, toUnix) is kept only if it is at least
    /// <paramref name="minGapS"/> after the last kept one. With
    /// <paramref name="seedFromBefore"/> the last kept sample starts as the
    /// metric's newest sample before <paramref name="fromUnix"/>.
    /// </summary>
    private void ThinTierLocked(long fromUnix, long toUnix, long minGapS, bool seedFromBefore = false)
    {
        // All timestamps in the window are read into memory, grouped per metric, before the
        // transaction begins. The deletes below therefore never run while this reader is still
        // open on the same table.
        var all = new Dictionary<string, List<long>>();
        using (var cmd = _conn!.CreateCommand())
        {
            // The window is half-open: a sample exactly at toUnix belongs to the newer tier and is
            // left to it.
            cmd.CommandText = "SELECT metric, ts FROM samples WHERE ts >= $from AND ts < $to ORDER BY metric, ts";
            cmd.Parameters.AddWithValue("$from", fromUnix);
            cmd.Parameters.AddWithValue("$to", toUnix);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var metric = reader.GetString(0);
                if (!all.TryGetValue(metric, out var tsList)) all[metric] = tsList = [];
                tsList.Add(reader.GetInt64(1));
            }
        }
        // All deletions of one tier commit together; a failure rolls back the whole tier.
        using var tx = _conn.BeginTransaction();
        using var del = _conn.CreateCommand();
        del.Transaction = tx;
        del.CommandText = "DELETE FROM samples WHERE metric = $m AND ts = $t";
        var pM = del.CreateParameter();
        pM.ParameterName = "$m";
        del.Parameters.Add(pM);
        var pT = del.CreateParameter();
        pT.ParameterName = "$t";
        del.Parameters.Add(pT);
        using var prev = _conn.CreateCommand();
        prev.Transaction = tx;
        // Looks up the metric's newest sample before the window, inside the same transaction. It
        // is run only when a seed is asked for.
        prev.CommandText = "SELECT MAX(ts) FROM samples WHERE metric = $m AND ts < $from";
        var pPM = prev.CreateParameter();
        pPM.ParameterName = "$m";
        prev.Parameters.Add(pPM);
        prev.Parameters.AddWithValue("$from", fromUnix);
        foreach (var (metric, timestamps) in all)
        {
            // Without a seed the first sample in the window is always kept.
            var last = long.MinValue;
            if (seedFromBefore)
            {
                pPM.Value = metric;
                // With no earlier sample, last stays long.MinValue and the window's first sample
                // is kept.
                if (prev.ExecuteScalar() is long p) last = p;
            }
            foreach (var ts in timestamps)
            {
                // Worked example with minGapS 30 and samples 0, 10, 20, 35, 40, 70: 0 is kept, 10
                // and 20 are deleted, 35 is kept (35 − 0 ≥ 30), 40 is deleted and 70 is kept. With
                // a seed of −5, sample 0 would be deleted, being only 5 after it.
                if (last == long.MinValue || ts - last >= minGapS)
                {
                    last = ts;
                    continue;
                }
                pM.Value = metric;
                pT.Value = ts;
                // Deletes one row by its full primary key.
                del.ExecuteNonQuery();
            }
        }
        tx.Commit();
    }

    /// <summary>
    /// Closes the store and deletes the history folder, hardening it first
    /// so its permissions are current before it goes.
    /// <paramref name="baseDir"/> is the folder's parent, used when the
    /// store never opened in this instance.
    /// </summary>
    public void DeleteAllData(string? baseDir = null)
    {
        lock (_lock)
        {
            // The path is taken before CloseLocked clears _dir; an open store's own folder takes
            // precedence over baseDir.
            var dir = _dir ?? (baseDir is null ? null : Path.Combine(baseDir, DirectoryName));
            // The connection is closed and the pools cleared first, so nothing holds the file when
            // the folder is deleted. The store stays closed even when a step below returns early.
            CloseLocked();
            if (dir is null) return;
            try
            {
                // A redirected folder must not lead to deleting the external
                // target the link points at.
                if (DataDirectorySecurity.IsRedirected(dir, _logger)) return;
                // A folder that is already gone leaves nothing to do.
                if (!Directory.Exists(dir)) return;
                if (!DataDirectorySecurity.Harden(dir, DataDirectorySecurity.UserAccess.None, _logger))
                {
                    _logger.LogWarning("history directory not removed: it could not be secured first ({Dir})", dir);
                    return;
                }
                // The recursive delete removes the database, its WAL files and anything else in
                // the folder.
                Directory.Delete(dir, recursive: true);
                _logger.LogInformation("history directory removed ({Dir})", dir);
            }
            catch (Exception ex)
            {
                // Failures are logged, not thrown; the store stays closed either way.
                _logger.LogWarning(ex, "history directory removal failed ({Dir})", dir);
            }
        }
    }

    /// <summary>Closes the connection (releases the file). Safe to call twice.</summary>
    public void Close()
    {
        // After Close, _conn is null, so a later Open can open the file again.
        lock (_lock)
            CloseLocked();
    }

    public void Dispose()
    {
        // Does the same as Close, so disposing after Close, or twice, only clears the pools again.
        lock (_lock)
            CloseLocked();
    }

    private void CloseLocked()
    {
        if (_conn is not null)
        {
            // A failing Close is ignored so that Dispose still runs and _conn is still cleared.
            try { _conn.Close(); } catch { /* best-effort */ }
            _conn.Dispose();
            _conn = null;
        }
        // Runs even without a connection, so handles the pool kept after an earlier close are
        // released too.
        SqliteConnection.ClearAllPools();
        // Cleared together with _conn, so DatabaseBytes and DirectoryPath report null from here
        // on.
        _dir = null;
    }
}
