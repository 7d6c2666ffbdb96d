/*
 * Names a presenting process for the session record and gives it an exe grouping key. GameFor
 * opens the process to read its name and its image path through kernel32. It pairs the key from
 * ExeKey with a name from Resolve, which prefers the cleaned window title. If the process cannot
 * be opened, the result falls back to the title or the pid, and Clean bounds and strips every
 * piece of text before use.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Lanverel.SensorService.Fps.Capture;

/// <summary>
/// The human name of a presenting process, for the capture session record.
/// <para>
/// The window title the process reports is preferred; the process name, with an
/// Unreal-style <c>-Win64-Shipping</c> suffix removed, is the fallback. The
/// grouping key is the lower-cased exe filename of the process image.
/// </para>
/// </summary>
internal static partial class SessionTitle
{
    // A window title is free text from the process being observed; cap and
    // de-control-character it before it is stored or shown.
    private const int MaxLength = 80;

    /// <summary>
    /// Access right passed to OpenProcess; it only needs to allow the image-name query.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;

    // The build suffix Unreal shipping executables carry ("Game-Win64-Shipping").
    [GeneratedRegex("-Win64-Shipping$", RegexOptions.IgnoreCase)]
    private static partial Regex ShippingSuffix();

    /// <summary>
    /// Keeps only the title and discards the exe key.
    /// </summary>
    public static string For(int pid) => GameFor(pid).Title;

    /// <summary>The grouping key and the name of a process, resolved with the
    /// title its foreground window currently reports.</summary>
    public static Capture.FpsGame GameFor(int pid)
        => GameFor(pid, Capture.ForegroundEligibility.Shared.ReportedTitle(pid, DateTime.UtcNow));

    // Resolve from the caller's title. A process that can no longer be opened
    // keeps an empty key and is named by its cleaned title, else by its pid.
    public static Capture.FpsGame GameFor(int pid, string? reportedTitle)
    {
        string name, image;
        try
        {
            // Any failure here, including a pid that has already exited, takes the catch path;
            // ImagePath returns null instead of throwing when it cannot open the process.
            using var process = Process.GetProcessById(pid);
            name = process.ProcessName;
            image = ImagePath(pid);
        }
        catch
        {
            // Example: an exited pid 1234 with no usable title gives an empty key and the title
            // "pid 1234".
            return new Capture.FpsGame(pid, "", Clean(reportedTitle) ?? $"pid {pid}");
        }
        return new Capture.FpsGame(pid, ExeKey(image, name), Resolve(reportedTitle, name));
    }

    /// <summary>
    /// The grouping key for a process: the lower-cased filename of its image,
    /// or the process name with ".exe" appended when the image path is unknown.
    /// </summary>
    internal static string ExeKey(string? imagePath, string processName)
    {
        // Example: a path ending in Foo-Win64-Shipping.exe gives foo-win64-shipping.exe; a null
        // path with name Foo gives foo.exe.
        var file = string.IsNullOrEmpty(imagePath) ? null : Path.GetFileName(imagePath);
        if (string.IsNullOrEmpty(file)) file = processName + ".exe";
        return file.ToLowerInvariant();
    }

    // Cleaned window title, else the process name with its shipping suffix
    // removed, else the process name, else "game".
    internal static string Resolve(string? reportedTitle, string processName)
        => Clean(reportedTitle)
            ?? Clean(ShippingSuffix().Replace(processName, ""))
            ?? Clean(processName)
            ?? "game";

    // Drops control and bidirectional formatting characters, trims, and caps
    // the length; null when nothing remains.
    internal static string? Clean(string? value)
    {
        // Whitespace-only input returns null, so Resolve falls through to its next candidate.
        if (string.IsNullOrWhiteSpace(value)) return null;
        var builder = new StringBuilder(Math.Min(value.Length, 1024));
        foreach (var ch in value)
        {
            // Stops after 1024 kept characters, so a long title is cut before trimming and
            // capping.
            if (builder.Length >= 1024) break;
            if (!char.IsControl(ch) && ch is not '\u200e' and not '\u200f'
                and not ('\u202a' or '\u202b' or '\u202c' or '\u202d' or '\u202e'))
            builder.Append(ch);
        }
        var clean = builder.ToString().Trim();
        if (clean.Length == 0) return null;
        // Example: a 100-character clean title keeps its first 80 characters, with any spaces left
        // at the cut trimmed.
        return clean.Length > MaxLength ? clean[..MaxLength].TrimEnd() : clean;
    }

    // Returns the process's full image path, or null if it cannot be opened
    // or queried.
    private static string? ImagePath(int pid)
    {
        nint process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (process == nint.Zero) return null;
        try
        {
            // Size goes in as the buffer capacity and comes back as the written length, which
            // ToString uses.
            var path = new StringBuilder(1024);
            int size = path.Capacity;
            return QueryFullProcessImageName(process, 0, path, ref size) ? path.ToString(0, size) : null;
        }
        finally
        {
            // Runs whether the query succeeds or fails, so the handle is always closed.
            CloseHandle(process);
        }
    }

    [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool CloseHandle(nint handle);
}
