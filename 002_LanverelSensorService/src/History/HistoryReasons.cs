namespace Lanverel.SensorService.History;

/// <summary>The reason and mark strings the history writes and compares.</summary>
internal static class HistoryReasons
{
    /// <summary>A registry key or value the identity read needed could not be read.</summary>
    public const string RegistryUnreadable = "registry_unreadable";

    /// <summary>The GPU is held while its driver is being installed or changed.</summary>
    public const string DriverChanging = "driver_changing";

    /// <summary>The journal mark of a change found while recording, outside the start, resume and stop marks.</summary>
    public const string Live = "live";

    /// <summary>No present display adapter could be listed.</summary>
    public const string AdaptersUnlisted = "adapters_unlisted";

    /// <summary>A present display adapter's driver could not be read.</summary>
    public const string DriverUnread = "driver_unread";
}
