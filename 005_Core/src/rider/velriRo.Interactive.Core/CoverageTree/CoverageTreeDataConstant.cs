/*
 * Defines the data-context key under which the coverage tree publishes the IDs of its currently
 * selected nodes.
 */
using System.Collections.Generic;
using JetBrains.Application.DataContext;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;


namespace JetBrains.velriRo.Interactive.Core.CoverageTree
{
  public class CoverageTreeDataConstant
  {
    public static readonly DataConstant<IEnumerable<CoverageNodeId>> SELECTED_NODES = new DataConstant<IEnumerable<CoverageNodeId>>("CoverageTreeSelectedNode");
  }
}
