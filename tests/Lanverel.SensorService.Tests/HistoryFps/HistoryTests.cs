/*
 * Exercises the history store, the recorder that feeds it and the change journal, each test
 * against its own temporary data folder. xUnit builds a fresh instance per test, so every test
 * gets a new GUID-named directory and a new, unopened HistoryStore. Dispose closes the store,
 * clears SQLite's connection pools and only then deletes the folder. The DataRoot collection keeps
 * these tests from running alongside the other tests in that collection.
 */
using Lanverel.SensorService.History;
using Lanverel.SensorService.Licensing;
using Lanverel.SensorService.Sampling;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Lanverel.SensorService.Tests.HistoryFps;

[Collection("DataRoot")]
public sealed class HistoryTests : IDisposable
{
    private const string WindowsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
    private const string BiosKey = @"HARDWARE\DESCRIPTION\System\BIOS";
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so no two test instances share a folder.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "lanverel-history-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Left unopened: each test that needs it calls Open, which lets the recorder test check that
    /// the store stays closed.
    /// </summary>
    private readonly HistoryStore _store = new(NullLogger.Instance);

    public void Dispose()
    {
        _store.Dispose();
        // Pooled SQLite connections can keep the database file open after the store is disposed;
        // clearing the pools first lets the recursive delete below remove it.
        SqliteConnection.ClearAllPools();
        // A test that never opened the store may leave no folder behind, hence the check.
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task Without_a_Control_licence_the_recorder_opens_no_store_and_records_nothing()
    {
        var sampler = new SensorSampler(new MockSnapshotProvider(), new ClientPresence(), NullLogger<SensorSampler>.Instance);
        // Started as Program.cs starts it, so the verdict is this machine's, not "not yet evaluated".
        using var gate = new LicenseGate(NullLogger.Instance);
        gate.Start();
        Assert.NotEqual("not_yet_evaluated", gate.Current.Reason);
        var recorder = new Recorder(NullLogger<Recorder>.Instance, gate, _store, sampler, _dir);
        await recorder.StartAsync(default);
        // The delay gives the started recorder time to act before it is stopped, so the checks
        // below cover a real running window.
        await Task.Delay(200);
        await recorder.StopAsync(default);
        // A closed store, no history subfolder under the data root and an empty query over the
        // whole time span together show that nothing was recorded.
        Assert.False(_store.IsOpen);
        Assert.False(Directory.Exists(Path.Combine(_dir, HistoryStore.DirectoryName)));
        // A store that was never opened is expected to answer a range query with no values rather
        // than throw.
        Assert.Empty(_store.QueryRange("cpu-usage", 0, long.MaxValue, 100).Values);
    }

    [Fact]
    public void The_store_records_samples_and_answers_range_fans_pause_keep_and_clear()
    {
        _store.Open(_dir);
        Assert.True(_store.IsOpen);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Samples are stamped 10 and 5 seconds before now, inside the 60-second query window; each
        // sample lists only the series it has, so the fan appears only in the first.
        _store.Append(now - 10, [("cpu-usage", 20), ("memory-load", 41), ("board.0.fan.1.rpm", 900)]);
        _store.Append(now - 5, [("cpu-usage", 30), ("memory-load", 42)]);

        Assert.Equal([20.0, 30.0], _store.QueryRange("cpu-usage", now - 60, now, 100).Values);
        // Only the fan series is named, not cpu-usage or memory-load.
        Assert.Equal(["board.0.fan.1.rpm"], _store.RecordedFans(now - 60, now));

        _store.SetPaused(true);
        Assert.True(_store.GetPaused());
        _store.SetKeep(HistoryKeep.Month);
        // A month's keep does not drop samples only seconds old, so compacting leaves the range
        // unchanged.
        _store.Compact(now);
        Assert.Equal(HistoryKeep.Month, _store.GetKeep());
        Assert.Equal([20.0, 30.0], _store.QueryRange("cpu-usage", now - 60, now, 100).Values);

        Assert.True(_store.ClearSamples());
        Assert.Empty(_store.QueryRange("cpu-usage", now - 60, now, 100).Values);
    }

    [Fact]
    public void The_change_journal_records_a_new_Windows_build_and_why_a_class_was_not_read()
    {
        _store.Open(_dir);
        var keys = new Dictionary<string, IReadOnlyDictionary<string, object>>
        {
            [WindowsKey] = new Dictionary<string, object> { ["CurrentBuild"] = "22631", ["UBR"] = 4602, ["DisplayVersion"] = "23H2" },
            [BiosKey] = new Dictionary<string, object> { ["BIOSVendor"] = "AMI", ["BIOSVersion"] = "3010", ["BIOSReleaseDate"] = "08/11/2023" },
        };
        var journal = new ChangeJournal(_store, new RegistryIdentitySource(() => [], path => keys.GetValueOrDefault(path)!), NullLogger.Instance);
        journal.Check(1_000, "start");
        // Replacing the Windows key's values between the two checks is the build change the second
        // Check must notice.
        keys[WindowsKey] = new Dictionary<string, object> { ["CurrentBuild"] = "26100", ["UBR"] = 2033, ["DisplayVersion"] = "24H2" };
        journal.Check(2_000, "resume");

        var changes = _store.ReadChanges();
        // Single proves the first check at 1000 recorded no Windows change of its own; the one
        // change carries the second check's how and time.
        var change = Assert.Single(changes.Changes, c => c.Kind == ChangeKind.Windows);
        Assert.Equal(("resume", 2_000L), (change.How, change.SeenUnix));
        // The identity source's first delegate lists no adapters, so the GPU driver read is logged
        // as unread with the AdaptersUnlisted reason.
        Assert.Equal(HistoryReasons.AdaptersUnlisted, Assert.Single(changes.Reads, r => r.Kind == ChangeKind.GpuDriver).Unread);
    }
}
