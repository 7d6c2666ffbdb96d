namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// How many bounded ISA bus waits a thread has lost.
/// </summary>
public static class IsaBusWaits
{
	/// <summary>
	/// Waits of this thread that hit their deadline.
	/// </summary>
	public static int MissedOnThisThread => Mutexes.IsaBusMissesOnThisThread;
}
