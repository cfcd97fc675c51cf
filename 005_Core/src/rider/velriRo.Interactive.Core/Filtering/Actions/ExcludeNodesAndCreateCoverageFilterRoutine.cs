/*
 * Excludes the selected coverage nodes by adding a manual-nodes coverage filter, then configures
 * the filter for the same nodes. It reports progress in two sub-steps. The first asks the filter
 * configurator which further node IDs the filter excludes; that set is merged with the selection.
 * The merged IDs are passed to the filter adder and then back to the configurator, in that order.
 * Nodes the configurator forbids are supplied to the base routine through GetForbiddenNodes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.Progress;
using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;
using JetBrains.velriRo.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.velriRo.Interactive.Core.Workspaces;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;
using JetBrains.velriRo.Workspace.Contract.Filtering;
using JetBrains.velriRo.Workspace.Contract.Infrastructure;
using JetBrains.velriRo.Workspace.Contract.TaskMonitor;
using JetBrains.Lifetimes;
using JetBrains.Util;


namespace JetBrains.velriRo.Interactive.Core.Filtering.Actions
{
  [SnapshotClientModelComponent]
  public class ExcludeNodesAndCreateCoverageFilterRoutine : ExcludeNodesRoutineBase
  {
    private readonly Lifetime myLifetime;
    private readonly ICoverageFiltersAdder myCoverageFiltersAdder;
    private readonly IManualNodesFilterConfigurator myFilterConfigurator;
    private readonly IThreading myThreading;


    public ExcludeNodesAndCreateCoverageFilterRoutine(
      Lifetime lifetime,
      ICoverageFiltersAdder coverageFiltersAdder,
      IManualNodesFilterConfigurator filterConfigurator,
      IWorkspaceProgressTracker workspaceProgressTracker,
      UITaskExecutor uiTaskExecutor,
      IThreading threading,
      ILogger logger)
      : base(
        lifetime,
        workspaceProgressTracker,
        uiTaskExecutor,
        threading,
        logger)
    {
      myLifetime = lifetime;
      myCoverageFiltersAdder = coverageFiltersAdder;
      myFilterConfigurator = filterConfigurator;
      myThreading = threading;
    }


    protected override IEnumerable<CoverageNodeId> GetForbiddenNodes() => myFilterConfigurator.NodesForbiddenForExclude;


    /// <summary>
    /// Passed to the filter adder; a subclass can override it to return true.
    /// </summary>
    protected virtual bool CoverageFiltersAffectResultsImmediately => false;


    /// <summary>
    /// Must match the sub-progress IDs ExecuteAsync reads: index 0 for collecting excluded IDs,
    /// index 1 for configuring the filter.
    /// </summary>
    protected override int SubProgressItemsCount => 2;


    protected override async Task ExecuteAsync(CoverageNodeId[] selectedNodeIds, ProgressId[] subProgressIds)
    {
      var excludedNodeIdsFromFilter = await myFilterConfigurator
        .GetExcludedNodeIdsFromFilterAsyncPublishingProgress(selectedNodeIds, subProgressIds[0]);

      // Plain concatenation, so an ID present both in the selection and in the filter result
      // appears twice.
      var excludedNodeIds = selectedNodeIds.Concat(excludedNodeIdsFromFilter).ToArray();

      await myCoverageFiltersAdder.AddCoverageFilterAsync(
        new[] { new AppliedManualNodesFilter(excludedNodeIds, false) },
        CoverageFiltersAffectResultsImmediately);

      await myFilterConfigurator.ConfigureFilterAsync(excludedNodeIds, subProgressIds[1]);
    }
  }
}
