/*
 * Gives the NTSTATUS codes an EC RAM IOCTL can return short lowercase names for reporting, and
 * keeps Win32 error codes beside them as plain ints.
 */
namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// NTSTATUS values that cross the EC RAM IOCTL boundary.
/// </summary>
public static class EcRamStatusCode
{
  public const int Success = 0;
  public const int Timeout = 0x102;
  /// <summary>
  /// The unchecked casts keep codes with the high bit set as negative ints, so they match statuses
  /// read as signed 32-bit values.
  /// </summary>
  public const int DeviceBusy = unchecked((int)0x80000011);
  public const int InvalidParameter = unchecked((int)0xC000000D);
  public const int AccessDenied = unchecked((int)0xC0000022);
  public const int InsufficientResources = unchecked((int)0xC000009A);
  public const int InvalidDeviceState = unchecked((int)0xC0000184);
  public const int NotFound = unchecked((int)0xC0000225);

  /// <summary>
  /// Any code not listed falls through to eight uppercase hex digits, so -1 prints as "0xFFFFFFFF".
  /// </summary>
  public static string Name(int status) => status switch
  {
    Success => "ok",
    Timeout => "timeout",
    DeviceBusy => "device_busy",
    InvalidParameter => "invalid_parameter",
    AccessDenied => "access_denied",
    InsufficientResources => "insufficient_resources",
    InvalidDeviceState => "invalid_device_state",
    NotFound => "not_found",
    _ => $"0x{status:X8}"
  };

  // Win32 error codes, carried as plain ints.
  public const int Win32AccessDenied = 5;
  public const int Win32InvalidFunction = 1;

  public const int Win32InvalidHandle = 6;
  public const int Win32InvalidData = 13;
  public const int Win32NotReady = 21;
  public const int Win32InvalidParameter = 87;

  public const int Win32Busy = 170;

  public const int Win32DeviceNotConnected = 1167;
}
