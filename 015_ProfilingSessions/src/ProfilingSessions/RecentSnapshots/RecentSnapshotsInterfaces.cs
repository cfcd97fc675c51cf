/*
 * Declares the contracts of the recent-snapshots list: a snapshot record, a collection that
 * exposes saved and temporary snapshots as collection events, and a storage underneath that loads,
 * adds, removes and refreshes records and has a Changed signal. A record mixes fixed facts of a
 * run (start and end times, process name, command line, temporary flag) with IProperty values that
 * can change and be observed, such as name, favourite flag, last access, size and whether the
 * index file exists; Configuration and Modules may be null. Adding takes the snapshot path, an
 * info reader and optional creation and last-opened dates; the collection and storage return the
 * new record, while the writer returns nothing.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Common.Util.Snapshot.Recent;
using JetBrains.DataFlow;
using JetBrains.Profiler.Configuration;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.RecentSnapshots
{
  public interface IRecentSnapshot
  {
    FileSystemPath IndexFilePath { get; }
    IProperty<string> Name { get; }
    IProperty<bool> IsFavorite { get; }
    IProperty<DateTime> LastAccessDate { get; }
    IProperty<bool> ShowInList { get; }
    IProperty<bool> IsIndexFileExists { get; }
    DateTime StartTimeUtc { get; }
    DateTime EndTimeUtc { get; }
    bool IsTemporary { get; }
    IProperty<long> Size { get; }
    string ProcessName { get; }
    string CommandLine { get; }
    [CanBeNull] ProfileConfiguration Configuration { get; }
    [CanBeNull] IEnumerable<FileSystemPath> Modules { get; }
  }

  public interface IRecentSnapshotsCollection
  {
    ICollectionEvents<IRecentSnapshot> Snapshots { get; }
    ICollectionEvents<IRecentSnapshot> TempSnapshots { get; }
    void ForceInitialize();
    void RefreshSnapshot(IRecentSnapshot snapshot);
    IRecentSnapshot AddPreparedSnapshot(FileSystemPath snapshotPath, IRecentSnapshotInfoReader reader, bool isTemporary,
      string name, DateTime? creationDate = null, DateTime? lastOpenedDate = null);
    bool TryRemoveSnapshot(IRecentSnapshot snapshot, bool removeFromDisk = true, bool throwOnFail = false);
  }

  public interface IRecentSnapshotsInfoStorageWriter
  {
    void AddSnapshot(FileSystemPath snapshotPath, IRecentSnapshotInfoReader reader, bool isTemporary, string name, DateTime? creationDate, DateTime? lastOpenedDate);
  }

  /// <summary>The recent snapshots kept: loaded, added, removed, refreshed from their files; tells each change.</summary>
  public interface IRecentSnapshotsInfoStorage
  {
    ISignal<RecentSnapshotStorageChange> Changed { get; }
    IEnumerable<IRecentSnapshot> LoadStoredSnapshots();
    bool ContainsSnapshot(FileSystemPath snapshotPath);
    IRecentSnapshot AddSnapshot(FileSystemPath snapshotPath, IRecentSnapshotInfoReader reader, bool isTemporary, string name, DateTime? creationDate, DateTime? lastOpenedDate);
    bool RemoveSnapshot(FileSystemPath snapshotPath);
    void RefreshSnapshot(IRecentSnapshot snapshot);
  }
}
