using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lanverel.SensorService.Alerts;

/// <summary>
/// Persisted alert state: the SMART baseline per drive and the hardware-error cursor and total.
/// </summary>
internal sealed class AlertLogState
{
    /// <summary>
    /// Null marks a part that was never stored, kept apart from an empty map or zero.
    /// </summary>
    public Dictionary<string, SmartBaselineDrive>? SmartBaseline { get; set; }
    public long? HardwareErrorCursor { get; set; }
    public int? HardwareErrorTotal { get; set; }
}
