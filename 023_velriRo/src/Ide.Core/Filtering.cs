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

namespace JetBrains.velriRo.Ide.Core.FilterManagement.Options
{
  using JetBrains.DataFlow;
  using JetBrains.IDE.UI.Extensions;
  using JetBrains.IDE.UI.Extensions.Validation;
  using JetBrains.Lifetimes;
  using JetBrains.Rider.Model.UIAutomation;
  using JetBrains.Util;
  using JetBrains.velriRo.Interactive.Core.FilterManagement.Model;

  /// <summary>The contents of the dialogs that add or edit a filter of the filtering options page.</summary>
  internal static class EditFilterDialogs
  {
    /// <summary>The masks of a coverage filter: assembly, class and method.</summary>
    public static BeControl GetCoverageFilterDialogContent(Lifetime lifetime, bool isIncludeFilter, CoverageFilterData data)
    {
      var controls = BeControls.GetSpanGrid("auto,*");
      controls.AddColumnElementToNewRow((isIncludeFilter ? "Analyze code in" : "Do not analyze code in").GetBeLabel());
      controls.AddColumnElementToNewRow(Mask(lifetime, data.AssemblyName, "Assembly name mask can't be empty").WithDescription("assembly:", lifetime));
      controls.AddColumnElementToNewRow(Mask(lifetime, data.ClassName, "Class name mask can't be empty").WithDescription("class:", lifetime));
      controls.AddColumnElementToNewRow(Mask(lifetime, data.MethodName, "Method name mask can't be empty").WithDescription("method:", lifetime));
      return controls;
    }

    public static BeControl GetSimpleStringDialogContent(Lifetime lifetime, IProperty<string> data, string valueDescription, string emptyValueError) =>
      data.GetBeTextBox(lifetime).WithValidationRule(lifetime, value => !value.IsNullOrEmpty(), emptyValueError).WithDescription(valueDescription, lifetime);

    /// <summary>A mask is a part of the filter's `module;version;class;function` string: not empty, without its separator.</summary>
    private static BeTextBox Mask(Lifetime lifetime, IProperty<string> mask, string emptyError) =>
      mask.GetBeTextBox(lifetime)
        .WithValidationRule(lifetime, value => !value.IsNullOrEmpty(), emptyError)
        .WithValidationRule(lifetime, value => !value.Contains(';'), "Mask can't contain ';'");
  }
}
