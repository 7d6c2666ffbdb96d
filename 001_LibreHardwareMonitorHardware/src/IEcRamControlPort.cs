using System;

namespace LibreHardwareMonitor.Hardware;

public interface IEcRamControlPort
{
    bool Available { get; }

    bool Held { get; }

    /// <summary>
    /// Succeeds only with Taken; pair Release with every successful Take.
    /// </summary>
    EcRamControlOutcome Take(byte pair);

    void Release();

    EcRamTransactResult Transact(ReadOnlySpan<EcRamStep> steps);

    /// <summary>
    /// False when the hold could not be renewed; leaseExpiries reports how many leases lapsed.
    /// </summary>
    bool KeepAlive(out uint leaseExpiries);
}
