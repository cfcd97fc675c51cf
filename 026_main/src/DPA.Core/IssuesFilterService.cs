/*
 * Publishes the issues from the over-threshold source that pass the current filter state, as a
 * dictionary with its own events. Each new FilterState replaces a predicate property with a
 * closure over that state. The source issues then flow into the dictionary through that property.
 * The processing state is passed through from the source.
 */
using System;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Interfaces.Services;
using DPA.Plugin.Model.Id;
using JetBrains.Annotations;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace DPA.Plugin.Implementation
{
  public class IssuesFilterService : IIssuesFilterService
  {
    [NotNull] public IDictionaryEvents<IssueId, Model.Issue> ActualIssues { get; }
    public IDataProvider<ProcessingState> State { get; }
    
    public IssuesFilterService(Lifetime lifetime,
                               IActualIssuesOverThreshold issuesSource,
                               IDataProvider<FilterState> filterState)
    {
      var actualIssues = new DictionaryEvents<IssueId, Model.Issue>(lifetime, nameof(IssuesFilterService) + @".ActualIssues");
      actualIssues.SuppressItemErrors = true;
      this.ActualIssues = actualIssues;
      State = issuesSource.State;
      
      // Holding the predicate in a property lets the flow follow filter changes without
      // resubscribing to the source.
      var filteringPredicate = new Property<Func<Model.Issue, bool>>(lifetime, nameof(IssuesFilterService)+@".Predicate");
      filterState
        .TraceUpdates(ourLog, nameof(filterState))
        .SubscribeSafe(lifetime,
        s =>
        {
          // The closure captures this particular state object, so the predicate reflects only the
          // most recent state.
          filteringPredicate.Value = i => IssuesFilterLogic.PassFilter(s, i);
        });
      issuesSource.ActualIssues.FlowIntoFiltered(lifetime, actualIssues, filteringPredicate, ourLog);
    }
    
    private static readonly ILogger ourLog = JetBrains.Util.Logging.Logger.GetLogger<IssuesFilterService>();
  }
}
