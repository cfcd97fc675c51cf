/*
 * Keeps the live set of actual issues by feeding one merger from three sources: issues reported by
 * the suspicion matcher, issues loaded from the persisted archive, and manual outdating. It counts
 * active sessions. When a session finishes, it computes IL hashes for that session's modules in
 * the archive and then notifies the merger. Loaded modules with IL available make the archive
 * outdate entries against their metadata. Every handler and public method takes the same lock, so
 * merger and archive calls never overlap.
 */
using System;
using System.Linq;
using System.Threading;
using DPA.Plugin.Dal.Storage;
using DPA.Plugin.Implementation.Inspector.Inspections;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Interfaces.Services;
using DPA.Plugin.Metadata;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using JetBrains.Annotations;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace DPA.Plugin.Implementation.ActualIssuesService
{
  public class ActualIssuesService : IActualIssuesService
  {
    private readonly Lifetime myLifetime;
    private readonly IMerger myMerger;
    private readonly IssuesArchive myIssuesArchive;
    [NotNull] private readonly IssuePersistenceHelper myIssuePersistenceHelper;

    [NotNull] private readonly IAsyncDataController<int> mySessionsCountDataController;
    [NotNull] private readonly IAsyncDataController<ProcessingState> myLoadingStateDataController;

    private readonly object myLock = new object();

    [NotNull] private static readonly ILogger ourLogger = Logger.GetLogger<ActualIssuesService>();

    public ActualIssuesService(
      Lifetime lifetime,
      [NotNull] ISuspicionMatcherService suspicionMatcherService,
      [NotNull] IOutdaterArchiveStorage outdaterArchiveStorage,
      [NotNull] ISessionsControllerFacade sessionsControllerFacade,
      [NotNull] IStringStorage stringStorage,
      [NotNull] IssuePersistenceHelper issuePersistenceHelper
      )
    {
      // A nested lifetime that the archive, the merger and every subscription below are bound to.
      myLifetime = Lifetime.Define(lifetime, "ActualIssuesService").Lifetime;
      myIssuePersistenceHelper = issuePersistenceHelper ?? throw new ArgumentNullException(nameof(issuePersistenceHelper));

      var controllerGroup = DataProviders.CreateAsyncGroup();
      mySessionsCountDataController = DataProviders.CreateAsync(0, controllerGroup);
      myLoadingStateDataController = DataProviders.CreateAsync(ProcessingState.Processing, controllerGroup);

      myIssuesArchive = new IssuesArchive(
          myLifetime,
          outdaterArchiveStorage,
          stringStorage
        );
      
      myMerger = new Merger(myLifetime, myIssuesArchive);
      // Consumers see what the merger publishes, including issues added through AddIssue and
      // AddArchivedIssue.
      ActualIssues = myMerger.ActualIssues;

      // New and existing issues are handled identically; both go to AddIssue under the lock.
      suspicionMatcherService.OnNewIssue.Advise(
        myLifetime, issue =>
          {
            lock (myLock)
            {
              ourLogger.Trace("OnNewIssue {0} from session {1}", issue.IssueId, issue.SessionId);
              myMerger.AddIssue(issue);
            }
          });

      suspicionMatcherService.OnExistingIssue.Advise(
        myLifetime, issue =>
          {
            lock (myLock)
            {
              ourLogger.Trace("OnExistingIssue {0} from session {1}", issue.IssueId, issue.SessionId);
              myMerger.AddIssue(issue);
            }
          });

      // The per-session lifetime is unused here; cleanup for a session is driven by its
      // EvSessionFinished event instead.
      sessionsControllerFacade.Sessions.ForEachItem(
        myLifetime,
        (sessionAliveLifetime, session) =>
        {
          lock (myLock)
          {
            ourLogger.Trace("OnNewSession {0}", session.Id);
            OnNewSession(session);
          }
        }
      );

      // Example: with two active sessions State is Processing even after loading finished; with
      // zero sessions it shows the loading state, which stays Processing until LoadActualIssues
      // sets Ready.
      State = myLoadingStateDataController.Combine(mySessionsCountDataController, (loadingState, sessionsCount)
                                                     => sessionsCount <= 0 ? loadingState : ProcessingState.Processing)
                                           .SwitchToMainThread()
      ;
    }

    public void LoadActualIssues(CancellationToken cancellationToken)
    {
      lock (myLock)
      {
        // The lock is held for the whole load, so matcher issues and session events wait until the
        // archive has been merged.
        var archiveIssueIds = myIssuesArchive.LoadArchive(cancellationToken);
        foreach (var issueId in archiveIssueIds)
        {
          // Returning here skips setting Ready, so State keeps reporting Processing after
          // cancellation.
          if (cancellationToken.IsCancellationRequested)
            return;
          
          // Logger.Catch logs a failure for one issue and lets the loop continue with the rest of
          // the archive.
          Logger.Catch(() =>
          {
            var issue = myIssuePersistenceHelper.LoadIssue(issueId);
            // Archived issues take their session id from the stored occurrence.
            var runtimeIssue = new RuntimeIssue(issue.Occurrence.SessionInfo.Id, issue, null);
            myMerger.AddArchivedIssue(runtimeIssue);
          });
        }
        
        myLoadingStateDataController.Value = ProcessingState.Ready;
      }
    }

    public void Outdate(IssueId issueId)
    {
      lock (myLock)
      {
        ourLogger.Verbose("Manually outdate issue {0}", issueId);
        myMerger.OutdateIssue(issueId);
      }
    }

    void OnNewSession([NotNull] ISession session)
    {
      // Incremented here and decremented in OnSessionFinished; while it is above zero State
      // reports Processing.
      var sessionsCount = mySessionsCountDataController.Value;
        mySessionsCountDataController.Value = sessionsCount + 1;

     ourLogger.Verbose("Active sessions count: {0}", mySessionsCountDataController.Value);

     // Module events for this session are observed until SessionFinished terminates this
     // definition.
     var modulesSubscriptionLifetimeDefinition = Lifetime.Define(myLifetime, "Modules subscription");
     session.EvSessionFinished += SessionFinished;
     // Only additions are observed; modules without IL are logged but not passed to OnModuleLoad.
     session.Modules.Modules.AddRemove.Advise_Add(modulesSubscriptionLifetimeDefinition.Lifetime, args =>
     {
        lock (myLock)
        {
          ourLogger.Trace("OnModuleLoad {0}", args.Value.Value.Path);
          if(args.Value.Value.IsIlAvailable)
            OnModuleLoad(args.Value.Value);
        }
      });

      // Unsubscribes itself first, so the finish handling runs at most once for each subscription.
      void SessionFinished()
      {
        session.EvSessionFinished -= SessionFinished;
        
        lock (myLock)
        {
          ourLogger.Trace("OnSessionFinished {0}", session.Id);
        
          modulesSubscriptionLifetimeDefinition.Terminate();
          
          OnSessionFinished(session.Id);
        }
      }

      void OnSessionFinished(SessionId sessionId)
      {
        ourLogger.Verbose("Session (id:{0}) finished received", sessionId);

        // Modules with an empty Mvid are skipped. The Lazy opens module metadata only if
        // CalculateIlHashes asks for it, and the finally block disposes it only in that case.
        foreach (var module in session.Modules.Modules.Where(f => f.Value.Mvid != Guid.Empty))
        {
          var moduleProvider = new Lazy<IModuleMetadata>(() => new ModuleMetadata(module.Value.Path));
          try
          {
            myIssuesArchive.CalculateIlHashes(moduleProvider, module.Value);
          }
          finally
          {
            if (moduleProvider.IsValueCreated)
              moduleProvider.Value.Dispose();
          }
        }

        // Runs after every module's hashes were computed, and before the session count drops.
        myMerger.OnSessionFinished(session.Id);
        
        mySessionsCountDataController.Value--;

        ourLogger.Verbose("Active sessions count: {0}", mySessionsCountDataController.Value);
      }
    }

    void OnModuleLoad(RuntimeModule module)
    {
      if (module.Mvid == Guid.Empty)
      {
        // Mvid will be loaded soon because of symbols
        return;
      }

      // The module file's own MVID is checked too; the metadata is disposed as soon as the archive
      // has outdated against it.
      using (var moduleMetadata = new ModuleMetadata(module.Path))
      {
        if (moduleMetadata.MVID == Guid.Empty)
        {
          // Mvid will be loaded soon because of symbols
          return;
        }
        
        myIssuesArchive.Outdate(moduleMetadata);
      }
    }

    public IDictionaryEvents<IssueId, Issue> ActualIssues { get; }
    public IDataProvider<ProcessingState> State { get; }
  }
}
