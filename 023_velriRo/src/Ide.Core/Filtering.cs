using System.Collections.Generic;
using JetBrains.DataFlow;
using JetBrains.velriRo.Interactive.Core.Filtering.Model.Interface;

namespace JetBrains.velriRo.Ide.Core.Filtering.Model
{
  /// <summary>The names of the assemblies the solution's projects build.</summary>
  public interface ISolutionAssemblyNamesTracker
  {
    IEnumerable<string> AssemblyNames { get; }
    ISimpleSignal AssemblyNamesChanged { get; }
  }
}

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.HostProvider
{
  /// <summary>The filters of covering tests: the solution's assemblies, not the test runner's.</summary>
  public interface IUnitTestingFiltersProvider : IFiltersProvider
  {
    ISimpleSignal FiltersChanged { get; }
  }
}

namespace JetBrains.velriRo.Ide.Core.Filtering.Model.Interface
{
  /// <summary>The filters of covering the startup project.</summary>
  public interface ICoverStartupProjectFiltersProvider : IFiltersProvider { }
}
