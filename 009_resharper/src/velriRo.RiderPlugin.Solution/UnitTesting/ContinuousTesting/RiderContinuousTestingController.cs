/*
 * Provides Rider's continuous testing controller, which reuses the shared base controller and adds
 * build request settings taken from Rider's solution toolset. The constructor passes every other
 * dependency straight to the base class. The toolset is kept only for the
 * GetAdvancedBuildRequestSettings override, which reports the current build tool's version.
 */
using System.Collections.Generic;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.velriRo.Ide.Core.EvaluationTracker.Model.Interface;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.Actions;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.Controller;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.State;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.State.Phase;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.State.Phase.Build;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.HostProvider;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.Host.Features.BackgroundTasks;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.BuildTools;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.ReSharper.Host.Features.Dotnet2.Actions;
using JetBrains.ReSharper.Host.Features.Toolset;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.Util;

namespace JetBrains.velriRo.RiderPlugin.Backend.UnitTesting.ContinuousTesting
{
  [SolutionComponent]
  internal class RiderContinuousTestingController : ContinuousTestingController
  {
    /// <summary>
    /// Held only to look up the current build tool each time build settings are requested.
    /// </summary>
    private readonly RiderSolutionToolset myRiderSolutionToolset;

    /// <summary>
    /// Created by the component container. Every argument except riderSolutionToolset is forwarded
    /// to the base constructor in the order shown.
    /// </summary>
    public RiderContinuousTestingController(
      Lifetime lifetime,
      ILogger logger,
      ISolution solution,
      IUnitTestSessionRepository unitTestSessionRepository,
      IEnumerable<IContinuousTestingTrigger> triggers,
      ISolutionBuilder solutionBuilder,
      IContinuousTestingOwnBuildsRegistry ownBuildsRegistry,
      IEnumerable<IContinuousTestingBuildHelper> buildHelpers,
      IUnitTestLaunchManager unitTestLaunchManager,
      IUnitTestResultManager unitTestResultManager,
      IUnitTestingFiltersProvider unitTestingFiltersProvider,
      ISolutionCoverageWorkspaceController workspaceController,
      ISolutionCoverageMissingCoverageInfoTracker missingCoverageInfoTracker,
      SolutionDocumentChangesService documentChangesService,
      ISolutionCoverageThreading solutionCoverageThreading,
      IEvaluationTrackerFacade evaluationTrackerFacade,
      RiderSolutionToolset riderSolutionToolset,
      ISettingsStore settingsStore,
      IShellLocks shellLocks
    ) : base(
      lifetime,
      logger,
      solution,
      unitTestSessionRepository,
      triggers,
      solutionBuilder,
      ownBuildsRegistry,
      buildHelpers,
      unitTestLaunchManager,
      unitTestResultManager,
      unitTestingFiltersProvider,
      workspaceController,
      missingCoverageInfoTracker,
      documentChangesService,
      solutionCoverageThreading,
      evaluationTrackerFacade,
      settingsStore,
      shellLocks
    )
    {
      myRiderSolutionToolset = riderSolutionToolset;
    }

    /// <summary>
    /// The build tool is looked up on each call, so a change of build tool affects the next request
    /// built from these settings.
    /// </summary>
    protected override SolutionBuilderRequestAdvancedSettings GetAdvancedBuildRequestSettings()
    {
      // This can be null; the next line handles that case.
      IBuildTool buildTool = myRiderSolutionToolset.GetBuildTool();
      // With no build tool, an empty Version2 is passed in place of a tool version, and the second
      // argument is always true.
      return new SolutionBuilderRequestAdvancedSettings(buildTool?.Version ?? new Version2(), true);
    }
  }
}
