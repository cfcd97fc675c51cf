using JetBrains.Annotations;
using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;
using JetBrains.velriRo.Shared.TypedContext;
using JetBrains.Util;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage
{
  public static class WorkspaceContextExtensions
  {
    /// <returns><see langword="true"/> if this workspace is the global external workspace for solution-wide coverage.</returns>
    public static bool IsSolutionCoverageWorkspace([NotNull] this IWorkspaceContext workspaceContext)
    {
      // It is the presence of a sink value in the context, not its content, that marks the
      // workspace.
      return workspaceContext.HasValue<ISolutionCoverageNotificationsSink>();
    }
  }
}
