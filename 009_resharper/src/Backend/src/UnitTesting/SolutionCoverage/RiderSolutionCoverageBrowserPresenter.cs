/*
 * Connects a solution-coverage workspace to the Rider protocol model. It publishes the coverage
 * workspace id, a busy flag driven by pending operation notifications, and a save handler that
 * asks for a file and writes the open snapshot through the workspace's snapshot saver. While a
 * snapshot is open, the chosen statistics type sets the coverage tree grouping: total, whole
 * active session, or only the test elements under the nodes selected in the active session tree.
 * Selection and session-element changes are batched by 200 ms grouping events, resolved to
 * analyzable element ids on the main guarded thread, and pushed to the tree configurator. Nested
 * lifetimes scope every subscription, so a change of workspace, snapshot, statistics type, session
 * or selection tears down the work built for the previous value.
 */
using System;
using System.Collections
.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Application.UI.BindableLinq.Interfaces;
using JetBrains.Application.UI.Controls.FileSystem;
using JetBrains.Application.UI.Progress;
using JetBrains.Application.UI.TreeModels.New;
using JetBrains.Collections.Viewable;
using JetBrains.Common.Util;
using JetBrains.DataFlow;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.velriRo.Shared.LightContainer;
using JetBrains.velriRo.UnitTesting.Common.Extensions;
using JetBrains.Lifetimes;
using JetBrains.Platform.RdFramework.Util;
using JetBrains.ProjectModel;
using JetBrains.Rider.Model;
using JetBrains.ReSharper.Host.Features;
using JetBrains.ReSharper.Host.Features.UnitTesting.Sessions;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.UI.VS.ViewModels;
using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;
using JetBrains.velriRo.Interactive.Core;
using JetBrains.velriRo.Shared.Logging;
using JetBrains.velriRo.Shared.Tasks;
using JetBrains.velriRo.UnitTesting.Contract.SnapshotCore;
using JetBrains.velriRo.UnitTesting.Contract.UnitTesting;
using JetBrains.velriRo.UnitTesting.Engine.Host.Model.Interface.Snapshot;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.SnapshotCore;
using JetBrains.velriRo.Workspace.Contract.UnitTesting;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.Util.Concurrency.Threading.Tasks;

namespace JetBrains.velriRo.RiderPlugin.Backend.UnitTesting.SolutionCoverage
{
  // ReSharper disable ArgumentsStyleNamedExpression
  [SolutionComponent]
  internal class RiderSolutionCoverageBrowserPresenter
  {
    /// <summary>
    /// Component lifetime; SaveData uses it as the parent of the transient lifetime that scopes the
    /// workspace progress.
    /// </summary>
    private readonly Lifetime myLifetime;
    private readonly ILogger myLogger;
    private readonly ISolutionCoverageWorkspaceController myWorkspaceController;
    private readonly ISolutionCoverageNotificationsSink myNotificationsSink;
    private readonly ISolutionCoverageAnalyzableElementsProvider myAnalyzableElementsProvider;


    /// <summary>
    /// Supplies the ActiveSession property that the session-based statistics types follow.
    /// </summary>
    private readonly RiderUnitTestSessionConductor myUnitTestSessionConductor;

    private readonly ICommonFileDialogs myCommonFileDialogs;


    /// <summary>
    /// Creates the executor that runs the snapshot save on a separate thread with a cancelable
    /// progress.
    /// </summary>
    private readonly UITaskExecutorSwitchingImplementation myUITaskExecutor;
    /// <summary>
    /// Provides the guard queue, main-thread assertion, task scheduling and grouping events used
    /// below.
    /// </summary>
    private readonly IShellLocks myShellLocks;


    public RiderSolutionCoverageBrowserPresenter(
      Lifetime lifetime,
      ILogger logger,
      SolutionModel solutionModel,
      IWorkspacesRegistry workspacesRegistry,
      ISolutionCoverageWorkspaceController workspaceController,
      ISolutionCoverageBrowserActivator activator,
      ISolutionCoverageNotificationsSink notificationsSink,
      ISolutionCoverageAnalyzableElementsProvider analyzableElementsProvider,
      RiderUnitTestSessionConductor unitTestSessionConductor,
      ICommonFileDialogs commonFileDialogs,
      UITaskExecutorSwitchingImplementation uiTaskExecutor,
      IShellLocks shellLocks)
    {
      myLifetime = lifetime;
      myLogger = logger;
      myWorkspaceController = workspaceController;
      myNotificationsSink = notificationsSink;
      myAnalyzableElementsProvider = analyzableElementsProvider;

      myUnitTestSessionConductor = unitTestSessionConductor;

      myCommonFileDialogs = commonFileDialogs;

      myUITaskExecutor = uiTaskExecutor;
      myShellLocks = shellLocks;

      // The id is reset first so the client sees no coverage workspace until one registered as
      // such appears.
      var velriRoModel = solutionModel.GetCurrentSolution().GetVelriRoModel();
      velriRoModel.SolutionCoverageBrowser.WorkspaceId.Value = null;
      // View runs the callback for each registered workspace, with a lifetime that ends when that
      // workspace leaves the registry; non-coverage workspaces publish nothing.
      workspacesRegistry.Workspaces.View(lifetime, (workspaceLifetime, workspace) =>
      {
        var workspaceContext = workspace.GetComponent<IWorkspaceContext>();
        if (!workspaceContext.IsSolutionCoverageWorkspace())
          return;

        velriRoModel.SolutionCoverageBrowser.WorkspaceId.Value = workspace.GetComponent<WorkspaceId>().ToString();
        // Clears the published id when this workspace's lifetime ends.
        workspaceLifetime.OnTermination(() => velriRoModel.SolutionCoverageBrowser.WorkspaceId.Value = null);

        // For each non-null snapshot container, and each statistics type value within it, the tree
        // grouping is applied with a lifetime that ends on the next type change, container change
        // or workspace removal.
        workspace.SnapshotContainer.WhenNotNull(workspaceLifetime, (snapshotLifetime, snapshotContainer) =>
          velriRoModel.SolutionCoverageBrowser.StatisticsType.View(snapshotLifetime,
            (typeLifetime, type) =>
              WhenStatisticsTypeIs(type, typeLifetime, snapshotContainer)));
      });


      // Forwards activation requests from the activator to the protocol signal.
      activator.ActivationRequested.Advise(lifetime, velriRoModel.SolutionCoverageBrowser.ActivationRequested);

      // Counts operation notifications that are still alive; other notification types are ignored.
      var operationsCount = new Property<int>(lifetime,
        "RiderSolutionCoverageBrowserPresenter.OperationsCount");
      notificationsSink.Notifications.ForEachItem(lifetime, (notificationLifetime, notification) =>
      {
        if (notification.First != NotificationType.Operation)
          return;

        operationsCount.Value++;
        // Each operation notification adds one while its lifetime lasts, so two overlapping saves
        // give 2 and IsBusy stays true until both have ended.
        notificationLifetime.OnTermination(() => operationsCount.Value--);
      });
      operationsCount.ForEachValue(lifetime, (_, count) => velriRoModel.SolutionCoverageBrowser.IsBusy.Value = count > 0);

      // The protocol request lifetime is passed on, so a request that ends before completion
      // cancels the returned task.
      velriRoModel.SolutionCoverageBrowser.SaveData.Set((lt, _) => SaveData(lt));
    }

    /// <summary>
    /// Completes with null on success, with an error text on failure, and is canceled when no file
    /// is chosen or the request lifetime ends.
    /// </summary>
    private Task<string> SaveData(Lifetime lifetime)
    {
      var tcs = new LifetimedTaskCompletionSource<string>(lifetime);

      // The modal save dialog and the workspace work are deferred until the shell is outside a
      // guarded section.
      myShellLocks.ExecuteOrQueueWhenNotGuarded(lifetime, "RiderSolutionCoverageBrowserPresenter.SaveData", () =>
      {
        var chooseFileTypes = ChooseFileType.Add(".dcvr",
          "velriRo files");

        var filePath = myCommonFileDialogs.BrowseForSaveFile(
          "Save Coverage Snapshot As",
          chooseFileTypes,
          directory: null,
          name: null);

        if (filePath.IsNullOrEmpty())
        {
          tcs.TrySetCanceled();
          return;
        }

        // Captured by the lambdas below and set by whichever step fails; the value it holds when
        // TryExecuteWithWorkspace returns is the reported result.
        string errorMessage = null;

        var operationResult = myWorkspaceController.TryExecuteWithWorkspace(workspace =>
        {
          // Without an open snapshot there is nothing to save, so only an error text is reported.
          var container = workspace.SnapshotContainer.Value;
          if (container == null)
          {
            errorMessage = "Snapshot is not open";

            return;
          }

          var workspaceProgressTracker = workspace.GetComponent<IWorkspaceProgressTracker>();
          var snapshotSaver = container.GetComponent<ISnapshotSaver>();
          // Scopes the workspace progress to this save attempt, under the component lifetime.
          using (var lifetimeDefinition = new TransientLifetime(myLifetime))
          {
            var workspaceProgress = workspaceProgressTracker.CreateProgress(lifetimeDefinition.Lifetime);

            var executor =
              myUITaskExecutor.CreateExecutor(TaskThreadAffinity.SeparateThread, null);

            // The UI progress is bound to the workspace progress so the saver, which receives only
            // the progress id, reports into this task; RunOrSleep blocks the executor thread until
            // the save ends.
            executor.ExecuteTask("Saving snapshot", TaskCancelable.Yes, progress =>
            {
              try
              {

                using (progress)
                {
                  using var sessionLifetimeDefinition = new TransientLifetime("SaveData");

                  workspaceProgress.Bind(sessionLifetimeDefinition.Lifetime, progress);

                  snapshotSaver.SaveSnapshotAsync(filePath.FullPath, workspaceProgress.Id).RunOrSleep();
                }
              }
              catch (AggregateException aggregateException)
              {
                myLogger.LogAggregatedException(aggregateException, true);

                errorMessage = ErrorsProcessingHelper.GetErrorMessageByException(aggregateException);
              }
              catch (Exception exception)
              {
                myLogger.LogExceptionSilently(exception);

                errorMessage = ErrorsProcessingHelper.GetErrorMessageByException(exception);
              }
            });
          }
        });

        // A false result from TryExecuteWithWorkspace is reported as a missing external storage;
        // otherwise errorMessage stays null on success.
        tcs.TrySetResult(!operationResult ? "External storage not found" : errorMessage);
      });

      return tcs.Task;
    }

    /// <summary>
    /// Total switches the tree to the overall group with no session tracking. Any other type
    /// follows the active session: a Rider session descriptor gets a session-based filter, and any
    /// other value resets to the session total group with a null session id.
    /// </summary>
    private void WhenStatisticsTypeIs(RdVelriRoCoverageTreeStatisticsType statisticsType, Lifetime statisticsTypeLifetime, ILightContainer snapshotContainer)
    {
      var unitTestsCoverageTreeConfigurator = snapshotContainer.GetComponent<IUnitTestsCoverageTreeConfigurator>();

      if (statisticsType == RdVelriRoCoverageTreeStatisticsType.Total)
        unitTestsCoverageTreeConfigurator.SetTotalGroupAsActiveAsync().LogOnFaulted(myLogger);
      else
        myUnitTestSessionConductor.ActiveSession.ForEachValue(statisticsTypeLifetime,
          (activeSessionLifetime, sessionViewModel) =>
          {
            if (sessionViewModel is RiderUnitTestSessionDescriptor riderSessionViewModel)
              ApplySessionFilter(statisticsType, activeSessionLifetime,
                unitTestsCoverageTreeConfigurator, sessionViewModel, riderSessionViewModel);
            else
              unitTestsCoverageTreeConfigurator.SetUnitTestSessionTotalGroupAsActiveAsync(null).LogOnFaulted(myLogger);
          });
    }

    /// <summary>
    /// Reads under the tree model read lock, and yields null instead of children for a disposed
    /// node, so the traversal never touches a disposed subtree.
    /// </summary>
    private static IBindableView<ITreeModelNode> GetChildren(ITreeModelNode node)
    {
      using (node.Model.Lock.ReadLock.Using())
        return !node.IsDisposed ? node.Children : null;
    }

    /// <summary>
    /// Session selects the whole-session group. Any other non-total type tracks the tree selection
    /// and keeps the configurator's active elements in step with it and with the session's element
    /// list.
    /// </summary>
    private void ApplySessionFilter(RdVelriRoCoverageTreeStatisticsType statisticsType, Lifetime activeSessionLifetime,
      IUnitTestsCoverageTreeConfigurator unitTestsCoverageTreeConfigurator,
      IUnitTestSessionTreeViewModel sessionViewModel, RiderUnitTestSessionDescriptor riderSessionViewModel)
    {
      if (statisticsType == RdVelriRoCoverageTreeStatisticsType.Session)
      {
        unitTestsCoverageTreeConfigurator.SetUnitTestSessionTotalGroupAsActiveAsync(sessionViewModel.Session.Id)
          .LogOnFaulted(myLogger);

        return;
      }

      // Each non-null value is sent to the configurator and registered as an operation
      // notification, which raises IsBusy through the counter built in the constructor.
      var activeElementIds =
        new Property<UnitTestPersistentElementId[]>(activeSessionLifetime,
          "RiderSolutionCoverageBrowserPresenter.ActiveElementIds");
      activeElementIds.ForEachValue_NotNull(activeSessionLifetime, (valueLifetime, elementIds) =>
      {
        var setActiveElementsTask = unitTestsCoverageTreeConfigurator
          .SetActiveElementsAsync(sessionViewModel.Session.Id, elementIds);
        myNotificationsSink.AddOperationNotification("Updating counters", setActiveElementsTask);
      });

      // Next ends the previous selection lifetime, so a stale lookup is canceled and its
      // continuation cannot overwrite a newer result.
      var selectionLifetimes = new SequentialLifetimes(activeSessionLifetime);

      void SelectionChanged(IList<int> selection)
      {
        // Must run on the main thread, where the grouping events and ForEachValue deliver their
        // calls.
        myShellLocks.Dispatcher.AssertAccess();

        selectionLifetimes.Next(selectionLifetime =>
        {
          if (selection == null)
          {
            // A null selection clears the active elements by sending an empty id array.
            activeElementIds.Value = EmptyArray<UnitTestPersistentElementId>.Instance;
            return;
          }

          var findTask = myShellLocks.Tasks.StartNew(selectionLifetime,
            Scheduling.MainGuard, () =>
            {
              // Maps node ids to tree nodes, walks each node's subtree, keeps unit test elements
              // and removes duplicates; a selected fixture together with one of its own tests
              // yields that test only once.
              var unitTestElements = selection
                .SelectNotNull(id => riderSessionViewModel.TreeHost.GetItemById<ITreeModelNode>(id))
                .Traverse(GetChildren)
                .SelectNotNull(node => node.DataValue as IUnitTestElement)
                .Distinct().ToList();

              return myAnalyzableElementsProvider.GetAnalyzableElementIds(unitTestElements).ToArray();
            });

          // The continuation runs only after success, is canceled with the selection lifetime, and
          // writes the ids on the unguarded main-thread scheduler.
          findTask.LogOnFaulted(myLogger);
          findTask.ContinueWith(
            t => activeElementIds.Value = t.Result,
            selectionLifetime.ToCancellationToken(),
            TaskContinuationOptions.OnlyOnRanToCompletion,
            myShellLocks.Tasks.UnguardedMainThreadScheduler);
        });
      }

      // Starts from the current protocol selection, or null when the property has no value yet.
      var initialSelection = riderSessionViewModel.RdSession.TreeDescriptor.SelectedNodes.HasValue()
        ? riderSessionViewModel.RdSession.TreeDescriptor.SelectedNodes.Value
        : null;

      var selection =
        new Property<List<int>>(activeSessionLifetime, "RiderSolutionCoverageBrowserPresenter.Selection",
          initialSelection);
      // Local mirror of the protocol selection, kept up to date for the session lifetime.
      riderSessionViewModel.RdSession.TreeDescriptor.SelectedNodes.FlowInto(activeSessionLifetime, selection);

      // Receives only the settled selection after the grouping delay, starting from the current
      // value.
      var rarelyChangingSelection = new Property<List<int>>(activeSessionLifetime,
        "RiderSolutionCoverageBrowserPresenter.RarelyChangingSelection", selection.Value);

      //NOTE: we need grouping on RD-client side of session to avoid selectedIds flickering because of big response time for selection handling RD-messages on server-side

      var selectionChangedGroupingEvent = myShellLocks.CreateGroupingEvent(activeSessionLifetime,
        "RiderSolutionCoverageBrowserPresenter.SelectionChanged",
        TimeSpan.FromMilliseconds(200), // same TimeSpan value as for in CreateRdSessionModelChannelPropertiesGroupingEvent
        null);

      //NOTE: we cannot send SelectedNodes to server-side directly via selectionChangedGroupingEvent because selection will be default (null) at undo and redo operations
      //      (after RdSession are restarted), because RdSession protocol update SelectedNodes property in channel protocol model after executing undo and redo operations
      //      only after restart of RdSession protocol model by server-side SelectedNodes property value is used.
      selection.FlowIntoViaGroupingEvent(activeSessionLifetime, rarelyChangingSelection,
        selectionChangedGroupingEvent);

      // Every settled selection value recomputes the active elements.
      rarelyChangingSelection.ForEachValue(activeSessionLifetime,
        (_, selectionValue) => SelectionChanged(selectionValue));

      // Batches bursts of session element changes; when it fires, the current settled selection is
      // recomputed, because added or removed tests can change the elements under already-selected
      // nodes.
      var sessionElementsChangedGroupingEvent = myShellLocks.CreateGroupingEvent(activeSessionLifetime,
        "RiderSolutionCoverageBrowserPresenter.SessionElementsChanged",
        TimeSpan.FromMilliseconds(200), // same TimeSpan value as for in CreateRdSessionModelChannelPropertiesGroupingEvent
        null);
      sessionElementsChangedGroupingEvent.Outgoing.Advise(activeSessionLifetime, () =>
        SelectionChanged(rarelyChangingSelection.Value));

      // Subscribes to the session's element collection now and unsubscribes when the active
      // session lifetime ends.
      activeSessionLifetime.Bracket(
        () => ((INotifyCollectionChanged) sessionViewModel.Session.Elements).CollectionChanged +=
          OnCollectionChanged, () =>
          ((INotifyCollectionChanged) sessionViewModel.Session.Elements).CollectionChanged -=
          OnCollectionChanged);

      // Computes the active elements for the current settled selection; any pending lookup for
      // this session is ended by Next.
      SelectionChanged(rarelyChangingSelection.Value);

      return;

      // Only signals the grouping event, so many collection changes in quick succession trigger a
      // single recomputation.
      void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs eventArgs)
      {
        sessionElementsChangedGroupingEvent.FireIncoming();
      }
    }
  }
}
