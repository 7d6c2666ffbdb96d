/*
 * Holds one drive's SMART baseline, stored per drive in the persisted alert state's SmartBaseline
 * map.
 */
namespace Lanverel.SensorService.Alerts;

internal sealed class SmartBaselineDrive
{
    /// <summary>
    /// Starts as an empty string, never null.
    /// </summary>
    public string Model { get; set; } = "";
    public double? WearPercent { get; set; }
    public ulong? ReallocatedSectors { get; set; }
    public ulong? MediaErrors { get; set; }
    public bool? SmartHealthOk { get; set; }
    public long SeenAt { get; set; }
}
