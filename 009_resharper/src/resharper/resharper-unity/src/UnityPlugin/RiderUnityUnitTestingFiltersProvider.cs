/*
 * Supplies coverage and attribute filters for unit-testing sessions, switching to the Unity
 * filters once the solution is known to be a Unity project. The check is queued as a Done-stage
 * solution load task. It looks up a reference project the way UnityXmlGenerationPolicy does and
 * records whether one exists. Until that check has run, and for solutions without such a project,
 * the base unit-testing filters are returned.
 */
using JetBrains.Application.Threading;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.HostProvider;
using JetBrains.velriRo.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.velriRo.Ide.Core.Filtering.Model;
using JetBrains.velriRo.Workspace.Contract.Filtering;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Tasks;
using JetBrains.ReSharper.Host.Features.UnitTesting;
using JetBrains.ReSharper.Host.Features.Unity;
using JetBrains.Util;

namespace JetBrains.velriRo.RiderPlugin.Backend.UnitTesting.UnityPlugin
{
  [SolutionComponent]
  internal class RiderUnityUnitTestingFiltersProvider : UnitTestingFiltersProvider
  {
    private readonly IRiderUnityFiltersProvider myUnityFiltersProvider;
    /// <summary>
    /// Written by the queued check and read by both filter getters; it stays false until the Done
    /// load task has run.
    /// </summary>
    private bool myIsUnitySolution;

    public RiderUnityUnitTestingFiltersProvider(Lifetime lifetime, ISolution solution,
      IFilterSettingsAccessor filterSettingsAccessor,
      ISolutionAssemblyNamesTracker solutionAssemblyNamesTracker,
      ISolutionLoadTasksScheduler solutionLoadTasksScheduler,
      IRiderAlternateProjectOutputProvider alternateProjectOutputProvider,
      IRiderUnityFiltersProvider unityFiltersProvider,
      IShellLocks shellLocks)
      : base(lifetime, filterSettingsAccessor, solutionAssemblyNamesTracker)
    {
      myUnityFiltersProvider = unityFiltersProvider;
      solutionLoadTasksScheduler.EnqueueTask(new SolutionLoadTask("RiderUnityUnitTestingFiltersProvider.SolutionLoadTask.Done",
        SolutionLoadTaskKinds.Done, () =>
        {
          // The lookup is handed to shellLocks under the component lifetime rather than being run
          // directly inside the load task.
          shellLocks.ExecuteOrQueue(lifetime, "CheckIfUnitySolution", () =>
          {
            var xmlGenerationPolicy = new UnityXmlGenerationPolicy(solution, alternateProjectOutputProvider);
            var unityReferenceProject = xmlGenerationPolicy.LookupReferenceProject();
            myIsUnitySolution = unityReferenceProject != null;
          });
        }));
    }

    public override CoverageFilterSet GetCoverageFilters()
    {
      if (!myIsUnitySolution)
        return base.GetCoverageFilters();

      return myUnityFiltersProvider.GetCoverageFilters();
    }

    public override AttributeFilterSet GetAttributeFilters()
    {
      if (!myIsUnitySolution)
        return base.GetAttributeFilters();

      return myUnityFiltersProvider.GetAttributeFilters();
    }
  }
}
