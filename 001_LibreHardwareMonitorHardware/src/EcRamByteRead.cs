/*
 * Delegate taking an offset and buffer position, returning a pass outcome and wait.
 */
namespace LibreHardwareMonitor.Hardware;

public delegate EcRamPassOutcome EcRamByteRead(byte offset, byte[] into, int intoOffset, out uint waitUs);
