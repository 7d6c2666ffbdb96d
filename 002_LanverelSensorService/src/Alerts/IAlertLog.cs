using System.Text.Json.Nodes;

namespace Lanverel.SensorService.Alerts;

/// <summary>
/// The alert log as the engine writes it: entries appended when a rule fires, edited in place
/// while it is active and when it clears, and the state (SMART baseline, hardware-error cursor)
/// kept beside them.
/// </summary>
internal interface IAlertLog
{
    AlertLogState State { get; }

    /// <summary>The state was changed and is to be kept.</summary>
    void SaveState();

    void Append(JsonObject entry);

    /// <summary>Edits the entry with this id; closing says the edit clears it.</summary>
    void Update(string id, Action<JsonObject> edit, bool closing);
}
