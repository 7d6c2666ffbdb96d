using System.Diagnostics;

namespace Lanverel.SensorService.Maintenance;

/// <summary>
/// Uninstall cleanup for the Windows Event Log sources the product registers.
///
/// The rule is exact-source only — <see cref="EventLog.DeleteEventSource"/>
/// removes precisely the named source, never the log.
///
/// The logic is split in two so it is testable without touching the
/// Windows-only registry: the desired-name list and the exists/delete seam
/// live here; only the parameterless overload binds the real EventLog API.
/// </summary>
internal static class EventSourceCleanup
{
    /// <summary>Service-layer source.</summary>
    public const string ServiceSource = "LanverelSensor";

    /// <summary>Logger's own source.</summary>
    public const string LoggerSource = "Lanverel.SensorService";

    /// <summary>Every event source this product owns. Exact names only, never a log.</summary>
    public static IReadOnlyList<string> Sources { get; } =
        new[] { ServiceSource, LoggerSource };

    /// <summary>
    /// Only this overload touches the real Windows Event Log.
    /// </summary>
    public static void RemoveForUninstall(TextWriter log)
        => RemoveForUninstall(
            log,
            EventLog.SourceExists,
            source => EventLog.DeleteEventSource(source));

    /// <summary>
    /// Test seam. Sources that do not exist are skipped; a delete that
    /// throws is logged and swallowed per source so one failure cannot
    /// escape or skip the remaining sources.
    /// </summary>
    internal static void RemoveForUninstall(
        TextWriter log,
        Func<string, bool> exists,
        Action<string> delete)
    {
        // Per-source isolation is intentional — a delete that throws for one
        // source must not skip the other. The swallow sits inside the loop,
        // not around it.
        foreach (var source in Sources)
        {
            try
            {
                // The existence check sits inside the try too, so an exists call that throws for
                // one source is logged and the loop still moves on to the next.
                if (!exists(source))
                {
                    // Absent sources are skipped without logging anything.
                    continue;
                }

                delete(source);
                // This line is written only after delete returns, so a "removed" entry never
                // appears for a failed delete.
                log.WriteLine($"[msi-event-sources] removed {source}");
            }
            catch (Exception ex)
            {
                // The source name and exception type are included so each failure line shows which
                // source failed and how.
                log.WriteLine($"[msi-event-sources] {source}: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }
}
