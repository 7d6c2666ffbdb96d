/*
 * Tests the GPU sleep guard's lease and setting verbs through the pipe verb handler, and the reset
 * guard's decisions on rebuilding, holding the GPU through a driver change and reopening it. The
 * reset guard is given a report factory, a fixed wall time and a millisecond counter, all of them
 * locals, so the test drives each pass by changing the incident time and advancing the counter.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanverel.SensorService.Stability;
using Xunit;

namespace Lanverel.SensorService.Tests.Alerts;

public sealed class GpuSleepTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "lanverel-gpu-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    private static JsonObject Answer(GpuSleepGuard guard, string verb, string json)
    {
        using var doc = JsonDocument.Parse(json);
        return PipeServer.AnswerGpuSleepVerb(guard, verb, "1", doc.RootElement);
    }

    [Fact]
    public void A_lease_is_taken_and_released_and_the_setting_persists()
    {
        // Settings stored in the test directory, so the later reload reads back what the put verb
        // wrote.
        var guard = new GpuSleepGuard(new GpuSleepSettings(null, _dir, _ => true, _ => false), new GpuLeases());

        Assert.True((bool)Answer(guard, "gpuLease", """{"holder":"panel"}""")["active"]!);
        Assert.True(guard.Leases.AnyActive);
        Assert.False((bool)Answer(guard, "gpuLease", """{"holder":"panel","release":true}""")["active"]!);
        // An empty holder is refused with the "gpuLease.err" reply type.
        Assert.Equal("gpuLease.err", (string)Answer(guard, "gpuLease", """{"holder":""}""")["type"]!);

        Assert.Equal(GpuSleepSettings.LetSleep, (string)Answer(guard, "gpuSleepSetting", "{}")["mode"]!);
        Assert.Equal("gpuSleepSettingPut.ok", (string)Answer(guard, "gpuSleepSettingPut", """{"mode":"alwaysRead","announced":true}""")["type"]!);
        // A new settings object on the same directory reads back the mode and the announced flag.
        var reloaded = new GpuSleepSettings(null, _dir, _ => true, _ => false);
        Assert.Equal((GpuSleepSettings.AlwaysRead, true), (reloaded.Mode, reloaded.Announced));
    }

    [Fact]
    public void The_reset_guard_rebuilds_once_a_reset_and_holds_the_GPU_through_a_driver_change()
    {
        var now = new DateTime(2026, 12, 18, 12, 0, 0, DateTimeKind.Utc);
        long clock = 1_000_000;
        DateTime? incident = now.AddHours(-1);
        // The report factory captures the local incident, so each RefreshNow sees whatever
        // incident time the test last set.
        var guard = new GpuResetGuard(() => new StabilityReport(true, null, 0, 0, 0, incident, []), null, () => now, () => clock);
        // Refreshes the report and plans one pass; by default every adapter is reported present.
        GpuPassPlan Pass(Func<string, bool>? present = null)
        {
            guard.RefreshNow();
            return guard.PlanPass(present ?? (_ => true));
        }

        // An old incident only sets the baseline; a new one rebuilds once, holding that pass.
        Assert.False(Pass().Rebuild);
        incident = now.AddSeconds(-10);
        // An incident 10 seconds old is newer than the baseline, so this pass rebuilds, holds the
        // GPU and keeps the vendor library quiet.
        var rebuild = Pass();
        Assert.Equal((true, GpuResetGuard.HoldReason, true), (rebuild.Rebuild, rebuild.HoldReason, rebuild.VendorQuiet));
        // The same incident seen again does not rebuild a second time.
        Assert.False(Pass().Rebuild);

        // A driver change holds the GPU until it settles, then reopens; its own reset is no rebuild.
        Assert.True(guard.BeginDriverChange(@"\\?\PCI#VEN_10DE"));
        // A second driver change is refused while one is under way.
        Assert.False(guard.BeginDriverChange(null));
        Assert.True(guard.NeedsGpuClose);
        guard.MarkGpuClosed();
        // Once the GPU is closed, no close is pending and the fast lane may not read the GPU until
        // it is reopened.
        Assert.False(guard.NeedsGpuClose || guard.FastLaneMayReadGpu);
        Assert.Equal(GpuResetGuard.DriverChangingReason, Pass().HoldReason);
        incident = now.AddSeconds(-1);
        // Moving the counter forward by the settle time lets the next pass reopen the adapter it
        // closed.
        clock += (long)GpuResetGuard.DriverSettle.TotalMilliseconds;
        var reopen = Pass();
        Assert.Equal((true, true, false, false), (reopen.Reopen, reopen.ReopenWasClosed, reopen.ReopenTimedOut, reopen.Rebuild));
        Assert.False(Pass().Rebuild);
        Assert.True(guard.FastLaneMayReadGpu);

        // An adapter that never comes back is given up on after the longest hold.
        guard.BeginDriverChange("gone");
        clock += (long)GpuResetGuard.DriverSettle.TotalMilliseconds;
        // With the adapter absent after settling, there is no reopen yet.
        Assert.False(Pass(_ => false).Reopen);
        clock += (long)GpuResetGuard.MaxDriverChangeHold.TotalMilliseconds;
        var timedOut = Pass(_ => false);
        // After the longest hold the guard reopens anyway, marked as timed out; the GPU was not
        // closed this time.
        Assert.Equal((true, false, true), (timedOut.Reopen, timedOut.ReopenWasClosed, timedOut.ReopenTimedOut));

        // The || chain would skip the later calls if any returned true, so the assertion shows all
        // three return false: null does nothing, the first "a" sets the baseline and a repeated
        // "a" is no change.
        Assert.False(guard.NoteDriverSignature(null) || guard.NoteDriverSignature("a") || guard.NoteDriverSignature("a"));
        Assert.True(guard.NoteDriverSignature("b"));
    }
}
