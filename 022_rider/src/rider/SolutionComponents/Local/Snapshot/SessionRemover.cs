/*
 * Deletes a recent snapshot by first closing it if it is open, then removing it from the recent
 * snapshots collection.
 */
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.Profiler.EtwManagement;
using JetBrains.Profiler.ProfilingSessions;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.ProjectModel;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local.Snapshot
{
  [SolutionComponent]
  public class SessionRemover : ISessionRemover
  {
    [NotNull] private readonly RiderDotTraceSnapshotManager mySnapshotManager;
    private readonly IRecentSnapshotsCollection mySnapshotsCollection;

    public SessionRemover([NotNull] RiderDotTraceSnapshotManager snapshotManager, [NotNull] IRecentSnapshotsCollection snapshotsCollection)
    {
      mySnapshotManager = snapshotManager;
      mySnapshotsCollection = snapshotsCollection;
    }

    public bool TryDeleteSnapshot(IRecentSnapshot snapshot)
    {
      // The close result is ignored, so a snapshot that isn't open is still removed.
      mySnapshotManager.TryCloseSnapshot(snapshot.IndexFilePath);

      // The returned result comes only from the collection removal.
      return mySnapshotsCollection.TryRemoveSnapshot(snapshot, true, false);
    }
  }
}
