using System.Collections.Concurrent;
using System.Runtime.Versioning;
using System.Threading;

namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// User-mode control of EC RAM through the kernel driver: availability, write permission,
/// counters and status.
/// </summary>
public static class EcRamControl
{
	/// <summary>
	/// This is an int rather than a bool so it can go through Volatile.Read and Volatile.Write.
	/// Zero means not permitted.
	/// </summary>
	private static int s_permitted;

	/// <summary>True when the port I/O backend offers EC RAM control.</summary>
	public static bool Available => PortIoBackend.EcRamControlAvailable;

	/// <summary>Whether this process has been permitted to write, through <see cref="Permit"/>.</summary>
	public static bool Permitted => Volatile.Read(ref s_permitted) != 0;

	/// <summary>
	/// There is no call that revokes this, so permission lasts for the rest of the process.
	/// </summary>
	public static void Permit() => Volatile.Write(ref s_permitted, 1);

	/// <summary>
	/// The counters are 64-bit and written elsewhere. Interlocked.Read keeps a read from tearing on
	/// 32-bit processes.
	/// </summary>
	public static long TransactsOk => Interlocked.Read(ref PortIoBackend.EcRamTransactsOk);

	public static long TransactsRefused => Interlocked.Read(ref PortIoBackend.EcRamTransactsRefused);

	public static long HeldElsewhere => Interlocked.Read(ref PortIoBackend.EcRamHeldElsewhere);

	public static long KeepAliveFailures => Interlocked.Read(ref PortIoBackend.EcRamKeepAliveFailures);

	public static long OwnershipLost => Interlocked.Read(ref EcRamFanWriter.OwnershipLostCount);

	public static long HoldsLost => Interlocked.Read(ref EcRamFanWriter.HoldsLostCount);

	public static long ForeignHoldsRefused => Interlocked.Read(ref EcRamFanWriter.ForeignHoldsRefusedCount);

	/// <summary>Query the driver's status report.</summary>
	public static EcRamStatus? QueryStatus() => PortIoBackend.QueryEcRamStatus();

	/// <summary>Whether the fan writer holds the given fan, or <see langword="null"/> when unknown.</summary>
	public static bool? Holds(string chipKey, int index) => EcRamFanWriter.Holds(chipKey, index);
}
