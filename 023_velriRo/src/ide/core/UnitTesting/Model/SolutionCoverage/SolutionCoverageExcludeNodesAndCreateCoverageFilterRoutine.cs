/*
 * Specialises the routine that excludes nodes and creates a coverage filter, using the workspace
 * context to decide whether new coverage filters change the shown results immediately. All other
 * behaviour comes unchanged from the base routine, which receives every other constructor
 * dependency.
 */
using JetBrains.Application.Threading;
using JetBrains.Application.UI.Progress;
using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.velriRo.Interactive.Core.Filtering.Actions;
using JetBrains.velriRo.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.Filtering;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.SolutionCoverage
{
  [SnapshotClientModelComponent]
  internal class SolutionCoverageExcludeNodesAndCreateCoverageFilterRoutine : ExcludeNodesAndCreateCoverageFilterRoutine
  {
    private readonly IWorkspaceContext myWorkspaceContext;

    public SolutionCoverageExcludeNodesAndCreateCoverageFilterRoutine(
      Lifetime lifetime,
      ICoverageFiltersAdder coverageFiltersAdder,
      IWorkspaceContext workspaceContext,
      IManualNodesFilterConfigurator filterConfigurator,
      IWorkspaceProgressTracker workspaceProgressTracker,
      UITaskExecutor uiTaskExecutor,
      IThreading threading,
      ILogger logger)
      : base(lifetime, coverageFiltersAdder, filterConfigurator, workspaceProgressTracker, uiTaskExecutor, threading, logger)
    {
      myWorkspaceContext = workspaceContext;
    }

    /// <summary>
    /// True for a solution coverage workspace whatever the base says; in any other workspace the
    /// base value decides.
    /// </summary>
    protected override bool CoverageFiltersAffectResultsImmediately => myWorkspaceContext.IsSolutionCoverageWorkspace() || base.CoverageFiltersAffectResultsImmediately;
  }
}
