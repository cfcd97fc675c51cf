/*
 * Decides how covered test elements are grouped into runs. When the application-wide
 * CoverTestsInParallel setting is off, every decision goes to the base UnitTestRunBuilder. When it
 * is on, each element is traced up to its nearest test-container ancestor, and elements with the
 * same container share one run stored in a dictionary. Runs then lists those per-container runs
 * followed by any runs the base created for elements that had no container.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.Settings;
using JetBrains.Annotations;
using JetBrains.velriRo.Interactive.Core.Settings.Model.Interface;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.ReSharper.UnitTestFramework.Launch.Stages.BuildPipelineStage.DistributeElementsIntoRunsStage;
using JetBrains.ReSharper.UnitTestFramework.Strategy;
using JetBrains.Util;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.HostProvider.LaunchStages.BuildPipeline
{
  [CoverTestsLaunchComponent]
  internal class CoverageUnitTestRunBuilder : UnitTestRunBuilder
  {
    private readonly IUnitTestLaunch myLaunch;
    /// <summary>
    /// Read once at construction, so changing the setting later does not affect a builder that
    /// already exists.
    /// </summary>
    private readonly bool myCoverTestsInParallel;

    [CanBeNull]
    private readonly IDictionary<UnitTestElementId, IUnitTestRun> myRunsByTestContainerId;

    public CoverageUnitTestRunBuilder([NotNull] IUnitTestLaunch launch, [NotNull] IUnitTestingSettings settings,
      [NotNull] ISettingsStore settingsStore)
      : base(launch, settings)
    {
      myLaunch = launch;
      myCoverTestsInParallel =
        settingsStore.BindToContextTransient(ContextRange.ApplicationWide).GetValue((GeneralSettingsKey key) => key.CoverTestsInParallel);
      myRunsByTestContainerId = myCoverTestsInParallel ? new Dictionary<UnitTestElementId, IUnitTestRun>() : null;
    }

    /// <summary>
    /// With parallel mode off, the dictionary is null and only the base runs are returned.
    /// </summary>
    public override IEnumerable<IUnitTestRun> Runs => myRunsByTestContainerId?.Values.Concat(base.Runs) ?? base.Runs;

    public override IUnitTestRun GetOrCreateRun(
      IUnitTestElement element,
      ITaskRunnerHostController runController,
      IUnitTestRunStrategy runStrategy,
      IRuntimeEnvironment environment)
    {
      if (!myCoverTestsInParallel)
        return base.GetOrCreateRun(element, runController, runStrategy, environment);

      // Each container will be covered in separate a run
      var testContainerId = GetContainerId(element);
      if (testContainerId == null)
      {
        myLaunch.Output.Warn("Failed to detect test container for element {0}", element.Id);
        return base.GetOrCreateRun(element, runController, runStrategy, environment);
      }

      // The first element of a container creates its run, and later elements reuse it. For
      // example, tests A and B under container C share one run, while test D under container E
      // gets a second run. The run takes its provider, strategy, framework and environment from
      // that first element and is bound to the launch's host controller.
      return myRunsByTestContainerId!.GetOrCreateValue(testContainerId, _ =>
      {
        var targetFrameworkId = element.Id.TargetFrameworkId;
        var runProperties = new UnitTestRunProperties(element.Id.Provider, runStrategy, targetFrameworkId, environment);
        return new UnitTestRun(runProperties.EnsureLifetime(myLaunch), myLaunch, myLaunch.HostController);
      });
    }

    private static UnitTestElementId? GetContainerId(IUnitTestElement? element)
    {
      // Walks up the parents, starting with the element itself, and returns null if no ancestor is
      // a test container.
      while (element != null && !element.IsOfKind(UnitTestElementKind.TestContainer))
        element = element.Parent;

      return element?.Id;
    }
  }
}
