/*
 * Reads the WHEA-Logger records of the System event log for the hardware-error rule: counts them
 * all and parses the newest few, newest first. Parse turns one record's XML into its time and
 * severity; HardwareErrorWatch uses it for the records it is told about as they are written.
 */
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Xml.Linq;

namespace Lanverel.SensorService.Alerts;

internal sealed class WheaReader
{
    private const string Query = "*[System[Provider[@Name='Microsoft-Windows-WHEA-Logger']]]";

    /// <summary>How many of the newest records are parsed on each read.</summary>
    private const int RecentKept = 20;

    private readonly ILogger _logger;

    public WheaReader(ILogger logger) => _logger = logger;

    /// <summary>The log as it stands, or null when it could not be read.</summary>
    public AlertWheaInput? Read(long nowMs)
    {
        try
        {
            var query = new EventLogQuery("System", PathType.LogName, Query) { ReverseDirection = true };
            using var reader = new EventLogReader(query);
            var total = 0;
            var recent = new List<WheaRecord>();
            for (var ev = reader.ReadEvent(); ev is not null; ev = reader.ReadEvent())
            {
                using (ev)
                {
                    total++;
                    if (recent.Count < RecentKept && Parse(ev.ToXml()) is { } record) recent.Add(record);
                }
            }
            return new AlertWheaInput(true, nowMs, total, recent.FirstOrDefault()?.TimeMs, recent.ToArray(), false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "alerts: the hardware-error log could not be read");
            return null;
        }
    }

    /// <summary>
    /// One record: the time it was created and its severity. The record's ErrorSeverity, when it
    /// carries one, names the severity (0 recoverable, 1 fatal, 2 corrected); otherwise an error or
    /// critical level is fatal and any other level corrected. Null when the XML is no event.
    /// </summary>
    internal static WheaRecord? Parse(string xml)
    {
        XElement root;
        try { root = XElement.Parse(xml); }
        catch (Exception) { return null; }
        var system = root.Elements().FirstOrDefault(e => e.Name.LocalName == "System");
        if (system is null) return null;

        long? timeMs = null;
        var created = system.Elements().FirstOrDefault(e => e.Name.LocalName == "TimeCreated")?.Attribute("SystemTime")?.Value;
        if (created is not null && DateTimeOffset.TryParse(created, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var at))
            timeMs = at.ToUnixTimeMilliseconds();

        var severity = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "Data"
            && (string?)e.Attribute("Name") == "ErrorSeverity")?.Value.Trim() switch
        {
            "0" => "recoverable",
            "1" => "fatal",
            "2" => "corrected",
            _ => null,
        };
        if (severity is null)
        {
            var level = system.Elements().FirstOrDefault(e => e.Name.LocalName == "Level")?.Value.Trim();
            severity = level is "1" or "2" ? "fatal" : "corrected";
        }
        return new WheaRecord(timeMs, severity);
    }
}
