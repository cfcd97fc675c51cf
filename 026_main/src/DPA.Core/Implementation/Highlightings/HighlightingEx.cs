/*
 * Extension that gathers all issues recorded for a highlighting's sequence points into one set.
 */
using System.Collections.Generic;
using System.Linq;
using DPA.Plugin.Model;
using DPA.Plugin.PsiComponents;
using JetBrains.Util;

namespace DPA.Plugin.Implementation.Highlightings
{
  public static class HighlightingEx
  {
    // The same issue can be attached to several sequence points, so duplicates are removed.
    public static HashSet<Issue> CollectIssues(this SequencePointsHighlighting highlighting, SequencePointAggregator sequencePointAggregator)
    {
      // Sequence points with no entry in the aggregator's map are skipped, and the set
      // deduplicates by Issue.IdComparer; a highlighting without matching points yields an empty
      // set, not null.
      var issues = highlighting.SequencePoints
        .Select(sp => sequencePointAggregator.SequencePointToIssues.GetValueSafe(sp.SequencePoint))
        .WhereNotNull()
        .Aggregate(new HashSet<Issue>(Issue.IdComparer), 
          (acc, set) => acc.AddRangeFluent(set));
      return issues;
    }
  }
}
