/*
 * Lists the attribute names excluded from coverage by default: the standard
 * ExcludeFromCodeCoverageAttribute, then the class masks of the generated-code filters.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.velriRo.ClientCore.Filtering.Model.Interface;
using JetBrains.velriRo.Workspace.Contract.Filtering;

namespace JetBrains.velriRo.Interactive.Core.FilterManagement.Model
{
  [ShellComponent]
  public class DefaultFilterSettingsProvider
  {
    [NotNull] private readonly IGeneratedCodeFiltersProvider myGeneratedCodeFiltersProvider;

    public DefaultFilterSettingsProvider(
      [NotNull] IGeneratedCodeFiltersProvider generatedCodeFiltersProvider)
    {
      myGeneratedCodeFiltersProvider = generatedCodeFiltersProvider;
    }

    public IEnumerable<string> GetAttributeFilters()
    {
      // This name is always yielded first, whatever the generated-code provider returns.
      yield return "System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute";
      // The iterator is lazy, so the provider is queried again each time the sequence is
      // enumerated.
      foreach (AttributeFilter filter in myGeneratedCodeFiltersProvider.GetAttributeFilters())
      {
        yield return filter.ClassMask;
      }
    }
  }
}
