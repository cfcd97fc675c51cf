/*
 * Keeps the solution's include and exclude issue filters as a live FilterState. Settings are bound
 * to the solution context. Whenever either filter entry changes, the state is rebuilt through the
 * shell locks and published through Provider. Each rebuild parses only the entries that are
 * switched on, and logs and skips any that fail to parse. Adding an exclude filter writes the
 * setting, which in turn triggers the rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using DPA.Plugin.Implementation;
using DPA.Plugin.Implementation.Util;
using DPA.Plugin.Settings;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.Collections;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.DataContext;
using JetBrains.Util;

namespace DPA.Plugin.SolutionComponents;

[SolutionComponent]
public class FilterSettings : IFilterSettings
{
    private readonly ILogger myLogger;
    private readonly IContextBoundSettingsStoreLive myBoundSettings;
    private readonly IDataController<FilterState> myController;

    public FilterSettings(Lifetime lifetime, ISettingsStore settingsStore, IShellLocks shellLocks, ILogger logger, ISolution solution)
    {
        myLogger = logger;
        // The controller starts with null, and the call to UpdateFilterState below sets the first
        // real state before Provider is exposed.
        myController = DataProviders.Create<FilterState>(null);
        myBoundSettings = settingsStore.BindToContextLive(lifetime, ContextRange.Custom(solution.ToDataContext(), solution.ToDataContext()));
        var includeFiltersExpr = settingsStore.Schema.GetIndexedEntry(DpaSettings.IncludeFiltersExpr);
        var excludeFiltersExpr = settingsStore.Schema.GetIndexedEntry(DpaSettings.ExcludeFiltersExpr);
        myBoundSettings.Changed.Advise(lifetime, args =>
        {
            // Changes to other settings entries are ignored, so only filter edits cause a rebuild.
            if (args.ChangedEntries.Contains(includeFiltersExpr) ||
                args.ChangedEntries.Contains(excludeFiltersExpr))
            {
                // The rebuild is handed to the shell locks, which run it or queue it, instead of
                // running inside the settings callback.
                shellLocks.ExecuteOrQueue("dpaFiltersUpdated", UpdateFilterState);
            }
        });
        UpdateFilterState();
        Provider = myController;
    }

    public IDataProvider<FilterState> Provider { get; }

    private void UpdateFilterState()
    {
        var include = GetFiltersList(DpaSettings.IncludeFiltersExpr);
        var exclude = GetFiltersList(DpaSettings.ExcludeFiltersExpr);
        var filterState = new FilterState(include, exclude);
        myController.Value = filterState;
    }

    private List<IssueFilter> GetFiltersList(Expression<Func<DpaSettings, IIndexedEntry<string, bool>>> filtersExpr)
    {
        var entry = myBoundSettings.Schema.GetIndexedEntry(filtersExpr);
        var rawFiltersList = myBoundSettings.EnumIndexedValues(entry);
        var list = new List<IssueFilter>(rawFiltersList.Count);
        foreach (var (name, isOn) in rawFiltersList)
        {
            // Entries stored with false are switched-off filters: they stay in settings but are
            // left out of the state.
            if (!(bool)isOn) continue; 
            if (IssueFilterSettingsStringParser.TryParse((string)name, out var issueFilter))
            {
                list.Add(issueFilter);
            }
            else
            {
                myLogger.Error("Can't parse DPA filter setting: " + name);
            }
        }

        return list;
    }

    public void AddExcludeFilter(IssueFilter filter)
    {
        // The filter's settings string is the key, so adding the same filter twice writes one
        // entry; the change event then rebuilds the state Provider exposes.
        myBoundSettings.SetIndexedValue(DpaSettings.ExcludeFiltersExpr, filter.ToSettingsString(), true);
    }
}
