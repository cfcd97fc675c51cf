/*
 * Filters inspector suspicions by per-issue-type total-amount thresholds. A suspicion above its
 * type's threshold is published at once, and others are held in a per-type LimitedSuspicionList
 * built with IssuesCount. When the inspector's processing state reaches Ready, the held suspicions
 * are published and counts are logged. This service's own state then switches from Processing to
 * Ready. Received and published suspicions are also counted in the session statistics.
 */
using System.Collections.Generic;
using System.Linq;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using DPA.Plugin.Model.Runtime;
using JetBrains.Annotations;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace DPA.Plugin.Implementation.SuspicionFilterService
{
  [UsedImplicitly]
  public class SuspicionFilterService : ISuspicionFilterService
  {
    private static readonly ILogger ourLogger = Logger.GetLogger<SuspicionFilterService>();

    private readonly SessionId mySessionId;
    [NotNull] private readonly IDpaSessionStatistics myDpaSessionStatistics;
    /// <summary>
    /// Its keys define the handled issue types; a suspicion whose type has no key here fails the
    /// lookup in OnInspectionSuspicion.
    /// </summary>
    private readonly IReadOnlyDictionary<IssueType, long> myAllocationTotalAmountThresholds;
    private readonly Dictionary<IssueType, LimitedSuspicionList> myLimitedSuspicionLists;
    private readonly IAsyncDataController<ProcessingState> myProcessingStateController = DataProviders.CreateAsync(Interfaces.ProcessingState.Processing);

    private int mySuspicionsUnderThresholdCount;
    private int mySuspicionsOverThresholdCount;
    private int mySuspicionsTotalCount;

    public SuspicionFilterService(
      Lifetime lifetime,
      SessionId sessionId,
      [NotNull] IInspector inspector,
      [NotNull] IInspectingRelevanceThreshold inspectingRelevanceThreshold,
      [NotNull] IDpaSessionStatistics dpaSessionStatistics
    )
    {
      mySessionId = sessionId;
      myDpaSessionStatistics = dpaSessionStatistics;
      myAllocationTotalAmountThresholds = inspectingRelevanceThreshold.GetAllocationTotalAmountThresholds();
      // One list per threshold key, so both dictionaries have the same keys.
      myLimitedSuspicionLists = myAllocationTotalAmountThresholds.ToDictionary(f => f.Key, _ => new LimitedSuspicionList(inspectingRelevanceThreshold.IssuesCount));
      inspector.OnSuspicion.Advise(lifetime, OnInspectionSuspicion);
      // OnInspectorReady runs when the inspector's state matches Ready.
      inspector.ProcessingState.SubscribeFirst(lifetime, f => f == Interfaces.ProcessingState.Ready, _ => OnInspectorReady());
    }

    private void OnInspectorReady()
    {
      foreach (var limitedSuspicionList in myLimitedSuspicionLists.Select(f => f.Value))
      {
        // Counts what the lists hold at this point, which is what gets published.
        mySuspicionsUnderThresholdCount += limitedSuspicionList.Suspicions.Count;
        foreach (var suspicion in limitedSuspicionList.Suspicions)
        {
          PublishSuspicion(suspicion);
        }
      }

      ourLogger.Info("SessionId: {0}, {1} received, {2} over threshold, {3} under threshold", mySessionId, mySuspicionsTotalCount, mySuspicionsOverThresholdCount, mySuspicionsUnderThresholdCount);
      // Set only after all held suspicions are published, so a consumer seeing Ready has already
      // received them.
      myProcessingStateController.Value = Interfaces.ProcessingState.Ready;
    }

    public ISignal<Suspicion> OnSuspicion { get; } = new Signal<Suspicion>(nameof(OnSuspicion));

    private void OnInspectionSuspicion(Suspicion suspicion)
    {
      myDpaSessionStatistics.SuspicionCreated();
      mySuspicionsTotalCount++;
      // Strictly greater: a total equal to the threshold is held back rather than published.
      if (suspicion.TotalAmount > myAllocationTotalAmountThresholds[suspicion.IssueType])
      {
        mySuspicionsOverThresholdCount++;
        PublishSuspicion(suspicion);
      }
      else
      {
        myLimitedSuspicionLists[suspicion.IssueType].Add(suspicion);
      }
    }

    private void PublishSuspicion(Suspicion suspicion)
    {
      myDpaSessionStatistics.SuspicionPublished();
      OnSuspicion.Fire(suspicion);
    }

    public IAsyncDataProvider<ProcessingState> ProcessingState => myProcessingStateController;
  }
}
