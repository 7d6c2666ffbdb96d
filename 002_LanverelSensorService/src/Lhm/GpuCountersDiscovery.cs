/*
 * Defines the result shape for one GPU load and memory sample and a fixed set of engine-class
 * names for GPU engines. GpuPerfCounterResult carries optional overall load, VRAM and adapter
 * values alongside per-process and per-adapter maps. Each per-process entry pairs its busiest
 * percentage with a class that GpuEngineClass.Classify picks from a free-form engine type name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Lhm;

public sealed class GpuPerfCounterResult
{
    public float? LoadPct { get; init; }
    public float? VramUsedMb { get; init; }
    public string? AdapterLuid { get; init; }
    public Dictionary<uint, float>? PerProcessLoad { get; init; }
    public Dictionary<uint, ProcessGpuReading>? PerProcessBusiest { get; init; }     // pid → busiest pct + engine class
    public Dictionary<string, float>? BusyByLuid { get; init; }                      // luid → pct
}

// Per-process GPU reading: keep the busiest pct AND classify by engine type.
public sealed record ProcessGpuReading(float Pct, string Engine);

// Engine-class taxonomy. Stable string constants.
public static class GpuEngineClass
{
    public const string ThreeD = "3d";
    public const string Compute = "compute";
    public const string Copy = "copy";
    public const string VideoDecode = "videoDecode";
    public const string VideoEncode = "videoEncode";
    public const string VideoProcessing = "videoProcessing";
    public const string Other = "other";

    /// <summary>
    /// Checks run in a fixed order and the first match wins, so "Video Encode (NVENC)" becomes
    /// "videoencodenvenc" and returns VideoEncode, while plain "3D" becomes "3d" and returns
    /// ThreeD. A null engType throws in the LINQ Where call.
    /// </summary>
    public static string Classify(string engType)
    {
        // Keep letters and digits, lowercase; bucket by substring.
        var normalised = new string(engType.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        if (normalised.Contains("videoencode")) return VideoEncode;
        if (normalised.Contains("videodecode")) return VideoDecode;
        if (normalised.Contains("videoprocessing") || normalised.Contains("videoenhance")) return VideoProcessing;
        if (normalised.Contains(Compute) || normalised.Contains("cuda")) return Compute;
        if (normalised.Contains(Copy)) return Copy;
        if (normalised.Contains(ThreeD)) return ThreeD;
        return Other;
    }
}
