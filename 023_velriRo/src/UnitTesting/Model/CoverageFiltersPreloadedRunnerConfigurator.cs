/*
 * Feeds the unit testing coverage and attribute filters into the preloaded coverage runner
 * configuration. A change in the filters provider requests reconfiguration, and
 * AdjustConfiguration then copies the current filter sets into the configuration object.
 */
using JetBrains.DataFlow;
using JetBrains.velriRo.Ide.Core.Filtering.Model.Interface;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.HostProvider;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model
{
  [SolutionComponent]
  internal class CoverageFiltersPreloadedRunnerConfigurator : IPreloadedCoverageTaskRunnerConfigurator
  {
    private readonly IUnitTestingFiltersProvider myFiltersProvider;

    public CoverageFiltersPreloadedRunnerConfigurator(IUnitTestingFiltersProvider filtersProvider, ILogger logger, Lifetime lifetime)
    {
      myFiltersProvider = filtersProvider;
      // The provider's FiltersChanged signal is exposed as the reconfiguration signal itself, so
      // every filter change directly asks for the runner to be reconfigured, with no separate
      // signal to keep in sync.
      ReconfigurationRequired = filtersProvider.FiltersChanged;

      ReconfigurationRequired.LogFirings(lifetime, logger);
    }

    public ISimpleSignal ReconfigurationRequired { get; }

    public void AdjustConfiguration(PreloadedCoverageTaskRunnerConfiguration runnerConfiguration)
    {
      // The filters are read on every call, so the configuration always reflects the provider's
      // current state rather than one cached at construction.
      runnerConfiguration.AttributeFilters = myFiltersProvider.GetAttributeFilters();
      runnerConfiguration.CoverageFilters = myFiltersProvider.GetCoverageFilters();
    }
  }
}
