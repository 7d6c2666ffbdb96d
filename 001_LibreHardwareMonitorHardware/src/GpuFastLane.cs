namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// Reads a GPU's per-sample state without running the rest of its update.
/// </summary>
public static class GpuFastLane
{
	/// <summary>
	/// Runs the fast update of a GPU the fast lane covers.
	/// </summary>
	/// <param name="hardware">A NVIDIA or AMD GPU.</param>
	/// <returns>
	/// <c>true</c> for an NVIDIA or AMD GPU; otherwise <c>false</c>.
	/// </returns>
	public static bool TryUpdateFast(IHardware hardware)
	{
		// Only these two GPU types have a fast update; any other hardware is left untouched and
		// reported as not covered.
		switch (hardware)
		{
			case LibreHardwareMonitor.Hardware.Gpu.NvidiaGpu nvidia:
				nvidia.UpdateFast();
				return true;

			case LibreHardwareMonitor.Hardware.Gpu.AmdGpu amd:
				amd.UpdateFast();
				return true;

			default:
				return false;
		}
	}

	/// <summary>
	/// Each section the fast lane runs, with its elapsed time in milliseconds.
	/// Empty for hardware it does not cover.
	/// </summary>
	public static (string Section, double Ms)[] TimeFastParts(IHardware hardware)
	{
		switch (hardware)
		{
			case LibreHardwareMonitor.Hardware.Gpu.NvidiaGpu nvidia:
				return nvidia.TimeFastParts();

			case LibreHardwareMonitor.Hardware.Gpu.AmdGpu amd:
			{
				// The AMD fast update is timed as a single section, with no finer breakdown.
				System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
				amd.UpdateFast();
				return new[] { ("ADL PMLog / Overdrive read", sw.Elapsed.TotalMilliseconds) };
			}

			default:
				return System.Array.Empty<(string, double)>();
		}
	}

	/// <summary>
	/// The same breakdown for the full update.
	/// </summary>
	public static (string Section, double Ms)[] TimeSlowParts(IHardware hardware)
	{
		switch (hardware)
		{
			case LibreHardwareMonitor.Hardware.Gpu.NvidiaGpu nvidia:
				return nvidia.TimeSlowParts();

			case LibreHardwareMonitor.Hardware.Gpu.AmdGpu amd:
			{
				System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
				// This runs the full AMD update, so timing it also refreshes every sensor as a
				// side effect.
				amd.Update();
				return new[] { ("AMD full Update()", sw.Elapsed.TotalMilliseconds) };
			}

			default:
				return System.Array.Empty<(string, double)>();
		}
	}
}
