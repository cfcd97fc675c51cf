using System;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Common.Util.Snapshot.Recent;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Identities;
using JetBrains.Profiler.Profile;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.Profiler.ProfilingSessions.Util;
using JetBrains.ProfilingInstance;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  /// <summary>
  /// Wraps SessionData to handle any changes of it, to post snapshots in RecentSnapshots,
  /// and store it in sessions folder.
  /// Assumes that the process of profiling is sequential, so it is not thread safe and must be protected externally.
  /// </summary>
  /// <remarks>This class works only in the main thread</remarks>
  [ThreadUnsafe]
  public class CurrentSessionTracker
  {
    [NotNull] private readonly IThreading myThreading;

    [NotNull] private readonly FileSystemPath mySessionFolder;

    private SessionData mySessionData; // is not null when the session has started its profiling

    private readonly ISessionErrorsHandler myErrorsHandler;

    private readonly IRecentSnapshotsCollection mySnapshotsCollection;

    private readonly IRecentSnapshotInfoReader myRecentSnapshotInfoReader;

    private readonly ISnapshotsSettingsProvider mySettingsProvider;

    public CurrentSessionTracker([NotNull] IThreading threading, [NotNull] FileSystemPath sessionFolder,
      ISessionErrorsHandler sessionErrorsHandler,
      IRecentSnapshotsCollection snapshotsCollection,
      IRecentSnapshotInfoReader recentSnapshotInfoReader,
      ISnapshotsSettingsProvider settingsProvider)
    {
      myThreading = threading;
      mySessionFolder = sessionFolder;
      myErrorsHandler = sessionErrorsHandler;
      mySnapshotsCollection = snapshotsCollection;
      myRecentSnapshotInfoReader = recentSnapshotInfoReader;
      mySettingsProvider = settingsProvider;
    }

    /// <summary>
    /// Needs an active session: mySessionData is dereferenced without a check, so StartNewSession
    /// must have run first.
    /// </summary>
    public void AddProfiledProcess(Guid coreIdentityProcessGuid, string profileeExecutable)
    {
      mySessionData.AddProfiledProcess(coreIdentityProcessGuid, profileeExecutable);
    }


    /// <summary>
    /// The configuration is serialised to XML and only the document's first child is handed to the
    /// session. Any existing session is replaced without being finished, so callers check
    /// HasActiveSession first.
    /// </summary>
    public SessionData StartNewSession(ProfileConfiguration config)
    {
      var document = HostXmlUtil.ToXmlDocument(config);
      var xmlElement = document.FirstChild;

      return mySessionData = SessionData.CreateSession(myThreading, mySessionFolder, xmlElement);
    }


    /// <summary>
    /// True from StartNewSession until FinishCurrentSession.
    /// </summary>
    public bool HasActiveSession => mySessionData != null;

    public SessionData Data => mySessionData;

    /// <summary>
    /// Key method to handle process of profiling
    /// </summary>
    public IRecentSnapshot CreateArtefact(SnapshotDoneEventArgs args, ProfileeProcessInfo profilee)
    {
      // A null args and a missing IndexFile both give the same ArgumentNullException.
      var indexFileName = args?.IndexFile;
      if (indexFileName == null)
        throw new ArgumentNullException(nameof(indexFileName));
      if (profilee == null)
        throw new ArgumentNullException(nameof(profilee));

      // When the move fails, the error is reported and the path returned by MoveSnapshotToStore is
      // still used.
      var newFile = SessionsUtil.MoveSnapshotToStore(indexFileName, mySettingsProvider.CurrentSnapshotsStore.Value, out var moved);
      if (!moved)
        myErrorsHandler.MoveToStorageFailed(newFile.FullPath); // still can use the original file

      if (mySessionData == null)
        throw new InvalidOperationException("Empty session");

      // The snapshot is added to the recent-snapshots collection and the resulting entry is
      // returned to the caller.
      return mySnapshotsCollection.AddPreparedSnapshot(newFile, myRecentSnapshotInfoReader, true,
        null);
    }

    /// <summary>
    /// Finishes the current session, if any
    /// </summary>
    [CanBeNull]
    public SessionData FinishCurrentSession()
    {
      // The field is cleared after Finish, so a second call returns null and the session is
      // finished only once.
      var sessionData = mySessionData;
      sessionData?.Finish();
      mySessionData = null;
      return sessionData;
    }
  }
}
