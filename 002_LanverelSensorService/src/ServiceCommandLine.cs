/*
 * Reads the command line before anything is booted. No argument starts the service; one of the
 * known verbs runs that tool and returns; any other flag is refused, so a mistyped installer or
 * developer verb ends with exit code 2 instead of starting a second copy of the service. The
 * values that follow --msi-lock-install-folder are its own and are never read as flags.
 */
namespace Lanverel.SensorService;

/// <summary>What the command line asks for: the service, one of the tool verbs, or a refusal.</summary>
internal static class ServiceCommandLine
{
    internal enum Mode
    {
        /// <summary>No flag: run as the service.</summary>
        Service,

        /// <summary>A known tool or installer verb.</summary>
        Verb,

        /// <summary>A flag this program does not know.</summary>
        Refused,
    }

    internal readonly record struct Classification(Mode Mode, string? DetectedFlag);

    /// <summary>Every verb Program.Main checks, in the order it checks them.</summary>
    internal static readonly IReadOnlyList<string> Verbs = new[]
    {
        "--smart",
        "--fan-diag",
        "--msi-wait-service-clear",
        "--msi-lock-install-folder",
        "--msi-purge-history-stage",
        "--msi-purge-history-restore",
        "--msi-purge-history-commit",
        "--msi-purge-history",
        "--msi-remove-tier-shortcuts-stage",
        "--msi-remove-tier-shortcuts-restore",
        "--msi-remove-tier-shortcuts-commit",
        "--msi-remove-tier-shortcuts",
        "--msi-remove-driver",
        "--msi-remove-event-sources",
    };

    /// <summary>How many values after <c>--msi-lock-install-folder</c> are its own: folder, upgrade code, previous location.</summary>
    private const int LockFolderValues = 3;

    /// <summary>
    /// The first flag this program does not know refuses the whole command line; otherwise the
    /// first known verb, or the service when there is none. Verbs match whole arguments only.
    /// </summary>
    internal static Classification Classify(string[] args)
    {
        string? verb = null;
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (Verbs.Contains(arg, StringComparer.Ordinal))
            {
                verb ??= arg;
                if (arg == "--msi-lock-install-folder")
                {
                    i += LockFolderValues;
                }
                continue;
            }
            // Values such as a product code or a folder are not flags; anything led by a dash is.
            if (arg.StartsWith('-'))
            {
                return new Classification(Mode.Refused, arg);
            }
        }
        return verb is null ? new Classification(Mode.Service, null) : new Classification(Mode.Verb, verb);
    }

    /// <summary>The line written to standard error for a refused flag.</summary>
    internal static string RefusalMessage(string flag) =>
        $"Lanverel.SensorService: '{flag}' is not an option of this program; nothing was run. " +
        "Known verbs: " + string.Join(", ", Verbs) + ". With no arguments it runs as the service.";
}
