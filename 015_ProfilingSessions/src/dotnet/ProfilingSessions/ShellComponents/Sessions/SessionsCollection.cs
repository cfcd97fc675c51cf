/*
 * Keeps the list of known profiling sessions and tracks which of them are open. On construction it
 * loads the sessions already stored in every store folder on a background task and adds them on
 * the main thread. RegisterSession and FinishSession must run on the main thread. They update the
 * opened set, fire the register and unregister signals, and refresh a flag that tells whether any
 * session is still open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Diagnostics;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.ProfilingSessions.Util;
using JetBrains.Util;
using JetBrains.Util.Logging;
using File = System.IO.File;

namespace JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions
{
  [Obsolete("Used in legacy AB")]
  [ShellComponent]
  public class SessionsCollection : ISessionCollection
  {
    protected readonly Lifetime myLifetime;
    protected readonly IThreading myThreading;

    protected readonly SessionStorage mySessionStorage;

    /// <summary>
    /// All known sessions, whether loaded from disk or registered in this run; FinishSession never
    /// removes entries from it.
    /// </summary>
    protected readonly ListEvents<SessionData> mySessions;
    /// <summary>
    /// Only the sessions registered in this run and not yet finished, keyed by their folder.
    /// </summary>
    private readonly Dictionary<FileSystemPath, SessionData> myOpenedSessions = new Dictionary<FileSystemPath, SessionData>();

    public SessionsCollection(Lifetime lifetime, [NotNull] IThreading threading, [NotNull] SessionStorage sessionStorage)
    {
      if (sessionStorage == null) throw new ArgumentNullException(nameof(sessionStorage));
      myLifetime = lifetime;
      myThreading = threading;
      mySessionStorage = sessionStorage;
      OnRegister = new Signal<SessionData>(lifetime, "SessionsCollection.OnRegister");
      OnUnregister = new Signal<SessionData>(lifetime, "SessionsCollection.OnUnregister");
      mySessions = new ListEvents<SessionData>(myLifetime, "SessionsCollection");
      // Any exception from starting the load is caught and logged, so building the component does
      // not fail on a bad store.
      Logger.Catch(LoadStoredSessions);
      HasRegisteredSession = new Property<bool>(lifetime, "SessionsCollection.HasRegisteredSession");
    }

    public ICollectionEvents<SessionData> Sessions => mySessions;

    public bool TryDeleteSession(SessionData session)
    {
      return session.TryDelete();
    }

    public IProperty<bool> HasRegisteredSession { get; }

    protected virtual void LoadStoredSessions()
    {
      // The task is tied to the component's lifetime; each session found is added through
      // ExecuteOrQueue, so the list is only changed on the main thread.
      var loadSessionsTask = myThreading.Tasks.Create(myLifetime,
        () =>
        {
          var storePaths = mySessionStorage.GetAllStorePaths().ToArray();
          foreach (var storePath in storePaths)
          {
            var sessions = storePath.GetChildDirectories("*");
            foreach (var session in sessions)
            {
              var data = SessionData.LoadSession(myThreading, session);
              // Child folders that do not load as a session are skipped.
              if (data == null) continue;
              myThreading.ExecuteOrQueue("SessionsAdd", () => mySessions.Add(data));
            }
          }
        });
      myThreading.Tasks.Start(loadSessionsTask);
    }

    public void RegisterSession(SessionData session)
    {
      myThreading.AssertMainThread();
      try
      {
        // Dictionary.Add throws if this folder is already open; the finally block still fires
        // OnRegister and refreshes the flag.
        myOpenedSessions.Add(session.SessionFolder, session);
        mySessions.Add(session);
      }
      finally
      {
        OnRegister.Fire(session);
        UpdateHasRegisteredSession();
      }
    }

    private void UpdateHasRegisteredSession()
    {
      // True while at least one registered session has not been finished.
      HasRegisteredSession.Value = myOpenedSessions.Count > 0;
    }

    public void FinishSession([NotNull] FileSystemPath sessionFolder)
    {
      myThreading.AssertMainThread();
      // The lookup uses the full list, so it also finds sessions loaded from disk.
      var session = mySessions.FirstOrDefault(session1 => session1.SessionFolder == sessionFolder);
      if (session == null)
        return;
      try
      {
        // Returning here still runs the finally block, so OnUnregister fires even for a known
        // session that was never opened.
        if (!myOpenedSessions.ContainsKey(sessionFolder))
          return;
        myOpenedSessions.Remove(sessionFolder);
      }
      finally
      {
        OnUnregister.Fire(session);
        UpdateHasRegisteredSession();
      }
    }

    protected void OnSessionsFolderChanged(PropertyChangedEventArgs<FileSystemPath> obj)
    {
    }

    protected void TrackFolder(FileSystemPath folder)
    {
    }

    public ISignal<SessionData> OnRegister { get; }
    public ISignal<SessionData> OnUnregister { get; }
  }
}
