/*
 * Drives the frame-rate page through the pipe's fps verbs, using a queued present source and a
 * test clock counted in Stopwatch ticks. NewPage wires the settings, the capture supervisor, the
 * run recorder and the page over a folder for each test. Tests enqueue presents, advance _qpc and
 * call Capture.Tick, so the supervisor drains whatever the clock has reached. Other tests call
 * RunStore, RunSummary and the schema check directly, and Dispose clears the SQLite pools before
 * deleting the folder.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanverel.SensorService.Fps;
using Lanverel.SensorService.Fps.Capture;
using Lanverel.SensorService.Security;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Lanverel.SensorService.Tests.HistoryFps;

public sealed class FpsTests : IDisposable
{
    /// <summary>
    /// Ticks per second of the clock the presents are stamped in; every frame time below is derived
    /// from it.
    /// </summary>
    private static readonly long Hz = Stopwatch.Frequency;
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "lanverel-fps-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The calling user; its SID and session 2 decide run ownership and which HUD presses it can
    /// take.
    /// </summary>
    private readonly ClientAuthorization _client = new("S-1-5-21-7-1001", "player", true) { SessionId = 2 };
    /// <summary>
    /// The test clock, starting at 1000 s in ticks, read by both the source and the recorder
    /// through closures.
    /// </summary>
    private long _qpc = 1_000L * Hz;

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database files open, which would block the
        // recursive delete.
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>Presents queued by the test, released as the test clock reaches them.</summary>
    private sealed class QueuedSource(Func<long> now) : IPresentSource
    {
        public readonly Queue<PresentEvent> Queue = new();
        public string? Unavailable => null;
        public bool Start() => true;
        public void Stop() { }
        public int Drain(List<PresentEvent> into)
        {
            var n = 0;
            // Releases queued presents in order up to the current clock and stops at the first one
            // still in the future.
            while (Queue.Count > 0 && Queue.Peek().PresentQpc <= now()) { into.Add(Queue.Dequeue()); n++; }
            return n;
        }
        public void Dispose() { }
    }

    private (FpsPage Page, QueuedSource Source) NewPage(bool control = false)
    {
        var settings = new FpsSettings(_dir);
        var source = new QueuedSource(() => _qpc);
        var capture = new CaptureSupervisor(NullLogger.Instance, null, settings, source, Hz, _ => true);
        // The licence flag is the captured parameter, so a page's Control state is fixed when
        // NewPage is called.
        var runs = new RunRecorder(NullLogger.Instance, null, () => control, _dir, d => Directory.CreateDirectory(d).Exists, () => _qpc, () => null);
        runs.OpenClarityEmpty();
        capture.Sink = runs;
        return (new FpsPage(settings, capture, runs, NullLogger<FpsPage>.Instance), source);
    }

    private JsonObject Answer(FpsPage page, string verb, string json = "{}", bool control = false, DateTime? now = null)
    {
        using var doc = JsonDocument.Parse(json);
        var reply = PipeServer.AnswerFpsVerb(page, control, _client, verb, "1", doc.RootElement, now ?? DateTime.UtcNow);
        // The reply is serialised with the wire options, so tests read type, payload and code as a
        // client would see them.
        return JsonSerializer.SerializeToNode(reply, WireProtocol.JsonOptions)!.AsObject();
    }

    private static double Num(JsonNode? node) => node!.GetValue<double>();

    [Fact]
    public void A_game_at_60_fps_with_one_hitch_gives_live_figures_and_a_run_that_is_listed_summarised_and_deleted()
    {
        var (page, source) = NewPage();
        Assert.Equal("sessionStart.ok", (string)Answer(page, "sessionStart", """{"label":"bench"}""")["type"]!);
        // Ten seconds of 60 fps flip presents, one 70 ms hitch in the middle.
        var frame = Hz / 60;
        var t = _qpc;
        for (var i = 0; i < 600; i++)
        {
            t += i == 300 ? Hz * 70 / 1000 : frame;
            // Pid 4242 is the game the status must report; every present is a hardware flip of an
            // application frame.
            source.Queue.Enqueue(new PresentEvent(4242, t, t + frame, 5, PresentMode.HardwareFlip, FrameType.Application, false));
        }
        // Ticks every 100 ms of test time until 100 ms past the last present, so all 600 presents
        // are drained.
        for (var end = t + Hz / 10; _qpc <= end; _qpc += Hz / 10) page.Capture.Tick(_qpc);

        var status = Answer(page, "fpsStatus")["payload"]!;
        Assert.Equal(4242, (int)status["game"]!["pid"]!);
        Assert.InRange(Num(status["stats"]!["fpsPresented"]), 58, 62);
        // Only the 70 ms hitch counts as over the threshold.
        Assert.Equal(1, (int)status["stats"]!["framesOver"]!);
        var strip = Answer(page, "frameStrip")["payload"]!["worstMs"]!.AsArray();
        Assert.Contains(strip, v => v is not null && Math.Abs(Num(v) - 70) < 1);

        var stopped = Answer(page, "sessionStop")["payload"]!["session"]!;
        var id = (long)stopped["id"]!;
        Assert.Single(Answer(page, "sessionList")["payload"]!["sessions"]!.AsArray());
        var summary = Answer(page, "sessionSummaries")["payload"]!["summaries"]![0]!;
        // The run holds the frames from the moment the game qualified (three seconds in).
        var frames = (int)summary["frames"]!;
        // Ten seconds at 60 fps is 600 frames; starting three seconds in leaves about 420, hence
        // the range of 380 to 440.
        Assert.InRange(frames, 380, 440);
        Assert.InRange(Num(summary["medianMs"]), 16.6, 16.7);
        // 1 % low: 1000 / mean of the slowest ceil(n / 100) frame times, the hitch among them.
        var slowest = (int)Math.Ceiling(frames / 100.0);
        // With 420 frames the slowest 5 are the hitch and four frames of 16.67 ms: (70 + 66.67) /
        // 5 = 27.33 ms, which is about 36.6 fps.
        Assert.Equal(1000 / ((70 + (slowest - 1) * 1000.0 / 60) / slowest), Num(summary["low1PctFps"]), 0.5);
        var series = Answer(page, "sessionSeries", $$"""{"sessionId":{{id}},"metric":"present.0.frame.frametime"}""")["payload"]!;
        // The frametime series holds one value for each frame in the summary.
        Assert.Equal(frames, series["values"]!.AsArray().Count);
        Assert.Equal("sessionHardware.ok", (string)Answer(page, "sessionHardware", $$"""{"sessionId":{{id}}}""")["type"]!);
        Assert.Equal(1, (int)Answer(page, "sessionStoreStats")["payload"]!["sessions"]!);
        Assert.Equal("sessionDelete.ok", (string)Answer(page, "sessionDelete", $$"""{"sessionId":{{id}}}""")["type"]!);
        Assert.Empty(Answer(page, "sessionList")["payload"]!["sessions"]!.AsArray());
        // A second delete of the same id answers not_found.
        Assert.Equal("not_found", (string)Answer(page, "sessionDelete", $$"""{"sessionId":{{id}}}""")["code"]!);
    }

    [Fact]
    public void Stopping_needs_the_run_s_owner_and_another_user_s_Clarity_runs_are_not_listed()
    {
        var (page, _) = NewPage();
        Answer(page, "sessionStart");
        // A different user in a different session.
        var other = new ClientAuthorization("S-1-5-21-7-1002", "other", true) { SessionId = 3 };
        using var doc = JsonDocument.Parse("{}");
        var refused = (AlertVerbErr)PipeServer.AnswerFpsVerb(page, false, other, "sessionStop", "1", doc.RootElement, DateTime.UtcNow);
        Assert.Equal("not_owner", refused.Code);
        Answer(page, "sessionStop");
        // That user's list leaves out the first user's Clarity run.
        var list = (AlertVerbOk)PipeServer.AnswerFpsVerb(page, false, other, "sessionList", "1", doc.RootElement, DateTime.UtcNow);
        Assert.Empty(list.Payload!["sessions"]!.AsArray());
        // With the run already stopped, stopping again answers no_active.
        Assert.Equal("no_active", (string)Answer(page, "sessionStop")["code"]!);
    }

    [Fact]
    public void Frames_over_and_the_capture_switch_persist_and_bad_values_are_refused()
    {
        var (page, _) = NewPage();
        Assert.Equal(33, (int)Answer(page, "framesOverSet", """{"ms":33}""")["payload"]!["framesOverMs"]!);
        Assert.False((bool)Answer(page, "frameCaptureSet", """{"on":false}""")["payload"]!["captureOn"]!);
        Assert.Equal("bad_request", (string)Answer(page, "framesOverSet", """{"ms":0}""")["code"]!);
        // The string "true" is not a JSON boolean, so it is refused just like the zero threshold.
        Assert.Equal("bad_request", (string)Answer(page, "frameCaptureSet", """{"on":"true"}""")["code"]!);
        page.Capture.Tick(_qpc);
        // With capture switched off, a tick leaves the status unavailable as capture_off.
        Assert.Equal("capture_off", (string)Answer(page, "fpsStatus")["payload"]!["unavailable"]!);

        // A new settings object on the same folder reads both values back from disk.
        var restarted = new FpsSettings(_dir);
        Assert.Equal((33, false), (restarted.FramesOverMs, restarted.CaptureOn));
    }

    [Fact]
    public async Task A_HUD_key_press_is_taken_by_its_session_and_wakes_a_waiting_take()
    {
        var (page, _) = NewPage();
        Assert.Equal(1L, (long)Answer(page, "hudKey", """{"key":"F10"}""")["payload"]!["seq"]!);
        // The SID is given in lower case yet still matches the client's, and session 2 is the
        // client's own; with a zero wait, F10 is taken at once.
        var taken = await page.Presses.TakeOrWaitAsync(2, "s-1-5-21-7-1001", TimeSpan.Zero, () => DateTime.UtcNow, default);
        Assert.Equal("F10", Assert.Single(taken).Key);

        // This wait on session 2 stays pending, while an immediate take for session 3 finds
        // nothing.
        var waiting = page.Presses.TakeOrWaitAsync(2, "S-1-5-21-7-1001", TimeSpan.FromSeconds(10), () => DateTime.UtcNow, default);
        Assert.Empty(await page.Presses.TakeOrWaitAsync(3, "S-1-5-21-7-1001", TimeSpan.Zero, () => DateTime.UtcNow, default));
        Answer(page, "hudKey", """{"key":"F11"}""");
        // The F11 press wakes the pending take, which returns that one key.
        Assert.Equal("F11", Assert.Single(await waiting).Key);
    }

    [Fact]
    public void A_foreground_report_decides_eligibility_and_names_the_window_while_fresh()
    {
        var (page, _) = NewPage();
        var at = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc); // long past: the shared report is stale for the other tests
        Assert.Equal("foreground.ok", (string)Answer(page, "foreground", """{"pid":77,"title":"Game"}""", now: at)["type"]!);
        var fg = ForegroundEligibility.Shared;
        // While the report is fresh, only pid 77 is eligible, and any other pid counts as being in
        // the background.
        Assert.Equal((true, false, false, true), (fg.IsEligible(77, at), fg.IsEligible(78, at), fg.InBackground(77, at), fg.InBackground(78, at)));
        Assert.Equal("Game", fg.ReportedTitle(77, at.AddSeconds(5)));
        // Once FreshFor has passed, the title is no longer given and other pids are eligible
        // again.
        Assert.Null(fg.ReportedTitle(77, at + ForegroundEligibility.FreshFor + TimeSpan.FromSeconds(1)));
        Assert.True(fg.IsEligible(78, at + ForegroundEligibility.FreshFor + TimeSpan.FromSeconds(1)));
        // A title of 257 characters is refused.
        Assert.Equal("bad_request", (string)Answer(page, "foreground", $$"""{"pid":77,"title":"{{new string('x', 257)}}"}""", now: at)["code"]!);
    }

    [Theory]
    [InlineData(false, 5, "not_licensed")]
    [InlineData(true, 201, "bad_request")]
    [InlineData(true, 5, null)]
    public void Retention_is_set_only_on_kept_runs_within_its_bounds(bool control, int perGame, string? code)
    {
        var (page, _) = NewPage(control);
        // Without control the setting is refused as not_licensed; 201 per game is out of bounds; 5
        // is accepted and echoed back.
        var reply = Answer(page, "sessionRetentionSet", $$"""{"perGame":{{perGame}}}""", control);
        Assert.Equal(code, (string?)reply["code"]);
        if (code is null) Assert.Equal(perGame, (int)reply["payload"]!["retentionPerGame"]!);
    }

    [Fact]
    public void Retention_keeps_each_game_s_newest_runs_then_sheds_the_oldest_unpinned_bytes()
    {
        // Each tuple is an id, a game and a byte count, with a limit of 2 runs per game and 100
        // bytes in all. The expected result fits if the list is read newest first and game names
        // are matched regardless of case. Game a keeps 1 and 3 and loses 4, leaving 130 bytes.
        // Shedding from the oldest, removing 5 and then 3 brings the total to 90.
        var removed = RunStore.Retire([(1, "a", 40), (2, "B", 50), (3, "A", 30), (4, "a", 20), (5, "b", 10)], 2, 100);
        Assert.Equal([4L, 5, 3], removed);
    }

    [Theory]
    [InlineData(50, 599, null)]
    [InlineData(50, 0, "no_frames")]
    [InlineData(10, 599, "too_many_frames")]
    [InlineData(50, 60, null)]
    public void A_run_summary_needs_its_frames_and_a_tail_for_the_lows(int chunkSize, int frames, string? reason)
    {
        var store = new RunStore(NullLogger.Instance, d => Directory.CreateDirectory(d).Exists);
        Assert.True(store.Open(_dir));
        // The run is stamped at frequency Hz, with the manual trigger and the Clarity hardware
        // rate.
        var id = store.StartRun(0, 0, 0, Hz, RunRecorder.TriggerManual, null, null, RunRecorder.RateClarity, 1000);
        for (var start = 0; start < frames; start += chunkSize)
        {
            var n = Math.Min(chunkSize, frames - start);
            // Frames are 17 ms apart with a frametime of 16.7 ms each, written in chunks of
            // chunkSize.
            store.AppendChunk(id, "present.0.frame.frametime", RunRecorder.LaneFrame, start * 17,
                Enumerable.Range(0, n).Select(i => i * 17).ToArray(), Enumerable.Repeat(16.7f, n).ToArray());
        }
        // Ending at 10000 ms gives the 10 s duration that every case expects.
        store.EndRun(id, 10_000, "stopped");
        // Only the 599-frame run in chunks of 10 gets 100 as the last argument, and that is the
        // case expected to answer too_many_frames.
        var summary = RunSummary.Summarise(store, store.GetRun(id)!, frames == 599 && chunkSize == 10 ? 100 : 24_000_000);
        Assert.Equal(reason, summary.Reason);
        Assert.Equal(10.0, summary.DurationS);
        Assert.Equal(reason is null ? frames : 0, summary.Frames);
        // The 1 % low appears only when there is no reason and at least 100 frames, so the
        // 60-frame run has none.
        Assert.Equal(reason is null && frames >= 100, summary.Low1PctFps is not null);
        store.Dispose();
    }

    [Theory]
    [InlineData(null, true)]                   // new: created
    [InlineData("1", true)]                     // older, known: upgraded
    [InlineData("3", false)]                    // newer: refused
    [InlineData("abc", false)]                  // no version: refused
    [InlineData("", false)]                     // runs and no marker: refused
    public void A_store_is_opened_only_when_its_schema_is_known_or_new(string? marker, bool opens)
    {
        var runs = Path.Combine(_dir, "runs");
        Directory.CreateDirectory(runs);
        if (marker is not null)
        {
            // Pooling is off, so this connection releases the file before the store opens it.
            using var conn = new SqliteConnection("Data Source=" + Path.Combine(runs, RunStore.DatabaseFileName) + ";Pooling=False");
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Builds the schema-1 tables with one session; the meta marker row is added only for a
            // non-empty marker, so the empty case has a run but no marker.
            cmd.CommandText = RunSchema.Schema1Tables + "INSERT INTO sessions (started_unix_ms, anchor_unix_ms, anchor_qpc_ticks, qpc_frequency_hz, trigger, hardware_rate, hardware_interval_ms) VALUES (1, 1, 1, 1, 'manual', 'clarity', 1000);";
            if (marker.Length > 0) cmd.CommandText += "INSERT INTO meta (key, value) VALUES ('fps_run_schema', $marker);";
            cmd.Parameters.AddWithValue("$marker", marker);
            cmd.ExecuteNonQuery();
        }
        using var store = new RunStore(NullLogger.Instance, d => Directory.CreateDirectory(d).Exists);
        Assert.Equal(opens, store.Open(runs));
        // A refused open must name its cause, and an upgraded store keeps its one run.
        if (!opens) Assert.Contains(store.LastOpenFailure, new[] { "newer_schema", "unreadable_schema" });
        else Assert.Equal(marker is null ? 0 : 1, store.CountRuns());
    }
}
