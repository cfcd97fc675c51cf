/*
 * Builds CurrentSessionTracker instances for a given session folder. The shell component receives
 * threading, the session errors handler, the recent-snapshots collection, the snapshot info reader
 * and the settings provider once, through its constructor. It then passes those same instances
 * into every tracker it builds, so only the folder differs from one tracker to the next.
 */
using JetBrains.Application;
using JetBrains.Application.Threading;
using JetBrains.Common.Util.Snapshot.Recent;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Util;
using JetBrains.Annotations;

namespace JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions
{
  [ShellComponent]
  public class CurrentSessionTrackerBuilder
  {
    [NotNull] private readonly IThreading myThreading;
    [NotNull] private readonly ISessionErrorsHandler mySessionErrorsHandler;
    [NotNull] private readonly IRecentSnapshotsCollection mySnapshotsCollection;
    [NotNull] private readonly IRecentSnapshotInfoReader myRecentSnapshotInfoReader;
    [NotNull] private readonly ISnapshotsSettingsProvider mySettingsProvider;

    public CurrentSessionTrackerBuilder
    (
      [NotNull] IThreading threading,
      [NotNull] ISessionErrorsHandler sessionErrorsHandler,
      [NotNull] IRecentSnapshotsCollection snapshotsCollection,
      [NotNull] IRecentSnapshotInfoReader recentSnapshotInfoReader,
      [NotNull] ISnapshotsSettingsProvider settingsProvider
    )
    {
      // Each dependency is checked here, so a missing one raises ArgumentNullException when the
      // component is constructed rather than later inside Build.
      myThreading = threading ?? throw new System.ArgumentNullException(nameof(threading));
      mySessionErrorsHandler =
        sessionErrorsHandler ?? throw new System.ArgumentNullException(nameof(sessionErrorsHandler));
      mySnapshotsCollection =
        snapshotsCollection ?? throw new System.ArgumentNullException(nameof(snapshotsCollection));
      myRecentSnapshotInfoReader = recentSnapshotInfoReader ??
                                   throw new System.ArgumentNullException(nameof(recentSnapshotInfoReader));
      mySettingsProvider = settingsProvider ?? throw new System.ArgumentNullException(nameof(settingsProvider));
    }

    /// <summary>
    /// A new tracker is created on each call and nothing is cached, so two calls with the same
    /// folder give two separate trackers; sessionFolder itself is not checked for null here.
    /// </summary>
    public CurrentSessionTracker Build([NotNull] FileSystemPath sessionFolder)
    {
      return new CurrentSessionTracker(myThreading, sessionFolder, mySessionErrorsHandler, mySnapshotsCollection,
        myRecentSnapshotInfoReader, mySettingsProvider);
    }
  }
}
