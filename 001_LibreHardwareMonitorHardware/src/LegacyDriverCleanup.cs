using System;

namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// Removes the leftovers an older build wrote to the machine.
/// </summary>
public static class LegacyDriverCleanup
{
	/// <summary>The status line reported for WinRing0.</summary>
	internal const string ReportStatus = "Status: WinRing0 is not shipped, extracted, registered or loaded by this build (Lanverel fork).";

	/// <summary>
	/// Removes the legacy WinRing0 driver.
	/// </summary>
	public static void Run()
	{
		Ring0.RemoveLegacyWinRing0();
	}

	/// <summary>
	/// True when a service registry <c>ImagePath</c> contains one of the known
	/// build markers.
	/// </summary>
	internal static bool OwnsImagePath(string imagePath)
	{
		// Matching is a case-insensitive substring test, so any path that contains either marker
		// anywhere counts as owned.
		return imagePath.IndexOf("Lanverel", StringComparison.OrdinalIgnoreCase) >= 0 || imagePath.IndexOf("Eigen", StringComparison.OrdinalIgnoreCase) >= 0;
	}
}
