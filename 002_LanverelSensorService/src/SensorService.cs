/*
 * Declares three immutable record types for sensor data: one reading with its status and optional
 * value, timing and count fields for a sample, and a CPU temperature result with its provider,
 * confidence and failure reason.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.IO.Pipes;
using LibreHardwareMonitor.Hardware;
using Microsoft.Data.Sqlite;

namespace Lanverel.SensorService;

/// <summary>
/// Value is nullable, so a reading can report a Status and Reason without a number.
/// </summary>
internal sealed record SensorReadingResult(
    string Id,
    string Kind,
    string Unit,
    string Status,
    float? Value,
    string? Reason,
    string? Source,
    string? Device,
    string? Label);

internal sealed record SampleInfo(
    long Seq,
    long UnixMs,
    long QpcTicks,
    long QpcFrequencyHz,
    int DurationMs,
    int IntervalMs,
    int Overruns);

/// <summary>
/// ValueCelsius is nullable, but FailureReason is a non-nullable string.
/// </summary>
internal sealed record CpuTemperatureResult(
    float? ValueCelsius,
    string SensorName,
    string Provider,
    string Confidence,
    string Status,
    string FailureReason);
