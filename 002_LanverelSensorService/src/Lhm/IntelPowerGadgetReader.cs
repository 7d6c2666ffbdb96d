/*
 * Finds EnergyLib64.dll at a fixed install path, loads it at run time, binds its exports by name
 * to delegates and returns the hottest CPU node temperature. The calls go in a fixed order:
 * initialise, count nodes, take one sample, read each node, then close and unload. Every failure
 * is logged and turns into null rather than an exception.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Lhm;

/// <summary>
/// Reads CPU package temperature from Intel Power Gadget's EnergyLib64.dll.
/// Returns null if the DLL is missing, a required export is absent,
/// or initialisation fails, so callers can fall back to other sources.
/// </summary>
public static class IntelPowerGadgetReader
{
    private static readonly ILogger s_log =
        ServiceLog.For(typeof(IntelPowerGadgetReader));

    /// <summary>
    /// Paths are tried in order and the first file that exists is used, so the 64-bit Program Files
    /// copy wins when both are present.
    /// </summary>
    private static readonly string[] SearchPaths =
    [
        @"C:\Program Files\Intel\Power Gadget\EnergyLib64.dll",
        @"C:\Program Files (x86)\Intel\Power Gadget\EnergyLib64.dll",
    ];

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint LoadLibraryW(string lpFileName);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GetProcAddress(nint hModule, string lpProcName);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeLibrary(nint hModule);

    private delegate bool InitializeDelegate();
    private delegate bool GetNumNodesDelegate(out int nNodes);
    private delegate bool ReadSampleDelegate();
    private delegate bool GetTemperatureDelegate(int iNode, out double degreeC);
    private delegate bool CloseDelegate();

    public static float? ReadPackageTemp()
    {
        string? dllPath = null;
        foreach (string candidate in SearchPaths)
        {
            if (File.Exists(candidate)) { dllPath = candidate; break; }
        }

        if (dllPath is null)
        {
            s_log.LogInformation("[ipg] EnergyLib64.dll not found — Intel Power Gadget not installed");
            return null;
        }

        s_log.LogInformation("[ipg] Loading: {Path}", dllPath);
        nint lib = LoadLibraryW(dllPath);
        if (lib == nint.Zero)
        {
            // SetLastError is set on the import, so this reports the Win32 error from the failed
            // LoadLibraryW call.
            s_log.LogInformation("[ipg] LoadLibrary failed: {Err}", Marshal.GetLastWin32Error());
            return null;
        }

        try
        {
            var init      = GetExport<InitializeDelegate>(lib, "IntelEnergyLibInitialize");
            var getNodes  = GetExport<GetNumNodesDelegate>(lib, "GetNumNodes");
            var readSample = GetExport<ReadSampleDelegate>(lib, "ReadSample");
            var getTemp   = GetExport<GetTemperatureDelegate>(lib, "GetTemperature");
            // Close is optional: it is left out of the check below, and a missing export only
            // means close?.Invoke does nothing.
            var close     = GetExport<CloseDelegate>(lib, "IntelEnergyLibClose");

            if (init is null || getNodes is null || readSample is null || getTemp is null)
            {
                s_log.LogInformation("[ipg] Missing required exports — unexpected DLL version");
                return null;
            }

            if (!init())
            {
                s_log.LogInformation("[ipg] IntelEnergyLibInitialize() failed — driver not loaded or unsupported CPU");
                return null;
            }

            // This try is entered only after init succeeded, so close runs only on an initialised
            // library. The outer finally frees the handle on every path after a successful load,
            // including early returns.
            try
            {
                if (!getNodes(out int nodes) || nodes == 0)
                {
                    s_log.LogInformation("[ipg] GetNumNodes failed or returned 0");
                    return null;
                }

                s_log.LogInformation("[ipg] CPU nodes: {Count}", nodes);

                // The return value is ignored; every node is read from this single sample.
                readSample();

                // MinValue acts as a sentinel, and nodes whose read fails are skipped. With two
                // nodes at 45.0 and 52.5, best ends as 52.5.
                float best = float.MinValue;
                for (int i = 0; i < nodes; i++)
                {
                    if (getTemp(i, out double degreeC))
                    {
                        s_log.LogInformation("[ipg] Node {Node}: {Temp:F1}°C", i, degreeC);
                        if ((float)degreeC > best) best = (float)degreeC;
                    }
                    else
                    {
                        s_log.LogInformation("[ipg] Node {Node}: GetTemperature failed", i);
                    }
                }

                // If every read failed, best stays MinValue; zero or negative readings are also
                // rejected, and all of these give null.
                if (best > float.MinValue && best > 0f && float.IsFinite(best))
                    return best;

                s_log.LogInformation("[ipg] No valid temperature readings");
                return null;
            }
            finally
            {
                close?.Invoke();
            }
        }
        finally
        {
            FreeLibrary(lib);
        }
    }

    /// <summary>
    /// Returns null and logs the name when the export is absent. Otherwise it wraps the pointer as
    /// T, whose signature must match the native function.
    /// </summary>
    private static T? GetExport<T>(nint lib, string name) where T : Delegate
    {
        nint ptr = GetProcAddress(lib, name);
        if (ptr == nint.Zero)
        {
            s_log.LogInformation("[ipg] Export not found: {Name}", name);
            return null;
        }
        return Marshal.GetDelegateForFunctionPointer<T>(ptr);
    }
}
