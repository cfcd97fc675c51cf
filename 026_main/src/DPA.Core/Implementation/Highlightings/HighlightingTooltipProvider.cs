/*
 * Supplies hover text for highlighters whose UserData is a SequencePointsHighlighting. It sums the
 * total allocated amount over the highlighting's deduplicated issues and counts them, giving text
 * such as "… allocated, 3 issues".
 */
using System.Linq;
using DPA.Plugin.PsiComponents;
using DPA.Plugin.Implementation.Util;
using JetBrains.TextControl.DocumentMarkup;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace DPA.Plugin.Implementation.Highlightings
{
  public sealed class HighlightingTooltipProvider : IHighlighterTooltipProvider
  {
    private readonly SequencePointAggregator myAggregator;

    public HighlightingTooltipProvider(SequencePointAggregator aggregator)
    {
      myAggregator = aggregator;
    }

    private class SequencePointStats
    {
      public long SumAmount;
      public int IssuesCount;
    }

    RichTextBlock IHighlighterTooltipProvider.TryGetTooltip(IHighlighter highlighter, HighlighterTooltipKind @where)
    {
      // Returning null leaves breakpoint tooltips to other providers.
      if (@where == HighlighterTooltipKind.Breakpoint) return null;

      // The cast throws if a highlighter carrying other user data reaches this provider.
      SequencePointsHighlighting sequencePointsHighlighting = (SequencePointsHighlighting) highlighter.UserData;
      var stats = CalculateStats(sequencePointsHighlighting);
      // The count is formatted with thousands separators, and the noun is singular or plural to
      // match it.
      return $"{SizeConverter.ConvertToMB(stats.SumAmount)} allocated, " +
             $"{stats.IssuesCount:N0} {"issue".ToPluralOrSingular(stats.IssuesCount)}";
    }

    private SequencePointStats CalculateStats(SequencePointsHighlighting highlighting)
    {
      var issues = highlighting.CollectIssues(myAggregator);
      var stats = new SequencePointStats
      {
        SumAmount = issues.Sum(i => i.Occurrence.TotalAmount),
        IssuesCount = issues.Count,
      };
      return stats;
    }
  }
}
