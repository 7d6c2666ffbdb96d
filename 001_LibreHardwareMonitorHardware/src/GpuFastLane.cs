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

	/// <summary>The per-call ceiling: a call whose median run is longer is slow.</summary>
	public const double SlowCallMs = 2.0;

	/// <summary>How many timed runs the median of a call is taken over.</summary>
	public const int TimedRuns = 20;

	private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IHardware, (FastLaneCall Call, double Ms)[]> s_slowed = new();

	/// <summary>
	/// The fast-lane calls proven slow on this card, each with its median time. Measured on the
	/// first ask for a card and kept for the card's lifetime; empty for hardware without a fast lane.
	/// </summary>
	public static IEnumerable<(FastLaneCall Call, double Ms)> SlowedCalls(IHardware hardware) =>
		s_slowed.GetValue(hardware, MeasureSlowedCalls);

	private static (FastLaneCall Call, double Ms)[] MeasureSlowedCalls(IHardware hardware)
	{
		// Each run times every part once; a part whose name is not a call is not judged.
		var runs = new Dictionary<FastLaneCall, List<double>>();
		for (int run = 0; run < TimedRuns; run++)
		{
			foreach (var (section, ms) in TimeFastParts(hardware))
			{
				if (!Enum.TryParse(section, out FastLaneCall call))
					continue;
				if (!runs.TryGetValue(call, out var times))
					runs[call] = times = new List<double>(TimedRuns);
				times.Add(ms);
			}
		}

		return runs
			.Select(r => (Call: r.Key, Ms: Median(r.Value)))
			.Where(r => r.Ms > SlowCallMs)
			.ToArray();
	}

	/// <summary>The middle value; for an even count, the mean of the two middle values.</summary>
	internal static double Median(IReadOnlyList<double> values)
	{
		var sorted = values.OrderBy(v => v).ToArray();
		int mid = sorted.Length / 2;
		return sorted.Length % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2;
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
