/*
 * Supplies the module filters used by unit-testing coverage. By default it includes every assembly
 * name in the solution. It excludes whatever the settings-based base class excludes, plus five
 * test-runner module masks. FiltersChanged fires when either the filter settings or the solution's
 * assembly names change.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.velriRo.Ide.Core.Filtering.Model;
using JetBrains.velriRo.Ide.Core.Filtering.Model.Interface;
using JetBrains.velriRo.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.velriRo.Interactive.Core.Filtering.Model;
using JetBrains.ProjectModel;
using JetBrains.Lifetimes;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.HostProvider
{
  [SolutionComponent]
  public class UnitTestingFiltersProvider : SettingsBasedFiltersProviderBase, IUnitTestingFiltersProvider
  {
    private readonly ISolutionAssemblyNamesTracker mySolutionAssemblyNamesTracker;

    public UnitTestingFiltersProvider(Lifetime lifetime, [NotNull] IFilterSettingsAccessor filterSettingsAccessor,
      [NotNull] ISolutionAssemblyNamesTracker solutionAssemblyNamesTracker)
      : base(filterSettingsAccessor)
    {
      mySolutionAssemblyNamesTracker = solutionAssemblyNamesTracker;

      // The signal lives as long as the component's lifetime, and the two FlowInto calls forward
      // both sources into it for that same lifetime.
      FiltersChanged = new DataFlow.SimpleSignal(lifetime, "UnitTestingFiltersProvider.FiltersChanged");
      filterSettingsAccessor.FilterSettingsChanged.FlowInto(lifetime, FiltersChanged);
      mySolutionAssemblyNamesTracker.AssemblyNamesChanged.FlowInto(lifetime, FiltersChanged);
    }

    protected override IEnumerable<string> GetDefaultIncludeModuleMasks()
    {
      return mySolutionAssemblyNamesTracker.AssemblyNames;
    }

    protected override IEnumerable<string> GetAdditionalExcludeModuleMasks()
    {
      // The base masks are copied into a new list first, so adding the fixed masks never changes
      // what the base returned.
      var masks = base.GetAdditionalExcludeModuleMasks().ToList();

      // Excluding these masks keeps the test runner's own assemblies out of the coverage results.
      masks.Add("JetBrains.ReSharper.TaskRunnerFramework");
      masks.Add("JetBrains.ReSharper.UnitTestRunner.*");
      masks.Add("JetBrains.ReSharper.TestRunner.*");
      masks.Add("ReSharperTestRunner*");
      masks.Add("JetBrains.*.ClientController*");

      return masks;
    }

    public DataFlow.ISimpleSignal FiltersChanged { [NotNull] get; }
  }
}
