using System.Buffers.Binary;

namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// The transaction IOCTL's 528-byte result: lead code – stepsCompleted, totalUs, callUs – up to 64 per-step statuses.
/// </summary>
public readonly struct EcRamTransactResult
{
  private readonly byte[]? _raw;

  private EcRamTransactResult(int win32, int stepCount, uint completed, uint waitUs, uint elapsedUs,
    int failedStep, int failedStatus, byte[]? raw)
  {
    Win32Error = win32;
    StepCount = stepCount;
    StepsCompleted = completed;
    TotalWaitUs = waitUs;
    CallElapsedUs = elapsedUs;
    FailedStep = failedStep;
    FailedStatus = failedStatus;
    _raw = raw;
  }

  public int Win32Error { get; }
  public int StepCount { get; }
  public uint StepsCompleted { get; }
  public uint TotalWaitUs { get; }
  public uint CallElapsedUs { get; }

  /// <summary>
  /// The step the driver stopped at, or -1.
  /// </summary>
  public int FailedStep { get; }

  /// <summary>
  /// Its completion status. A step that ran out of time is 0x102.
  /// </summary>
  public int FailedStatus { get; }

  /// <summary>
  /// True when the IOCTL succeeded and every step completed ok.
  /// </summary>
  public bool Succeeded => Win32Error == EcRamStatusCode.Success && FailedStep < 0
    && StepsCompleted == (uint)StepCount;

  /// <summary>
  /// Step <paramref name="step"/>'s completion status as the driver saw it, or 0.
  /// </summary>
  public int StepStatus(int step) => _raw != null && step >= 0 && step < 64
    ? BinaryPrimitives.ReadInt32LittleEndian(_raw.AsSpan(16 + (step * 8)))
    : 0;

  /// <summary>
  /// One byte: what that step came back with, or 0.
  /// </summary>
  public byte StepValue(int step) => _raw != null && step >= 0 && step < 64 ? _raw[16 + (step * 8) + 4] : (byte)0;

  /// <summary>
  /// A failed transaction with no per-step statuses.
  /// </summary>
  public static EcRamTransactResult Failed(int win32, int stepCount) =>
    new(win32 == EcRamStatusCode.Success ? EcRamStatusCode.Win32InvalidData : win32, stepCount,
      0, 0, 0, -1, 0, null);

  public static EcRamTransactResult FromWire(byte[] raw, int stepCount)
  {
    // 16 header bytes plus 64 steps of 8 bytes make 528.
    if (raw.Length < 528)
    {
      throw new ArgumentException("a transaction result is 528 bytes", nameof(raw));
    }

    var completed = BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(4));
    var totalUs = BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(8));
    var elapsedUs = BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(12));
    var failedStep = -1;
    var failedStatus = 0;
    // Only the first nonzero status is kept; later step statuses stay readable through StepStatus.
    // Steps beyond 64 have no status slot.
    for (var i = 0; i < Math.Min(stepCount, 64); i++)
    {
      var status = BinaryPrimitives.ReadInt32LittleEndian(raw.AsSpan(16 + (i * 8)));
      if (status != 0)
      {
        failedStep = i;
        failedStatus = status;
        break;
      }
    }

    // Fewer steps completed than asked with none recording a failure: the step it stopped at is taken as timed out.
    if (failedStep < 0 && completed < (uint)Math.Min(stepCount, 64))
    {
      // Example: 5 steps asked, all statuses 0, completed 3: step 3 is reported as failed with
      // status 0x102.
      failedStep = (int)completed;
      failedStatus = EcRamStatusCode.Timeout;
    }

    return new EcRamTransactResult(0, stepCount, completed, totalUs, elapsedUs, failedStep, failedStatus, raw);
  }
}
