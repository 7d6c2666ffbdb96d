/*
 * Bundles the changes and read states that fall in one window, with the window's start and a
 * truncation flag.
 */
namespace Lanverel.SensorService.History;

/// <summary>
/// Everything the journal holds that falls inside the requested window, ready
/// for serialisation.
/// </summary>
internal sealed record ChangeJournalData(
    ChangeRow[] Changes,
    IdentityReadState[] Reads,
    long? SinceUnix,
    bool Truncated)
{
    /// <summary>
    /// A shared result with no changes, no reads, no start and no truncation.
    /// </summary>
    public static readonly ChangeJournalData Empty = new([], [], null, false);
}
