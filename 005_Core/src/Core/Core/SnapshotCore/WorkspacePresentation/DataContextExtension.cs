/*
 * Finds the presentation of the workspace that has focus in a data context. It returns null when
 * the context has no focused workspace id or no presentations registry component; otherwise it
 * returns the registry's lookup result.
 */
using JetBrains.Application.DataContext;
using JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface;
using JetBrains.velriRo.Interactive.Core.Workspaces;
using JetBrains.velriRo.Workspace;

namespace JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation
{
  public static class DataContextExtension
  {
    public static IWorkspacePresentation TryGetFocusedWorkspacePresentation(this IDataContext dataContext)
    {
      var data =
        dataContext.GetData(WorkspaceDataConstants.FocusedWorkspaceId);
      if (data == null)
        return null;
      var workspacePresentationsRegistry =
        dataContext.TryGetComponent<IWorkspacePresentationsRegistry>();
      return workspacePresentationsRegistry?.TryGetWorkspacePresentation(data);
    }
  }
}
