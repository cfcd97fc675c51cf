/*
 * Lets the user drop the stored data of a solution coverage workspace. The action is offered only
 * when the focused workspace presentation belongs to a solution coverage workspace. After a yes/no
 * confirmation it closes the workspace and then deletes the data directory on the threading task
 * scheduler. Any failure in that chain is logged, and the user sees an error box on the main
 * thread.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using JetBrains.Application.DataContext;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.Application.UI.Actions;
using JetBrains.Core;
using JetBrains.velriRo.Interactive.Core;
using JetBrains.velriRo.Ide.Core.Resources;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation;
using JetBrains.velriRo.Shared.Tasks;
using JetBrains.velriRo.Shared.Logging;
using JetBrains.Util;
using JetBrains.Util.Logging;
using JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface;
using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Actions.SolutionCoverage
{
  [Action("Drop coverage data",
   Icon = typeof(SnapshotManagementThemedIcons.Trash))]
  public class SolutionCoverageDropDataAction : IExecutableAction, INeedMainThreadToUpdateAction
  {
    /// <summary>
    /// Both Update and Execute resolve the workspace from the focused presentation, so the action
    /// applies only to whichever coverage workspace has focus; in any other case the action is
    /// hidden.
    /// </summary>
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var workspacePresentation = context.TryGetFocusedWorkspacePresentation();
      var workspace = workspacePresentation?.TryGetComponent<IWorkspaceContext>();
      if (workspace != null && workspace.IsSolutionCoverageWorkspace())
      {
        return true;
      }

      presentation.Visible = false;
      return false;
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var workspacePresentation = context.TryGetFocusedWorkspacePresentation();
      var workspace = workspacePresentation?.TryGetComponent<IWorkspaceContext>();
      // The workspace check is repeated here because Execute may run without a fresh Update.
      if (workspace is not { } || !workspace.IsSolutionCoverageWorkspace())
      {
        return;
      }

      var controller = context.TryGetComponent<ISolutionCoverageWorkspaceController>();
      var dataLocationProvider = context.TryGetComponent<ISolutionCoverageDataLocationProvider>();
      // If either component is missing, the action ends silently before any prompt, so nothing is
      // closed or deleted.
      if (controller == null || dataLocationProvider == null)
      {
        return;
      }

      var threading = context.GetComponent<IThreading>();

      // The confirmation comes before any side effect; answering No leaves the workspace open and
      // the data intact.
      var isConfirmed = MessageBox.ShowYesNo("Are you sure you want to drop coverage data?", "velriRo");
      if (!isConfirmed)
      {
        return;
      }

      // The workspace is closed before the directory is deleted, and the deletion runs as a
      // continuation on threading.Tasks.Scheduler, so files are not removed while the workspace
      // still has them open.
      var task = controller.CloseWorkspaceAsync()
        .ContinueWithExceptionPropagation(() =>
        {
          var directory = dataLocationProvider.GetDirectory();
          try
          {
            directory.Delete(10);

            return Unit.Instance;
          }
          catch (Exception e)
          {
            // The rethrown message holds the directory path and the original message, so the error
            // dialog below can tell the user which folder failed.
            throw new ApplicationException($"Failed to delete directory '{directory}': {e.Message}");
          }
        },
        CancellationToken.None, threading.Tasks.Scheduler
      );

      // OnlyOnFaulted means this handler runs only when closing or deleting threw. The main-thread
      // scheduler is needed because the handler shows a message box.
      var _ = task.ContinueWith(t =>
      {
        var logger = Logger.GetLogger(typeof(SolutionCoverageDropDataAction));
        logger.LogAggregatedException(t.Exception, erase: true);

        var message = ErrorsProcessingHelper.GetErrorMessageByException(t.Exception);
        // When no readable message can be derived from the exception, the error is only logged and
        // no dialog appears.
        if (!StringUtil.IsNullOrEmpty(message))
        {
          MessageBox.ShowError(message, "velriRo");
        }
      },
      CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, threading.Tasks.UnguardedMainThreadScheduler);
    }
  }
}
