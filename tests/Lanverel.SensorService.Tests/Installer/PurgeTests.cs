/*
 * Builds a data root holding the files an uninstall removes and the ones it keeps, then drives the
 * purge verbs over it. Stage moves the removable entries into a staging subfolder, Restore puts
 * them back, Commit deletes the staged copy, and DeleteInPlace removes the data with no staging
 * step. Each test compares what is left by relative path and content.
 */
using Lanverel.SensorService.Uninstall;
using Xunit;

namespace Lanverel.SensorService.Tests.Installer;

/// <summary>The history purge verbs on a data folder made for the test.</summary>
public sealed class PurgeTests : IDisposable
{
    /// <summary>
    /// The root is a Lanverel folder inside a fresh temp directory; Dispose deletes that parent, so
    /// files placed beside the root go too.
    /// </summary>
    private readonly string _root = Path.Combine(Directory.CreateTempSubdirectory("purge-").FullName, "Lanverel");
    private readonly StringWriter _log = new();

    /// <summary>What the uninstall takes: its folders and the named entries of the service's and the GPU library's folders.</summary>
    private static readonly string[] Data =
    {
        "history/history.db", "clutch/runs.db", "fps/sessions.db", "FanControl/config.json", "Alerts/rules.json",
        "SensorService/handshake.key", "SensorService/maintenance/inpoutx64-orphan.json", "Gpu/gpu-sleep.json",
    };

    /// <summary>What it leaves: the licences and anything it does not name.</summary>
    private static readonly string[] Kept = { "license.aklc", "clutch.aklc", "SensorService/license.akvd", "EcRamLab/dump.bin" };

    public PurgeTests()
    {
        foreach (var file in Data.Concat(Kept))
        {
            var path = Path.Combine(_root, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Each file's text names it, so a restore that swapped two files would fail the
            // content comparison.
            File.WriteAllText(path, "bytes of " + file);
        }
    }

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(_root)!, recursive: true);

    /// <summary>
    /// Maps every file at any depth under the root to its text, so one equality check covers names
    /// and bytes.
    /// </summary>
    private Dictionary<string, string> Contents() =>
        Directory.EnumerateFiles(_root, "*", SearchOption.AllDirectories)
            .ToDictionary(f => Path.GetRelativePath(_root, f), File.ReadAllText);

    [Fact]
    public void Stage_moves_the_data_aside_and_restore_brings_back_the_same_bytes()
    {
        var before = Contents();
        string? kept = null;
        // The delegate records the name it is asked about and agrees; the test then requires that
        // name to be the staging folder.
        UninstallDataPurge.Stage(_root, _log, name => (kept = name) != null);
        Assert.Equal(UninstallDataPurge.StagingFolderName, kept);
        foreach (var file in Data)
        {
            Assert.False(File.Exists(Path.Combine(_root, file)), file + "\n" + _log);
            Assert.True(File.Exists(Path.Combine(_root, UninstallDataPurge.StagingFolderName, file)), file + "\n" + _log);
        }
        Assert.All(Kept, file => Assert.True(File.Exists(Path.Combine(_root, file))));

        UninstallDataPurge.Restore(_root, _log);
        Assert.Equal(before, Contents());
        Assert.False(Directory.Exists(Path.Combine(_root, UninstallDataPurge.StagingFolderName)));
    }

    [Fact]
    public void Commit_deletes_what_was_staged_and_leaves_the_licences()
    {
        UninstallDataPurge.Stage(_root, _log, _ => true);
        // The empty wait delegate lets Commit go on without pausing.
        UninstallDataPurge.Commit(_root, UninstallDataPurge.StagingFolderName, "msi-purge", _log, wait: _ => { });
        // Only the kept files may remain; sorting both sides makes the check independent of
        // enumeration order.
        Assert.Equal(Kept.OrderBy(f => f), Contents().Keys.Order());
    }

    [Fact]
    public void The_in_place_purge_deletes_the_data_and_leaves_the_licences()
    {
        UninstallDataPurge.DeleteInPlace(_root, _log);
        Assert.Equal(Kept.OrderBy(f => f), Contents().Keys.Order());
    }

    [Fact]
    public void The_commit_step_is_a_copy_of_the_service_executable()
    {
        // Keep is expected to write a copy beside the executable, named from its name plus the
        // given tag and .exe.
        var exe = Path.Combine(Path.GetDirectoryName(_root)!, "Lanverel.SensorService");
        File.WriteAllText(exe, "the service");
        Assert.True(UninstallCommitShim.Keep(exe, "uninstall-purge", _log));
        Assert.Equal("the service", File.ReadAllText(Path.Combine(Path.GetDirectoryName(_root)!, "Lanverel.SensorService.uninstall-purge.exe")));
    }
}
