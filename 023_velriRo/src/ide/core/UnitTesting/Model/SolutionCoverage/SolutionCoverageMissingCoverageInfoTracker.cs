/*
 * Keeps, for each unit test session, a set of test elements picked out by the coverage data status
 * checker, and publishes the sessions that have any such elements. Sessions from the repository go
 * into myAllSessions. Each time the workspace supplies a snapshot container, or its checker
 * reports changed coverage data, a new tracking pass walks every session, subscribes to its
 * element changes and queues status checks. All writes to myProblemTestsBySession are chained onto
 * myCurrentUpdateInfoTask and run on the shell task scheduler. Each finished step fires a grouping
 * event that rebuilds myProblemSessions from the map.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Collections;
using JetBrains.Core;
using JetBrains.DataFlow;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.velriRo.Shared.LightContainer;
using JetBrains.velriRo.Shared.Logging;
using JetBrains.velriRo.Shared.Tasks;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.UnitTesting;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Extensions;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.Util.DataStructures;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.SolutionCoverage
{
  [SolutionComponent]
  internal class SolutionCoverageMissingCoverageInfoTracker : ISolutionCoverageMissingCoverageInfoTracker
  {
    public SolutionCoverageMissingCoverageInfoTracker(
      [NotNull] Lifetime lifetime,
      [NotNull] ISolutionCoverageWorkspaceController workspaceController,
      [NotNull] IUnitTestSessionRepository unitTestSessionRepository,
      [NotNull] ISolutionCoverageAnalyzableElementsProvider analyzableElementsProvider,
      [NotNull] IShellLocks shellLocks,
      [NotNull] ILogger logger)
    {
      myLifetime = lifetime;
      myAnalyzableElementsProvider = analyzableElementsProvider;
      myShellLocks = shellLocks;
      myLogger = logger;
      // Set to true only while the workspace has a snapshot container, and set to false when the
      // container becomes null or the workspace ends.
      CoverageInfoExists = new Property<bool>(lifetime, "SolutionCoverageMissingCoverageInfoTracker.CoverageInfoExists");
      // Each session is added with its own lifetime in OnSessionCreated, so it leaves this
      // collection when the session ends.
      myAllSessions = new CollectionEvents<IUnitTestSession>(
        lifetime,
        "SolutionCoverageMissingCoverageInfoTracker.AllSessions",
        new JetHashSet<IUnitTestSession>());
      unitTestSessionRepository.SessionCreated.Advise(lifetime, OnSessionCreated);
      // Merges the FireIncoming calls from finished update steps, so that the rebuild below and
      // CoverageInfoChanged listeners react after a 300 ms delay rather than once per step.
      myCoverageInfoChangedGroupingEvent = shellLocks.CreateGroupingEvent(
        lifetime,
        "SolutionCoverageMissingCoverageInfoTracker.CoverageInfoChangedGrouping",
        TimeSpan.FromMilliseconds(300),
        null);
      myProblemTestsBySession = new OneToSetMap<IUnitTestSession, IUnitTestElement>();
      myProblemSessions = new CollectionEvents<IUnitTestSession>(
        lifetime,
        "SolutionCoverageMissingCoverageInfoTracker.ProblemSessions",
        new JetHashSet<IUnitTestSession>());
      myCoverageInfoChangedGroupingEvent.Outgoing.Advise(
        lifetime,
        () =>
        {
          // Updates the set by difference rather than by clearing it. For example, with problem
          // sessions {A, B} and map keys {B, C}, A is removed and B and C are passed to Add.
          lock (myAccess)
          {
            // Copied to a list because sessions are removed from the collection inside the loop.
            foreach (var problemSession in myProblemSessions.ToList())
            {
              if (!myProblemTestsBySession.ContainsKey(problemSession))
                myProblemSessions.Remove(problemSession);
            }

            foreach (var unitTestSession in myProblemTestsBySession.Keys)
              myProblemSessions.Add(unitTestSession);
          }
        });
      // Each Next call ends the previous tracking lifetime, so only the latest pass stays
      // subscribed to session element changes.
      var coverageDataLifetimes = new SequentialLifetimes(lifetime);
      workspaceController.BoundToWorkspace.Advise(
        lifetime,
        workspace =>
        {
          var workspaceLifetime = workspace.Lifetime;
          // Once the workspace ends, tracking stops and TestCoverageInfoIsMissing answers true for
          // every element.
          workspaceLifetime.OnTermination(
            () =>
            {
              coverageDataLifetimes.TerminateCurrent();
              CoverageInfoExists.Value = false;
            });
          workspace.SnapshotContainer.ForEachValue(
            workspace.Lifetime,
            (containerLifetime, container) =>
            {
              if (container == null)
              {
                coverageDataLifetimes.TerminateCurrent();
                CoverageInfoExists.Value = false;
                return;
              }

              CoverageInfoExists.Value = true;
              var testsCoverageDataStatusChecker = container.GetComponent<ITestsCoverageDataStatusChecker>();
              // Tracking starts at once with the current checker. Every CoverageDataChanged signal
              // afterwards starts a new pass that rechecks all elements of every session.
              coverageDataLifetimes.Next(coverageDataLifetime => TrackTestsCoverageDataStatus(
                coverageDataLifetime,
                testsCoverageDataStatusChecker));
              testsCoverageDataStatusChecker.CoverageDataChanged.Advise(
                containerLifetime,
                () => coverageDataLifetimes.Next(coverageDataLifetime => TrackTestsCoverageDataStatus(
                  coverageDataLifetime,
                  testsCoverageDataStatusChecker)));
            });
        });
    }

    /// <summary>
    /// Removing a terminated session's entries is chained after the current update task, so it
    /// cannot interleave with checks already queued for that session.
    /// </summary>
    private void OnSessionCreated([NotNull] IUnitTestSession session)
    {
      session.Lifetime.OnTermination(
        () =>
        {
          lock (myAccess)
          {
            var updateInfoTask = myCurrentUpdateInfoTask.ContinueWith(
              _ =>
              {
                lock (myAccess)
                  myProblemTestsBySession.RemoveKey(session);
              },
              myLifetime,
              TaskContinuationOptions.None,
              myShellLocks.Tasks.Scheduler);
            updateInfoTask.OnSuccess(_ => myCoverageInfoChangedGroupingEvent.FireIncoming());
            updateInfoTask.OnFaulted(t => myLogger.LogAggregatedException(t.Exception));
            myCurrentUpdateInfoTask = updateInfoTask;
          }
        });
      // Added after the termination handler is registered. The session's lifetime controls how
      // long it stays in myAllSessions.
      myAllSessions.Add(session.Lifetime, session);
    }

    /// <summary>
    /// Runs one tracking pass. For every session, existing now or added later, it queues a full
    /// check and subscribes to incremental element changes. Each per-session lifetime ends when the
    /// pass lifetime ends or the session leaves myAllSessions.
    /// </summary>
    private void TrackTestsCoverageDataStatus(
      Lifetime coverageDataLifetime,
      [NotNull] ITestsCoverageDataStatusChecker testsCoverageDataStatusChecker)
    {
      myAllSessions.ForEachItemFreeThreaded(
        coverageDataLifetime,
        (sessionCoverageDataLifetime, session) =>
        {
          using (UT.ReadLock())
          {
            // The element snapshot and the change subscription are taken under the same read lock.
            var currentElementsSet = session.Elements.ToJetHashSet();
            sessionCoverageDataLifetime.Bracket(
              () => session.Elements.CollectionChanged += OnTestSessionElementsChanged,
              () => session.Elements.CollectionChanged -= OnTestSessionElementsChanged);

            lock (myAccess)
            {
              // First drops stored elements the session no longer contains, then checks the rest.
              // An empty session only gets the cleanup step. Unwrap makes the chain tail wait for
              // the asynchronous check itself and not just for its start.
              var currentUpdateInfoTask = myCurrentUpdateInfoTask
                .ContinueWith(
                  _ =>
                  {
                    // Copied to a list because RemoveProblemTest changes this set during the loop.
                    foreach (var element in myProblemTestsBySession[session].ToList())
                    {
                      sessionCoverageDataLifetime.ThrowIfNotAlive();
                      if (!currentElementsSet.Contains(element))
                        RemoveProblemTest(session, element);
                    }

                    return currentElementsSet.Count > 0
                      ? CheckAndUpdateProblemTestsAsync(
                        sessionCoverageDataLifetime,
                        session,
                        currentElementsSet,
                        testsCoverageDataStatusChecker)
                      : Task.CompletedTask;
                  },
                  sessionCoverageDataLifetime,
                  TaskContinuationOptions.None,
                  myShellLocks.Tasks.Scheduler)
                .Unwrap();
              // The new tail replaces the old one, so the next update waits for this one. Faults
              // are logged, and only success fires the grouping event.
              currentUpdateInfoTask.OnSuccess(_ => myCoverageInfoChangedGroupingEvent.FireIncoming());
              currentUpdateInfoTask.OnFaulted(t => myLogger.LogAggregatedException(t.Exception));
              myCurrentUpdateInfoTask = currentUpdateInfoTask;
            }
          }

          // Handles element changes incrementally. A removed element is dropped, and its parent is
          // queued for recheck unless that parent was removed too. For example, if test T1 is
          // removed and its fixture F stays, T1 leaves the map and F is checked again. Added
          // elements are queued, and a parent that is not analyzable is dropped from the map.
          void OnTestSessionElementsChanged(object sender, [NotNull] NotifyCollectionChangedEventArgs args)
          {
            lock (myAccess)
            {
              var currentUpdateInfoTask = myCurrentUpdateInfoTask
                .ContinueWith(
                  _ =>
                  {
                    var updatedElementsSet = new ChunkHashSet<IUnitTestElement>();
                    if (args.OldItems != null)
                    {
                      // Collected into a set first, so the parent-was-also-removed test works
                      // whatever order OldItems has.
                      var removedElementsWithParents = new ChunkHashSet<IUnitTestElement>();
                      foreach (var o in args.OldItems)
                        removedElementsWithParents.Add((IUnitTestElement)o);
                      foreach (var oldItem in removedElementsWithParents)
                      {
                        sessionCoverageDataLifetime.ThrowIfNotAlive();
                        RemoveProblemTest(session, oldItem);
                        if (oldItem.Parent != null && !removedElementsWithParents.Contains(oldItem.Parent))
                          updatedElementsSet.Add(oldItem.Parent);
                      }
                    }

                    if (args.NewItems != null)
                    {
                      foreach (var newItem in args.NewItems)
                      {
                        sessionCoverageDataLifetime.ThrowIfNotAlive();
                        var unitTestElement = (IUnitTestElement)newItem;
                        updatedElementsSet.Add(unitTestElement);
                        if (unitTestElement.Parent != null
                          && !myAnalyzableElementsProvider.IsAnalyzableElement(unitTestElement.Parent))
                          RemoveProblemTest(session, unitTestElement.Parent);
                      }
                    }

                    return updatedElementsSet.Count > 0
                      ? CheckAndUpdateProblemTestsAsync(
                        sessionCoverageDataLifetime,
                        session,
                        updatedElementsSet,
                        testsCoverageDataStatusChecker)
                      : Task.CompletedTask;
                  },
                  sessionCoverageDataLifetime,
                  TaskContinuationOptions.None,
                  myShellLocks.Tasks.Scheduler)
                .Unwrap();
              currentUpdateInfoTask.OnSuccess(_ => myCoverageInfoChangedGroupingEvent.FireIncoming());
              currentUpdateInfoTask.OnFaulted(t => myLogger.LogAggregatedException(t.Exception));
              myCurrentUpdateInfoTask = currentUpdateInfoTask;
            }
          }
        });
    }

    /// <summary>
    /// Filters the elements under read locks. Elements whose project is invalid, or that are not
    /// analyzable, are removed from the map at once. The rest are keyed by persistent id, so two
    /// elements with the same id collapse to the last one. If the lifetime ends during filtering, a
    /// canceled task is returned. The remaining ids go to the checker in a single CheckStatus call.
    /// </summary>
    private Task CheckAndUpdateProblemTestsAsync(
      Lifetime lifetime,
      [NotNull] IUnitTestSession session,
      [NotNull] [ItemNotNull] IEnumerable<IUnitTestElement> elements,
      [NotNull] ITestsCoverageDataStatusChecker testsCoverageDataStatusChecker)
    {
      var elementsToCheckById = new Dictionary<UnitTestPersistentElementId, IUnitTestElement>();
      using (myShellLocks.UsingReadLock())
      using (UT.ReadLock())
      {
        foreach (var element in elements)
        {
          if (lifetime.IsNotAlive)
            return Task.FromCanceled(lifetime);
          if (!element.Id.Project.IsValid() || !myAnalyzableElementsProvider.IsAnalyzableElement(element))
          {
            RemoveProblemTest(session, element);
            continue;
          }

          elementsToCheckById[element.Id.ToPersistent()] = element;
        }
      }

      // Nothing is left to ask the checker, so the returned task is already complete.
      if (elementsToCheckById.Count == 0)
        return Task.CompletedTask;

      return lifetime.TryExecute(
          () => testsCoverageDataStatusChecker.CheckStatus(session.Id, elementsToCheckById.Keys.ToArray()))
        .UnwrapTask()
        .ContinueWithExceptionPropagation(
          status =>
          {
            // Turned into a set so that each lookup in the loop below is a hash check.
            var excludedTests = status.ExcludingElementIds.ToJetHashSet();
            foreach (var (id, element) in elementsToCheckById)
            {
              lifetime.ThrowIfNotAlive();
              // Example: if data is up to date and id X is in ExcludingElementIds, X is added. If
              // data is stale and X is absent from that list, X is also added. In the other two
              // combinations it is removed.
              var hasCoverageInfo = status.CoverageDataIsUpToDate && excludedTests.Contains(id)
                || !status.CoverageDataIsUpToDate && !excludedTests.Contains(id);
              if (hasCoverageInfo)
                AddProblemTest(session, element);
              else
                RemoveProblemTest(session, element);
            }
          },
          lifetime,
          myShellLocks.Tasks.Scheduler);
    }

    /// <summary>
    /// Takes the lock because callers include scheduler continuations and the filtering loop.
    /// </summary>
    private void RemoveProblemTest([NotNull] IUnitTestSession session, [NotNull] IUnitTestElement element)
    {
      lock (myAccess)
        myProblemTestsBySession.Remove(session, element);
    }

    private void AddProblemTest([NotNull] IUnitTestSession session, [NotNull] IUnitTestElement element)
    {
      lock (myAccess)
        myProblemTestsBySession.Add(session, element);
    }

    #region ISolutionCoverageMissingCoverageInfoTracker

    public IProperty<bool> CoverageInfoExists { get; }

    /// <summary>
    /// Only readable on the dispatcher thread. Its contents change only in the grouping event
    /// handler.
    /// </summary>
    public IReadonlyCollectionEvents<IUnitTestSession> SessionsWithMissingCoverageInfo
    {
      get
      {
        myShellLocks.Dispatcher.AssertAccess();
        return myProblemSessions;
      }
    }

    /// <summary>
    /// Returns true for every element while no coverage info exists. Otherwise it returns true only
    /// if the pair is stored in the map.
    /// </summary>
    public bool TestCoverageInfoIsMissing([NotNull] IUnitTestSession session, [NotNull] IUnitTestElement element)
    {
      if (!CoverageInfoExists.Value)
        return true;
      lock (myAccess)
        return myProblemTestsBySession.ContainsPair(session, element);
    }

    public ISimpleSignal CoverageInfoChanged => myCoverageInfoChangedGroupingEvent.Outgoing;

    /// <summary>
    /// Waits for the chain tail as it is at call time, then for the grouping event to stop waiting,
    /// and completes once. CancellationToken.None lets a faulted or canceled tail still lead to
    /// completion. Steps chained after this call are not awaited.
    /// </summary>
    public Task WhenIdle()
    {
      myShellLocks.Dispatcher.AssertAccess();
      var whenIdleTcs = new TaskCompletionSource<Missing>();
      var isWaitingProperty = myCoverageInfoChangedGroupingEvent.CreateIsWaitingProperty();
      lock (myAccess)
      {
        myCurrentUpdateInfoTask.ContinueWith(
          _ => isWaitingProperty.WhenFalseOnce(Lifetime.Eternal, () => whenIdleTcs.SetResult(Missing.Value)),
          CancellationToken.None);
      }

      return whenIdleTcs.Task;
    }

    #endregion

    [NotNull] private readonly object myAccess = new object();
    [NotNull] private readonly ISolutionCoverageAnalyzableElementsProvider myAnalyzableElementsProvider;
    [NotNull] private readonly GroupingEvent myCoverageInfoChangedGroupingEvent;
    [NotNull] private readonly Lifetime myLifetime;
    [NotNull] private readonly ILogger myLogger;
    [NotNull] private readonly IShellLocks myShellLocks;
    [NotNull] private readonly ICollectionEvents<IUnitTestSession> myAllSessions;
    /// <summary>
    /// Maps each session to the elements whose checked status put them in the problem set. Every
    /// access holds myAccess.
    /// </summary>
    [NotNull] private readonly OneToSetMap<IUnitTestSession, IUnitTestElement> myProblemTestsBySession;
    [NotNull] private readonly ICollectionEvents<IUnitTestSession> myProblemSessions;
    /// <summary>
    /// Tail of the serialized update chain. It is read and replaced only under myAccess.
    /// </summary>
    [NotNull] private Task myCurrentUpdateInfoTask = Task.CompletedTask;
  }
}
