/*
 * Watches the System event log for WHEA-Logger records and turns each one into an incident
 * trigger. Start builds an EventLogWatcher for that query and attaches OnWritten. Each written
 * record is rendered to XML, parsed by WheaReader, and passed as an IncidentTrigger to the raise
 * callback given to the constructor. Start does nothing if a watcher already exists, and it
 * returns false if the log can't be watched. Dispose stops the watcher and clears it, and records
 * written while no watcher runs are never seen.
 */
using System.Diagnostics.Eventing.Reader;
using Lanverel.SensorService.Alerts;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Incidents;

/// <summary>
/// The capture moment for a hardware fault: a WHEA record written to the System log raises an
/// incident trigger keyed by the record's severity.
///
/// Start/Stop: a missed event while this is down costs a capture.
/// </summary>
internal sealed class HardwareErrorWatch : IDisposable
{
    // WHEA-Logger records in the System log.
    private const string Query =
        "*[System[Provider[@Name='Microsoft-Windows-WHEA-Logger']]]";

    private readonly Action<IncidentTrigger> _raise;
    private readonly ILogger? _logger;
    private EventLogWatcher? _watcher;

    public HardwareErrorWatch(Action<IncidentTrigger> raise, ILogger? logger = null)
    {
        _raise = raise;
        _logger = logger;
    }

    public bool Start()
    {
        // A second Start keeps the running watcher and reports success.
        if (_watcher is not null)
        {
            return true;
        }

        EventLogWatcher? watcher = null;
        try
        {
            watcher = new EventLogWatcher(new EventLogQuery(
                "System", PathType.LogName, Query));
            // The handler is attached before Enabled is set, so records arriving as soon as the
            // watch begins are delivered.
            watcher.EventRecordWritten += OnWritten;
            watcher.Enabled = true;
            // Stored only after Enabled succeeds. If that throws, _watcher stays null and a later
            // Start can try again.
            _watcher = watcher;
            return true;
        }
        catch (Exception ex)
        {
            watcher?.Dispose();
            _logger?.LogWarning(ex, "incidents: the hardware-error log cannot be watched; that trigger is off");
            return false;
        }
    }

    private void OnWritten(object? sender, EventRecordWrittenEventArgs e)
    {
        try
        {
            // The using disposes the record once the trigger has been built from its XML.
            using var record = e.EventRecord;
            if (record is null)
            {
                return;
            }

            // The current UTC time in milliseconds is used only when the parsed record carries no
            // time of its own.
            var trigger = TriggerFor(record.ToXml(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            if (trigger is not null)
            {
                _raise(trigger);
            }
        }
        catch (Exception ex)
        {
            // A record that fails is logged at Debug level and dropped, and the watch keeps
            // running for later records.
            _logger?.LogDebug(ex, "incidents: one hardware-error record could not be read");
        }
    }

    /// <summary>
    /// The trigger for one record: keyed by its severity, timed by the record when it carries a
    /// time and by the sighting otherwise.
    /// </summary>
    internal static IncidentTrigger? TriggerFor(string xml, long seenMs)
    {
        var record = WheaReader.Parse(xml);
        // A record WheaReader can't parse yields no trigger. Otherwise the key joins
        // "hardware-error:" with the severity, so records of the same severity share one key.
        return record is null
            ? null
            : new IncidentTrigger(
                "hardwareError", "hardware-error:" + record.Severity, record.TimeMs ?? seenMs, null, null,
                record.Severity, null, null, null, null);
    }

    public void Dispose()
    {
        if (_watcher is null)
        {
            return;
        }

        try
        {
            // The watcher is disabled before the handler is detached and the watcher disposed. Any
            // error in these steps is logged, not thrown.
            _watcher.Enabled = false;
            _watcher.EventRecordWritten -= OnWritten;
            _watcher.Dispose();
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "incidents: hardware-error watch did not stop cleanly");
        }

        // Cleared even if stopping failed, so a later Start creates a new watcher.
        _watcher = null;
    }
}
