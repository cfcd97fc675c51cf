/*
 * Starts, tracks and tears down ETW-backed profiling sessions for processes and, if asked, for
 * their child processes, nesting each session under lifetimes so that ending a parent ends
 * everything below it. CreateSession registers every session in the shared events object's
 * Sessions collection and removes it when its session lifetime ends. A detach lifetime, stored in
 * myDetachLifetimes, lets DetachSession end a session's collection by id. Both start paths first
 * check that the ETW collector host is running, then the process filter and the profile-anything
 * state; in the attach path a filtered or disabled process gets an empty persisted session
 * instead. Child monitors run under a monitoring lifetime that StopMonitoringAsync replaces, and
 * work coming from monitor callbacks and session-finished events is marshalled to the STA
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DPA.Plugin.Assembler;
using DPA.Plugin.DpaCollector.Etw;
using DPA.Plugin.EtwStreamingDal;
using DPA.Plugin.Implementation.Inspector.Inspections;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.Common.Util.Tasks;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;
using RunActionState = System.ValueTuple<JetBrains.Lifetimes.LifetimeDefinition, JetBrains.Lifetimes.LifetimeDefinition>;
using StartActionState = System.ValueTuple<JetBrains.Lifetimes.Lifetime, JetBrains.Lifetimes.LifetimeDefinition>;

namespace DPA.Plugin.Implementation
{
  [UsedImplicitly]
  public class SessionsController : ISessionsController
  {
    /// <summary>
    /// Nested under the constructor's lifetime and parent of every session and monitoring lifetime,
    /// so ending it tears all of them down.
    /// </summary>
    private readonly Lifetime myLifetime;
    [NotNull]
    private readonly ISessionsControllerEvents mySessionsControllerEvents;
    /// <summary>
    /// StopMonitoringAsync terminates this and at once defines a fresh one, so after construction
    /// there is always a live definition for new child monitors.
    /// </summary>
    private LifetimeDefinition myCurrentMonitoringLifetimeDefinition;
    private readonly Lazy<IChildProcessesMonitor> myChildProcessesMonitor;
    private readonly Lazy<IDpaSessionController> myEtwSessionController;
    private readonly SessionScopeFactory mySessionScopeFactory;
    private readonly IProcessFilterService myProcessFilterService;
    [NotNull]
    private readonly IProfileAnythingMonitoringService myProfileAnythingMonitoringService;
    private readonly IStaThreadDispatcher myStaThreadDispatcher;
    [NotNull]
    private readonly ISuspicionCache mySuspicionCache;
    private readonly IDpaEtwCollectorStatus myEtwCollectorStatus;
    /// <summary>
    /// Session id to detach lifetime definition. CreateDetachLifetimeDefinition adds entries for as
    /// long as the session lifetime lives, and Add throws on a duplicate id; CreateEmptySession
    /// writes through the indexer instead.
    /// </summary>
    private readonly Dictionary<SessionId, LifetimeDefinition> myDetachLifetimes = new Dictionary<SessionId, LifetimeDefinition>();
    private static readonly ILogger ourLogger = Logger.GetLogger<SessionsController>();

    /// <summary>
    /// The lifetime passed in is the session lifetime that CreateSession has just defined.
    /// </summary>
    public delegate IEtwSession SessionScopeFactory(ProcessInfo processInfo, Lifetime lifetime);

    public SessionsController(
      Lifetime lifetime,
      [NotNull] ISessionsControllerEvents sessionsControllerEvents,
      [NotNull] Lazy<IChildProcessesMonitor> childProcessesMonitor,
      [NotNull] Lazy<IDpaSessionController> etwSessionController,
      [NotNull] SessionScopeFactory sessionScopeFactory,
      [NotNull] IProcessFilterService processFilterService,
      [NotNull] IProfileAnythingMonitoringService profileAnythingMonitoringService,
      [NotNull] IStaThreadDispatcher staThreadDispatcher,
      [NotNull] ISuspicionCache suspicionCache,
      [NotNull] IDpaEtwCollectorStatus etwCollectorStatus
    )
    {
      // This must be set before SetNextMonitoringLifetime runs, because the monitoring lifetime is
      // defined under it.
      myLifetime = Lifetime.Define(lifetime, "SessionsController", null).Lifetime;
      if (suspicionCache == null) throw new ArgumentNullException(nameof(suspicionCache));
      SetNextMonitoringLifetime();
      mySessionsControllerEvents = sessionsControllerEvents ?? throw new ArgumentNullException(nameof(sessionsControllerEvents)) ;
      myChildProcessesMonitor = childProcessesMonitor ?? throw new ArgumentNullException(nameof(childProcessesMonitor));
      myEtwSessionController = etwSessionController ?? throw new ArgumentNullException(nameof(etwSessionController));
      mySessionScopeFactory = sessionScopeFactory ?? throw new ArgumentNullException(nameof(sessionScopeFactory));
      myProcessFilterService = processFilterService ?? throw new ArgumentNullException(nameof(processFilterService));  
      myProfileAnythingMonitoringService = profileAnythingMonitoringService ?? throw new ArgumentNullException(nameof(profileAnythingMonitoringService));
      myStaThreadDispatcher = staThreadDispatcher ?? throw new ArgumentNullException(nameof(staThreadDispatcher));
      mySuspicionCache = suspicionCache;
      myEtwCollectorStatus = etwCollectorStatus ?? throw new ArgumentNullException(nameof(etwCollectorStatus));
    }

    public Task StopMonitoringAsync()
    {
      // This ends the child monitors started under the current lifetime. Sessions hang under
      // myLifetime, not under this lifetime, so they keep running.
      myCurrentMonitoringLifetimeDefinition.Terminate();
      SetNextMonitoringLifetime();
      return Task.CompletedTask;
    }

    private Lifetime CurrentMonitoringLifetime => myCurrentMonitoringLifetimeDefinition.Lifetime;

    private void SetNextMonitoringLifetime()
    {
      myCurrentMonitoringLifetimeDefinition = Lifetime.Define(myLifetime, "MonitoringLifetime", null);
    }

    public Task<StartedSessionInfo?> TryStartSuspendedRunSessionAsync(
      ProcessInfo processInfo,
      bool attachChildren,
      bool createDetacher
    )
    {
      // Runs synchronously on the caller's thread and wraps the result.
      return Task.FromResult(
        TryStartSuspendedRunSession(processInfo, attachChildren, createDetacher));
    }

    /// <summary>
    /// Returns null when the process is filtered out and throws SessionStartException when the
    /// collector host is not running.
    /// </summary>
    private StartedSessionInfo? TryStartSuspendedRunSession(
      ProcessInfo processInfo,
      bool attachChildren,
      bool createDetacher)
    {
      ourLogger.Info("TryStartSuspendedRunSession {0}, attachChildren: {1}", processInfo, attachChildren);
      if (!myEtwCollectorStatus.IsHostRunning())
      {
        ourLogger.Info("TryStartSuspendedRunSession no etw host running");
        throw new SessionStartException(SessionStartException.Cause.EtwCollectorNotStarted);
      }
      if (!ShouldStartSession(processInfo.ExePath))
      {
        ourLogger.Verbose("Filtered");
        return default;
      }
      var session = CreateSession(myLifetime, processInfo, out var sessionLifetime);

      ourLogger.Verbose("Started, SessionId:{0}", session.Id);

      var detachLifetime = CreateDetachLifetimeDefinition(session.Id, sessionLifetime).Lifetime;

      // The detacher is only wired in on request; ending the detach lifetime then calls Detach,
      // and its EventName goes into the result.
      IDetacher detacher = null;
      if (createDetacher)
      {
        detacher = session.Detacher;
        detachLifetime.OnTermination(() => { detacher.Detach(); });
      }

      // Captured now, so a header that arrives after StopMonitoringAsync sees the terminated
      // lifetime and MonitorChildren returns early instead of using the replacement.
      var monitoringLifetime = CurrentMonitoringLifetime;
      if (attachChildren)
      {
        // Any failure while setting up child monitoring is logged and swallowed, so the session
        // still starts.
        ourLogger.CatchIgnore(() =>
        {
          InitChildProcessMonitor();
          // The parent pid for child monitoring comes from the session header, not from
          // processInfo.
          session.StreamingDataProvider.OnSessionHeader
            .Advise(sessionLifetime, header =>
            {
              MonitorChildren(monitoringLifetime, session.Id, header.ProcessId);
            });
        });
      }

      session.Start();

      return new StartedSessionInfo
      {
        SessionId = session.Id,
        Handle = InterProcessHandle.CreateForCurrentProcess(session.StreamingStorage.StorageFileHandle),
        DetachEventName = detacher?.EventName
      };
    }

    public Task<SessionId> StartSessionAsync(
      ProcessInfo processInfo,
      bool withRundown,
      bool attachChildren,
      bool onlyChildren,
      DpaProcessFilter rootProcessFilter
      )
    {
      return Task.FromResult(
        StartSession(processInfo, withRundown, attachChildren, onlyChildren, rootProcessFilter));
    }

    /// <summary>
    /// Returns the id straight away while ETW collection starts in the background; the session is
    /// later started or aborted on the STA thread. When DPA is disabled it aborts the session,
    /// returns null and gives a default detachLifetime. Any synchronous failure aborts the session
    /// and rethrows.
    /// </summary>
    private SessionId? TryStartSession(ProcessInfo processInfo, bool withRundown, out Lifetime detachLifetime)
    {
      var session = CreateSession(myLifetime, processInfo, out var sessionLifetime);
      var disableMonitor = session.DisableMonitor;
      if (disableMonitor.IsDpaDisabled)
      {
        ourLogger.Info("AbortSession (id: {0}) disabled", session.Id);
        session.Abort();
        detachLifetime = default;
        return default;
      }

      var detachLifetimeDefinition = CreateDetachLifetimeDefinition(session.Id, sessionLifetime);
      detachLifetime = detachLifetimeDefinition.Lifetime;
      // A later disable request ends only the detach lifetime, which is the lifetime handed to the
      // collector below. The session lifetime is left alive.
      disableMonitor.DpaDisableRequested.Advise(detachLifetime, _ =>
      {
        detachLifetimeDefinition.Terminate();
      });

      try
      {
        // ProcessId.Value throws when the pid is missing; that happens inside the try, so the
        // session is aborted before the exception propagates.
        var startCollectTask = myEtwSessionController.Value.CreateClrSessionForProcessAsync(
          detachLifetime,
          processInfo.ProcessId.Value,
          InterProcessHandle.CreateForCurrentProcess(session.StreamingStorage.StorageFileHandle),
          withRundown,
          processInfo.ExePath
        );
        startCollectTask.ContinueWith(t =>
        {
          // Short-circuiting means t.Result is read only when the task neither faulted nor was
          // cancelled, because reading it in those states would throw.
          var fail = t.IsCanceled || t.IsFaulted || !t.Result;
          myStaThreadDispatcher.BeginInvoke(() =>
          {
            if (fail)
            {
              ourLogger.Info("AbortSession (id: {0}) etw not started", session.Id);
              session.Abort();
            }
            else
            {
              ourLogger.Verbose("Start session, SessionId:{0}", session.Id);
              session.Start();
            }
          });
        });
      }
      catch (Exception e)
      {
        ourLogger.Verbose("AbortSession, SessionId:{0}, etw failed {1}", session.Id, e);
        session.Abort();
        throw;
      }

      return session.Id;
    }

    /// <summary>
    /// Persists a session record with no ETW collection and no session lifetime, so its detach
    /// lifetime is defined directly under myLifetime.
    /// </summary>
    private SessionId CreateEmptySession(ProcessInfo processInfo, out Lifetime detachLifetime)
    {
      var detachLifetimeDefinition = Lifetime.Define(myLifetime, "CreateEmptySession");
      var sessionId = mySuspicionCache.PersistSession(new SessionInfo(processInfo.ExePath, DateTime.UtcNow)).Id;
      myDetachLifetimes[sessionId] = detachLifetimeDefinition;
      detachLifetime = detachLifetimeDefinition.Lifetime;

      ourLogger.Info("CreateEmptySession (id: {0}) for: {1}, pid: {2}", sessionId, processInfo.ExePath, processInfo.ProcessId?.ToString() ?? "unknown");
      return sessionId;
    }

    /// <summary>
    /// Decision: onlyChildren or a filtered process gives an empty session. Otherwise
    /// TryStartSession runs, and a null result (DPA disabled) also falls back to an empty session.
    /// For example, onlyChildren=true with attachChildren=true gives the parent an empty id while
    /// each child gets its own collecting session.
    /// </summary>
    private SessionId StartSession(
      ProcessInfo processInfo,
      bool withRundown,
      bool attachChildren,
      bool onlyChildren,
      [CanBeNull] DpaProcessFilter rootProcessFilter = null
    )
    {
      ourLogger.Info("StartAttachSession {0}, withRundown:{1}, attachChildren: {2}, onlyChildren: {3}, rootProcessFilter: {4}", processInfo, withRundown, attachChildren, onlyChildren, rootProcessFilter);
      if (!myEtwCollectorStatus.IsHostRunning())
      {
        ourLogger.Info("TryStartSuspendedRunSession no etw host running");
        throw new SessionStartException(SessionStartException.Cause.EtwCollectorNotStarted);
      }
      SessionId sessionId;
      Lifetime detachLifetime;
      if (onlyChildren || !ShouldStartSession(processInfo.ExePath))
        sessionId = CreateEmptySession(processInfo, out detachLifetime);
      else
      {
        var id = TryStartSession(processInfo, withRundown, out detachLifetime);
        sessionId = id ?? CreateEmptySession(processInfo, out detachLifetime);
      }

      // Child monitoring is skipped while profile-anything profiling is in progress, even if
      // attachChildren is set.
      if (attachChildren && AllowedMonitorChildren())
      {
        ourLogger.CatchIgnore(() =>
        {
          InitChildProcessMonitor();
          // With a root filter, the monitor is bounded by both the detach lifetime and the
          // monitoring lifetime, and Intersect ends when either ends; without a filter, only the
          // monitoring lifetime bounds it. A missing pid throws inside CatchIgnore and is only
          // logged.
          if (rootProcessFilter != null)
            MonitorForRootProcess(detachLifetime.Intersect(CurrentMonitoringLifetime), sessionId, processInfo.ProcessId.Value, rootProcessFilter);
          else
            MonitorChildren(CurrentMonitoringLifetime, sessionId, processInfo.ProcessId.Value);
        });
      }

      return sessionId;
    }

    /// <summary>
    /// Watches children of parentPid and hands each process accepted by the filter to StartSession
    /// with rundown and children attached. That nested StartSession then monitors that process's
    /// own children with no filter.
    /// </summary>
    private void MonitorForRootProcess(Lifetime monitoringLifetime, SessionId sessionId, int parentPid, [CanBeNull] DpaProcessFilter rootProcessFilter)
    {
      // The cookie succeeds only while the lifetime is alive, so nothing is registered on a
      // lifetime that has already terminated.
      using var monitorLiftime = monitoringLifetime.UsingExecuteIfAlive();
      if (!monitorLiftime.Succeed) return;
      ourLogger.Info("Start monitor for root process for session (id: {0}), pid: {1}", sessionId, parentPid);
      myChildProcessesMonitor.Value.StartChildProcessesMonitoring(parentPid, monitoringLifetime,
        info =>
        {
          if (rootProcessFilter != null && rootProcessFilter.IsValidProcess(info))
          {
            myStaThreadDispatcher.BeginInvoke(() =>
            {
              // TryExecute skips the start if monitoring stopped before the dispatcher ran.
              // TryBracket starts the session while the child's lifetime is alive and detaches the
              // returned id on the STA thread when it ends.
              monitoringLifetime.TryExecute(() =>
                info.Lifetime.TryBracket(
                  () => StartSession(GetProcessInfo(info), true, true, false, null),
                  DetachSessionOnStaThread
                ));
            });
            // Returns false once a matching process has been handed off, while the filtered branch
            // below returns true.
            return false;
          }

          ourLogger.Info("Child: {2} filtered for session (id: {0}), pid: {1}", sessionId, parentPid, info);
          return true;
        },
        () => { ourLogger.Info("Stop monitor for root process  for session (id: {0}), pid: {1}", sessionId, parentPid); });
    }

    private void MonitorChildren(Lifetime monitoringLifetime, SessionId sessionId, int parentPid)
    {
      using var monitorLiftime = monitoringLifetime.UsingExecuteIfAlive();
      if (!monitorLiftime.Succeed) return;
      ourLogger.Info("Start monitor children for session (id: {0}), pid: {1}", sessionId, parentPid);
      // Incremented only after the alive check, which pairs it with the decrement in the stop
      // callback below.
      ++mySessionsControllerEvents.ActiveSubscriptionsCount.Value;
      ourLogger.Verbose("Active monitor children subscriptions count: {0}", mySessionsControllerEvents.ActiveSubscriptionsCount.Value);
      myChildProcessesMonitor.Value.StartChildProcessesMonitoring(parentPid, monitoringLifetime,
        info =>
        {
          // Each child is checked on its own image name; filtered children are only logged, and
          // the callback returns true either way.
          if (ShouldStartSession(info.ImageName))
          {
            myStaThreadDispatcher.BeginInvoke(() =>
            {
              // TryExecute drops the attach if monitoring was stopped between the callback and the
              // dispatch.
              monitoringLifetime.TryExecute(() => { AttachChildProcess(info); });
            });
          }
          else
          {
            ourLogger.Info("Child: {2} filtered for session (id: {0}), pid: {1}", sessionId, parentPid, info);
          }

          return true;
        },
        () =>
        {
          ourLogger.Info("Stop monitor children for session (id: {0}), pid: {1} (activeSessions)", sessionId, parentPid);
          --mySessionsControllerEvents.ActiveSubscriptionsCount.Value;
          ourLogger.Verbose("Active monitor children subscriptions count: {0}", mySessionsControllerEvents.ActiveSubscriptionsCount.Value);
        });
    }

    /// <summary>
    /// Forces creation of the lazily resolved monitor.
    /// </summary>
    private IChildProcessesMonitor InitChildProcessMonitor()
    {
      return myChildProcessesMonitor.Value;
    }

    /// <summary>
    /// Defines the session lifetime under the given lifetime and registers the session in the
    /// shared collection until that lifetime ends; the session's finished event ends the lifetime.
    /// </summary>
    private IEtwSession CreateSession(
      Lifetime lifetime,
      ProcessInfo processInfo,
      out Lifetime sessionLifetime)
    {

      // The session id is unknown until the factory runs, so the lifetime gets a provisional name
      // here and is renamed below.
      var sessionLifetimeDefinition = Lifetime.Define(lifetime, $"Session pid: {processInfo.ProcessId?.ToString() ?? "<null>"}", null);
      sessionLifetime = sessionLifetimeDefinition.Lifetime;
      var session = mySessionScopeFactory(processInfo, sessionLifetime);
      sessionLifetimeDefinition.Id = $"Session (id:{session.Id}) pid: {processInfo.ProcessId?.ToString() ?? "<null>"}";

      ourLogger.Info("CreateSession (id: {0}) for: {1}, pid: {2}", session.Id, processInfo.ExePath, processInfo.ProcessId?.ToString() ?? "unknown");
      mySessionsControllerEvents.Sessions.Add(session);
      ourLogger.Verbose("Active sessions count: {0}", mySessionsControllerEvents.Sessions.Count);
      sessionLifetime.OnTermination(() =>
      {
        mySessionsControllerEvents.Sessions.Remove(session);
        // DefaultIfEmpty makes the log read "Empty" when no sessions remain; otherwise it joins
        // the ids, for example "3,7".
        ourLogger.Info($"Session (id: {{0}}) finished (active sessions: {{1}})", session.Id, string.Join(",", mySessionsControllerEvents.Sessions.Select(s => s.Id.ToString()).DefaultIfEmpty("Empty")));
      });

      // Unsubscribes itself so the termination is queued only once, and terminates on the STA
      // thread rather than on the thread that raised the event.
      void RunLifetimeTermination()
      {
        session.EvSessionFinished -= RunLifetimeTermination;
        myStaThreadDispatcher.BeginInvoke(() => { sessionLifetimeDefinition.Terminate(); });
      }

      session.EvSessionFinished += RunLifetimeTermination;
      return session;
    }

    private LifetimeDefinition CreateDetachLifetimeDefinition(SessionId sessionId, Lifetime sessionLifetime)
    {
      // Being a child of the session lifetime, this also ends when the session ends; the bracket
      // adds the map entry now and removes it at session termination.
      var detachLifetimeDefinition = Lifetime.Define(sessionLifetime, $"session (id:{sessionId}) detach");
      sessionLifetime.Bracket(
        () => { myDetachLifetimes.Add(sessionId, detachLifetimeDefinition); },
        () => { myDetachLifetimes.Remove(sessionId); }
        );

      return detachLifetimeDefinition;
    }

    private bool ShouldStartSession(string imageName)
    {
      // A process is started only if its image passes the filter and no profile-anything profiling
      // is running.
      return PassFilter(imageName)
             && !myProfileAnythingMonitoringService.IsProfilingInProgress();
    }

    private bool AllowedMonitorChildren()
    {
      return !myProfileAnythingMonitoringService.IsProfilingInProgress();
    }

    private bool PassFilter(string imageName)
    {
      var path = FileSystemPath.TryParse(imageName);
      // An empty path passes; otherwise only the file-name part is checked against the filter
      // service.
      return path.IsEmpty || myProcessFilterService.PassFilter(path.Name);
    }

    /// <summary>
    /// Ties a child's session to the child's lifetime and detaches it on the STA thread when that
    /// lifetime ends. A null id (DPA disabled) needs no detach. Failures are only logged.
    /// </summary>
    private void AttachChildProcess(MonitoringProcessInfo info)
    {
      try
      {
        info.Lifetime.TryBracket(
          () =>
          {
            var id = TryStartSession(GetProcessInfo(info), true, out var detachLifetime);
            return id;
          },
          sessionId =>
          {
            if (sessionId != null)
            {
              DetachSessionOnStaThread(sessionId.Value);
            }
          }
        );
      }
      catch (Exception e)
      {
        ourLogger.Info("Can't start session for child pid: {0}, cause {1}", info.ProcessId, e.Message);
      }
    }

    /// <summary>
    /// A missing image name becomes an empty string.
    /// </summary>
    private static ProcessInfo GetProcessInfo(MonitoringProcessInfo info) =>
      new ProcessInfo(info.ImageName ?? "", info.ProcessId, info.CreationTime);

    public Task DetachSessionAsync(SessionId sessionId)
    {
      DetachSession(sessionId);
      return Task.CompletedTask;
    }

    /// <summary>
    /// Queued rather than run inline, so detaching happens on the STA thread.
    /// </summary>
    private void DetachSessionOnStaThread(SessionId sessionId)
      => myStaThreadDispatcher.BeginInvoke(() => DetachSession(sessionId));

    private void DetachSession(SessionId sessionId)
    {
      ourLogger.Info("DetachSession session (id: {0})", sessionId);
      // Unknown ids are ignored. Terminating ends only the detach lifetime and what is bound to
      // it; the session lifetime continues.
      myDetachLifetimes.GetValueSafe(sessionId)?.Terminate();
    }
  }
}
