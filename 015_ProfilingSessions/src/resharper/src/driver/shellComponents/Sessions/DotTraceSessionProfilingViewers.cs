/*
 * Supplies the pieces assembled around a profiling run. These are adapters that group results
 * handlers into one custom viewer, and a handler that mirrors session-controller events into the
 * sessions collection. There is also an errors handler that records alerts in a log keeper and
 * streams them to a file in the session folder. The rest are session folder creation and viewers
 * tied to a profiling lifetime. The handlers returned by SessionController and ErrorsHandler are
 * wrapped with ToMainThread; the only shared state is the injected services.
 */
using System;
using JetBrains.Application.Threading;
using JetBrains.Profiler.Profile;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Lifetimes;
using JetBrains.ProfilingInstance;
using JetBrains.Application;
using JetBrains.Util;
using JetBrains.Annotations;

namespace JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions
{
  [ShellComponent]
  public class DotTraceSessionProfilingViewers
  {
    [NotNull] private readonly IThreading myThreading;
    [NotNull] private readonly SessionStorage mySessionStorage;
    [NotNull] private readonly SessionsCollection mySessionsCollection;
    [NotNull] private readonly ISessionErrorsHandler mySessionErrorsHandler;
    [NotNull] private readonly IResultsHandlersModifier myModifier;
    /// <summary>
    /// File name of the message dump, placed inside the session folder passed to ErrorsHandler.
    /// </summary>
    private const string LogKeeperDump = "Messages.dat"; 

    public DotTraceSessionProfilingViewers
    (
      [NotNull] IThreading threading,
      [NotNull] SessionStorage sessionStorage,
      [NotNull] SessionsCollection sessionsCollection,
      [NotNull] ISessionErrorsHandler sessionErrorsHandler,
      [NotNull] IResultsHandlersModifier modifier)
    {
      myThreading = threading ?? throw new System.ArgumentNullException("threading");
      mySessionStorage = sessionStorage;
      mySessionsCollection = sessionsCollection ?? throw new System.ArgumentNullException("sessionsCollection");
      mySessionErrorsHandler = sessionErrorsHandler;
      myModifier = modifier ?? throw new System.ArgumentNullException("modifier");
    }

    /// <summary>
    /// Each handler is registered on one new collection under lifetime; an empty handlers array
    /// yields a collection with no handlers.
    /// </summary>
    public ICustomProfilingViewer CustomViewerToHandlersAdapter(Lifetime lifetime,
      params IProfilerResultsHandler[] handlers)
    {
      var viewer = new ProfilerResultsHandlersCollection(myThreading, myModifier);
      foreach (var handler in handlers)
      {
        viewer.AddProfilerResultsHandler(lifetime, handler);
      }

      return viewer;
    }

    public IProfilerResultsHandler SessionController(Lifetime lifetime, ProfileInstanceOptions options,
      ICurrentSessionController currentSessionController, Action<IRecentSnapshot> openSnapshot)
    {
      // The subscriptions last as long as lifetime. Created sessions are registered, finished
      // sessions are finished by their folder, and a finished snapshot is opened only when options
      // enable auto-open for the process id that produced it.
      currentSessionController.SessionCreated.Advise(lifetime, sessionData => { mySessionsCollection.RegisterSession(sessionData); });
      currentSessionController.SessionFinished.Advise(lifetime,
        sessionData => { mySessionsCollection.FinishSession(sessionData.SessionFolder); });
      currentSessionController.SnapshotDone.Advise(lifetime, pair =>
      {
        var autoOpen = options.AutoOpenViewForPid(pair.Second.ProcessId);
        if (autoOpen) openSnapshot(pair.First);
      });
      return currentSessionController.ToMainThread(myThreading);
    }

    public IProfilerResultsHandler ErrorsHandler(Lifetime lifetime, LogKeeper logKeeper,
      FileSystemPath sessionFolder)
    {
      // Host alerts and core alerts (the latter with process id and message) both become
      // MessageInfo entries in the same logKeeper.
      var pr = new DelegateResultHandler(hostAlertArgs =>
      {
        logKeeper.AddMessage(new MessageInfo(hostAlertArgs));
      },
        (coreAlertArgs, pId, msg) => logKeeper.AddMessage(new MessageInfo(coreAlertArgs, pId, msg)));

      // Messages are streamed to sessionFolder/Messages.dat for as long as lifetime lasts.
      LogKeeperToFileWriter.StreamMessagesToFile(logKeeper, lifetime, myThreading, sessionFolder / LogKeeperDump);
      return pr.ToMainThread(myThreading);
    }

    [NotNull]
    public FileSystemPath CreateSessionFolder()
    {
      return mySessionStorage.CreateSessionFolder(mySessionErrorsHandler);
    }

    /// <summary>
    /// The lifetime is defined under Eternal, so nothing outside ends it; its definition is handed
    /// to the returned LifetimeTerminator. The overload below nests it under outerLifetime, so it
    /// also ends together with that.
    /// </summary>
    public ICustomProfilingViewer ProfilingLifetime(out Lifetime lifetime)
    {
      var definition = Lifetime.Define(Lifetime.Eternal);
      lifetime = definition.Lifetime;
      return new LifetimeTerminator(definition, myThreading);
    }

    public ICustomProfilingViewer ProfilingLifetime(Lifetime outerLifetime, out Lifetime lifetime)
    {
      var definition = Lifetime.Define(outerLifetime);
      lifetime = definition.Lifetime;
      return new LifetimeTerminator(definition, myThreading);
    }
  }
}
