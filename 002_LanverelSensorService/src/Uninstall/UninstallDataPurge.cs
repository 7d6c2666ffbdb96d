/*
 * Moves the uninstall's data folders and the named service and GPU entries out of the machine data
 * folder into a staging folder; Commit deletes the staging folder for good, and Restore moves
 * everything back. Stage, Restore, DeleteInPlace and Commit each build a tagged logger, default
 * the folder rule, hold the data folder through HoldRoot and run inside Privileged. Every open,
 * rename and removal is made relative to a held handle. StageFolder and StageEntries do the
 * per-folder work and fall back to deleting in place whenever a move fails, so Restore and Commit
 * act on whatever Stage left under StagingFolderName.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using Lanverel.SensorService.Security;
namespace Lanverel.SensorService.Uninstall;
internal static class UninstallDataPurge
{
  /// <summary>
  /// Created directly under the data folder; the same name is what Stage passes to keepCommit and
  /// what Restore looks for.
  /// </summary>
  internal const string StagingFolderName = "uninstall-purge";
  internal const string FpsFolderName = "fps";
  internal const string ServiceFolderName = "SensorService";
  /// <summary>
  /// Appended to entry names so the companion ".tmp" entries are listed and handled alongside the
  /// key and json files.
  /// </summary>
  internal const string TempSuffix = ".tmp";
  internal const string GpuFolderName = "Gpu";
  /// <summary>
  /// Prefixes every line Stage and Restore write, as in "msi-purge: removed ..."; Commit takes its
  /// tag from its caller instead.
  /// </summary>
  private const string Tag = "msi-purge";

  /// <summary>
  /// The folders the uninstall removes whole.
  /// </summary>
  internal static readonly IReadOnlyList<string> FolderNames =
    new[] { "history", "clutch", "fps", "FanControl", "Alerts" };

  /// <summary>
  /// What the service itself wrote under its own folder. The folder is not removed
  /// whole: only these entries are touched, each one its own operation.
  /// </summary>
  internal static readonly IReadOnlyList<string> ServiceFolderEntries =
    new[] { "handshake.key", "maintenance", "handshake.key" + TempSuffix };

  /// <summary>
  /// The same for the GPU library's folder.
  /// </summary>
  internal static readonly IReadOnlyList<string> GpuFolderEntries =
    new[] { "gpu-sleep.json", "gpu-reset-seen.json", "gpu-sleep.json" + TempSuffix, "gpu-reset-seen.json" + TempSuffix };

  /// <summary>
  /// Every folder the uninstall goes through entry by entry: the service's own, then
  /// the GPU library's.
  /// </summary>
  internal static IReadOnlyList<(string Folder, IReadOnlyList<string> Entries)> EntryFolders =>
    new (string Folder, IReadOnlyList<string> Entries)[]
    {
      (ServiceFolderName, ServiceFolderEntries),
      (GpuFolderName, GpuFolderEntries)
    };

  /// <summary>The machine data folder.</summary>
  internal static string MachineDataPath =>
    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanverel");

  /// <summary>A logger that writes to the plain-text log, tagged so the phases are easy to pick out.</summary>
  internal static Action<string> Say(TextWriter log, string tag) => line => log.WriteLine($"{tag}: {line}");

  /// <summary>
  /// Moves the contents of the uninstall's own folders out from under the data folder and
  /// into a staging folder for the custom action to delete. Whatever cannot be moved is
  /// deleted in place. The commit step removes the staging folder when the uninstall
  /// completes.
  ///
  /// Everything runs through the service's privileged connection.
  /// </summary>
  /// <param name="machineData">The machine data folder.</param>
  /// <param name="log">The plain-text log the custom action opened.</param>
  internal static void Stage(string machineData, TextWriter log, Func<string, bool> keepCommit,
    FolderRule rule = null)
  {
    var say = Say(log, Tag);
    // With no rule given, the service's own rule decides which folders may be touched.
    rule ??= HeldTree.ServicesOwn();
    Privileged(() =>
    {
      // The root handle is held for the whole pass; a null handle means nothing is staged or
      // deleted at all.
      using var root = HeldTree.HoldRoot(machineData, rule, say);
      if (root == null) return;
      // Only a pinned data folder gets a staging folder; the unpinned path either defers
      // everything to commit or deletes it now.
      if (!root.Pinned)
      {
        /* An unpinned data folder gets no staging folder: nothing is moved aside. When
           the commit step is kept, the folders are deleted then; otherwise they are
           deleted in place now. */
        if (keepCommit(StagingFolderName))
        {
          // Returning here leaves every folder in place, so the deletion depends entirely on the
          // commit step running later.
          say("nothing is moved now; the folders are deleted in place when the uninstall completes, " +
            "so a cancelled uninstall keeps them.");
          return;
        }
        say("the commit step could not be kept; deleting in place.");
        // A null staging handle makes StageFolder and StageEntries delete in place instead of
        // moving.
        foreach (var name in FolderNames) StageFolder(root, null, name, rule, say);
        foreach (var (folder, entries) in EntryFolders) StageEntries(root, null, folder, entries, rule, say);
        return;
      }
      // PrepareStaging returns null when an old staging folder cannot be cleared or a new one
      // cannot be made; the loops below then delete in place.
      var staging = PrepareStaging(root, StagingFolderName, rule, say);
      // keepCommit is only asked once a staging folder exists, because the && short-circuits on a
      // null staging handle.
      if (staging != null && !keepCommit(StagingFolderName))
        {
          /* Staging something for the custom action to delete, then finding out the
             commit step was not kept, would leave it staged with nothing to remove it.
             So the staging folder is given up and everything is deleted in place. */
          say("the commit step could not be kept; deleting in place.");
          // The handle is released before RemoveIfEmpty tries to remove the freshly made, still
          // empty staging folder.
          staging.Dispose();
          staging = null;
          HeldTree.RemoveIfEmpty(root, StagingFolderName, rule, say);
        }
      // A using on null is allowed in C#, so the same loops serve both the staged and the in-place
      // case.
      using (staging)
      {
        // Whole folders go first, then the entries of the service's and the GPU library's folders.
        foreach (var name in FolderNames) StageFolder(root, staging, name, rule, say);
        foreach (var (folder, entries) in EntryFolders)
          StageEntries(root, staging, folder, entries, rule, say);
      }
    });
  }

  /// <summary>
  /// Moves one top-level folder into the staging folder, which the custom action deletes
  /// when the uninstall completes. Deleted in place when there is no staging folder or the
  /// move fails. Every step is logged, so a folder that stays is explained.
  /// </summary>
  private static void StageFolder(HeldEntry root, HeldEntry staging, string name,
    FolderRule rule, Action<string> say)
  {
    try
    {
      // The out flag tells an absent folder (present false) apart from one that is present but not
      // handed back (null handle).
      using (var folder = HeldTree.Folder(root, name, root, rule, say, out var present))
      {
        if (!present) { say($"no {name} directory present."); return; }
        // A folder that is present but has no handle is left as it is, and no deletion is tried.
        if (folder == null) return;
        if (staging != null)
        {
          // RenameInto returns a non-negative value on success; a negative value is a code that
          // Describe turns into text.
          var moved = TakeBackNative.RenameInto(folder, staging, name);
          if (moved >= 0)
          {
            say($"moved {folder.Path} aside to {Path.Combine(staging.Path, name)}; " +
              "deleted when the uninstall completes.");
            return;
          }
          // Execution then leaves the using block, so the folder's handle is released before
          // DeleteInPlace works on the same name.
          say($"could not move {name} aside ({TakeBackNative.Describe(moved)}); deleting it in place.");
        }
      }
      // Reached when there is no staging folder or the move failed.
      DeleteInPlace(root, name, rule, say);
    }
    catch (Exception ex) { say($"{name} failed: {ex.GetType().Name}: {ex.Message}"); }
  }

  /// <summary>
  /// Deletes an entry in place, relative to the handle held on the folder it sits in
  /// rather than through a path taken fresh from the top of the data folder. If anything
  /// stays in the way, what is left of it stays too.
  /// </summary>
  private static void DeleteInPlace(HeldEntry folder, string name, FolderRule rule, Action<string> say,
    HeldEntry aside = null)
  {
    // The path is built only for the log line; the removal itself goes through the held folder
    // handle.
    var path = Path.Combine(folder.Path, name);
    // When no aside handle is given, anything in the way is set aside within the same folder;
    // StageEntries passes the data folder instead.
    say(HeldTree.Remove(folder, name, aside ?? folder, rule, say)
      ? "removed " + path
      : path + " was not removed whole; what is left stays.");
  }

  /// <summary>
  /// Moves a list of entries out of one of the entry folders, or deletes them where
  /// they stand when there is no staging folder: each moved into the staging folder when
  /// there is one, everything relative to the handle the walk holds on each entry.
  /// </summary>
  private static void StageEntries(HeldEntry root, HeldEntry staging, string folderName,
    IReadOnlyList<string> entries, FolderRule rule, Action<string> say)
  {
    try
    {
      // OwnFolder returns null for a missing folder or one the rule refuses, and in that case none
      // of its entries are touched.
      using var folder = OwnFolder(root, folderName, rule, say);
      if (folder == null) return;
      // This is a subfolder of the staging folder named after the entry folder, such as
      // SensorService inside the staging folder. It is opened or created on the first move, reused
      // for the other entries, and released in the finally.
      HeldEntry setAside = null;
      try
      {
        foreach (var name in entries)
        {
          using (var entry = TakeBackNative.OpenIn(folder, name, false))
          {
            // A missing entry is skipped completely; neither a move nor a deletion is tried for
            // it.
            if (entry == null) continue;
            if (entry.Look.IsFolder)
            {
              /* A folder where a file is expected is not data at all. It is set
                 aside at the data folder's level rather than deleted. */
              var misuse = rule(entry.Look, entry.Path);
              if (misuse != null)
              {
                // SetAside moves the misplaced folder to the data folder's level, and continue
                // skips the in-place delete for it.
                HeldTree.SetAside(entry, root, misuse, say);
                continue;
              }
            }
            if (staging != null)
            {
              try
              {
                // An earlier entry of the same folder, or an earlier run, may already have made
                // the subfolder, so it is opened before it is created.
                setAside ??= TakeBackNative.OpenIn(staging, folderName, false) ??
                  TakeBackNative.CreateFolderIn(staging, folderName);
                var moved = TakeBackNative.RenameInto(entry, setAside, name);
                if (moved >= 0)
                {
                  say($"moved {entry.Path} aside to {setAside.Path}; " +
                    "deleted when the uninstall completes.");
                  // A successful move skips the in-place delete below.
                  continue;
                }
                say($"could not move {entry.Path} aside ({TakeBackNative.Describe(moved)}); " +
                  "deleting it in place.");
              }
              catch (Exception ex)
              {
                // A failure to create the subfolder or to rename lands here, and the entry then
                // falls through to deletion in place.
                say($"could not move {entry.Path} aside ({ex.GetType().Name}: {ex.Message}); " +
                  "deleting it in place.");
              }
            }
          }
          /* What could not be moved aside is deleted in place, with the data folder as
             the place anything in the way is set aside to. */
          DeleteInPlace(folder, name, rule, say, root);
        }
      }
      finally { setAside?.Dispose(); }
    }
    catch (Exception ex) { say($"{folderName} failed: {ex.GetType().Name}: {ex.Message}"); }
  }

  /// <summary>
  /// The folder inside the data folder that holds the named entries, if it is one this
  /// uninstall may use. It is opened once and checked against the rule before anything
  /// is moved out of it.
  /// </summary>
  private static HeldEntry OwnFolder(HeldEntry root, string folderName, FolderRule rule, Action<string> say)
  {
    // The folder is opened once, and the same handle is both checked against the rule and used for
    // every entry.
    var folder = TakeBackNative.OpenIn(root, folderName, false);
    if (folder == null) return null;
    // A non-null result is a problem text, so the folder is refused.
    var problem = rule(folder.Look, folder.Path);
    if (problem == null) return folder;
    // A refused folder's handle is released right away, because the caller gets null and would
    // never dispose of it.
    folder.Dispose();
    say(folder.Path + " is not used: " + problem + ". Nothing in it is touched.");
    return null;
  }

  /// <summary>
  /// Puts back what an earlier uninstall moved into the staging folder, walking the held
  /// tree from the data folder: each staged folder moved back into the data folder, and
  /// each entry folder's entries back into it. The staging folder is removed once it is
  /// empty.
  /// </summary>
  internal static void Restore(string machineData, TextWriter log, FolderRule rule = null)
  {
    var say = Say(log, Tag);
    rule ??= HeldTree.ServicesOwn();
    Privileged(() =>
    {
      using var root = HeldTree.HoldRoot(machineData, rule, say);
      if (root == null) return;
      try
      {
        // An absent staging folder means there is nothing to restore; one that is present but has
        // no handle is left alone.
        using (var staging = HeldTree.Folder(root, StagingFolderName, root, rule, say, out var present))
        {
          if (!present) { say("nothing staged; nothing to restore."); return; }
          if (staging == null) return;
          // Each staged top-level folder goes back under the data folder, for example the staged
          // history folder back to history.
          foreach (var name in FolderNames) RestoreOne(staging, root, name, say);
          foreach (var (folder, entries) in EntryFolders)
            RestoreEntries(root, staging, folder, entries, rule, say);
        }
        // Runs after the staging handle is released. Anything left behind, such as a staged entry
        // whose name exists again, keeps the staging folder in place.
        HeldTree.RemoveIfEmpty(root, StagingFolderName, rule, say);
      }
      catch (Exception ex) { say("restore failed: " + ex.GetType().Name + ": " + ex.Message); }
    });
  }

  /// <summary>
  /// Moves one staged entry back into the folder it came from. When an entry of the same
  /// name exists there again, the staged one is left where it is.
  /// </summary>
  private static void RestoreOne(HeldEntry staged, HeldEntry into, string name, Action<string> say)
  {
    try
    {
      using var inStaging = TakeBackNative.OpenIn(staged, name, false);
      if (inStaging == null) return;
      // Checking the target first means a name that exists again is never overwritten; the staged
      // copy stays where it is.
      using (var meanwhile = TakeBackNative.OpenIn(into, name, false))
      {
        if (meanwhile != null)
        {
          say($"{meanwhile.Path} exists again; {name} left in {staged.Path}.");
          return;
        }
      }
      // The rename is made from the staged handle into the target folder's handle, under the same
      // name.
      var moved = TakeBackNative.RenameInto(inStaging, into, name);
      say(moved >= 0 ? "restored " + Path.Combine(into.Path, name) :
        $"restore of {name} failed: {TakeBackNative.Describe(moved)}");
    }
    catch (Exception ex) { say($"restore of {name} failed: {ex.GetType().Name}: {ex.Message}"); }
  }

  /// <summary>
  /// Puts back the named entries of one entry folder out of the staging folder, one
  /// handle on each entry so nothing else in the folder is ever moved or deleted. A folder
  /// the rule refuses is left alone, and the staged entries stay where they are.
  /// </summary>
  private static void RestoreEntries(HeldEntry root, HeldEntry staging, string folderName,
    IReadOnlyList<string> entries, FolderRule rule, Action<string> say)
  {
    try
    {
      // Presence is ignored here, because an absent staged subfolder and a refused one both mean
      // there is nothing to put back.
      using (var staged = HeldTree.Folder(staging, folderName, root, rule, say, out _))
      {
        if (staged == null) return;
        // If the uninstall or a later step removed the entry folder itself, it is recreated before
        // the entries are put back into it.
        using var data = TakeBackNative.OpenIn(root, folderName, false) ??
          TakeBackNative.CreateFolderIn(root, folderName);
        // The target is checked against the rule even when it was just created, and the entries
        // stay staged if it is refused.
        var problem = rule(data.Look, data.Path);
        if (problem != null)
        {
          say($"{data.Path} is not used: {problem}. {folderName} is left in {staging.Path}.");
          return;
        }
        foreach (var name in entries) RestoreOne(staged, data, name, say);
      }
      // The staged subfolder is removed only once every entry has left it; one entry left behind
      // keeps it, and the staging folder with it.
      HeldTree.RemoveIfEmpty(staging, folderName, rule, say);
    }
    catch (Exception ex) { say($"restore of {folderName} failed: {ex.GetType().Name}: {ex.Message}"); }
  }

  /// <summary>
  /// Deletes the uninstall's folders and entries in place, with no staging folder, then
  /// each entry folder and the data folder once they are empty.
  /// </summary>
  /// <param name="machineData">The machine data folder.</param>
  /// <param name="log">The plain-text log the custom action opened.</param>
  internal static void DeleteInPlace(string machineData, TextWriter log, FolderRule rule = null)
  {
    var say = Say(log, Tag);
    rule ??= HeldTree.ServicesOwn();
    Privileged(() =>
    {
      // Unlike in Stage and Restore, this root handle is not in a using block; the finally passes
      // it to RemoveRootIfEmpty.
      var root = HeldTree.HoldRoot(machineData, rule, say);
      if (root == null) return;
      try
      {
        foreach (var name in FolderNames) StageFolder(root, null, name, rule, say);
        foreach (var (folder, entries) in EntryFolders)
        {
          StageEntries(root, null, folder, entries, rule, say);
          // Each entry folder is removed only when nothing else remains in it, so other files keep
          // it.
          HeldTree.RemoveIfEmpty(root, folder, rule, say);
        }
      }
      finally
      {
        /* And the data folder, which everything else here sits in, once the last thing
           left in it is gone. */
        HeldTree.RemoveRootIfEmpty(root, say);
      }
    });
  }

  /// <summary>
  /// Deletes the staging folder at the commit step, retrying while something still holds
  /// it. When <paramref name="deleteUnstaged"/> is on, whatever is still in the data
  /// folder's own folders and entry folders is deleted in place as well. Each entry folder,
  /// and then the data folder, is removed once it is empty.
  /// </summary>
  internal static void Commit(string machineData, string stagingFolder, string tag, TextWriter log,
    FolderRule rule = null, Action<TimeSpan> wait = null, bool deleteUnstaged = false)
  {
    // The tag comes from the caller, so commit lines can be told apart from staging lines.
    var say = Say(log, tag);
    rule ??= HeldTree.ServicesOwn();
    // The wait can be swapped for a test double; by default it sleeps the thread.
    wait ??= Thread.Sleep;
    Privileged(() =>
    {
      var root = HeldTree.HoldRoot(machineData, rule, say);
      if (root == null) return;
      try
      {
        // With CommitTries at 10 and one second between tries, a staging folder that stays held
        // costs nine waits, since the tenth failure logs and breaks without waiting.
        for (var attempt = 1; attempt <= CommitTries; attempt++)
        {
          using (var staging = HeldTree.Folder(root, stagingFolder, root, rule, say, out var present))
          {
            // Each try checks again that the staging folder is there and allowed; absent or
            // refused ends the loop without removing anything.
            if (!present || staging == null) break;
          }
          // Remove returns true only when the staging folder went whole; otherwise the loop tries
          // again.
          if (HeldTree.Remove(root, stagingFolder, root, rule, say))
          {
            say("removed " + Path.Combine(root.Path, stagingFolder));
            break;
          }
          if (attempt == CommitTries)
          {
            say($"{stagingFolder} still held after {CommitTries} tries; what is left stays.");
            break;
          }
          say($"{stagingFolder} still held, try {attempt} of {CommitTries}");
          wait(TimeSpan.FromSeconds(1));
        }
        /* What was never staged is deleted where it stands. */
        if (deleteUnstaged)
        {
          // IsIn keeps StageFolder from logging a "no ... directory present" line for every folder
          // that is already gone.
          foreach (var name in FolderNames)
            if (IsIn(root, name)) StageFolder(root, null, name, rule, say);
          foreach (var (folder, entries) in EntryFolders)
            if (IsIn(root, folder)) StageEntries(root, null, folder, entries, rule, say);
        }
        // Runs whether or not deleteUnstaged is set, so entry folders emptied by the staging are
        // removed too.
        foreach (var (folder, _) in EntryFolders) HeldTree.RemoveIfEmpty(root, folder, rule, say);
      }
      catch (Exception ex) { say($"commit failed: {ex.GetType().Name}: {ex.Message}"); }
      finally { HeldTree.RemoveRootIfEmpty(root, say); }
    });
  }

  /// <summary>True when the folder holds an entry of that name.</summary>
  private static bool IsIn(HeldEntry folder, string name)
  {
    // The handle is opened only to test whether the entry exists and is released at once.
    using var entry = TakeBackNative.OpenIn(folder, name, false);
    return entry != null;
  }

  /// <summary>How many times the commit tries to remove the staging folder before giving up.</summary>
  internal const int CommitTries = 10;

  /// <summary>
  /// Removes a staging folder an earlier uninstall left behind, held open like the rest,
  /// then creates a fresh one; null when the old one cannot be cleared or the new one
  /// cannot be made.
  /// </summary>
  internal static HeldEntry PrepareStaging(HeldEntry root, string name, FolderRule rule, Action<string> say)
  {
    var path = Path.Combine(root.Path, name);
    try
    {
      using (var old = HeldTree.Folder(root, name, root, rule, say, out var present))
      {
        // Only an old staging folder that is present and handed back is removed; otherwise a new
        // one is created directly.
        if (present && old != null)
        {
          // The handle is released before Remove is asked to delete the folder it points at.
          old.Dispose();
          if (!HeldTree.Remove(root, name, root, rule, say))
          {
            say(path + " left by an earlier uninstall could not be cleared; deleting in place.");
            // A null result makes Stage delete everything in place rather than stage into the old
            // folder.
            return null;
          }
          say("removed " + path + " left by an earlier uninstall.");
        }
      }
      // The new staging folder's handle is returned open; the caller owns it and must dispose of
      // it.
      return TakeBackNative.CreateFolderIn(root, name);
    }
    catch (Exception ex)
    {
      // Any exception also yields null, so the caller's fallback is the same as for a folder that
      // could not be cleared.
      say($"could not prepare {path} ({ex.GetType().Name}: {ex.Message}); deleting in place.");
      return null;
    }
  }

  /// <summary>
  /// Runs work under the privileged connection to the service.
  /// </summary>
  internal static void Privileged(Action work)
  { TakeBackNative.Instance.Privileged(() => { work(); return 0; }); }
}
