/*
 * Base for menu actions that exclude the coverage nodes selected in the tree. Both Update and
 * Execute find the focused workspace through the data context, take its snapshot container, and
 * resolve the TRoutine component from it. The routine receives the selected node IDs. Update
 * disables the action whenever any of these lookups fails, the health tracker is missing or
 * reports communication issues, or the routine refuses the selection.
 */
using System.Linq;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;
using JetBrains.velriRo.Interactive.Core.CoverageTree;
using JetBrains.velriRo.Interactive.Core.Workspaces;
using JetBrains.velriRo.Shared.LightContainer;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;
using JetBrains.velriRo.Workspace.Contract.Filtering;
using JetBrains.velriRo.Workspace.Contract.Reactive;
using JetBrains.Util;


namespace JetBrains.velriRo.Interactive.Core.Filtering.Actions
{
  public abstract class ExcludeNodesActionBase<TRoutine> : IExecutableAction, INeedMainThreadToUpdateAction where TRoutine : ExcludeNodesRoutineBase
  {
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var snapshotContainer = GetSnapshotContainer(context);
      // "!= false" treats a missing health tracker (null) the same as reported communication
      // issues, so the action stays disabled.
      if ((snapshotContainer == null) ||
          snapshotContainer!.TryGetComponent<IWorkspaceHealthTracker>()?.HasCommunicationIssues != false)
        return false;

      var snapshotCoverageFilterProvider = snapshotContainer.TryGetComponent<TRoutine>();
      if (snapshotCoverageFilterProvider == null)
        return false;

      var nodes = GetSelectedNodeIds(context);
      // Enabled only for a non-empty selection that the routine itself accepts.
      return !nodes.IsNullOrEmpty() && snapshotCoverageFilterProvider.CanBeExecuted(nodes!);
    }


    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      // Execute repeats the lookups instead of trusting Update, and silently does nothing if any
      // is missing.
      if (GetSnapshotContainer(context)?.TryGetComponent<TRoutine>() is not { } coverageFilterProvider)
        return;

      var selectedNodeIds = GetSelectedNodeIds(context);
      if (selectedNodeIds.IsNullOrEmpty())
        return;

      coverageFilterProvider.Execute(selectedNodeIds!);
    }


    private static ILightContainer? GetSnapshotContainer(IDataContext context)
    {
      var workspaceId = context.GetData(WorkspaceDataConstants.FocusedWorkspaceId);

      // Picks the first registered workspace whose WorkspaceId equals the focused one; no registry
      // or no match yields null.
      var focusedWorkspace = context.TryGetComponent<IWorkspacesRegistry>()
        ?.Workspaces
        .FirstOrDefault(w => w.GetComponent<WorkspaceId>() == workspaceId);

      return focusedWorkspace?.SnapshotContainer.Value;
    }


    private static CoverageNodeId[]? GetSelectedNodeIds(IDataContext context) =>
      context.GetData(CoverageTreeDataConstant.SELECTED_NODES)?.ToArray();
  }
}
