/*
 * Deletes temporary snapshots when the component's lifetime ends. The constructor reads two
 * cleanup settings and registers DeleteExpiredSnapshots to run when a lifetime nested in the given
 * one terminates, reading the settings' values at that moment. The deletion pass first picks
 * broken snapshots and those not accessed within the age limit. It then adds the least recently
 * accessed ones until the total size fits the size limit, and removes each through the recent
 * snapshots collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Collections;
using JetBrains.Common.Util;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.Profiler.ProfilingSessions.ShellComponents.RecentSnapshots.LiveCollection
{
  [ShellComponent]
  public class TempStorageCleanupComponent
  {
    private readonly IRecentSnapshotsCollection myRecentSnapshotsCollection;

    private readonly IProperty<int> myExpirationTimePeriod;
    private readonly IProperty<int> myStorageSizeLimit;

    private readonly ILogger myLogger = Logger.GetLogger<TempStorageCleanupComponent>();


    public TempStorageCleanupComponent(Lifetime lifetime,
      [NotNull] ISnapshotsSettingsProvider settingsProvider,
      [NotNull] IRecentSnapshotsCollection recentSnapshotsCollection)
    {
      if (settingsProvider == null)
        throw new ArgumentNullException(nameof(settingsProvider));

      myRecentSnapshotsCollection = recentSnapshotsCollection ?? throw new ArgumentNullException(nameof(recentSnapshotsCollection));

      myExpirationTimePeriod = settingsProvider.CleanupThreshold;
      myStorageSizeLimit = settingsProvider.CleanupSizeThreshold;

      LifetimeDefinition nested = lifetime.CreateNested();
      nested.Lifetime.OnTermination(() =>
      {
        DeleteExpiredSnapshots(myRecentSnapshotsCollection, myExpirationTimePeriod.Value, myStorageSizeLimit.Value, myLogger);
      });
    }


    /// <summary>
    /// Only temporary snapshots from the visible list are considered, and a limit of zero or less
    /// disables its check. Example: with expirationPeriodLimit 7, anything last accessed before UTC
    /// midnight seven days ago is removed. With storageSizeLimit 2 the budget is 2 × 1024 × 1024 ×
    /// 1024 = 2147483648 bytes, and the oldest-accessed remaining snapshots are added until the
    /// total is at or under it.
    /// </summary>
    public static void DeleteExpiredSnapshots(IRecentSnapshotsCollection recentSnapshotsCollection, int expirationPeriodLimit, int storageSizeLimit, ILogger logger)
    {
      var snapshotsToDelete = new List<IRecentSnapshot>();

      var expirationDate = expirationPeriodLimit > 0
        ? DateTime.UtcNow.Date - TimeSpan.FromDays(expirationPeriodLimit)
        : DateTime.MinValue;

      var tmpSnapshots = recentSnapshotsCollection.Snapshots.Where((snapshot) => snapshot.IsTemporary).ToArray();
      var totalSize = tmpSnapshots.Sum((snapshot) => (ulong)snapshot.Size.Value);
      foreach (var tmpSnapshot in tmpSnapshots)
      {
        if (tmpSnapshot.IsBroken())
        {
          snapshotsToDelete.Add(tmpSnapshot);
          continue;
        }

        if (expirationPeriodLimit > 0 && tmpSnapshot.LastAccessDate.Value < expirationDate)
        {
          snapshotsToDelete.Add(tmpSnapshot);
          totalSize -= (ulong)tmpSnapshot.Size.Value;
        }
      }


      if (storageSizeLimit > 0)
      {
        var sizeLimit = (ulong)storageSizeLimit * 1024 * 1024 * 1024;

        if (totalSize > sizeLimit)
        {
          foreach (var tmpSnapshot in tmpSnapshots.OrderBy((snapshot) => snapshot.LastAccessDate.Value))
          {
            if (snapshotsToDelete.Contains(tmpSnapshot))
              continue;

            snapshotsToDelete.Add(tmpSnapshot);
            totalSize -= (ulong)tmpSnapshot.Size.Value;

            if (totalSize <= sizeLimit)
              break;
          }
        }
      }

      foreach (var tempSnapshot in snapshotsToDelete)
      {
        // Each removal also deletes the snapshot's files; failures are swallowed so one snapshot
        // cannot stop the rest.
        logger.CatchSilent(() => recentSnapshotsCollection.TryRemoveSnapshot(tempSnapshot));
      }
    }
  }
}
