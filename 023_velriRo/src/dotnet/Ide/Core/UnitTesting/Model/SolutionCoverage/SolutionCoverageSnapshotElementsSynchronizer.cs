/*
 * Removes coverage data from the workspace's cumulative snapshot as unit test sessions and their
 * elements go away. Three triggers feed it. Once sessions are loaded and a workspace is bound,
 * data for sessions no longer in the repository is dropped; when elements leave a session's
 * element collection, their data is dropped; when a session is destroyed, its data is dropped.
 * Each trigger schedules a task on the shared cumulative snapshot scheduler that runs the removal
 * only if the controller has a workspace, and faults of both the task and the removal are logged.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.velriRo.Ide.Core.Workspaces.Model.Interface;
using JetBrains.velriRo.Shared.Logging;
using JetBrains.velriRo.Shared.LightContainer;
using JetBrains.velriRo.Shared.Tasks;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.Infrastructure;
using JetBrains.velriRo.Workspace.Contract.UnitTesting;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.Util;
using JetBrains.Util.Extension;
using JetBrains.Util.Logging;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.SolutionCoverage
{
  [SolutionComponent]
  internal class SolutionCoverageSnapshotElementsSynchronizer
  {
    private readonly ILogger myLogger;
    private readonly IUnitTestSessionRepository myUnitTestSessionRepository;
    private readonly ISolutionCoverageWorkspaceController myWorkspaceController;
    private readonly ISolutionCoverageNotificationsSink mySolutionCoverageNotificationsSink;
    private readonly ISolutionCoverageThreading mySolutionCoverageThreading;
    private readonly IThreading myThreading;

    public SolutionCoverageSnapshotElementsSynchronizer(
      Lifetime lifetime,
      ILogger logger,
      IUnitTestSessionRepository unitTestSessionRepository,
      ISolutionCoverageWorkspaceController workspaceController,
      ISolutionCoverageNotificationsSink solutionCoverageNotificationsSink,
      ISolutionCoverageThreading solutionCoverageThreading,
      IThreading threading)
    {
      myLogger = logger;
      myUnitTestSessionRepository = unitTestSessionRepository;
      myWorkspaceController = workspaceController;
      mySolutionCoverageNotificationsSink = solutionCoverageNotificationsSink;
      mySolutionCoverageThreading = solutionCoverageThreading;
      myThreading = threading;
      unitTestSessionRepository.SessionCreated.Advise(lifetime, OnSessionCreated);
      unitTestSessionRepository.SessionDestroyed.Advise(lifetime, OnSessionDestroyed);
      // The sync needs both loaded sessions and a bound workspace. This flag records the first,
      // and the line below waits on it under each bound workspace's lifetime, so the sync runs
      // whichever event comes first and runs again for every newly bound workspace.
      var sessionsLoaded = new Property<bool>(lifetime, "SolutionCoverageSnapshotElementsSynchronizer.SessionsLoaded");
      unitTestSessionRepository.SessionsLoaded.Advise(lifetime, _ => sessionsLoaded.Value = true);
      workspaceController.BoundToWorkspace.Advise(lifetime, workspace => sessionsLoaded.WhenTrue(workspace.Lifetime, _ => OnSessionsLoaded()));
    }

    private void OnSessionsLoaded()
    {
      // Unwrap makes syncSessionsData complete when the inner removal task completes, not when the
      // scheduled lambda returns.
      var syncSessionsData = myThreading.Tasks.Factory
        .StartNew(
          () =>
          {
            // The repository's current session ids form the keep list; data for any other session
            // id is removed.
            var validSessionIds = myUnitTestSessionRepository.Query()
              .Select(s => s.Id)
              .ToArray();
            Task removeDataTask = null;
            myWorkspaceController.TryExecuteWithWorkspace(
              workspace =>
              {
                var updater = workspace.GetComponent<ICumulativeSnapshotUpdater>();
                removeDataTask = updater.RemoveInvalidSessionsDataAsync(NullProgressId.Instance, validSessionIds);
              });
            // If no workspace action ran, removeDataTask stays null and a faulted task carrying an
            // OperationCanceledException is returned, so the notification and the fault logging
            // still receive a finished task.
            return removeDataTask ??
                   Task.FromException(new OperationCanceledException());
          },
          CancellationToken.None,
          TaskCreationOptions.None,
          mySolutionCoverageThreading.CumulativeSnapshotTasksScheduler)
        .Unwrap();
      syncSessionsData.ContinueWith(t => myLogger.LogAggregatedException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
      mySolutionCoverageNotificationsSink.AddOperationNotification("Syncing unit test sessions data", syncSessionsData);
    }

    private void OnSessionCreated([NotNull] IUnitTestSession session)
    {
      // Subscribes while the session lives and unsubscribes when its lifetime ends, so a destroyed
      // session's collection no longer calls back.
      session.Lifetime.Bracket(
        () =>
        {
          ((INotifyCollectionChanged) session.Elements).CollectionChanged += OnSessionCollectionChanged;
        },
        () =>
        {
          ((INotifyCollectionChanged) session.Elements).CollectionChanged -= OnSessionCollectionChanged;
        });

      // ReSharper disable once AssignNullToNotNullAttribute
      void OnSessionCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
      {
        // Exceptions in the handler, such as an element of an unexpected type in the cast, are
        // caught and logged here instead of being thrown back to the code that raised the
        // collection change.
        myLogger.Catch(() =>
        {
          if (args.OldItems == null || args.OldItems.Count == 0)
            return;

          var removedElementIds = args.OldItems
            .Cast<IUnitTestElement>()
            .Select(e => e.Id)
            .ToJetHashSet();
          if (removedElementIds.Count == 0)
            return;

          // Elements that reappear among the new items are not treated as removed. Replacing A and
          // B with an element that has B's id leaves only A's id to remove.
          if (args.NewItems != null && args.NewItems.Count > 0)
          {
            foreach (var newElement in args.NewItems.Cast<IUnitTestElement>())
              removedElementIds.Remove(newElement.Id);
          }

          RemoveElementsCoverageData(session.Id, removedElementIds.ToArray());
        });
      }
    }

    /// <summary>
    /// Id conversion, workspace lookup and the removal call all run on the cumulative snapshot
    /// scheduler. The removal task is not awaited, so completion of the outer task does not mean
    /// the data is gone.
    /// </summary>
    private void RemoveElementsCoverageData(
      string sessionId,
      UnitTestElementId[] removedElementIds)
    {
      var task = myThreading.Tasks.Factory
        .StartNew(
          () =>
          {
            var persistentElementIds = removedElementIds
              .Select(id => id.ToPersistent())
              .ToArray();
            myWorkspaceController.TryExecuteWithWorkspace(
              workspace =>
              {
                var updater = workspace.GetComponent<ICumulativeSnapshotUpdater>();
                var removeData = updater.RemoveElementsDataAsync(NullProgressId.Instance, sessionId, persistentElementIds);
                removeData.ContinueWith(t => myLogger.LogAggregatedException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
              });
          },
          CancellationToken.None,
          TaskCreationOptions.None,
          mySolutionCoverageThreading.CumulativeSnapshotTasksScheduler);
      // Logs faults of the scheduled lambda itself, such as a failing id conversion; faults of the
      // asynchronous removal are logged by the continuation inside it.
      task.ContinueWith(t => myLogger.LogAggregatedException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Drops all data stored for the destroyed session, with the same scheduling and two-level
    /// fault logging as element removal.
    /// </summary>
    private void OnSessionDestroyed([NotNull] IUnitTestSession session)
    {
      var task = myThreading.Tasks.Factory
        .StartNew(
          () =>
          {
            myWorkspaceController.TryExecuteWithWorkspace(
              workspace =>
              {
                var updater = workspace.GetComponent<ICumulativeSnapshotUpdater>();
                var removeDataTask = updater.RemoveSessionDataAsync(NullProgressId.Instance, session.Id);
                removeDataTask.ContinueWith(t => myLogger.LogAggregatedException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
              });
          },
          CancellationToken.None,
          TaskCreationOptions.None,
          mySolutionCoverageThreading.CumulativeSnapshotTasksScheduler);
      task.ContinueWith(t => myLogger.LogAggregatedException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
    }
  }
}
