/*
 * Aggregates allocation ticks from an ETW event stream into per-type, per-call-stack totals and,
 * once streaming finishes, reports each aggregated site as a suspicion. Subclasses only choose
 * which ticks count, through IsMatched, and which IssueType the suspicions carry. Ticks arrive
 * through OnAllocationTick and are grouped first by type ID, then by leaf call-stack node.
 * FinalizeInspection later walks that map, turns each node into a stack trace through the shared
 * CallstackForest, and fires OnSuspicion. ProcessingState starts at Processing and changes to
 * Ready only after that walk completes.
 */
using System;
using System.Collections.Generic;
using DPA.Plugin.EtwStreamingDal;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using DPA.Plugin.Model.Runtime;
using JetBrains.Annotations;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace DPA.Plugin.Implementation.Inspector.Inspections
{
  public abstract class AllocationInspection : IInspection
  {
    private static readonly ILogger ourLogger = JetBrains.Util.Logging.Logger.GetLogger<AllocationInspection>();

    private readonly SessionId mySessionId;
    /// <summary>
    /// Keyed by the tick's TypeID; an entry's TypeName comes from the first matching tick seen for
    /// that ID.
    /// </summary>
    private readonly Dictionary<ulong, TypeStatistics> myTypeStatisticsMap = new Dictionary<ulong, TypeStatistics>();
    [NotNull] private readonly CallstackForest myCallstackForest;

    /// <summary>
    /// Counts every finalized site, including those dropped for lacking a user frame; the next
    /// field counts only the sites actually fired. Both are used only by the log line in
    /// FinalizeInspection.
    /// </summary>
    private int myTotalSuspicionCount;
    private int myTotalSuspicionWithUserFrameCount;

    [NotNull] private readonly IAsyncDataController<ProcessingState> myProcessingStateDataController;

    protected AllocationInspection(Lifetime lifetime,
      [NotNull] IEtwEventsProvider etwEventsProvider,
      [NotNull] IAsyncDataControllerGroup asyncDataControllerGroup,
      SessionId sessionId,
      [NotNull] CallstackForest callstackForest)
    {
      if (etwEventsProvider == null) throw new ArgumentNullException(nameof(etwEventsProvider));

      mySessionId = sessionId;
      myCallstackForest = callstackForest ?? throw new ArgumentNullException(nameof(callstackForest));

      etwEventsProvider.OnAllocationTick.Advise(lifetime, OnAllocationTick);
      // Starts as Processing so consumers can wait on it; FinalizeInspection sets it to Ready.
      myProcessingStateDataController = DataProviders.CreateAsync(Interfaces.ProcessingState.Processing, asyncDataControllerGroup);

      OnSuspicion = new Signal<Suspicion>(lifetime, "OnSuspicion" + GetType().Name);

      // Suspicions are produced only here, after the stream ends, so every total is complete
      // before anything is reported.
      etwEventsProvider.StreamingFinished.Advise(lifetime, FinalizeInspection);
    }

    private void FinalizeInspection()
    {
      foreach (var typeStatistics in myTypeStatisticsMap.Values)
        foreach (var pair in typeStatistics.ByNodeStatistics)
          ProceedSuspicion(typeStatistics, pair.Key, pair.Value);

      ourLogger.Info("SessionId: {0}, {1} inspection generate {2} suspicions containing {3} with user frames", mySessionId, Type, myTotalSuspicionCount, myTotalSuspicionWithUserFrameCount);
      myProcessingStateDataController.Value = Interfaces.ProcessingState.Ready;
    }

    /// <summary>
    /// A site whose stack trace has no first user frame is dropped: it still counts toward
    /// myTotalSuspicionCount but fires nothing. The suspicion carries the summed amount, not the
    /// tick count.
    /// </summary>
    private void ProceedSuspicion(TypeStatistics type, CallstackForest.NodeEntry leafNodeEntry, Statistics statistics)
    {
      myTotalSuspicionCount++;

      var stacktrace = GetStacktrace(leafNodeEntry);
      var result = stacktrace.FirstUserFrame;
      if (result == null)
        return;
      myTotalSuspicionWithUserFrameCount++;

      var suspicion = new Suspicion(Type, stacktrace, type.TypeName, statistics.TotalAmount);
      OnSuspicion.Fire(suspicion);
    }

    private RuntimeStackTrace GetStacktrace(CallstackForest.NodeEntry leafNodeEntry)
    {
      var methodFrames = myCallstackForest.GetFrames(leafNodeEntry);
      return new RuntimeStackTrace {StackFrames = methodFrames};
    }

    private void OnAllocationTick(AllocationTick allocationTick)
    {
      if (!IsMatched(allocationTick))
        return;

      TypeStatistics type;
      if (!myTypeStatisticsMap.TryGetValue(allocationTick.Tick.TypeID, out type))
      {
        type = new TypeStatistics {TypeName = allocationTick.Tick.TypeName};
        myTypeStatisticsMap.Add(allocationTick.Tick.TypeID, type);
      }

      // Example: two matching ticks of the same type at the same leaf node, with amounts 100 and
      // 250, leave one Statistics entry with Count 2 and TotalAmount 350, later reported as one
      // suspicion of 350.
      type.AddTick(allocationTick.BacktraceNodeEntry, allocationTick.Tick.AllocationAmount);
    }

    protected abstract bool IsMatched(AllocationTick allocationTick);

    protected class TypeStatistics
    {
      public string TypeName;

      public readonly Dictionary<CallstackForest.NodeEntry, Statistics> ByNodeStatistics =
        new Dictionary<CallstackForest.NodeEntry, Statistics>(CallstackForest.NodeEntry.NodeIndexComparer);

      public void AddTick(CallstackForest.NodeEntry nodeEntry, long allocationAmount)
      {
        Statistics statistics;
        if (!ByNodeStatistics.TryGetValue(nodeEntry, out statistics))
        {
          statistics = new Statistics();
          ByNodeStatistics.Add(nodeEntry, statistics);
        }

        statistics.Count++;
        statistics.TotalAmount += allocationAmount;
      }
    }

    protected class Statistics
    {
      public long TotalAmount;
      public long Count;
    }

    public ISignal<Suspicion> OnSuspicion { get; }

    public IAsyncDataProvider<ProcessingState> ProcessingState => myProcessingStateDataController;

    protected abstract IssueType Type { get; }
  }

  /// <summary>
  /// Pairs a raw tick from the streaming layer with the call-stack node it was recorded at; this is
  /// what OnAllocationTick and IsMatched receive.
  /// </summary>
  public class AllocationTick
  {
    public EtwStreamingDal.AllocationTick Tick;
    public CallstackForest.NodeEntry BacktraceNodeEntry;
  }
}
