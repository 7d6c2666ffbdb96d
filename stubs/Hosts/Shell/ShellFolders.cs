// Stand-in for the Windows shell's known folders (Environment.GetFolderPath for the folders Linux
// does not have: the machine-wide Start menu programs and desktop, the Windows folder, Program
// Files) and for reading a shortcut's (.lnk) target through the shell. Both come from the stand-in
// machine file, never from the current directory:
//   "folders": { "CommonPrograms": "/srv/pc/Start Menu/Programs", "CommonDesktopDirectory": "/srv/pc/Desktop",
//                "Windows": "/srv/pc/Windows", "ProgramFiles": "/srv/pc/Program Files" },
//   "shortcuts": { "/srv/pc/Desktop/Lanverel Control.lnk": "/opt/Lanverel/lanverel.exe" }
// (an Environment.SpecialFolder name -> its path; a shortcut's full path -> the target it names).
// A shortcut the file does not list names the target written as its own text, so a shortcut that
// was renamed or moved keeps its target.
// A folder the file does not name is "", as GetFolderPath answers for a folder that is not there.
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using LibreHardwareMonitor.StandIn;

namespace Lanverel.StandIn;

internal static class ShellFolders
{
    /// <summary>The path of a known folder, or "" when the machine has none.</summary>
    internal static string Path(Environment.SpecialFolder folder) =>
        (StandInMachine.Section("folders") as JsonObject)?
            .FirstOrDefault(p => string.Equals(p.Key, folder.ToString(), StringComparison.OrdinalIgnoreCase)).Value?
            .GetValue<string>() ?? "";

    /// <summary>The target a shortcut names, or null when the shell knows none for it.</summary>
    internal static string? ShortcutTarget(string lnk)
    {
        var full = System.IO.Path.GetFullPath(lnk);
        if (!File.Exists(full)) return null;
        var listed = (StandInMachine.Section("shortcuts") as JsonObject)?
            .FirstOrDefault(p => string.Equals(System.IO.Path.GetFullPath(p.Key), full, StringComparison.Ordinal)).Value?
            .GetValue<string>();
        if (listed is not null) return listed;
        var text = File.ReadLines(full).FirstOrDefault()?.Trim();
        return text is { Length: > 0 } && System.IO.Path.IsPathFullyQualified(text) ? text : null;
    }
}
