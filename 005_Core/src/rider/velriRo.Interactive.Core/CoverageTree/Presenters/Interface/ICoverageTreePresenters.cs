using System.Collections.Generic;
using System.Threading.Tasks;
using JetBrains.Application.UI.PopupLayout;
using JetBrains.Application.UI.Utils;
using JetBrains.DataFlow;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;

namespace JetBrains.velriRo.Interactive.Core.CoverageTree.Presenters.Interface
{
  /// <summary>The coverage tree's quick search: which nodes match the text typed, and where.</summary>
  public interface ICoverageTreeQuickSearchPresenter
  {
    string QuickSearchFilter { get; }
    IReadOnlyDictionary<CoverageNodeId, int[]> QuickSearchMatchingSymbolIndices { get; }
    bool NodeMatchesQuickSearch(CoverageNodeId nodeId);
    bool NodeHasQuickSearchMatchingChildren(CoverageNodeId nodeId);
    Task<bool> PrepareQuickSearch(string quickSearchFilter);
    Task<bool> RepeatQuickSearch();
    IEnumerable<HighlightedRange> GetQuickSearchHighlightings(CoverageNodeId nodeId, string visibleText);
  }

  /// <summary>Asks the coverage tree to select a node.</summary>
  public interface ICoverageNodesSelector
  {
    void SelectCoverageNode(CoverageNodeId nodeId);
    ISignal<CoverageNodeId> SelectCoverageNodeRequested { get; }
  }
}

namespace JetBrains.velriRo.Interactive.Core.CoverageTree.Model.Interface
{
  /// <summary>Opens the code of a coverage tree node in the editor.</summary>
  public interface ICoverageTreeNavigationService
  {
    Task<bool> TryLocateCoverageNodeInCodeAsync(CoverageNodeId nodeId, PopupWindowContextSource windowContext);
  }
}
