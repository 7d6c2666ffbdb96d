/*
 * Holds the relative paths of an installed version's files and every folder above them, for
 * lookups that ignore case. Paths are normalised on the way in and on lookup, so forward slashes,
 * backslashes and trailing separators all match. Lanverel is the shared instance built from the
 * installer's file list.
 */
namespace Lanverel.SensorService.Security;

/// <summary>
/// The files an installed version is made of, as written relative to its folder, and the folders they lie in.
/// </summary>
internal sealed class PackageFiles
{
    /// <remarks>What the product's installer writes into its program folder.</remarks>
    internal static readonly IReadOnlyList<string> LanverelFiles = new[]
    {
        "lanverel.exe",
        "THIRD-PARTY-NOTICES.txt",
        Path.Combine("icons", "icon.ico"),
        "lanverel-agent.exe",
    };

    /// <summary>
    /// Static initialisers run in text order, so LanverelFiles must stay declared above this line,
    /// or Of would receive null.
    /// </summary>
    internal static PackageFiles Lanverel { get; } = Of(LanverelFiles);

    private readonly HashSet<string> _files = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _folders = new(StringComparer.OrdinalIgnoreCase);

    internal static PackageFiles Of(IEnumerable<string> relativePaths)
    {
        var package = new PackageFiles();
        foreach (var relative in relativePaths)
        {
            package.Add(relative);
        }
        return package;
    }

    private void Add(string relative)
    {
        // Normalising first makes the stored form match what IsFile and IsFolder look up.
        relative = Normal(relative);
        _files.Add(relative);
        // Walks each backslash from right to left: "a\b\c.txt" adds the folders "a\b" and then
        // "a", and "icons\icon.ico" adds only "icons".
        for (var slash = relative.LastIndexOf('\\'); slash > 0; slash = relative.LastIndexOf('\\', slash - 1))
        {
            _folders.Add(relative[..slash]);
        }
    }

    /// <summary>
    /// Counts distinct files, so paths differing only in case or slash style count once.
    /// </summary>
    public int Count =>
        _files.Count;

    public bool IsFile(string relative) =>
        _files.Contains(Normal(relative));

    /// <remarks>A folder that holds one of the files.</remarks>
    public bool IsFolder(string relative) =>
        _folders.Contains(Normal(relative));

    /// <summary>
    /// For example, "/icons/icon.ico" becomes "icons\icon.ico".
    /// </summary>
    private static string Normal(string relative) =>
        relative.Replace('/', '\\').Trim('\\');
}
