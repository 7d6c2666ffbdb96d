/*
 * Exercises the uninstall handling of tier shortcuts on a temporary tree with a data root, an
 * install folder holding lanverel.exe and two shortcut folders. One shortcut targets the install
 * folder and the other a folder elsewhere; the tests check that staging, restore and in-place
 * removal touch only the first. Two theories cover the install-folder search and the product-code
 * argument parser.
 */
using Lanverel.SensorService.Licensing;
using Lanverel.SensorService.Uninstall;
using Xunit;

namespace Lanverel.SensorService.Tests.Installer;

/// <summary>The tier-shortcut verbs on shortcut folders made for the test (no registry: the hive is absent).</summary>
public sealed class TierShortcutsTests : IDisposable
{
    private readonly string _top = Directory.CreateTempSubdirectory("shortcuts-").FullName;
    private readonly StringWriter _log = new();
    private string Root => Path.Combine(_top, "Lanverel");
    private string Install => Path.Combine(_top, "Program Files", "Lanverel");
    private string[] Dirs => new[] { Path.Combine(_top, "Programs"), Path.Combine(_top, "Desktop") };
    private string Ours => Path.Combine(Dirs[0], "Lanverel Control.lnk");
    private string Foreign => Path.Combine(Dirs[1], "Lanverel Clarity.lnk");

    public TierShortcutsTests()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(Install);
        File.WriteAllText(Path.Combine(Install, "lanverel.exe"), "monitor");
        foreach (var dir in Dirs) Directory.CreateDirectory(dir);
        // A shortcut here names its target as its text (the shell stand-in reads it so).
        File.WriteAllText(Ours, Path.Combine(Install, "lanverel.exe"));
        // This shortcut's target lies outside the install folder, so it must survive every verb
        // below.
        File.WriteAllText(Foreign, Path.Combine(_top, "elsewhere", "lanverel.exe"));
    }

    /// <summary>
    /// The recursive delete also removes a staging folder left by a test that failed before
    /// restoring.
    /// </summary>
    public void Dispose() => Directory.Delete(_top, recursive: true);

    /// <summary>
    /// The approval delegate answers true for every name, so staging is never held back.
    /// </summary>
    private void Stage() => UninstallTierShortcuts.Stage(Root, Install, Dirs, null, UninstallTierShortcuts.ArrivalKeyPath, _log, _ => true);

    [Fact]
    public void Stage_moves_this_installations_shortcut_aside_keeps_the_foreign_one_and_restore_puts_it_back()
    {
        Stage();
        Assert.False(File.Exists(Ours), _log.ToString());
        // A staged shortcut keeps its file name under shortcuts-N, N being its folder's index in
        // Dirs; Programs is index 0.
        Assert.True(File.Exists(Path.Combine(Root, UninstallTierShortcuts.StagingFolderName, "shortcuts-0", "Lanverel Control.lnk")), _log.ToString());
        Assert.True(File.Exists(Foreign));

        UninstallTierShortcuts.Restore(Root, Dirs, null, UninstallTierShortcuts.ArrivalKeyPath, _log);
        Assert.Equal(Path.Combine(Install, "lanverel.exe"), File.ReadAllText(Ours));
        Assert.False(Directory.Exists(Path.Combine(Root, UninstallTierShortcuts.StagingFolderName)), _log.ToString());
    }

    /// <summary>msi-remove-tier-shortcuts: the in-place removal, with the same target rule.</summary>
    [Fact]
    public void The_in_place_removal_deletes_only_this_installations_shortcut()
    {
        UninstallTierShortcuts.StageHeld(null, Install, Dirs, null, UninstallTierShortcuts.ArrivalKeyPath, null, null, _log);
        Assert.False(File.Exists(Ours));
        Assert.True(File.Exists(Foreign));
    }

    /// <summary>The registered location first, then the service's own folder, then the one above it.</summary>
    [Theory]
    [InlineData("/a/Lanverel/lanverel.exe", "/a/Lanverel")]
    [InlineData("/b/Lanverel/service/lanverel.exe", "/b/Lanverel/service")]
    [InlineData("/b/Lanverel/lanverel.exe", "/b/Lanverel")]
    [InlineData("/c/lanverel.exe", null)]
    public void The_install_folder_is_where_the_monitor_is(string monitor, string? found) =>
        Assert.Equal(found, TierNaming.FindInstallDir("\"/a/Lanverel/\"", "/b/Lanverel/service/", exe => exe == monitor));

    /// <summary>
    /// The commit args give back their braced GUID, braces included; the stage args hold only an
    /// unbraced GUID and the literal text [ProductCode], so nothing qualifies and the result is
    /// null.
    /// </summary>
    [Theory]
    [InlineData(new[] { "--msi-remove-tier-shortcuts-commit", "{0F1E2D3C-4B5A-4968-8776-655443322110}" }, "{0F1E2D3C-4B5A-4968-8776-655443322110}")]
    [InlineData(new[] { "--msi-remove-tier-shortcuts-stage", "0F1E2D3C-4B5A-4968-8776-655443322110", "[ProductCode]" }, null)]
    public void The_product_code_is_the_first_braced_guid(string[] args, string? code) =>
        Assert.Equal(code, TierNaming.ProductCodeArgument(args));
}
