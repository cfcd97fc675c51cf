/*
 * Builds the coverage and attribute filter sets from the stored settings plus masks that
 * subclasses supply through three virtual hooks. Coverage includes start from the settings and
 * fall back to a default mask list only when no include filter is enabled. The additional exclude
 * masks and attribute class masks are always appended after the stored ones. The lists are rebuilt
 * on every call, so each result reflects the settings at that moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.velriRo.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.velriRo.Interactive.Core.Filtering.Model.Interface;
using JetBrains.velriRo.Workspace.Contract.Filtering;
using JetBrains.Util;

namespace JetBrains.velriRo.Interactive.Core.Filtering.Model
{
  public abstract class SettingsBasedFiltersProviderBase : IFiltersProvider
  {
    private readonly IFilterSettingsAccessor myFilterSettingsAccessor;

    protected SettingsBasedFiltersProviderBase([NotNull] IFilterSettingsAccessor filterSettingsAccessor)
    {
      myFilterSettingsAccessor =
        filterSettingsAccessor ?? throw new ArgumentNullException(nameof(filterSettingsAccessor));
    }

    public virtual CoverageFilterSet GetCoverageFilters()
    {
      var includeFilters = new List<CoverageFilter>();
      var excludeFilters = new List<CoverageFilter>();

      var settingsIncludeExcludeFilters = myFilterSettingsAccessor.GetCoverageFilters();

      includeFilters.AddRange(settingsIncludeExcludeFilters.IncludeFilters);
      excludeFilters.AddRange(settingsIncludeExcludeFilters.ExcludeFilters);

      // Example: with no stored include filters, or only ones whose `IsEnabled` is false, the
      // include list gains a filter for "*"; a single enabled include filter suppresses this
      // default entirely.
      if (!includeFilters.Any(filter => filter.IsEnabled))
        includeFilters.AddRange(GetDefaultIncludeModuleMasks().Select(moduleMask => new CoverageFilter(moduleMask)));

      // Unlike the default includes, these excludes are added unconditionally, after the stored
      // excludes.
      excludeFilters.AddRange(
        GetAdditionalExcludeModuleMasks().Select(moduleMask => new CoverageFilter(moduleMask)));

      return new CoverageFilterSet(includeFilters, excludeFilters);
    }

    public virtual AttributeFilterSet GetAttributeFilters()
    {
      var excludeFilters = new List<AttributeFilter>();

      excludeFilters.AddRange(myFilterSettingsAccessor.GetAttributeFilters().ExcludeFilters);
      // Stored attribute filters come first, followed by any class masks that a subclass supplies.
      excludeFilters.AddRange(GetAdditionalAttributeClassMasks().Select(classMask => new AttributeFilter(classMask)));

      return new AttributeFilterSet(excludeFilters);
    }

    /// <summary>
    /// The default of "*" matches every module, so coverage is not left empty when no include
    /// filter is enabled.
    /// </summary>
    [NotNull]
    protected virtual IEnumerable<string> GetDefaultIncludeModuleMasks() => new[] {"*"};

    [NotNull]
    protected virtual IEnumerable<string> GetAdditionalExcludeModuleMasks() => EmptyArray<string>.Instance;

    [NotNull]
    protected virtual IEnumerable<string> GetAdditionalAttributeClassMasks() => EmptyArray<string>.Instance;
  }
}
