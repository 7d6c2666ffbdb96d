using System.Text.Json;

namespace Lanverel.SensorService.Incidents;

/// <summary>
/// A change that moved a lot more than anything else in the window, offered
/// as the optional <c>found.notable</c> cache string: label, unit and the values
/// before and after the move.
/// </summary>
internal sealed record IncidentMoved(string Id, string Label, string Unit, double Before, double After);
