/*
 * Keeps the coverage tree's quick-search state: the current filter text, the matched character
 * positions per node, and the set of nodes that have matches below them. PrepareQuickSearch stores
 * the filter and asks the quick-search service for results. It replaces both collections on the
 * main-thread scheduler, but only if the filter has not changed meanwhile. The tree then queries
 * NodeMatchesQuickSearch and NodeHasQuickSearchMatchingChildren to decide visibility, and
 * GetQuickSearchHighlightings turns the matched positions into contiguous ranges for drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.Utils;
using JetBrains.velriRo.Interactive.Core.CoverageTree.Presenters.Interface;
using JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation;
using JetBrains.velriRo.Shared.Logging;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;
using JetBrains.velriRo.Workspace.Contract.CoverageTreeQuickSearch;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.DataStructures;


namespace JetBrains.velriRo.Interactive.Core.CoverageTree.Presenters
{
  [SnapshotPresentationComponent]
  // ReSharper disable once ArrangeObjectCreationWhenTypeEvident
  internal class CoverageTreeQuickSearchPresenter : ICoverageTreeQuickSearchPresenter
  {
    private const char EllipsisChar = '…';

    private readonly Lifetime myLifetime;
    private readonly ILogger myLogger;
    private readonly ICoverageTreeQuickSearchService myCoverageTreeQuickSearchService;
    private readonly IThreading myThreading;
    /// <summary>
    /// Per matching node, the character positions in its text that match the filter; rewritten only
    /// in the main-thread continuation.
    /// </summary>
    private readonly ChunkHashMap<CoverageNodeId, int[]> myQuickSearchMatchingSymbolIndices = new ();
    /// <summary>
    /// Nodes that have at least one matching descendant, so they stay visible even when they do not
    /// match themselves.
    /// </summary>
    private readonly ICollection<CoverageNodeId> myQuickSearchParentIds = new ChunkHashSet<CoverageNodeId>();


    public CoverageTreeQuickSearchPresenter(
      Lifetime lifetime,
      [NotNull] ILogger logger,
      [NotNull] ICoverageTreeQuickSearchService coverageTreeQuickSearchService,
      [NotNull] IThreading threading)
    {
      myLifetime = lifetime;
      myLogger = logger;
      myCoverageTreeQuickSearchService = coverageTreeQuickSearchService ?? throw new ArgumentNullException(nameof(coverageTreeQuickSearchService));
      myThreading = threading ?? throw new ArgumentNullException(nameof(threading));
    }


    public string? QuickSearchFilter { get; private set; }


    public IReadOnlyDictionary<CoverageNodeId, int[]> QuickSearchMatchingSymbolIndices => myQuickSearchMatchingSymbolIndices;


    /// <summary>
    /// With no filter every node counts as matching; otherwise only nodes present in the last
    /// applied result do.
    /// </summary>
    public bool NodeMatchesQuickSearch(CoverageNodeId nodeId) =>
      string.IsNullOrEmpty(QuickSearchFilter) || myQuickSearchMatchingSymbolIndices.ContainsKey(nodeId);


    public bool NodeHasQuickSearchMatchingChildren(CoverageNodeId nodeId) =>
      string.IsNullOrEmpty(QuickSearchFilter) || myQuickSearchParentIds.Contains(nodeId);


    public Task<bool> PrepareQuickSearch(string quickSearchFilter)
    {
      // An unchanged filter reports success without a new search; RepeatQuickSearch exists to
      // force one with the same text.
      if (QuickSearchFilter == quickSearchFilter)
        return Task.FromResult(true);

      QuickSearchFilter = quickSearchFilter;
      return InternalPrepareQuickSearch(quickSearchFilter);
    }


    public Task<bool> RepeatQuickSearch() => InternalPrepareQuickSearch(QuickSearchFilter);


    /// <summary>
    /// Collapses matched indices into ranges, e.g. indices 1,2,3,7,8 with visible text "abcde…"
    /// give length 5, keep 1,2,3 and yield one range (start 1, length 3).
    /// </summary>
    public IEnumerable<HighlightedRange> GetQuickSearchHighlightings(CoverageNodeId nodeId, string visibleText)
    {
      if (string.IsNullOrEmpty(QuickSearchFilter))
        yield break;

      if (!QuickSearchMatchingSymbolIndices.TryGetValue(nodeId, out var matchingSymbolIndices))
        yield break;

      var length = visibleText.Length;
      if (length == 0)
        yield break;

      // A trailing ellipsis marks truncated text, so it is not counted as a highlightable
      // character.
      if (visibleText.Last() == EllipsisChar)
      {
        length -= 1;
        if (length == 0)
          yield break;
      }

      // TakeWhile stops at the first index outside the visible text, which relies on the indices
      // arriving in ascending order.
      var distinctIndices = matchingSymbolIndices
        .TakeWhile(index => index < length);

      var lowIndex = -1;
      var highIndex = -1;

      foreach (var index in distinctIndices)
      {
        // A gap larger than one starts a new run; the finished run is emitted first.
        if (lowIndex < 0 || index > highIndex + 1)
        {
          if (lowIndex >= 0)
            yield return new HighlightedRange(lowIndex, highIndex - lowIndex + 1);

          lowIndex = index;
          highIndex = index;
        }
        else
        {
          highIndex++;
        }
      }

      if (lowIndex >= 0)
        yield return new HighlightedRange(lowIndex, highIndex - lowIndex + 1);
    }


    private Task<bool> InternalPrepareQuickSearch(string quickSearchFilter)
    {
      // An empty filter needs no service call: clearing both collections is enough, since the
      // query methods then treat every node as matching.
      if (string.IsNullOrEmpty(QuickSearchFilter))
      {
        myQuickSearchMatchingSymbolIndices.Clear();
        myQuickSearchParentIds.Clear();
        return Task.FromResult(true);
      }

      var task = myCoverageTreeQuickSearchService.GetQuickSearchResultAsync(quickSearchFilter);

      // Faults are logged by a separate continuation; the returned continuation just reports false
      // for them.
      task.ContinueWith(t => myLogger.LogAggregatedException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);

      return task.ContinueWith(
        t =>
        {
          // A result for a filter that has since been replaced is discarded, so an older, slower
          // search cannot overwrite newer results.
          if (t.Status != TaskStatus.RanToCompletion || quickSearchFilter != QuickSearchFilter)
            return false;

          myQuickSearchMatchingSymbolIndices.Clear();
          myQuickSearchParentIds.Clear();

          foreach (var matchingNodeInfo in t.Result.MatchingNodes)
            myQuickSearchMatchingSymbolIndices[matchingNodeInfo.NodeId] = matchingNodeInfo.MatchingSymbolIndices;
          foreach (var parentId in t.Result.ParentIds)
            myQuickSearchParentIds.Add(parentId);

          return true;
        },
        myLifetime,
        TaskContinuationOptions.None,
        myThreading.Tasks.GuardedMainThreadScheduler);
    }
  }
}
