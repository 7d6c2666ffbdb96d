using System.Diagnostics;
using LibreHardwareMonitor.Hardware.Gpu;

namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// Dispatches the fast update and the per-part timing of a GPU to its vendor
/// class, by hardware type.
/// </summary>
public static class LanverelFastLane
{
        /// <summary>
        /// Runs the fast update and returns true, or returns false for hardware
        /// without one so the caller can fall back to a normal Update().
        /// </summary>
        public static bool TryUpdateFast(IHardware hardware)
        {
            // Only NVIDIA and AMD GPUs have a fast path; the match is on the concrete type, so
            // other IHardware always returns false.
            switch (hardware)
            {
                case NvidiaGpu nvidia:
                    nvidia.UpdateFast();
                    return true;
                case AmdGpu amd:
                    amd.UpdateFast();
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Individually timed parts of the fast lane: NVIDIA reports its own
        /// parts; AMD times one fast update as a whole. Empty for hardware
        /// without a fast lane.
        /// </summary>
        public static (string Part, double Ms)[] TimeFastParts(IHardware hardware)
        {
            switch (hardware)
            {
                case NvidiaGpu nvidia:
                    return nvidia.TimeFastParts();
                case AmdGpu amd:
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    amd.UpdateFast();
                    // The single entry covers the entire AMD fast update, not one driver call.
                    return [("ADL PMLog / Overdrive read", sw.Elapsed.TotalMilliseconds)];
                }
                default:
                    return [];
            }
        }

        /// <summary>
        /// Individually timed parts of the slow lane: NVIDIA reports its own
        /// parts; AMD times one full Update() as a whole. Empty for other hardware.
        /// </summary>
        public static (string Part, double Ms)[] TimeSlowParts(IHardware hardware)
        {
            switch (hardware)
            {
                case NvidiaGpu nvidia:
                    return nvidia.TimeSlowParts();
                case AmdGpu amd:
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    amd.Update();
                    return [("AMD full Update()", sw.Elapsed.TotalMilliseconds)];
                }
                default:
                    return [];
            }
        }
}
