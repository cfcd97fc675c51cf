/*
 * Reads the coverage and attribute filters kept in the settings store and writes new exclude
 * filters back to it. Each of the three filter lists is an indexed entry from filter text to an
 * enabled flag, and reads skip disabled entries, unparseable coverage filters and empty attribute
 * names. Reads go through one live binding whose context is looked up from `GetContextRange` at
 * the time of the read. Writes bind a fresh transient store to the same range.
 * `FilterSettingsChanged` fires when any of the three entries changes in the application-wide
 * layers, or in any further store passed to `AdviseChange`.
 */
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.WellKnownRootKeys;
using JetBrains.Collections;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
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

    public FilterSettingsAccessor(Lifetime lifetime, ISettingsStore settingsStore)
    {
      mySettingsStore = settingsStore;
      // read in the context of the moment (the solution's, once one is open); changes are told of the application-wide layers, and of the solution's by a subclass
      myContextBoundSettingsStore = settingsStore.BindToContextLive(lifetime, ContextRange.Smart(new CurrentContext(this)));
      myIncludeCoverageFiltersSettingsEntry = settingsStore.Schema.GetIndexedEntry(FilteringSettings.IncludeCoverageFiltersExpression);
      myExcludeCoverageFiltersSettingsEntry = settingsStore.Schema.GetIndexedEntry(FilteringSettings.ExcludeCoverageFiltersExpression);
      myExcludeAttributeFiltersSettingsEntry = settingsStore.Schema.GetIndexedEntry(FilteringSettings.ExcludeAttributeFiltersExpression);
      FilterSettingsChanged = new SimpleSignal(lifetime, "FilterSettingsAccessor.FilterSettingsChanged");
      AdviseChange(lifetime, settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide));
    }

    public ISimpleSignal FilterSettingsChanged { get; }

    /// <summary>Tells the changes of the filters in the store's layers.</summary>
    protected void AdviseChange(Lifetime lifetime, IContextBoundSettingsStoreLive store)
    {
      // Each entry gets its own subscription on the given store for the given lifetime, and all of
      // them fire the one signal, so a listener learns that some filter list changed but not which
      // one.
      foreach (var entry in new[] { myIncludeCoverageFiltersSettingsEntry, myExcludeCoverageFiltersSettingsEntry, myExcludeAttributeFiltersSettingsEntry })
        store.AdviseChange(lifetime, entry, FilterSettingsChanged.Fire);
    }

    public CoverageFilterSet GetCoverageFilters()
    {
      var includeFilters = new List<CoverageFilter>();
      var excludeFilters = new List<CoverageFilter>();

      // Pairs come back untyped, so the key is cast to the filter text and the value to its
      // enabled flag; a disabled pair or one that `TryParse` rejects is dropped without any error.
      foreach (var (s, flag) in myContextBoundSettingsStore.EnumIndexedValues(myIncludeCoverageFiltersSettingsEntry))
      {
        if ((bool) flag && CoverageFilterSettingsStringParser.TryParse((string) s, out CoverageFilter filter))
          includeFilters.Add(filter);
      }

      foreach (var (s, flag) in myContextBoundSettingsStore.EnumIndexedValues(myExcludeCoverageFiltersSettingsEntry))
      {
        if ((bool) flag && CoverageFilterSettingsStringParser.TryParse((string) s, out CoverageFilter filter))
          excludeFilters.Add(filter);
      }

      // Either list may be empty, for example when every stored include filter is disabled.
      return new CoverageFilterSet(includeFilters, excludeFilters);
    }

    public AttributeFilterSet GetAttributeFilters()
    {
      var excludeFilters = new List<AttributeFilter>();

      foreach (var (s, flag) in myContextBoundSettingsStore.EnumIndexedValues(myExcludeAttributeFiltersSettingsEntry))
      {
        // Attribute filters are taken as the raw text without parsing; the pattern also fails on
        // null, so both null and "" keys are skipped.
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

    /// <summary>
    /// Overriding this moves the writes of `AddExcludeCoverageFilters` and also the live reads,
    /// since `CurrentContext` asks this method each time it is queried.
    /// </summary>
    protected virtual ContextRange GetContextRange() => ContextRange.ApplicationWide;

    /// <summary>The data of the context range this accessor's filters are in when asked.</summary>
    private sealed class CurrentContext : JetBrains.Application.DataContext.IDataContext
    {
      private readonly FilterSettingsAccessor myAccessor;
      public CurrentContext(FilterSettingsAccessor accessor) { myAccessor = accessor; }
      /// <summary>
      /// When the range's `From` is not a data context, every lookup yields `default(T)`.
      /// </summary>
      public T GetData<T>(JetBrains.Application.DataContext.DataConstant<T> constant) =>
        myAccessor.GetContextRange().From is JetBrains.Application.DataContext.IDataContext from ? from.GetData(constant) : default;
    }
  }
}
