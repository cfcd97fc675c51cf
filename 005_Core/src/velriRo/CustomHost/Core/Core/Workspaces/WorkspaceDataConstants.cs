/*
 * Defines the data context key that carries the focused workspace's id, read by the focused
 * presentation lookup.
 */
using JetBrains.Application.DataContext;
using JetBrains.velriRo.Workspace;

namespace JetBrains.velriRo.Interactive.Core.Workspaces
{
  public static class WorkspaceDataConstants
  {
    public static readonly DataConstant<WorkspaceId> FocusedWorkspaceId = new DataConstant<WorkspaceId>(nameof(FocusedWorkspaceId));
  }
}
