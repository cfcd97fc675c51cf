/*
 * Supplies the default module include masks for coverage filtering. When the application-wide
 * setting to exclude non-solution assemblies is on, the masks are narrowed to the solution's own
 * assembly names; otherwise the inherited defaults are used. The class extends the application
 * filters provider and also acts as the startup-project filters provider.
 */
using System.Collections.Generic;
using JetBrains.Application.Settings;
using JetBrains.velriRo.ClientCore.Filtering.Model.Interface;
using JetBrains.velriRo.Interactive.Core.Filtering.Model;
using JetBrains.velriRo.Interactive.Core.Filtering.Model.Interface;
using JetBrains.velriRo.Ide.Core.Filtering.Model.Interface;
using JetBrains.velriRo.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.ProjectModel;

namespace JetBrains.velriRo.Ide.Core.Filtering.Model
{
  [SolutionComponent]
  public class CoverApplicationAndStartupProjectFiltersProvider :
    CoverApplicationFiltersProvider,
    ICoverStartupProjectFiltersProvider
  {
    private readonly ISettingsStore mySettingsStore;
    private readonly ISolutionAssemblyNamesTracker mySolutionAssemblyNamesTracker;

    public CoverApplicationAndStartupProjectFiltersProvider(
      ISettingsStore settingsStore,
      IFilterSettingsAccessor filterSettingsAccessor,
      ISystemModuleFiltersProvider systemModuleFiltersProvider,
      ISolutionAssemblyNamesTracker solutionAssemblyNamesTracker)
      : base(settingsStore, filterSettingsAccessor, systemModuleFiltersProvider)
    {
      mySettingsStore = settingsStore;
      mySolutionAssemblyNamesTracker = solutionAssemblyNamesTracker;
    }


    protected override IEnumerable<string> GetDefaultIncludeModuleMasks()
    {
      // The setting is read through a new transient binding on each call, so a changed value is
      // picked up at the next request.
      var excludeNonSolutionAssemblies =
        mySettingsStore.BindToContextTransient(ContextRange.ApplicationWide)
          .GetValue(FilteringSettings.ExcludeNonSolutionAssembliesExpression);

      if (excludeNonSolutionAssemblies)
      {
        // Bare assembly names serve as the include masks. The first read makes the tracker scan
        // the solution once.
        return mySolutionAssemblyNamesTracker.AssemblyNames;
      }
      else
      {
        return base.GetDefaultIncludeModuleMasks();
      }
    }
  }
}
