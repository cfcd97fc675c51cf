/*
 * Tracks one profiling session at a time from core events and reports its transitions through
 * three signals. A core connection opens a session through the shared CurrentSessionTracker if
 * none is active, then registers that process with it. Each finished snapshot is turned into an
 * artefact by the tracker and announced. Profiling completion closes the session.
 */
using System;
using JetBrains.DataFlow;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Identities;
using JetBrains.Profiler.Profile;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.ProfilingInstance;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  /// <summary>
  /// Smart, independent object which tracks a session according to core's events,
  /// assuming that there is only one core
  /// </summary>
  /// <remarks>This class assumes that the main thread has already been switched</remarks>
  public class CoreEventsControlled : ICurrentSessionController, IProfilerResultsHandler
  {
    /// <summary>
    /// All session state lives in the tracker. Its HasActiveSession flag decides whether sessions
    /// are started or signals fired.
    /// </summary>
    private readonly CurrentSessionTracker myTracker;
    private readonly ILogger myLogger = JetBrains.Util.Logging.Logger.GetLogger(typeof(CoreEventsControlled));
    private readonly ProfileConfiguration myConfig;

    public CoreEventsControlled(CurrentSessionTracker tracker, ProfileConfiguration config)
    {
      myTracker = tracker;
      myConfig = config;
      SnapshotDone = new Signal<Pair<IRecentSnapshot, ProfileeProcessInfo>>("CoreEventsControlled.SnapshotDone");
      SessionFinished = new Signal<SessionData>("CoreEventsControlled.SessionFinished");
      SessionCreated = new Signal<SessionData>("CoreEventsControlled.SessionCreated");
    }

    public ISignal<SessionData> SessionCreated { get; }

    public ISignal<SessionData> SessionFinished { get; }

    public ISignal<Pair<IRecentSnapshot, ProfileeProcessInfo>> SnapshotDone { get; }

    public SessionData Data
    {
      get
      {
        // Session data is only readable between starting and finishing a session. Outside that
        // window it throws rather than returning tracker data.
        if (!myTracker.HasActiveSession)
          throw new ApplicationException("Unable to access session data when the session is not active");
        return myTracker.Data;
      }
    }

    #region IProfilerResultsHandler

    /// <summary>
    /// Alerts and log completion are accepted but ignored. Only snapshots and lifecycle calls
    /// affect the session.
    /// </summary>
    public void OnHostAlert(AlertEventArgs args)
    {
    }

    public void OnCoreAlert(AlertEventArgs args, int processId, string executable)
    {
    }

    public void OnLogDone(LogDoneEventArgs args, ProfileeProcessInfo processInfo)
    {
    }

    public void OnSnapshotDone(SnapshotDoneEventArgs args, ProfileeProcessInfo profileeProcessInfo)
    {
      myLogger.Verbose("OnSnapshotDone");
      // The tracker builds the artefact first, so subscribers receive it paired with the
      // originating process info.
      var recentSnapshot = myTracker.CreateArtefact(args, profileeProcessInfo);
      SnapshotDone.Fire(Pair.Of(recentSnapshot, profileeProcessInfo));
    }

    #endregion IProfilerResultsHandler

    public void StartNewSession()
    {
      myLogger.Verbose("StartNewSession");
      // While a session is active, repeated calls neither create a new session nor fire
      // SessionCreated.
      if (!myTracker.HasActiveSession)
        SessionCreated.Fire(myTracker.StartNewSession(myConfig));
    }

    public void OnCoreConnected(CoreIdentity coreIdentity, ProfileeProcessInfo profileeProcessInfo)
    {
      myLogger.Verbose("OnCoreConnected");
      // Only the first core to connect in a session starts it. Later cores are added to the same
      // session, so several processes can share one.
      if (!myTracker.HasActiveSession)
        StartNewSession();
      myTracker.AddProfiledProcess(coreIdentity.ProcessGuid, profileeProcessInfo.Executable);
    }

    public virtual void OnProfilingFinished(ExitCodeGetter exitCodeGetter)
    {
      myLogger.Verbose("OnProfilingFinished");

      // A null result fires no SessionFinished.
      var session = myTracker.FinishCurrentSession();
      if (session != null)
        SessionFinished.Fire(session);
    }
  }
}
