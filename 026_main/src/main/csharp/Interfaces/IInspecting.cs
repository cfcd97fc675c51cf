/*
 * Two contracts. The first gives allocation total thresholds per issue type, an optional tree
 * threshold and an issue count. The second is an inspector that emits suspicions alongside its
 * async processing state.
 */
using System.Collections.Generic;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Runtime;
using JetBrains.Annotations;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DataFlow;

namespace DPA.Plugin.Interfaces {
  public interface IInspectingRelevanceThreshold {
    IReadOnlyDictionary<IssueType, long> GetAllocationTotalAmountThresholds();

    /// <summary>
    /// Nullable, so there may be no tree threshold at all.
    /// </summary>
    long? ResolveTreeThreshold { get; }

    int IssuesCount { get; }
  }

  public interface IInspector {
    ISignal<Suspicion> OnSuspicion { get; }
    IAsyncDataProvider<ProcessingState> ProcessingState { get; }
  }


}
