/*
 * Loads the shipped native licence library from the application directory on first use and calls
 * its exports through unmanaged function pointers, passing sequential records that the native side
 * fills in. Library() loads the DLL once under a lock through LoadFrom, and Export resolves an
 * entry point by name on every call. At type initialisation CheckLayout measures both records
 * against fixed sizes and offsets and keeps the first mismatch in LayoutFault, without loading the
 * library.
 */
using System.Runtime.InteropServices;

namespace Lanverel.SensorService.Licensing;

internal static class NativeLicense
{
    private const uint LoadLibrarySearchDllLoadDir = 0x00000100;
    private const uint LoadLibrarySearchSystem32 = 0x00000800;

    /// <summary>
    /// The flags the shipped library is loaded with: its own directory, then System32.
    /// </summary>
    internal const uint LoadFlags = LoadLibrarySearchDllLoadDir | LoadLibrarySearchSystem32;

    internal const string LibraryFileName = "lanverel_license_native.dll";

    /// <summary>
    /// Three bytes sit at 0 to 2, then padding puts ExpiresAt at 8 to keep the long 8-aligned;
    /// LicenseId fills 32 to 68, MachineBound is 69, MachineFingerprint fills 70 to 101, and the
    /// 102 bytes round up to 104 for 8-byte alignment.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public unsafe struct AkLicenseInfo
    {
        public byte Control;
        public byte InGrace;
        public byte Clutch;
        public long ExpiresAt;
        public long ClutchCoveredThrough;
        public uint GracePeriodDays;
        public uint SeatCount;
        public fixed byte LicenseId[37];
        public byte MachineBound;
        public fixed byte MachineFingerprint[32];
    }

    /// <summary>
    /// Bytes at 0 to 2, ServerTime at 8, LicenseId at 16 to 52, Fingerprint at 53 to 84; the 85
    /// bytes round up to 88 because of the long.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct AkVerdictInfo
    {
        public byte Withdraws;
        public byte SeatAccepted;
        public byte Status;          // AK_VERDICT_*
        public long ServerTime;
        public fixed byte LicenseId[37];
        public fixed byte Fingerprint[32];
    }

    /// <summary>
    /// Gets the native library path.
    /// </summary>
    internal static string ServiceLibraryPath => Path.Combine(AppContext.BaseDirectory, LibraryFileName);

    /// <summary>
    /// Loads a library from a specific directory with safe DLL load flags.
    /// Uses LoadLibraryExW with LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR | LOAD_LIBRARY_SEARCH_SYSTEM32.
    /// </summary>
    internal static IntPtr LoadFrom(string directory, string fileName)
    {
        // The DLL-load-directory flag needs a fully qualified path, so relative input is resolved
        // against the current directory first.
        string fullPath = Path.GetFullPath(Path.Combine(directory, fileName));

        // Checking first turns a missing file into a message naming the directory instead of a
        // bare Win32 code.
        if (!File.Exists(fullPath))
            throw new DllNotFoundException(fileName + " is not in " + directory);
        IntPtr handle = LoadLibraryExW(fullPath, IntPtr.Zero, LoadFlags);
        if (handle != IntPtr.Zero) return handle;

        // Readable only because the import sets SetLastError, and it must be read before any other
        // interop call overwrites it.
        int error = Marshal.GetLastPInvokeError();
        // 193 is ERROR_BAD_EXE_FORMAT, e.g. a 32-bit DLL loaded into a 64-bit process.
        if (error == ErrorBadExeFormat)
            throw new BadImageFormatException(
                fileName + " in " + directory + " is not a library this process can load");
        throw new DllNotFoundException($"{fileName} in {directory} could not be loaded (Win32 error {error})");
    }

    private const int ErrorBadExeFormat = 193;

    /// <summary>
    /// Restricting the search to System32 keeps kernel32 itself from being resolved out of the
    /// application directory.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "LoadLibraryExW")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern IntPtr LoadLibraryExW(string lpLibFileName, IntPtr hFile, uint dwFlags);

    public const byte AK_VERDICT_ACTIVE = 0;
    public const byte AK_VERDICT_GRACE = 1;
    public const byte AK_VERDICT_EXPIRED = 2;
    public const byte AK_VERDICT_REVOKED = 3;
    public const int AK_OK = 0;

    /// <summary>
    /// The success codes are zero or positive and every AK_ERR_ value is negative, so a sign test
    /// separates them.
    /// </summary>
    public const int AK_OK_IN_GRACE = 1;

    public const int AK_ERR_MALFORMED = -1;
    public const int AK_ERR_UNSUPPORTED_VERSION = -2;

    public const int AK_ERR_BAD_SIGNATURE = -3;

    public const int AK_ERR_EXPIRED = -4;
    public const int AK_ERR_NOT_YET_VALID = -5;
    public const int AK_ERR_UNKNOWN_FIELD = -6;
    public const int AK_ERR_NULL_ARGUMENT = -100;
    // No expiry: i64::MIN.
    public const long AK_NO_EXPIRY = long.MinValue;

    /// <summary>
    /// Stays zero until a load succeeds; nothing here frees or resets it.
    /// </summary>
    private static nint _library;

    private static nint Library()
    {
        // The lock makes concurrent first callers share one LoadLibraryExW call.
        lock (LoadLock)
        {
            // If LoadFrom throws, the field stays zero and the next call tries the load again.
            if (_library == IntPtr.Zero)
                _library = LoadFrom(AppContext.BaseDirectory, LibraryFileName);
        }
        return _library;
    }

    /// <summary>
    /// Resolves an entry point.
    /// </summary>
    private static nint Export(string name)
    {
        // Nothing is cached, and GetExport throws if the name is absent; the wrappers pass nameof
        // of themselves, so renaming one changes the export it looks up.
        return NativeLibrary.GetExport(Library(), name);
    }

    /// <summary>The ABI version the loaded library implements.</summary>
    internal static unsafe uint lanverel_license_abi_version() =>
        ((delegate* unmanaged<uint>)Export(nameof(lanverel_license_abi_version)))();

    /// <summary>The fingerprint this machine presents for a bound one; 32 bytes in, 32 out, 0 on success.</summary>
    internal static unsafe int lanverel_machine_fingerprint_for(byte* bound32, byte* out32) =>
        ((delegate* unmanaged<byte*, byte*, int>)Export(nameof(lanverel_machine_fingerprint_for)))(bound32, out32);

    /// <summary>Verifies a relayed verdict envelope and fills its fields.</summary>
    internal static unsafe int lanverel_verdict_verify(byte* bytes, nuint length, AkVerdictInfo* info) =>
        ((delegate* unmanaged<byte*, nuint, AkVerdictInfo*, int>)Export(nameof(lanverel_verdict_verify)))(bytes, length, info);

    /// <summary>Verifies a licence envelope at <paramref name="now"/> and fills its fields.</summary>
    internal static unsafe int lanverel_license_verify(byte* bytes, nuint length, long now, AkLicenseInfo* info) =>
        ((delegate* unmanaged<byte*, nuint, long, AkLicenseInfo*, int>)Export(nameof(lanverel_license_verify)))(bytes, length, now, info);

    /// <summary>
    /// Compares the marshalled size and field offsets of both records with
    /// the contract; returns a description of the first mismatch, or null.
    /// </summary>
    private static string? CheckLayout()
    {
        try
        {
            int licenseSize = Marshal.SizeOf<AkLicenseInfo>();
            // See the offset trace on AkLicenseInfo for how 104 arises.
            if (licenseSize != 104)
                return $"AkLicenseInfo is {licenseSize} bytes, contract says 104";

            // Static fields initialise in declaration order, so an offset table declared below
            // LayoutFault would still be null here; this throw, caught below, names that cause.
            var licenseOffsets = ExpectedOffsets
                ?? throw new InvalidOperationException("ExpectedOffsets initialised after LayoutFault");
            foreach (var (name, expected) in licenseOffsets)
            {
                // OffsetOf takes the field name, so a name in the table that no longer matches a
                // field throws and ends up in the catch.
                int actual = (int)Marshal.OffsetOf<AkLicenseInfo>(name);
                if (actual != expected)
                    return $"AkLicenseInfo.{name} is at offset {actual}, contract says {expected}";
            }

            int verdictSize = Marshal.SizeOf<AkVerdictInfo>();
            if (verdictSize != 88)
                return $"AkVerdictInfo is {verdictSize} bytes, contract says 88";

            var verdictOffsets = ExpectedVerdictOffsets
                ?? throw new InvalidOperationException("ExpectedVerdictOffsets initialised after LayoutFault");
            foreach (var (name, expected) in verdictOffsets)
            {
                int actual = (int)Marshal.OffsetOf<AkVerdictInfo>(name);
                if (actual != expected)
                    return $"AkVerdictInfo.{name} is at offset {actual}, contract says {expected}";
            }

            return null;
        }
        catch (Exception ex)
        {
            // Any exception, including the ordering guards above, becomes a fault string rather
            // than escaping the type initialiser.
            return "AkLicenseInfo layout could not be measured: " + ex.GetType().Name + ": " + ex.Message;
        }
    }

    /// <summary>
    /// Must stay declared above LayoutFault so it is filled before CheckLayout reads it.
    /// </summary>
    internal static readonly (string Name, int Offset)[] ExpectedOffsets =
    [
        (nameof(AkLicenseInfo.Control), 0),
        (nameof(AkLicenseInfo.InGrace), 1),
        (nameof(AkLicenseInfo.Clutch), 2),
        (nameof(AkLicenseInfo.ExpiresAt), 8),
        (nameof(AkLicenseInfo.ClutchCoveredThrough), 16),
        (nameof(AkLicenseInfo.GracePeriodDays), 24),
        (nameof(AkLicenseInfo.SeatCount), 28),
        (nameof(AkLicenseInfo.LicenseId), 32),
        (nameof(AkLicenseInfo.MachineBound), 69),
        (nameof(AkLicenseInfo.MachineFingerprint), 70),
    ];

    internal static readonly (string Name, int Offset)[] ExpectedVerdictOffsets =
    [
        (nameof(AkVerdictInfo.Withdraws), 0),
        (nameof(AkVerdictInfo.SeatAccepted), 1),
        (nameof(AkVerdictInfo.Status), 2),
        (nameof(AkVerdictInfo.ServerTime), 8),
        (nameof(AkVerdictInfo.LicenseId), 16),
        (nameof(AkVerdictInfo.Fingerprint), 53),
    ];

    /// <summary>
    /// Computed once during type initialisation; null means every size and offset matched.
    /// </summary>
    public static readonly string? LayoutFault = CheckLayout();

    /// <summary>
    /// Initialised after LayoutFault, which is only sound while CheckLayout never calls Library();
    /// otherwise the lock would get a null object and throw.
    /// </summary>
    private static readonly object LoadLock = new();
}
