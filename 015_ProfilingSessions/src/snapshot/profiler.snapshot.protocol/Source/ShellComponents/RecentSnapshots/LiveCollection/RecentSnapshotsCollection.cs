/*
 * Keeps live, observable lists of recent profiler snapshots in step with a persistent info
 * storage. After ForceInitialize, stored snapshots are loaded on a background task, and each
 * storage change is replayed through the dispatcher. The Process* methods then sort each snapshot,
 * keyed by its index file's full path, into a master dictionary and two event lists: visible
 * snapshots and temporary ones. Each event list has a lookup dictionary beside it for membership
 * checks, and only code holding the private read-only token can change it. Callers add and remove
 * snapshots through the storage, and the lists follow when the storage reports the change. Removal
 * can also delete snapshot files and an emptied folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Application.UI.Components;
using JetBrains.Application.Zones;
using JetBrains.Collections;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Common.Util.Snapshot.Recent;
using JetBrains.DataFlow;
using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.Profiler.ProfilingSessions.Zones;
using JetBrains.Util;
using JetBrains.Util.Logging;
using JetBrains.Util.Media.Tooltips;
using JetBrains.Util.Storage;
using JetBrains.Util.Threading.Tasks;

namespace JetBrains.Profiler.ProfilingSessions.ShellComponents.RecentSnapshots.LiveCollection
{
  [ShellComponent]
  public class RecentSnapshotsCollection : IRecentSnapshotsCollection
  {
    private static readonly ILogger ourLogger = Logger.GetLogger<RecentSnapshotsCollection>();

    /// <summary>
    /// Outside code sees both event lists as read-only; only code holding this token may add or
    /// remove items.
    /// </summary>
    private static readonly StandardPreconditions.ReadonlyToken ourReadonlyToken = new StandardPreconditions.ReadonlyToken("RecentSnapshotsCollection");

    private readonly Lifetime myLifetime;

    /// <summary>
    /// Every snapshot the storage has reported, keyed by index file full path, including hidden
    /// ones and ones whose index file is missing; ProcessAddedSnapshot uses it to drop duplicates.
    /// </summary>
    private readonly Dictionary<string, IRecentSnapshot> myAllSnapshots;

    private readonly ListEvents<IRecentSnapshot> mySnapshots;
    /// <summary>
    /// Mirrors mySnapshots by index file full path so membership checks avoid scanning the list;
    /// both must be changed together.
    /// </summary>
    private readonly Dictionary<string, IRecentSnapshot> mySnapshotsLookup;

    private readonly ListEvents<IRecentSnapshot> myTempSnapshots;
    private readonly Dictionary<string, IRecentSnapshot> myTempSnapshotsLookup;

    private readonly IRecentSnapshotsInfoStorage myInfoStorage;
    private readonly IThreading myThreading;
    /// <summary>
    /// Set by the first ForceInitialize call so that later calls do nothing.
    /// </summary>
    private bool myIsInitializeForced;

    public RecentSnapshotsCollection(Lifetime lifetime, [NotNull] ILogger logger, [NotNull] IThreading threading, [NotNull] IRecentSnapshotsInfoStorage infoStorage,
                                     [CanBeNull] IIsApplicationActiveState applicationActiveState = null)
    {
      if (infoStorage == null)
        throw new ArgumentNullException(nameof(infoStorage));

      myThreading = threading ?? throw new ArgumentNullException(nameof(threading));
      myInfoStorage = infoStorage;
      myLifetime = lifetime;

      myAllSnapshots = new Dictionary<string, IRecentSnapshot>();
      mySnapshots = new ListEvents<IRecentSnapshot>(myLifetime, "RecentSnapshotsCollection.mySnapshots").EnsureReadonly(ourReadonlyToken);
      mySnapshotsLookup = new Dictionary<string, IRecentSnapshot>();
      myTempSnapshots = new ListEvents<IRecentSnapshot>(myLifetime, "RecentSnapshotsCollection.myTempSnapshots").EnsureReadonly(ourReadonlyToken);
      myTempSnapshotsLookup = new Dictionary<string, IRecentSnapshot>();

      if (applicationActiveState != null)
      {
        // When the application becomes active again, every known snapshot is refreshed so its
        // state is re-read through the storage; deactivation (false) is ignored.
        applicationActiveState.IsApplicationActive.ToDataProvider().Subscribe(lifetime, (value) =>
        {
          if (!value)
            return;

          ourLogger.LogMessage(LoggingLevel.TRACE, "Refreshing recent snapshots");

          // Copies the values first so the loop runs over a fixed array rather than the live
          // dictionary.
          IRecentSnapshot[] recentSnapshots = myAllSnapshots.Values.ToArray();
          foreach (IRecentSnapshot recentSnapshot in recentSnapshots)
            RefreshSnapshot(recentSnapshot);
        });
      }
    }

    public ICollectionEvents<IRecentSnapshot> TempSnapshots => myTempSnapshots;

    public ICollectionEvents<IRecentSnapshot> Snapshots => mySnapshots;

    public void ForceInitialize()
    {
      if (myIsInitializeForced)
        return;

      myIsInitializeForced = true;
      // Subscribes before the load starts so that changes reported during loading are not lost; a
      // snapshot arriving by both paths is dropped the second time by ProcessAddedSnapshot. Each
      // batch is handled on the dispatcher in the order changed, added, removed.
      myInfoStorage.Changed.AdviseHandleException(myLifetime, (args) =>
      {
        myThreading.Dispatcher.BeginInvoke(myLifetime, "RecentSnapshotsCollection.ProcessStorageChange",
          () =>
          {
            foreach (IRecentSnapshot changedSnapshot in args.Changed)
              ProcessChangedSnapshot(changedSnapshot);

            foreach (IRecentSnapshot addedSnapshot in args.Added)
              ProcessAddedSnapshot(addedSnapshot);

            foreach (string removedSnapshot in args.Removed)
              ProcessRemovedSnapshot(removedSnapshot);
          });
      });

      // LoadStoredSnapshots runs on a background task, and the results are passed to
      // ProcessAddedSnapshot through ExecuteOrQueue rather than from the task thread.
      Task initTask = myThreading.Tasks.Create(myLifetime, () =>
      {
        ourLogger.LogMessage(LoggingLevel.TRACE, "Loading recent snapshots");
        IEnumerable<IRecentSnapshot> snapshots = myInfoStorage.LoadStoredSnapshots();

        myThreading.ExecuteOrQueue(myLifetime, "RecentSnapshotsCollection.ForceInitialize",
          () =>
          {
            foreach (IRecentSnapshot snapshot in snapshots)
              ProcessAddedSnapshot(snapshot);
          });
      });

      myThreading.Tasks.Start(initTask);
    }

    /// <summary>
    /// Queues a refresh on the dispatcher: the storage updates the snapshot's state first, then
    /// ProcessChangedSnapshot re-evaluates its place in both lists.
    /// </summary>
    public void RefreshSnapshot([NotNull] IRecentSnapshot snapshot)
    {
      if (snapshot == null)
        throw new ArgumentNullException(nameof(snapshot));

      myThreading.Dispatcher.BeginInvoke(myLifetime, "RecentSnapshotsCollection.RefreshSnapshot",
        () =>
        {
          myInfoStorage.RefreshSnapshot(snapshot);

          ProcessChangedSnapshot(snapshot);
        });
    }

    [NotNull]
    public IRecentSnapshot AddPreparedSnapshot([NotNull] FileSystemPath snapshotPath, [NotNull] IRecentSnapshotInfoReader reader, bool isTemporary,
      [CanBeNull] string name, [CanBeNull] DateTime? creationDate = null, [CanBeNull] DateTime? lastOpenedDate = null)
    {
      if (snapshotPath == null) throw new ArgumentNullException(nameof(snapshotPath));
      if (reader == null) throw new ArgumentNullException(nameof(reader));

      // Only the visible list is checked, comparing index paths. The lists themselves are not
      // touched here; they change only through the Changed handler wired in ForceInitialize.
      if (Snapshots.Any((a) => a.IndexFilePath == snapshotPath))
        throw new ArgumentException("Snapshot is already in list.", nameof(snapshotPath));

      return myInfoStorage.AddSnapshot(snapshotPath, reader, isTemporary, name, creationDate, lastOpenedDate);
    }

    /// <summary>
    /// The outcome depends on the arguments. A temporary snapshot with removeFromDisk has its files
    /// deleted and then its storage entry removed. A temporary one without it is only hidden. A
    /// saved one without it loses its storage entry, and a saved one with it throws. A snapshot in
    /// neither list also throws. When throwOnFail is false, a failed file deletion returns false
    /// and leaves the storage untouched.
    /// </summary>
    public bool TryRemoveSnapshot([NotNull] IRecentSnapshot snapshot, bool removeFromDisk = true, bool throwOnFail = false)
    {
      if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));

      if (!mySnapshotsLookup.ContainsKey(snapshot.IndexFilePath.FullPath) && !myTempSnapshotsLookup.ContainsKey(snapshot.IndexFilePath.FullPath))
        throw new ArgumentException("Snapshot is not in list.", nameof(snapshot));

      if (removeFromDisk && !snapshot.IsTemporary)
        throw new ArgumentException("Saved snapshots cannot be removed from disk.", nameof(snapshot));

      if (removeFromDisk && !TryRemoveSnapshotFiles(snapshot.IndexFilePath))
      {
        if (throwOnFail)
          throw new ApplicationException($"Unable to delete the snapshot: The file '{snapshot.IndexFilePath}' is locked.");

        return false;
      }

      // Only the ShowInList flag is cleared; the files and the storage entry are kept.
      if (!removeFromDisk && snapshot.IsTemporary)
      {
        snapshot.ShowInList.Value = false;
        return true;
      }

      myInfoStorage.RemoveSnapshot(snapshot.IndexFilePath);
      return true;
    }

    /// <summary>
    /// Re-evaluates membership in both lists. The visible list adds a snapshot only when ShowInList
    /// is set and its index file exists, and drops it only when ShowInList is false. The temporary
    /// list adds only when IsTemporary is set and the index file exists, and drops it only when the
    /// snapshot is not temporary. Example: a shown snapshot whose index file vanished meets neither
    /// condition, so it stays listed.
    /// </summary>
    private void ProcessChangedSnapshot(IRecentSnapshot snapshot)
    {
      ourLogger.LogMessage(LoggingLevel.TRACE, "Processing recent snapshot change", snapshot.IndexFilePath);

      Process(snapshot, snapshot.ShowInList.Value && snapshot.IsIndexFileExists.Value, !snapshot.ShowInList.Value, mySnapshots, mySnapshotsLookup);
      Process(snapshot, snapshot.IsTemporary && snapshot.IsIndexFileExists.Value, !snapshot.IsTemporary, myTempSnapshots, myTempSnapshotsLookup);

      return;

      void Process(IRecentSnapshot recentSnapshot, bool shouldBeAdded, bool shouldBeRemoved, ListEvents<IRecentSnapshot> snapshots,
        Dictionary<string, IRecentSnapshot> snapshotsLookup)
      {
        if (shouldBeAdded)
        {
          // Adds only if absent, so repeated change notifications do not create duplicate entries.
          if (!snapshotsLookup.TryGetValue(recentSnapshot.IndexFilePath.FullPath, out IRecentSnapshot _))
          {
            snapshotsLookup.Add(recentSnapshot.IndexFilePath.FullPath, recentSnapshot);
            snapshots.Add(recentSnapshot, ourReadonlyToken);
            return;
          }
        }
        else if (shouldBeRemoved)
        {
          if (snapshotsLookup.TryGetValue(recentSnapshot.IndexFilePath.FullPath, out IRecentSnapshot existingSnapshot))
          {
            snapshotsLookup.Remove(existingSnapshot.IndexFilePath.FullPath);
            snapshots.Remove(existingSnapshot, ourReadonlyToken);
          }
        }
      }
    }

    /// <summary>
    /// Each new snapshot is recorded in myAllSnapshots even when its index file is missing, so
    /// activation refreshes still reach it and ProcessChangedSnapshot can list it later. Only
    /// snapshots with an existing index file enter the lists now, and one snapshot may appear in
    /// both.
    /// </summary>
    private void ProcessAddedSnapshot(IRecentSnapshot snapshot)
    {
      ourLogger.LogMessage(LoggingLevel.TRACE, "Processing recent snapshot add", snapshot.IndexFilePath);

      if (myAllSnapshots.ContainsKey(snapshot.IndexFilePath.FullPath))
        return;

      myAllSnapshots.Add(snapshot.IndexFilePath.FullPath, snapshot);
      if (!snapshot.IsIndexFileExists.Value)
        return;

      if (snapshot.ShowInList.Value)
      {
        mySnapshotsLookup.Add(snapshot.IndexFilePath.FullPath, snapshot);
        mySnapshots.Add(snapshot, ourReadonlyToken);
      }

      if (snapshot.IsTemporary)
      {
        myTempSnapshotsLookup.Add(snapshot.IndexFilePath.FullPath, snapshot);
        myTempSnapshots.Add(snapshot, ourReadonlyToken);
      }
    }

    /// <summary>
    /// The id is looked up as the index file full path, the same key used by every dictionary here.
    /// </summary>
    private void ProcessRemovedSnapshot(string snapshotId)
    {
      ourLogger.LogMessage(LoggingLevel.TRACE, "Processing recent snapshot remove", snapshotId);

      myAllSnapshots.Remove(snapshotId);

      if (mySnapshotsLookup.TryGetValue(snapshotId, out IRecentSnapshot snapshot))
      {
        mySnapshotsLookup.Remove(snapshotId);
        mySnapshots.Remove(snapshot, ourReadonlyToken);
      }

      if (myTempSnapshotsLookup.TryGetValue(snapshotId, out IRecentSnapshot tempSnapshot))
      {
        myTempSnapshotsLookup.Remove(snapshotId);
        myTempSnapshots.Remove(tempSnapshot, ourReadonlyToken);
      }
    }

    /// <summary>
    /// Returns false without deleting anything when any snapshot file is locked for write.
    /// Otherwise it deletes the snapshot, then tries to remove its folder if empty, ignoring errors
    /// from that last step. A missing index file falls back to deleting leftover files by name.
    /// </summary>
    private bool TryRemoveSnapshotFiles(FileSystemPath indexFile)
    {
      if (!indexFile.ExistsFile)
        return TryRemoveSnapshotArtifacts(indexFile);

      if (JetBrains.Profiler.Snapshot.Storage.SnapshotUtil.GetFiles(indexFile).Any(JetBrains.Common.Util.FilesEx.IsFileLockedForWrite))
        return false;

      try
      {
        Profiler.Snapshot.Storage.SnapshotUtil.Delete(Application.Progress.NullProgressIndicator.Instance, indexFile);
        ourLogger.CatchIgnore(() => TryDeleteDirectoryIfEmpty(indexFile.Directory));
      }
      catch (Exception e)
      {
        ourLogger.LogException(e);
        return false;
      }

      return true;
    }

    private bool TryRemoveSnapshotArtifacts(FileSystemPath indexFile)
    {
      bool hasLockedFiles = false;
      // Materialized before deletion starts. Matches files in the same folder named after the
      // index file plus a dot and any suffix. Each is deleted on its own, so one locked file does
      // not stop the others, but it keeps the folder and makes the result false.
      foreach (FileSystemPath file in indexFile.Directory.GetChildFiles(indexFile.Name + ".*").ToArray())
        try
        {
          FileSystemPathEx.Delete(file);
        }
        catch (Exception e)
        {
          ourLogger.LogException(e);
          hasLockedFiles = true;
        }
      ;

      if (!hasLockedFiles)
        ourLogger.CatchIgnore(() => TryDeleteDirectoryIfEmpty(indexFile.Directory));

      return !hasLockedFiles;
    }

    /// <summary>
    /// Deletes the folder non-recursively, and only when it holds no files and no subfolders.
    /// </summary>
    private void TryDeleteDirectoryIfEmpty(FileSystemPath directory)
    {
      if (!directory.IsValidAndExistDirectory())
        return;

      if (System.IO.Directory.GetFiles(directory.FullPath).Length == 0 && System.IO.Directory.GetDirectories(directory.FullPath).Length == 0)
        System.IO.Directory.Delete(directory.FullPath, false);
    }
  }
}
