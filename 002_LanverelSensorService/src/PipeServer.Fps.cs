/*
 * The FPS verbs other than hudKeyTake, answered synchronously over the FPS page: the live status
 * and strip, the run verbs over the run recorder and the store of the caller's tier, the two
 * settings, the foreground report and the HUD key press. Clarity's runs belong to the app session
 * that made them, so they are read and deleted with the caller as owner; the kept runs are the
 * machine's history and are read whole.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lanverel.SensorService;

internal sealed partial class PipeServer
{
    /// <summary>
    /// Answers one FPS verb with an AlertVerbOk or AlertVerbErr whose type is the verb plus ".ok"
    /// or ".err". The control flag picks the tier, and so the store and the owner filter. The now
    /// value is passed on only to the foreground report and the HUD press.
    /// </summary>
    internal static object AnswerFpsVerb(Fps.FpsPage? page, bool control, Security.ClientAuthorization client,
        string verb, string id, JsonElement root, DateTime now)
    {
        // With no FPS page, every verb answers Unavailable before any of its arguments is read,
        // even an unknown one.
        if (page is null) return Unavailable(verb, id);
        var ok = verb + ".ok";
        // The caller's owner is used to start and stop runs in both tiers, but to filter reads and
        // deletes only in the Clarity tier.
        var owner = Fps.RunOwner.Of(client);
        // The tier's store: the kept runs while Control is licensed, else Clarity's, which are the caller's own.
        var store = page.Runs.StoreForTier(control);
        // Each store read and delete below takes readAs. It is null under Control, so nothing is
        // filtered, and it is the caller's owner otherwise.
        var readAs = control ? null : owner;
        switch (verb)
        {
            case "fpsStatus":
            {
                // The live figures are computed against the current Stopwatch timestamp. Null
                // stats, like no game or no active run, give a null node rather than an error.
                var stats = page.Capture.Stats(Stopwatch.GetTimestamp());
                var game = page.Capture.Game;
                var active = page.Runs.Active;
                return new AlertVerbOk(ok, id, new JsonObject
                {
                    ["captureOn"] = page.Settings.CaptureOn,
                    ["running"] = page.Capture.Running,
                    ["unavailable"] = page.Capture.Unavailable,
                    ["framesOverMs"] = page.Settings.FramesOverMs,
                    ["game"] = game is null ? null : GameNode(game),
                    ["stats"] = stats is null ? null : FrameStatsNode(stats),
                    ["activeSession"] = active is null ? null : RunNode(active, page.Runs.ActiveIsKept),
                });
            }
            case "frameStrip":
            {
                // With no strip, "unavailable" carries the capture's own reason, or
                // "not_presenting" when it has none, and bucketMs and worstMs are null. With a
                // strip, "unavailable" is null.
                var strip = page.Capture.Strip();
                return new AlertVerbOk(ok, id, new JsonObject
                {
                    ["unavailable"] = strip is null ? page.Capture.Unavailable ?? "not_presenting" : null,
                    ["bucketMs"] = strip?.BucketMs,
                    ["worstMs"] = strip is null ? null : new JsonArray(strip.WorstMs.Select(v => (JsonNode?)v).ToArray()),
                });
            }
            case "sessionStart":
            {
                // A label that is absent or not a string becomes null and falls back to the
                // captured game's title, which is null too when no game is captured.
                var label = root.TryGetProperty("label", out var l) && l.ValueKind == JsonValueKind.String ? l.GetString() : null;
                if (label is { Length: > MaxForegroundTitleChars })
                    return new AlertVerbErr(verb + ".err", id, "bad_request", "the label is longer than " + MaxForegroundTitleChars + " characters");
                // On success the outcome carries Run, and otherwise Code and Message; the
                // null-forgiving operators below rely on that.
                var outcome = page.Runs.Start(Fps.RunRecorder.TriggerManual, label ?? page.Capture.Game?.Title, page.Capture.Game?.Exe, owner);
                return outcome.Ok
                    ? new AlertVerbOk(ok, id, new JsonObject { ["session"] = RunNode(outcome.Run!, page.Runs.ActiveIsKept) })
                    : new AlertVerbErr(verb + ".err", id, outcome.Code!, outcome.Message!);
            }
            case "sessionStop":
            {
                // ActiveIsKept is read before StopBy so the reply describes the run as it was
                // while it was being recorded.
                var kept = page.Runs.ActiveIsKept;
                var ended = page.Runs.StopBy(owner, out var refusal);
                return ended is null
                    ? new AlertVerbErr(verb + ".err", id, refusal!, refusal == "not_owner" ? "the session being recorded is not the caller's" : "no session is being recorded")
                    : new AlertVerbOk(ok, id, new JsonObject { ["session"] = RunNode(ended, kept) });
            }
            case "sessionList":
            {
                var list = new JsonArray();
                // At most FpsRunsPerList runs are listed, and the store's open state is reported
                // beside them.
                foreach (var run in store.ListRuns(FpsRunsPerList, readAs)) list.Add(RunNode(run, control));
                return new AlertVerbOk(ok, id, new JsonObject { ["open"] = store.IsOpen, ["sessions"] = list });
            }
            case "sessionSeries":
            {
                // Both sessionId (read by TryRunId) and a string metric are required; either one
                // missing gives the same bad_request.
                if (!TryRunId(root, out var runId) || !root.TryGetProperty("metric", out var m) || m.ValueKind != JsonValueKind.String)
                    return new AlertVerbErr(verb + ".err", id, "bad_request", "sessionId and metric are required");
                // The owner check happens here, because QuerySeries is not given readAs. A run
                // that is absent or not the caller's answers not_found.
                if (store.GetRun(runId, readAs) is null) return NotFound(verb, id, runId);
                // The lane defaults to LaneFrame when it is absent or not a string.
                var lane = root.TryGetProperty("lane", out var ln) && ln.ValueKind == JsonValueKind.String ? ln.GetString()! : Fps.RunRecorder.LaneFrame;
                // maxPoints can only lower the cap: a request of 100 under a larger
                // FpsSeriesMaxPoints stays 100, and an absent or non-int32 value gives the cap.
                // Zero or a negative value is passed on as it is.
                var maxPoints = root.TryGetProperty("maxPoints", out var mp) && mp.TryGetInt32(out var mpv) ? Math.Min(mpv, FpsSeriesMaxPoints) : FpsSeriesMaxPoints;
                // OptionalLong gives null for a bound that is missing, not a number, or outside
                // the long range.
                var series = store.QuerySeries(runId, m.GetString()!, lane, OptionalLong(root, "fromMs"), OptionalLong(root, "toMs"), maxPoints);
                return new AlertVerbOk(ok, id, new JsonObject
                {
                    ["sessionId"] = runId, ["metric"] = m.GetString(), ["lane"] = lane,
                    ["tsMs"] = new JsonArray(series.TsMs.Select(t => (JsonNode?)t).ToArray()),
                    ["values"] = new JsonArray(series.Values.Select(v => (JsonNode?)v).ToArray()),
                    ["decimated"] = series.Decimated, ["complete"] = series.Complete, ["scannedToMs"] = series.ScannedToMs,
                });
            }
            case "sessionSummaries":
            {
                // With a sessionId, the list holds that one run, or is empty when it is absent or
                // not the caller's; no error is returned. Without one, the runs are chosen as
                // sessionList chooses them.
                var runs = TryRunId(root, out var one)
                    ? store.GetRun(one, readAs) is { } r ? [r] : []
                    : store.ListRuns(FpsRunsPerList, readAs);
                var list = new JsonArray();
                foreach (var run in runs)
                {
                    // The summary is looked up by id alone, since the owner filter was applied
                    // when the runs were chosen. With no stored summary, "stored" is false and
                    // every figure is null.
                    var s = store.GetStoredSummary(run.Id);
                    list.Add(new JsonObject
                    {
                        ["sessionId"] = run.Id, ["stored"] = s is not null,
                        ["frames"] = s?.Frames, ["durationS"] = s?.DurationS, ["medianMs"] = s?.MedianMs, ["p99Ms"] = s?.P99Ms,
                        ["low1PctFps"] = s?.Low1PctFps, ["low01PctFps"] = s?.Low01PctFps, ["reason"] = s?.Reason,
                    });
                }
                return new AlertVerbOk(ok, id, new JsonObject { ["summaries"] = list });
            }
            case "sessionHardware":
            {
                if (!TryRunId(root, out var runId)) return new AlertVerbErr(verb + ".err", id, "bad_request", "sessionId is required");
                var after = root.TryGetProperty("afterMetric", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString() : null;
                // afterMetric says where the page of metrics begins, and null asks from the start.
                // At most FpsHardwareMetricsPerReply metrics come back, with total sent alongside.
                // A null result, meaning the run is absent or not the caller's, answers not_found.
                if (store.GetHardware(runId, after, FpsHardwareMetricsPerReply, readAs) is not { } hw) return NotFound(verb, id, runId);
                var metrics = new JsonArray();
                foreach (var metric in hw.Metrics)
                    metrics.Add(new JsonObject { ["id"] = metric.Id, ["kind"] = metric.Kind, ["unit"] = metric.Unit, ["label"] = metric.Label });
                return new AlertVerbOk(ok, id, new JsonObject { ["session"] = RunNode(hw.Run, control), ["metrics"] = metrics, ["total"] = hw.Total });
            }
            case "sessionDelete":
            {
                // A false from DeleteRun, whether the run is absent, still recording or not the
                // caller's, is reported as not_found.
                if (!TryRunId(root, out var runId)) return new AlertVerbErr(verb + ".err", id, "bad_request", "sessionId is required");
                // DeleteRun refuses a run still being recorded, as it refuses an absent one.
                return store.DeleteRun(runId, readAs)
                    ? new AlertVerbOk(ok, id, new JsonObject { ["sessionId"] = runId })
                    : NotFound(verb, id, runId);
            }
            case "sessionRetentionSet":
            {
                // The Clarity tier is refused with not_licensed before its arguments are checked.
                if (!control) return new AlertVerbErr(verb + ".err", id, "not_licensed", "only kept sessions have a retention");
                // perGame must be an int32 within MinRetention..MaxRetention inclusive. A value
                // that is missing, not an integer or out of range gets the same message.
                if (!root.TryGetProperty("perGame", out var pg) || !pg.TryGetInt32(out var perGame) ||
                    perGame is < Fps.RunRecorder.MinRetention or > Fps.RunRecorder.MaxRetention)
                    return new AlertVerbErr(verb + ".err", id, "bad_request",
                        $"perGame must be {Fps.RunRecorder.MinRetention}..{Fps.RunRecorder.MaxRetention}");
                // The new limit is set on the store before the recorder applies retention, so the
                // stats in the reply are taken after both steps.
                store.SetRetention(perGame);
                page.Runs.ApplyRetention();
                return new AlertVerbOk(ok, id, StatsNode(store));
            }
            case "sessionStoreStats":
                return new AlertVerbOk(ok, id, StatsNode(store));
            case "framesOverSet":
            {
                // An ms that is missing or not an int32, and one that SetFramesOverMs refuses,
                // share one error. On success the reply echoes the value the settings now hold.
                if (!root.TryGetProperty("ms", out var ms) || !ms.TryGetInt32(out var msv) || !page.Settings.SetFramesOverMs(msv))
                    return new AlertVerbErr(verb + ".err", id, "bad_request",
                        $"ms must be {Fps.FpsSettings.MinFramesOverMs}..{Fps.FpsSettings.MaxFramesOverMs}");
                return new AlertVerbOk(ok, id, new JsonObject { ["framesOverMs"] = page.Settings.FramesOverMs });
            }
            case "frameCaptureSet":
            {
                // Only JSON true or false is accepted; a string "true" or the number 1 is refused.
                if (!root.TryGetProperty("on", out var on) || on.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    return new AlertVerbErr(verb + ".err", id, "bad_request", "on must be true or false");
                page.Settings.SetCaptureOn(on.GetBoolean());
                return new AlertVerbOk(ok, id, new JsonObject { ["captureOn"] = page.Settings.CaptureOn });
            }
            case "foreground":
            {
                // pid must be an int32. The title is optional, but an over-long one is rejected
                // before anything is reported.
                if (!root.TryGetProperty("pid", out var p) || !p.TryGetInt32(out var pid))
                    return new AlertVerbErr(verb + ".err", id, "bad_request", "pid is required");
                var title = root.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
                if (title is { Length: > MaxForegroundTitleChars })
                    return new AlertVerbErr(verb + ".err", id, "bad_request", "the title is longer than " + MaxForegroundTitleChars + " characters");
                Fps.Capture.ForegroundEligibility.Shared.Report(pid, title, now);
                return new AlertVerbOk(ok, id, new JsonObject());
            }
            case "hudKey":
            {
                // A HUD press needs both the caller's session id and its SID; if either one could
                // not be read, the press is refused as not_authorized.
                if (client.SessionId is not { } session || client.SidOrNull is not { } sid)
                    return new AlertVerbErr(verb + ".err", id, "not_authorized", "the caller's session could not be read");
                if (!root.TryGetProperty("key", out var k) || k.ValueKind != JsonValueKind.String || string.IsNullOrEmpty(k.GetString()))
                    return new AlertVerbErr(verb + ".err", id, "bad_request", "key is required");
                // The sequence number from the press queue is returned to the caller.
                var seq = page.Presses.Add(session, sid, k.GetString()!, now);
                return new AlertVerbOk(ok, id, new JsonObject { ["seq"] = seq });
            }
            default:
                return new AlertVerbErr(verb + ".err", id, "unknown_type", "unrecognised FPS verb " + verb);
        }
    }

    /// <summary>
    /// The same reply covers a run that does not exist and one whose owner does not match readAs.
    /// </summary>
    private static AlertVerbErr NotFound(string verb, string id, long runId)
        => new(verb + ".err", id, "not_found", $"no ended session {runId} of the caller's");

    /// <summary>
    /// A value that is present but is a string or a fractional number counts as absent rather than
    /// as an error.
    /// </summary>
    private static long? OptionalLong(JsonElement root, string name)
        => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;

    // The live figures of the captured program.
    private static JsonObject FrameStatsNode(Fps.Capture.FrameStats s) => new()
    {
        ["fpsDisplayed"] = s.FpsDisplayed, ["fpsPresented"] = s.FpsPresented, ["fpsGenerated"] = s.FpsGenerated,
        ["medianMs"] = s.MedianMs, ["p99Ms"] = s.P99Ms, ["low1PctFps"] = s.Low1PctFps, ["low01PctFps"] = s.Low01PctFps,
        ["gpuBusyMs"] = s.GpuBusyMs, ["dropped"] = s.Dropped, ["late"] = s.Late, ["mode"] = (int)s.Mode,
        ["applicationFrames"] = s.ApplicationFrames, ["windowSeconds"] = s.WindowSeconds, ["ageMs"] = s.AgeMs,
        ["framesOver"] = s.FramesOver, ["framesOverMs"] = s.FramesOverMs,
    };
}
