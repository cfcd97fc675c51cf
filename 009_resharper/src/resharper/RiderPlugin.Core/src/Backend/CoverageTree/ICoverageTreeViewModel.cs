using System.Collections.Generic;
using System.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Rider.Model;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;

namespace JetBrains.velriRo.RiderPlugin.Backend.CoverageTree
{
  /// <summary>The coverage tree of a snapshot as the frontend shows it, node by node.</summary>
  internal interface ICoverageTreeViewModel
  {
    Task<RdVelriRoCoverageNode> GetRoot();
    Task<bool> HasChildren(CoverageNodeId nodeId);
    Task<List<RdVelriRoCoverageNode>> GetChildren(CoverageNodeId nodeId);
    ISimpleSignal CoverageTreeStructureChanged { get; }
    ISimpleSignal CoverageDetailsChanged { get; }
    void Navigate(CoverageNodeId nodeId);
    /// <summary>The nodes to select in the frontend's tree.</summary>
    IProperty<IEnumerable<CoverageNodeId>> SelectedNodes { get; }
    Task WaitForAsyncUpdateFinished(Lifetime lifetime);
  }

  /// <summary>The quick search in the coverage tree: the query typed, whether it runs, and its end.</summary>
  internal interface ICoverageTreeSearchViewModel
  {
    IProperty<string> SearchQuery { get; }
    IProperty<bool> SearchInProgress { get; }
    ISignal<bool> SearchIsFinished { get; }
  }
}
