/*
 * Provides the "exclude the selected nodes" step to ExcludeNodesRoutineBase, which screens the
 * selection with GetForbiddenNodes and then awaits ExecuteAsync under a single sub-progress.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.Progress;
using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;
using JetBrains.velriRo.Workspace.Contract.Filtering;
using JetBrains.velriRo.Workspace.Contract.Infrastructure;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.velriRo.Interactive.Core.Filtering.Actions
{
  [SnapshotClientModelComponent]
  public class ExcludeSelectedNodesRoutine : ExcludeNodesRoutineBase
  {
    private readonly IManualNodesFilterConfigurator myFilterConfigurator;

    public ExcludeSelectedNodesRoutine(
      Lifetime lifetime,
      IManualNodesFilterConfigurator filterConfigurator,
      IWorkspaceProgressTracker workspaceProgressTracker,
      UITaskExecutor uiTaskExecutor,
      IThreading threading,
      ILogger logger)
      : base(lifetime, workspaceProgressTracker, uiTaskExecutor, threading, logger)
    {
      myFilterConfigurator = filterConfigurator;
    }

    /// <summary>
    /// A selection containing any of these nodes makes CanBeExecuted false, so the exclusion is
    /// skipped.
    /// </summary>
    protected override IEnumerable<CoverageNodeId> GetForbiddenNodes()
    {
      return myFilterConfigurator.NodesForbiddenForExclude;
    }

    protected override Task ExecuteAsync(CoverageNodeId[] selectedNodeIds, ProgressId[] subProgressIds)
    {
      // Single() relies on the inherited SubProgressItemsCount of 1, which makes the base pass
      // exactly one progress id.
      return myFilterConfigurator.ExcludeNodes(selectedNodeIds, subProgressIds.Single());
    }
  }
}
