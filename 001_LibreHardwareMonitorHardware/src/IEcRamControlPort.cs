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

    /// <summary>
    /// Whether the driver answers the chip's request verbs.
    /// </summary>
    bool RequestAvailable { get; }

    /// <summary>
    /// The mode byte A:00 and the enable byte 0x80F as they read now; null where a read failed.
    /// </summary>
    (byte? modeA00, byte? enable80F) ReadEnableBytes(byte pair);
}
