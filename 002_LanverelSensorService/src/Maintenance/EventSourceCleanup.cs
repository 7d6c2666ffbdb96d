/*
 * Deletes the service's two Event Log sources during uninstall, writing each removal or failure to
 * the given writer and moving on to the next source.
 */
using System.Diagnostics;

namespace Lanverel.SensorService.Maintenance;

/// <summary>
/// Removes the service's Event Log sources at uninstall.
/// </summary>
internal static class EventSourceCleanup
{
    public const string ServiceSource = "LanverelSensor";
    public const string LoggerSource = "Lanverel.SensorService";

    public static void RemoveForUninstall(TextWriter log)
        => RemoveForUninstall(log, EventLog.SourceExists, EventLog.DeleteEventSource);

    /// <summary>
    /// The delegates let the loop run without the real Event Log; the public overload passes
    /// EventLog.SourceExists and EventLog.DeleteEventSource.
    /// </summary>
    internal static void RemoveForUninstall(
        TextWriter log,
        Func<string, bool> exists,
        Action<string> delete)
    {
        foreach (var source in Sources)
        {
            try
            {
                // A missing source is skipped silently, so a repeated run writes nothing.
                if (!exists(source))
                {
                    continue;
                }

                delete(source);
                log.WriteLine($"msi-event-sources: removed {source}");
            }
            catch (Exception ex)
            {
                log.WriteLine($"msi-event-sources: {source}: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    public static IReadOnlyList<string> Sources { get; } = [ServiceSource, LoggerSource];
}
