/*
 * The last licence check-in this machine kept: a verified server verdict that restarts Control's
 * offline allowance. Read takes it from the service's folder, or from the legacy place beside the
 * licences, only when the file is no link and belongs to SYSTEM, the Administrators group or the
 * service's own account. Record writes a temporary file and moves it into place, then drops the
 * legacy copy; Forget deletes both. Every failure is logged and reads as no check-in.
 */
using Lanverel.SensorService.Security;
using Microsoft.Extensions.Logging;

namespace Lanverel.SensorService.Licensing;

/// <summary>The kept check-in verdict, read back only from a file a trusted account owns.</summary>
internal sealed class KeptCheckIn
{
    private const string LocalSystemSid = "S-1-5-18";

    /// <summary>What was kept: the verdict's bytes and when it was written here.</summary>
    internal sealed record Kept(byte[] Bytes, long? KeptUnix);

    private readonly string _path;
    private readonly string _legacyPath;
    private readonly ILogger _logger;
    private readonly Func<string, string?> _ownerOf;

    /// <param name="ownerOf">The owner SID of a file; the file system's answer unless a test gives another.</param>
    internal KeptCheckIn(string path, string legacyPath, ILogger logger, Func<string, string?>? ownerOf)
    {
        _path = path;
        _legacyPath = legacyPath;
        _logger = logger;
        _ownerOf = ownerOf ?? HistoryOwnership.OwnerSidOf;
    }

    /// <summary>Whether an owner may have written a kept check-in: SYSTEM, the Administrators group or the service's own account.</summary>
    internal static bool TrustedOwner(string sid, string? self) =>
        sid == LocalSystemSid || sid == HistoryOwnership.AdministratorsSid
        || (self is not null && string.Equals(sid, self, StringComparison.Ordinal));

    /// <summary>The kept check-in, from the current place first and then the legacy one; null when none may be read.</summary>
    internal Kept? Read()
    {
        foreach (var path in new[] { _path, _legacyPath })
        {
            try
            {
                if (!File.Exists(path) || Redirected(path))
                {
                    continue;
                }
                if (_ownerOf(path) is not { } owner || !TrustedOwner(owner, Self()))
                {
                    _logger.LogWarning("kept check-in {Path} is not owned by the service or an administrator; ignored", path);
                    continue;
                }
                var bytes = File.ReadAllBytes(path);
                return new Kept(bytes, new DateTimeOffset(File.GetLastWriteTimeUtc(path)).ToUnixTimeSeconds());
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "kept check-in unreadable ({Path})", path);
            }
        }
        return null;
    }

    /// <summary>Keeps a check-in verdict, replacing the previous one in one step, and drops the legacy copy.</summary>
    internal void Record(byte[] bytes)
    {
        // The temporary file sits beside the target, so the move stays on one volume; its suffix
        // keeps it outside the licence watcher's *.aklc filter.
        var tempPath = Path.Combine(Path.GetDirectoryName(_path)!, Path.GetRandomFileName() + ".akvd.tmp");
        try
        {
            using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
            }
            File.Move(tempPath, _path, true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "could not keep the check-in verdict ({Path})", _path);
            TryDelete(tempPath);
            return;
        }
        Delete(_legacyPath);
    }

    /// <summary>Drops the kept check-in, in both places, once the Control licence has left this machine.</summary>
    internal void Forget()
    {
        if (Delete(_path) | Delete(_legacyPath))
        {
            _logger.LogInformation("kept check-in removed: the Control licence has left this machine");
        }
    }

    /// <summary>Deletes a kept file unless it is a link; true when one was deleted.</summary>
    private bool Delete(string path)
    {
        try
        {
            if (!File.Exists(path) || Redirected(path))
            {
                return false;
            }
            File.Delete(path);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "could not remove the kept check-in ({Path})", path);
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best effort.
        }
    }

    private static bool Redirected(string path) =>
        (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    /// <summary>The service's own account, or null where it cannot be read.</summary>
    private static string? Self()
    {
        try
        {
            return ProcessAccount.Current.Sid?.Value;
        }
        catch
        {
            return null;
        }
    }
}
