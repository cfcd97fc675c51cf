/*
 * Turns the Boolean result of TryExecuteWithWorkspace into an ApplicationException, for callers
 * that must have the workspace.
 */
using System;
using JetBrains.Annotations;
using JetBrains.velriRo.Workspace;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage
{
  public static class SolutionCoverageWorkspaceControllerExtensions
  {
    public static void ExecuteWithWorkspace(
      [NotNull] this ISolutionCoverageWorkspaceController controller, [NotNull] Action<IWorkspace> action)
    {
      var result = controller.TryExecuteWithWorkspace(action);
      if (!result)
        throw new ApplicationException("External storage is not available");
    }
  }
}
