/*
 * Gives the same per-session handling as the core-event variant, but the session's end is tied to
 * a Lifetime instead of the profiling-finished callback. Terminating the lifetime finishes the
 * tracker's session and raises SessionFinished. OnProfilingFinished only logs, so every core that
 * connects while the lifetime is alive joins one session. The configuration comes from
 * SetProfileConfiguration. It must be set before the first core connects or StartNewSession runs,
 * because it is passed to the tracker as it stands.
 */
using System;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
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
  /// Smart, independent object which tracks a session according to profilers main thread life time
  /// This class assumes that we always start profiling, when the lifetime is alive.
  /// </summary>
  public class LifetimeControlled : ICurrentSessionController, IProfilerResultsHandler
  {
    protected readonly CurrentSessionTracker myTracker;
    private readonly ILogger myLogger = JetBrains.Util.Logging.Logger.GetLogger(typeof(LifetimeControlled));

    /// <summary>
    /// Null until SetProfileConfiguration is called. Not readonly, so it can be replaced; each new
    /// session uses the value current at its start.
    /// </summary>
    protected ProfileConfiguration myConfig;

    public LifetimeControlled(Lifetime lifetime, CurrentSessionTracker tracker)
    {
      myTracker = tracker;
      SnapshotDone = new Signal<Pair<IRecentSnapshot, ProfileeProcessInfo>>("LifetimeControlled.SnapshotDone");
      SessionFinished = new Signal<SessionData>("LifetimeControlled.SessionFinished");
      SessionCreated = new Signal<SessionData>("LifetimeControlled.SessionCreated");

      // Terminating the lifetime is the only path that closes a session in this class. The null
      // check skips SessionFinished when no session was ever started.
      lifetime.OnTermination(() =>
      {
        var session = myTracker.FinishCurrentSession();
        if (session != null)
          SessionFinished.Fire(session);
      });
    }

    public ISignal<SessionData> SessionCreated { get; }

    public ISignal<SessionData> SessionFinished { get; }

    public ISignal<Pair<IRecentSnapshot, ProfileeProcessInfo>> SnapshotDone { get; }

    public SessionData Data
    {
      get
      {
        if (!myTracker.HasActiveSession)
          throw new ApplicationException("Unable to access session data when the session is not active");
        return myTracker.Data;
      }
    }

    public void SetProfileConfiguration(ProfileConfiguration config)
    {
      myConfig = config;
    }


    public void OnSnapshotDone(SnapshotDoneEventArgs args, ProfileeProcessInfo profileeProcessInfo)
    {
      myLogger.Verbose("OnSnapshotDone");

      // Throws when args, its IndexFile or the process info is null, or when no session is active;
      // SnapshotDone is then not fired.
      var recentSnapshot = myTracker.CreateArtefact(args, profileeProcessInfo);
      SnapshotDone.Fire(Pair.Of(recentSnapshot, profileeProcessInfo));
    }

    public void StartNewSession()
    {
      myLogger.Verbose("StartNewSession");
      // Repeated calls while a session is active do nothing, so SessionCreated fires once per
      // session.
      if (!myTracker.HasActiveSession)
        SessionCreated.Fire(myTracker.StartNewSession(myConfig));
    }

    public void OnCoreConnected(CoreIdentity coreIdentity, ProfileeProcessInfo profileeProcessInfo)
    {
      myLogger.Verbose("OnCoreConnected");
      if (!myTracker.HasActiveSession)
        StartNewSession();
      // Records the process under the core's ProcessGuid, not its CoreGuid.
      myTracker.AddProfiledProcess(coreIdentity.ProcessGuid, profileeProcessInfo.Executable);
    }

    /// <summary>
    /// Ends nothing here; overriders can add behaviour, but the session stays open until the
    /// lifetime terminates.
    /// </summary>
    public virtual void OnProfilingFinished(ExitCodeGetter exitCodeGetter)
    {
      myLogger.Verbose("OnProfilingFinished");
    }

    public void OnHostAlert(AlertEventArgs args)
    {
    }

    public void OnCoreAlert(AlertEventArgs args, int processId, string executable)
    {
    }

    public void OnLogDone(LogDoneEventArgs args, ProfileeProcessInfo processInfo)
    {
    }
  }
}
