/*
 * Builds the suppression quick-fixes for a highlighting under one submenu. From the highlighting's
 * deduplicated issues it offers up to five per-issue actions for the largest allocations, then one
 * action per distinct issue type, then one for all memory allocation issues. Each action adds a
 * SuppressMessage attribute with the matching inspection key. With no issues it returns an empty
 * sequence and creates no submenu.
 */
using System.Collections.Generic;
using DPA.Plugin.Model;
using DPA.Plugin.PsiComponents;
using JetBrains.Annotations;
using JetBrains.Application.UI.Controls.BulbMenu.Anchors;
using JetBrains.ReSharper.Feature.Services.Bulbs;
using JetBrains.ReSharper.Feature.Services.Intentions;
using System.Linq;
using DPA.Plugin.Util;
using JetBrains.Util;
using DPA.Plugin.Implementation.Util;

namespace DPA.Plugin.Implementation.Highlightings
{
  public class SuppressActionsGenerator
  {
    private readonly SequencePointAggregator mySequencePointAggregator;

    public SuppressActionsGenerator(SequencePointAggregator sequencePointAggregator)
    {
      mySequencePointAggregator = sequencePointAggregator;
    }

    private static readonly JetBrains.Util.ILogger ourLogger = JetBrains.Util.Logging.Logger.GetLogger<SuppressActionsGenerator>();

    public IEnumerable<IntentionAction> Generate(SequencePointsHighlighting highlighting)
    {
      var issues = highlighting.CollectIssues(mySequencePointAggregator);
      // The guard keeps the trace message from being formatted when tracing is off.
      if (ourLogger.IsTraceEnabled())
      {
        ourLogger.Trace("Generate, HL: {0}, issues.C: {1}", highlighting, issues.Count);
      }
      
      if (issues.IsNullOrEmpty())
      {
        return EmptyList<IntentionAction>.Enumerable;
      }

      var suppressIssueSubmenu = new SubmenuAnchor(DpaQuickFixAnchors.RootAnchor,  "Suppress memory allocation issues");
      var intentions = new List<IntentionAction>();

      const int suppressActionsLimit = 5;
      // Issues are ranked by total allocated amount; e.g. 7 issues of 2 types give 5 + 2 + 1 = 8
      // actions.
      var topIssues = issues
        .OrderByDescending(i => i.Occurrence.TotalAmount)
        .Take(suppressActionsLimit);
      foreach (var keyValue in topIssues)
      {
        var inspectionNode = Inspections.GetInspection(keyValue.Type);
        var typeNameForDisplay = IssueTypeNameConverter.Convert(keyValue.AllocatedTypeName, false);

        string amountStr = SizeConverter.ConvertToMB(keyValue.Occurrence.TotalAmount);
        string typeStr = $"{typeNameForDisplay}";
        string typeIssue = $"{keyValue.Type.Present()}";

        string message = $"Suppress issue: {amountStr} of {typeStr} in {typeIssue}";
        
        // For SOH and LOH issues the message id names the allocated type. Closures get none, so
        // their per-issue action adds the same attribute as the type-wide one.
        var messageId = GenerateMessageId(keyValue);
        intentions.Add(new DisableWithAttributeAction(message, inspectionNode.Key, inspectionNode.Description,
          highlighting, messageId)
          .ToQuickFixIntention(suppressIssueSubmenu));
      }

      foreach (var issueType in 
        issues.Select(i => i.Type).Distinct())
      {
        var node = Inspections.GetInspection(issueType);
        intentions.Add(new DisableWithAttributeAction(
          $"Suppress '{issueType.Present()}' issues", node.Key, node.Description, highlighting
        ).ToQuickFixIntention(suppressIssueSubmenu));
      }
      
      var memoryNode = Inspections.MemoryInspectionsNode();
      intentions.Add(new DisableWithAttributeAction(
        $"Suppress all memory allocation issues", memoryNode.Key, memoryNode.Description, highlighting
      ).ToQuickFixIntention(suppressIssueSubmenu));

      return intentions;
    }

    [CanBeNull]
    private static string GenerateMessageId(Issue issue)
    {
      // Any issue type other than the three listed throws, which aborts Generate.
      switch (issue.Type)
      {
        case IssueType.Closure:  return null;
        case IssueType.TopSoh:
        case IssueType.Loh:
          return $"type: {issue.AllocatedTypeName}";
        default:
          throw new System.ArgumentOutOfRangeException();
      }
    }
  }
}
