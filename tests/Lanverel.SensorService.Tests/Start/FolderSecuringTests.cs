/*
 * Runs the data-folder start securing on real folders under a fresh temp directory, through
 * TakeBackNative, on a Unix host (libc lchown and Unix file modes). It checks that Secure creates
 * the root owned by Administrators, with a SensorService folder that Users cannot change. It
 * checks that whatever another account left at the root, at SensorService or inside the root is
 * renamed aside with AsideSuffix. It also checks that FolderRetake keeps retrying until securing
 * succeeds, and that SecureSensorFolder sets aside a foreign entry inside SensorService. Each test
 * instance gets its own parent folder, deleted with its contents in Dispose.
 */
using System.Runtime.InteropServices;
using Lanverel.SensorService.Security;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Lanverel.SensorService.Tests.Start;

/// <summary>The start's securing of a data folder (made for the test) through the take-back as Program.cs calls it.</summary>
public sealed class FolderSecuringTests : IDisposable
{
    /// <summary>
    /// Owner and group id given to planted entries so they belong to an account other than the one
    /// running the test.
    /// </summary>
    private const uint Nobody = 65534;
    private readonly string _parent = Directory.CreateTempSubdirectory("secure-").FullName;
    /// <summary>
    /// Not created here; every test either lets Secure create it or creates it itself.
    /// </summary>
    private string Root => Path.Combine(_parent, "Lanverel");

    /// <summary>
    /// libc call that changes an entry's owner without following a symbolic link; it returns 0 on
    /// success.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int lchown(string path, uint owner, uint group);

    public void Dispose() => Directory.Delete(_parent, recursive: true);

    private static EntryLook Look(string path) => TakeBackNative.Instance.Look(path);

    [Fact]
    public void A_fresh_root_is_made_and_locked_with_SensorService_readable_only()
    {
        var folders = DataDirectoryStartup.Secure(Root, NullLogger.Instance, TakeBackNative.Instance);

        // Both flags true means the root and the SensorService folder were secured.
        Assert.Equal(new StartupFolders(true, true), folders);
        Assert.Equal(DataDirectoryTakeBack.Administrators, Look(Root).Owner);
        var sensor = Path.Combine(Root, "SensorService");
        var (named, _) = DataDirectoryTakeBack.Grants(Look(sensor).Dacl);
        // S-1-5-32-545 is the well-known SID of the built-in Users group; it must have exactly one
        // named grant.
        var users = Assert.Single(named, grant => grant.Key.Value == "S-1-5-32-545");
        // Users' grant must hold none of the ChangeRights bits.
        Assert.Equal(0, users.Value & DataDirectoryTakeBack.ChangeRights);
        Assert.Equal(UnixFileMode.None, File.GetUnixFileMode(sensor) & (UnixFileMode.OtherWrite | UnixFileMode.GroupWrite));
        // Null means the securing check no longer refuses the folder's root.
        Assert.Null(DataDirectorySecurity.RefusedRootOf(sensor));
    }

    /// <summary>
    /// The bool says whether the planted entry is the root itself, which decides which parent
    /// folder to search for the renamed copy.
    /// </summary>
    public static TheoryData<string, bool> Planted => new()
    {
        // what another account left where the service's folders go, and whether it is the root itself
        { "root owned by another account", true },
        { "SensorService owned by another account", false },
        { "SensorService as a link", false },
        { "a stranger's folder in the root", false },
    };

    [Theory]
    [MemberData(nameof(Planted))]
    public void What_another_account_planted_is_moved_aside_and_the_folders_are_secured(string planted, bool isRoot)
    {
        var sensor = Path.Combine(Root, "SensorService");
        var target = planted switch
        {
            "root owned by another account" => Root,
            "a stranger's folder in the root" => Path.Combine(Root, "stranger"),
            _ => sensor,
        };
        Directory.CreateDirectory(Root);
        // SensorService is made a symbolic link pointing back at the temp parent instead of a real
        // folder.
        if (planted == "SensorService as a link")
            Directory.CreateSymbolicLink(sensor, _parent);
        else
        {
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "planted.txt"), "x");
            // Asserting the result makes the test fail here if ownership cannot be changed,
            // instead of later for an unclear reason.
            Assert.Equal(0, lchown(target, Nobody, Nobody));
        }

        var folders = DataDirectoryStartup.Secure(Root, NullLogger.Instance, TakeBackNative.Instance);

        Assert.Equal(new StartupFolders(true, true), folders);
        // A renamed entry is named after the target, then a dot and a suffix part, then
        // AsideSuffix, in the target's own parent folder. For the root that parent is the temp
        // folder; for SensorService, the link or the stranger it is the root.
        var aside = Directory.GetFileSystemEntries(isRoot ? _parent : Path.GetDirectoryName(target)!,
            Path.GetFileName(target) + ".*" + DataDirectoryTakeBack.AsideSuffix);
        Assert.Single(aside);
        // The planted file is gone from the target path, which now holds a freshly made folder.
        Assert.False(File.Exists(Path.Combine(target, "planted.txt")));
        var look = Look(sensor);
        Assert.True(look.IsFolder && !look.IsLink);
        Assert.Equal(DataDirectoryTakeBack.Administrators, look.Owner);
    }

    /// <summary>A clock on which the retake's minutes pass in a few milliseconds.</summary>
    private sealed class Hurried : TimeProvider
    {
        /// <summary>
        /// Every timer first fires after 20 ms whatever due time was asked for, and keeps the
        /// requested period.
        /// </summary>
        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period) =>
            System.CreateTimer(callback, state, TimeSpan.FromMilliseconds(20), period);
    }

    [Fact]
    public async Task A_root_that_could_not_be_secured_at_start_is_secured_by_the_retake_once_it_can_be()
    {
        var blocked = Path.Combine(_parent, "blocked");
        // A file where the root's parent folder must go makes the folder creation fail, so nothing
        // can be secured at start.
        File.WriteAllText(blocked, "a file where the data folder's parent goes");
        var root = Path.Combine(blocked, "Lanverel");
        var atStart = DataDirectoryStartup.Secure(root, NullLogger.Instance, TakeBackNative.Instance);
        Assert.Equal(new StartupFolders(false, false), atStart);
        (bool? Key, bool Licence) told = (null, false);
        var retake = new FolderRetake(atStart,
            log => DataDirectoryStartup.Secure(root, log, TakeBackNative.Instance),
            log => DataDirectoryStartup.SecureSensorFolder(root, log, TakeBackNative.Instance),
            secured => told.Key = secured, () => told.Licence = true, NullLogger.Instance, new Hurried());

        await retake.StartAsync(CancellationToken.None);
        try
        {
            await Task.Delay(300);
            // While the blocking file is still there, every attempt fails, so the retake is not
            // done after several hurried ticks.
            Assert.False(retake.Done);
            File.Delete(blocked);
            // Replacing the file with a folder lets the next attempt create and secure the root.
            Directory.CreateDirectory(blocked);
            // Waits up to about ten seconds for a later tick to succeed.
            for (int i = 0; i < 100 && !retake.Done; i++) await Task.Delay(100);
        }
        finally
        {
            await retake.StopAsync(CancellationToken.None);
        }

        Assert.True(retake.Done);
        // The retake reported the key folder as secured and called the licence callback.
        Assert.Equal((true, true), told);
        Assert.Null(DataDirectorySecurity.RefusedRootOf(Path.Combine(root, "SensorService")));
    }

    [Fact]
    public void An_entry_in_SensorService_another_account_owns_is_set_aside()
    {
        // Secures the folders first, so only the planted file inside SensorService is foreign.
        DataDirectoryStartup.Secure(Root, NullLogger.Instance, TakeBackNative.Instance);
        var planted = Path.Combine(Root, "SensorService", "handshake.key");
        File.WriteAllText(planted, "not the service's");
        Assert.Equal(0, lchown(planted, Nobody, Nobody));

        Assert.True(DataDirectoryStartup.SecureSensorFolder(Root, NullLogger.Instance, TakeBackNative.Instance));

        Assert.False(File.Exists(planted));
        // The foreign file is kept under a new name ending in AsideSuffix rather than deleted.
        Assert.Single(Directory.GetFiles(Path.Combine(Root, "SensorService"), "handshake.key.*" + DataDirectoryTakeBack.AsideSuffix));
    }
}
