/*
 * Serves the per-issue-type allocation thresholds from the settings sink, both as a current
 * snapshot and as a data provider. From the smallest of them it decides whether a resolve-tree
 * threshold applies, and it reports a fixed issue count of 1000.
 */
using System.Collections.Generic;
using System.Linq;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Model;
using DPA.Plugin.SolutionComponents;
using JetBrains.Common.Util.DataPipes;

namespace DPA.Plugin.Implementation
{
  public class RelevanceThreshold : IInspectingRelevanceThreshold, IPresentingRelevanceThreshold
  {
    private readonly IThresholdSettings mySettings;

    public RelevanceThreshold(IThresholdSettings settings) => mySettings = settings;

    public int IssuesCount { get; } = 1000;

    public IReadOnlyDictionary<IssueType, long> GetAllocationTotalAmountThresholds()
    {
      return mySettings.Sink.Value;
    }

    public IDataProvider<IReadOnlyDictionary<IssueType, long>> AllocationTotalAmountThresholds => mySettings.Sink.Provider;

    private const long ResolveTreeAccuracyThreshold = 10_485_760; // 10 mb
    private const long ResolveTreeThresholdValue = 1_269_760;

    /// <summary>
    /// If the smallest threshold is at or below 10 MB the result is null, otherwise it is the fixed
    /// value; e.g. thresholds of 5 MB and 50 MB give null. An empty dictionary makes Min throw.
    /// </summary>
    public long? ResolveTreeThreshold =>
      GetAllocationTotalAmountThresholds().Values.Min() <= ResolveTreeAccuracyThreshold ? null : (long?)ResolveTreeThresholdValue;
  }
}
