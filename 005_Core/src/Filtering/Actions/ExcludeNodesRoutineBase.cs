/*
 * Runs the shared flow for actions that exclude coverage nodes. Execute rejects a selection that
 * contains a forbidden node, then queues work for when the threading guard allows it. That work
 * creates workspace progress items, runs the subclass's ExecuteAsync on a free-threaded,
 * non-cancelable UI task and waits for it. Any failure is logged and shown in an error box.
 * Subclasses supply the forbidden nodes, the asynchronous operation and, optionally, the number of
 * sub-progresses.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application.Progress;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.Progress;
using JetBrains.Common.Util;
using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;
using JetBrains.velriRo.Shared.Logging;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;
using JetBrains.velriRo.Workspace.Contract.Infrastructure;
using JetBrains.Lifetimes;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.velriRo.Interactive.Core.Filtering.Actions
{
  public abstract class ExcludeNodesRoutineBase
  {
    private readonly Lifetime myLifetime;
    private readonly IWorkspaceProgressTracker myWorkspaceProgressTracker;
    private readonly UITaskExecutor myUITaskExecutor;
    private readonly IThreading myThreading;
    private readonly ILogger myLogger;

    protected ExcludeNodesRoutineBase(
      Lifetime lifetime,
      IWorkspaceProgressTracker workspaceProgressTracker,
      UITaskExecutor uiTaskExecutor,
      IThreading threading,
      ILogger logger)
    {
      myLifetime = lifetime;
      myWorkspaceProgressTracker = workspaceProgressTracker;
      myUITaskExecutor = uiTaskExecutor;
      myThreading = threading;
      myLogger = logger;
    }

    /// <summary>
    /// Builds a hash set from GetForbiddenNodes on every call. An empty selection returns true,
    /// because All over no elements is true.
    /// </summary>
    public bool CanBeExecuted(CoverageNodeId[] selectedNodeIds)
    {
      var forbiddenNodes = GetForbiddenNodes().ToJetHashSet();
      return selectedNodeIds.All(id => !forbiddenNodes.Contains(id));
    }

    public void Execute(CoverageNodeId[] selectedNodeIds)
    {
      // Checked again here, so a direct call with a forbidden node does nothing.
      if (!CanBeExecuted(selectedNodeIds))
        return;
      
      // The queued work is bound to myLifetime.
      myThreading.ExecuteOrQueueWhenNotGuarded(myLifetime, "ExcludeNodesRoutineBase.Execute", () =>
      {
        string errorMessage = null;
        // This lifetime scopes the workspace progress items created below.
        using (var commandLifetimeDef = new TransientLifetime(nameof(Execute)))
        {
          // One progress item per SubProgressItemsCount. Their ids reach ExecuteAsync in the same
          // order.
          var workspaceProgressItems = new IWorkspaceProgress[SubProgressItemsCount];
          for (var i = 0; i < SubProgressItemsCount; i++)
          {
            workspaceProgressItems[i] = myWorkspaceProgressTracker.CreateProgress(commandLifetimeDef);
          }

          myUITaskExecutor.FreeThreaded.ExecuteTask("Excluding nodes", TaskCancelable.No,
            progress =>
            {
              try
              {
                using (progress)
                using (var lifetimeDef = new TransientLifetime(nameof(Execute)))
                {
                  // Sized to the number of workspace progress items, giving each of them one
                  // sub-progress.
                  progress.Start(workspaceProgressItems.Length);
                  foreach (var workspaceProgress in workspaceProgressItems)
                  {
                    var progressIndicator = progress.CreateSubProgress();
                    // The binding lasts only for lifetimeDef, which ends when this using block
                    // exits.
                    workspaceProgress.Bind(lifetimeDef, progressIndicator);
                  }

                  var subProgressIds = workspaceProgressItems.Select(wp => wp.Id).ToArray();
                  // Waits for the task with no practical time limit, so both progress scopes stay
                  // open for the whole operation.
                  JetDispatcher.RunOrSleep(ExecuteAsync(selectedNodeIds, subProgressIds), TimeSpan.MaxValue);
                }
              }
              catch (AggregateException aggregateException)
              {
                // AggregateException is caught before the general handler so it gets its own
                // logging. Both handlers turn the exception into the text shown by the error box
                // below.
                myLogger.LogAggregatedException(aggregateException);
                errorMessage = ErrorsProcessingHelper.GetErrorMessageByException(aggregateException);
              }
              catch (Exception ex)
              {
                myLogger.LogExceptionSilently(ex);
                errorMessage = ErrorsProcessingHelper.GetErrorMessageByException(ex);
              }
            });

          // errorMessage is set only inside the task callback's catch blocks, so the box appears
          // only when the exclusion threw.
          if (!string.IsNullOrEmpty(errorMessage))
            MessageBox.ShowError("Failed to exclude coverage nodes. " + errorMessage, "velriRo");
        }
      });
    }

    /// <summary>
    /// Both shown subclasses keep this value of 1 and call Single() on the ids they receive.
    /// </summary>
    protected virtual int SubProgressItemsCount => 1;

    protected abstract System.Collections.Generic.IEnumerable<CoverageNodeId> GetForbiddenNodes();
    protected abstract Task ExecuteAsync(CoverageNodeId[] selectedNodeIds, ProgressId[] subProgressIds);
  }
}
