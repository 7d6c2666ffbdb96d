/*
 * Runs the install-folder lock on directories under a temporary top folder that play the Windows
 * and Program Files folders. Lock passes both, the product's file list and the installed folders
 * to Run and returns its code: 1 for a refused folder, 0 for a locked one.
 */
using Lanverel.SensorService.Security;
using Xunit;

namespace Lanverel.SensorService.Tests.Installer;

/// <summary>msi-lock-install-folder on folders made for the test.</summary>
public sealed class InstallFolderLockTests : IDisposable
{
    private readonly string _top = Directory.CreateTempSubdirectory("lock-").FullName;
    private readonly StringWriter _log = new();
    private string Windows => Path.Combine(_top, "Windows");
    private string ProgramFiles => Path.Combine(_top, "Program Files");

    public void Dispose() => Directory.Delete(_top, recursive: true);

    /// <summary>
    /// Creates a Lanverel folder under the top folder and writes each relative path, making
    /// subfolders first, with the path itself as content.
    /// </summary>
    private string Folder(params string[] files)
    {
        var folder = Path.Combine(_top, "Lanverel");
        Directory.CreateDirectory(folder);
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file))!);
            File.WriteAllText(Path.Combine(folder, file), file);
        }
        return folder;
    }

    private int Lock(string folder, params string[] installed) =>
        InstallFolderLock.Run(folder, _log, TakeBackNative.Instance, ProgramFiles, Windows, ours: PackageFiles.Lanverel, installed: installed);

    [Fact]
    public void A_drive_root_the_windows_folder_and_an_unknown_folder_holding_other_files_are_refused()
    {
        Directory.CreateDirectory(Windows);
        Assert.Equal(1, Lock("/"));
        Assert.Equal(1, Lock(Windows));
        Assert.Equal(1, Lock(Folder("lanverel.exe", "notes.txt")));
        Assert.Contains("notes.txt, which this install did not put there", _log.ToString());
        // A folder under the given Program Files path is accepted even though it was never
        // created.
        Assert.Equal(0, Lock(Path.Combine(ProgramFiles, "Lanverel")));
    }

    [Fact]
    public void An_installed_folder_holding_other_files_is_locked()
    {
        var folder = Folder("lanverel.exe", Path.Combine("icons", "icon.ico"), "left-behind.log");
        // Listing the folder as installed lets it be locked despite left-behind.log, while the
        // unlisted folder was refused for notes.txt.
        Assert.Equal(0, Lock(folder, folder));
        Assert.Contains($"locked {folder}: administrators and SYSTEM may change it", _log.ToString());
    }
}
