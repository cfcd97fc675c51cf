/*
 * Exposes, as a live dictionary, the actual issues whose occurrence total amount reaches the
 * threshold set for their issue type. Each threshold update replaces the filtering predicate, and
 * the source service's issues flow through that predicate into the exposed collection. Processing
 * state is passed through unchanged from the source service.
 */
using System.Collections.Generic;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Interfaces.Services;
using JetBrains.Annotations;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace DPA.Plugin.Interfaces
{
  public static class InspectingRelevanceThresholdEx
  {
    public static T GetThreshold<T>([NotNull] this IReadOnlyDictionary<IssueType, T> thresholds, IssueType key)
    {
      // A type with no entry yields default(T); for a numeric threshold that is 0, so any
      // non-negative total amount passes the >= test.
      thresholds.TryGetValue(key, out T value);
      return value;
    }
  }
}

namespace DPA.Plugin.Implementation
{
  public class ActualIssuesOverThreshold : IActualIssuesOverThreshold
  {
    private static readonly ILogger ourLog = Logger.GetLogger<ActualIssuesOverThreshold>();

    private readonly IActualIssuesService myActualIssuesService;
    private readonly DictionaryEvents<IssueId, Issue> myIssuesOverThreshold;

    public ActualIssuesOverThreshold(Lifetime lifetime,
      IActualIssuesService actualIssuesService,
      IPresentingRelevanceThreshold presentingRelevanceThreshold)
    {
      myActualIssuesService = actualIssuesService;

      myIssuesOverThreshold = new DictionaryEvents<IssueId, Issue>(lifetime, "issuesOverThreshold")
        {SuppressItemErrors = true};

      var filteringPredicate =
        new Property<System.Func<Issue, bool>>(lifetime, "ActualIssuesOverThreshold.Predicate");
      presentingRelevanceThreshold.AllocationTotalAmountThresholds.TraceUpdates(ourLog, "thresholdSettings",
          v => v.AggregateString(", ", (builder, pair) => builder.AppendFormat("{0}: {1}", pair.Key, pair.Value))).
        SubscribeSafe(lifetime, s =>
        {
          // Each settings change installs a new predicate bound to that snapshot, e.g. a threshold
          // of 100 keeps an issue with total 100 and drops one with 99.
          filteringPredicate.Value = i => i.Occurrence.TotalAmount >= s.GetThreshold(i.Type);
        });

      // The predicate is passed as a property, so filtering uses whichever predicate the threshold
      // subscription set last.
      actualIssuesService.ActualIssues.FlowIntoFiltered(lifetime, myIssuesOverThreshold, filteringPredicate, ourLog);
    }

    public IDictionaryEvents<IssueId, Issue> ActualIssues => myIssuesOverThreshold;

    public IDataProvider<ProcessingState> State => myActualIssuesService.State;
  }
}
