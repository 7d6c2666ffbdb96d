/*
 * Immutable records carry hardware readings as plain data with value equality and no behavior of
 * their own. SmartAttribute holds one raw drive attribute. NvmeHealthLog always carries
 * CriticalWarning but lets every other field be null when that value is unavailable. BundleResult
 * gathers one full snapshot.
 */
using System.Collections.Generic;

namespace Lanverel.SensorService;

/// <summary>One raw SMART attribute: id, current and worst normalized values, raw counter.</summary>
internal sealed record SmartAttribute(int Id, int Current, int Worst, ulong Raw);

/// <summary>Decoded NVMe SMART / health information log fields.</summary>
internal sealed record NvmeHealthLog(
    int CriticalWarning,
    int? TemperatureC,
    int? AvailableSparePercent,
    int? AvailableSpareThresholdPercent,
    ulong? DataUnitsRead,
    ulong? DataUnitsWritten,
    ulong? PowerCycles,
    ulong? UnsafeShutdowns,
    ulong? ErrorLogEntries);

/// <summary>
/// Callers must always supply the first seven members, while the later ones default to null, so
/// consumers must null-check them before use.
/// </summary>
internal sealed record BundleResult(
    int SchemaVersion,
    CpuTemperatureResult Cpu,         // CPU temperature
    CpuPowerResult CpuPower,
    GpuResult Gpu,
    GpuAdapterResult[] Gpus,
    StorageTempResult[] Storage,      // per drive
    Dictionary<uint, float> ProcessGpu,
    SampleInfo Sample = null,
    SensorReadingResult[] Readings = null,
    FanSnapshotResult Fans = null,
    FastLaneResult FastLane = null,
    Dictionary<uint, Lanverel.SensorService.Lhm.ProcessGpuReading> ProcessGpuBusiest = null,
    Lanverel.SensorService.Stability.GpuSleepStatus GpuSleep = null,
    Lanverel.SensorService.Incidents.ThrottleHeldResult[] ThrottleHeld = null);
