using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.WellKnownRootKeys;
using JetBrains.Collections;
using JetBrains.DataFlow;
using JetBrains.velriRo.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.velriRo.Interactive.Core.Filtering.Model.Interface;
using JetBrains.velriRo.Workspace.Contract.Filtering;

namespace JetBrains.velriRo.Interactive.Core.FilterManagement.Model
{
  [ShellComponent]
  public class FilterSettingsAccessor : IFilterSettingsAccessor,
                                        IFiltersProvider
  {
    private readonly ISettingsStore mySettingsStore;
    private readonly IContextBoundSettingsStoreLive myContextBoundSettingsStore;
    private readonly SettingsIndexedEntry myIncludeCoverageFiltersSettingsEntry;
    private readonly SettingsIndexedEntry myExcludeCoverageFiltersSettingsEntry;
    private readonly SettingsIndexedEntry myExcludeAttributeFiltersSettingsEntry;

    public ISimpleSignal FilterSettingsChanged { get; }

    public CoverageFilterSet GetCoverageFilters()
    {
      var includeFilters = new List<CoverageFilter>();
      var excludeFilters = new List<CoverageFilter>();

      foreach (var (s, flag) in myContextBoundSettingsStore.EnumIndexedValues(myIncludeCoverageFiltersSettingsEntry))
      {
        if ((bool) flag && CoverageFilterSettingsStringParser.TryParse((string) s, out var filter))
          includeFilters.Add(filter);
      }

      foreach (var (s, flag) in myContextBoundSettingsStore.EnumIndexedValues(myExcludeCoverageFiltersSettingsEntry))
      {
        if ((bool) flag && CoverageFilterSettingsStringParser.TryParse((string) s, out var filter))
          excludeFilters.Add(filter);
      }

      return new CoverageFilterSet(includeFilters, excludeFilters);
    }

    public AttributeFilterSet GetAttributeFilters()
    {
      var excludeFilters = new List<AttributeFilter>();

      foreach (var (s, flag) in myContextBoundSettingsStore.EnumIndexedValues(myExcludeAttributeFiltersSettingsEntry))
      {
        if ((bool) flag && (string) s is { Length: > 0 } str)
          excludeFilters.Add(new AttributeFilter(str));
      }

      return new AttributeFilterSet(excludeFilters);
    }

    public void AddExcludeCoverageFilters(IEnumerable<CoverageFilter> filters)
    {
      //do not ever add into session (or at least not automatically)
      var boundStore = mySettingsStore.BindToContextTransient(GetContextRange());
      boundStore.AddExcludeFilter(filters);
    }

    protected virtual ContextRange GetContextRange() => ContextRange.ApplicationWide;
  }
}
