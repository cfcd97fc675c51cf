/*
 * Navigation service that never locates a coverage node in code: every request completes at once
 * with false.
 */
using System.Threading.Tasks;
using JetBrains.Application.UI.PopupLayout;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;


namespace JetBrains.velriRo.Interactive.Core.CoverageTree.Model.Interface
{
  [SnapshotClientModelComponent]
  public class FakeCoverageTreeNavigationService : ICoverageTreeNavigationService
  {
    public Task<bool> TryLocateCoverageNodeInCodeAsync(CoverageNodeId nodeId, PopupWindowContextSource windowContext)
    {
      // Already-completed task, so callers awaiting it continue synchronously and see "not
      // located".
      return Task.FromResult(false);
    }
  }
}
